namespace TordeRa.lmuDataPlugin
{
    /// <summary>
    /// Wetness band of the track; a change of band starts the lap-time average again.
    /// </summary>
    public enum TrackCondition
    {
        Dry,
        Wet,
        VeryWet
    }
}
