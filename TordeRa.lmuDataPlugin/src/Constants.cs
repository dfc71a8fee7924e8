namespace TordeRa.lmuDataPlugin
{
    /// <summary>
    /// Configuration class for controlling which plugin sections should be processed
    /// </summary>
    public static class PluginSections
    {
        /// <summary>
        /// Fixed count of properties the plugin exposes. Nothing shown derives it from the switches
        /// below, so adding or removing a property means editing this number by hand.
        /// </summary>
        public const int TotalPropertyCount = 277;

        /// <summary>
        /// Every section starts enabled. The switches are static and settable, so one change
        /// applies process-wide until the next change or restart.
        /// </summary>
        public static bool Energy { get; set; } = true;
        public static bool Extended { get; set; } = true;
        public static bool GameInfos { get; set; } = true;
        public static bool Pit { get; set; } = true;
        public static bool PitMenu { get; set; } = true;
        public static bool TeamInfos { get; set; } = true;
        public static bool VehicleInfos { get; set; } = true;
        public static bool TrackInfos { get; set; } = true;
        public static bool Tyres { get; set; } = true;
        public static bool VehicleCond { get; set; } = true;
        public static bool Weather { get; set; } = true;
        public static bool Session { get; set; } = true;
        public static bool TrackData { get; set; } = true;
        public static bool PitStopEst { get; set; } = true;
        public static bool RacePlayer { get; set; } = true;
    }

    /// <summary>
    /// The interval of the worker that polls the game's data.
    /// </summary>
    public static class DataUpdateSettings
    {
        // Timeout for the thread in milliseconds
        public static int DataUpdateThreadTimeout { get; set; } = 300;  // Default 300 ms
    }
}
