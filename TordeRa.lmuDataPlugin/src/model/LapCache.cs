using System.Collections.Generic;

namespace TordeRa.lmuDataPlugin.model
{
    /// <summary>
    /// The last laps kept for the 10-lap average, with the session, car and track they belong to,
    /// so a change of any of them starts the average again.
    /// </summary>
    public class LapCache
    {
        public List<float> LapTimes { get; } = new List<float>();
        public float LastLapTime { get; set; } = -1;
        public string LastSessionId { get; set; }
        public string LastCarModel { get; set; }
        public string LastCarId { get; set; }
        public string LastTrackId { get; set; }
    }
}
