// Stand-in for SimHub's GameReaderCommon: the game state handed to DataUpdate, with exactly the
// members the plug-ins read.
using System;

namespace GameReaderCommon
{
    public class GameData
    {
        public string GameName { get; set; }
        public bool GameRunning { get; set; }
        public bool GameInMenu { get; set; }
        public bool GamePaused { get; set; }
        public bool GameReplay { get; set; }
        public Guid SessionId { get; set; }
        public StatusDataBase OldData { get; set; }
        public StatusDataBase NewData { get; set; }
    }

    public class StatusDataBase
    {
        public string CarId { get; set; }
        public string CarModel { get; set; }
        public string CarClass { get; set; }
        public string TrackId { get; set; }
        public string SessionTypeName { get; set; }
        public string Gear { get; set; }
        public int CurrentLap { get; set; }
        public int CompletedLaps { get; set; }
        public int IsInPit { get; set; }
        public int ABSLevel { get; set; }
        public int TCLevel { get; set; }
        public bool IsLapValid { get; set; }
        public bool LapInvalidated { get; set; }
        public bool IsSessionRestart { get; set; }
        public double TrackPositionPercent { get; set; }
        public double BrakeBias { get; set; }
        public double MaxFuel { get; set; }
        public double Fuel { get; set; }
        public double SpeedKmh { get; set; }
        public TimeSpan LastLapTime { get; set; }
        public TimeSpan BestLapTime { get; set; }
        public TimeSpan AllTimeBest { get; set; }
        public TimeSpan SessionTimeLeft { get; set; }
    }
}
