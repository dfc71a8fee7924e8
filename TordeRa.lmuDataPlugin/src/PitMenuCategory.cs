namespace TordeRa.lmuDataPlugin
{
    /// <summary>
    /// The "PMC Value" id of each entry of the game's pit menu (TireManagement reply,
    /// pitMenu.pitMenu). Ids 13 to 16 are the tyre changes FL, FR, RL, RR (see
    /// SetTyreCompoundAndChange), so the pressures come after them.
    /// </summary>
    public static class PitMenuCategory
    {
        public const int StopAndGo = 0;
        public const int Energy = 1;
        public const int Fuel = 2;
        public const int WingAngle = 3;
        public const int RadiatorLevel = 4;
        public const int RepairState = 6;
        public const int ReplaceBrakes = 7;
        public const int TireFL = 17;
        public const int TireFR = 18;
        public const int TireRL = 19;
        public const int TireRR = 20;
    }
}
