/*
 * Holds the plug-in's shared state: cancellation sources for its background loops, game and
 * session flags, update and retry timestamps, per-lap histories with their write indexes, caches
 * shared across threads, and fixed lookup tables that say where each published value sits in a
 * REST reply and how to turn it into text. The polling loops read the game flags to decide whether
 * to fetch at all. The consumption loop fills the histories through AddOrUpdateCircularList, and
 * ResetSessionData resets them on a session change. The session loop uses _sessionLastUpdate to
 * space its fetches.
 */
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using TordeRa.lmuDataPlugin.model;

namespace TordeRa.lmuDataPlugin
{
    public partial class LMU_TordeRaPlugin : IPlugin, IDataPlugin, IWPFSettings
    {
        // Worker tasks: JSON poll, consumption after a lap change, session worker.
        private readonly CancellationTokenSource _ctsJsonData = new CancellationTokenSource();
        /// <summary>
        /// Its token is passed to every Task.Delay in Lmu_CalculateConsumptionsThread, so
        /// cancelling it makes the pending delay throw TaskCanceledException, which that loop
        /// catches and logs before it ends.
        /// </summary>
        private readonly CancellationTokenSource _ctsConsumptions = new CancellationTokenSource();
        private readonly CancellationTokenSource _ctsSession = new CancellationTokenSource();

        // Game state
        private bool _gameInMenu;
        /// <summary>
        /// While this or _gameReplay is true, both polling loops only sleep and request nothing;
        /// the consumption loop also sleeps while _gameInMenu is set.
        /// </summary>
        private bool _gamePaused;
        private bool _gameReplay;
        /// <summary>
        /// Works as a one-shot request: Lmu_GetJSonDataThread clears it only after
        /// LoadSessionStaticInfo finishes without throwing, so a failed load is tried again on the
        /// next poll.
        /// </summary>
        private bool _loadSessionStaticInfoFromWS;
        /// <summary>
        /// A lap goes into the clean histories only when this is true and the lap was not
        /// invalidated, not an in or out lap, and not run in the pit.
        /// </summary>
        private bool _isLapValid;
        private string _sessionTypeName = "Unknown";
        private string _currentSession = "RACE";
        /// <summary>
        /// Starts at "START", the first entry of _weatherNodes.
        /// </summary>
        private string _currentNode = "START";
        private string _carClass = "";
        private string _carModel = "";
        private TimeSpan _lastSessionTimeLeft;
        private DateTime _lastUpdate = DateTime.MinValue;
        /// <summary>
        /// Stamped by SessionWorkerLoop at the start of each fetch pass; starting at MinValue lets
        /// the very first pass through.
        /// </summary>
        private DateTime _sessionLastUpdate = DateTime.MinValue;
        private DateTime _nextCarRetryUtc = DateTime.MinValue;
        private DateTime _nextTrackRetryUtc = DateTime.MinValue;
        private DateTime _lastTrackChangeTime = DateTime.MinValue;

        // Last-five-laps histories
        private readonly List<float> _lapTimes = new List<float>();
        private readonly List<float> _energyConsumptions = new List<float>();
        /// <summary>
        /// Gets a value only for clean laps (see the check in Lmu_CalculateConsumptionsThread),
        /// whereas _energyConsumptions and _fuelRatioAvg get one for every computed lap.
        /// </summary>
        private readonly List<float> _clearEnergyConsumptions = new List<float>();
        private readonly List<float> _fuelConsumptions = new List<float>();
        private readonly List<float> _fuelRatioAvg = new List<float>();
        /// <summary>
        /// While a history is still filling, it points at the last item added; once the history is
        /// full, it is advanced modulo HISTORY_SIZE before each write.
        /// </summary>
        private int _energyCurrentIndex;
        // Each history keeps its own write position, so the oldest lap is the one replaced.
        private int _clearEnergyCurrentIndex;
        private int _fuelCurrentIndex;
        private int _lapTimeCurrentIndex;
        private int _fuelRatioCurrentIndex;
        /// <summary>
        /// Fuel per lap divided by the virtual-energy fraction per lap, then by 100; for example
        /// 3.0 / 0.05 / 100 = 0.6. It falls back to FuelRatio when either input is not positive.
        /// </summary>
        private float _computedFuelRatioLastLap;

        // -1 = refresh the pit menu on every update (see HandlePitMenuAndInventory).
        private int _pitStopUpdatePause = -1;

        // Written from the worker tasks and the WebSocket listener.
        private readonly ConcurrentDictionary<string, string> _dataFields = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, JObject> _carDataCache = new ConcurrentDictionary<string, JObject>();
        private readonly ConcurrentDictionary<string, JObject> _trackDataCache = new ConcurrentDictionary<string, JObject>();
        private readonly HashSet<string> _addedProperties = new HashSet<string>();
        private readonly object _propertyLock = new object();

        /// <summary>
        /// One instance for the plug-in's lifetime; it records the session, car and track ids that
        /// the cached laps belong to.
        /// </summary>
        private readonly LapCache _lapCache = new LapCache();

        // ── WEATHER FORECAST ──────────────────────────────────────────────
        // Nodes of a session in the /rest/sessions/weather reply, and the metrics of each node.
        private readonly string[] _weatherNodes = { "START", "NODE_25", "NODE_50", "NODE_75", "FINISH" };

        /// <summary>
        /// Crossed with the five nodes above, these give 30 node and metric pairs.
        /// </summary>
        private readonly string[] _weatherMetrics =
        {
            "WNV_SKY", "WNV_TEMPERATURE", "WNV_RAIN_CHANCE", "WNV_WINDSPEED", "WNV_WINDDIRECTION", "WNV_HUMIDITY"
        };

        // ── SESSION SETTINGS ──────────────────────────────────────────────
        // Session.* property -> where its value stands in the /rest/sessions reply, and the table
        // that turns the game's number for a choice into text.
        private readonly Dictionary<string, PropertyConfiguration> _propertyConfigs = new Dictionary<string, PropertyConfiguration>
        {
            ["Session.TrackSurface.Practice"] = new PropertyConfiguration("Session.TrackSurface.Practice", "$.SESSSET_practice_realroad.currentValue", "RealRoad"),
            ["Session.TrackSurface.Quali"] = new PropertyConfiguration("Session.TrackSurface.Quali", "$.SESSSET_qualifying_realroad.currentValue", "RealRoad"),
            ["Session.TrackSurface.Race"] = new PropertyConfiguration("Session.TrackSurface.Race", "$.SESSSET_race_realroad.currentValue", "RealRoad"),
            ["Session.TrackSurface.TimeScale"] = new PropertyConfiguration("Session.TrackSurface.TimeScale", "$.SESSSET_realroad_time_scale.currentValue", "TimeScale"),
            ["Session.TireWarmers"] = new PropertyConfiguration("Session.TireWarmers", "$.SESSSET_tire_warmers.currentValue", "OnOff"),
            ["Session.TireWear"] = new PropertyConfiguration("Session.TireWear", "$.SESSSET_tire_wear.currentValue", "Multiplier"),
            ["Session.FuelUsage"] = new PropertyConfiguration("Session.FuelUsage", "$.SESSSET_fuel_usage.currentValue", "Multiplier"),
            ["Session.TiresAvailable"] = new PropertyConfiguration("Session.TiresAvailable", "$.SESSSET_tires_available.currentValue"),
            ["Session.DamageSimulation"] = new PropertyConfiguration("Session.DamageSimulation", "$.SESSSET_damage_multiplier.currentValue", "Multiplier"),
            ["Session.MechanicalFailures"] = new PropertyConfiguration("Session.MechanicalFailures", "$.SESSSET_mechanical_failures.currentValue", "MechanicalFailures"),
            ["Session.FlagRules"] = new PropertyConfiguration("Session.FlagRules", "$.SESSSET_flag_rules.currentValue", "FlagRules"),
            ["Session.TrackLimits.Rules"] = new PropertyConfiguration("Session.TrackLimits.Rules", "$.SESSSET_track_limits_rules.currentValue", "TrackLimitsRules"),
            ["Session.TrackLimits.PointsAllowed"] = new PropertyConfiguration("Session.TrackLimits.PointsAllowed", "$.SESSSET_track_limits_points_allowed.currentValue"),
            ["Session.Weather"] = new PropertyConfiguration("Session.Weather", "$.SESSSET_weather.currentValue", "Weather"),
            ["Session.Weather.TimeScale"] = new PropertyConfiguration("Session.Weather.TimeScale", "$.SESSSET_weather_time_scale.currentValue", "TimeScale"),
            ["Session.TimeScale"] = new PropertyConfiguration("Session.TimeScale", "$.SESSSET_time_scale.currentValue", "TimeScale"),
        };

        /// <summary>
        /// The outer key is the table name given as the third PropertyConfiguration argument, and
        /// the inner key is the game's number as a string. For example, Session.TireWear reads its
        /// currentValue and, under "Multiplier", 2 becomes "x2". Under "TimeScale", 6 becomes
        /// "x10", so the number is not the factor itself. TiresAvailable and
        /// TrackLimits.PointsAllowed are configured with no table.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _mappingTables = new Dictionary<string, Dictionary<string, string>>
        {
            ["RealRoad"] = new Dictionary<string, string> { ["0"] = "Green", ["1"] = "Light Rubber", ["2"] = "Medium Rubber", ["3"] = "Heavy Rubber", ["4"] = "Saturated Rubber" },
            ["TimeScale"] = new Dictionary<string, string> { ["0"] = "None", ["1"] = "Normal", ["2"] = "x2", ["3"] = "x3", ["4"] = "x4", ["5"] = "x5", ["6"] = "x10" },
            ["OnOff"] = new Dictionary<string, string> { ["0"] = "Off", ["1"] = "On" },
            ["Multiplier"] = new Dictionary<string, string> { ["0"] = "Off", ["1"] = "Normal", ["2"] = "x2", ["3"] = "x3", ["4"] = "x4", ["5"] = "x5" },
            ["MechanicalFailures"] = new Dictionary<string, string> { ["0"] = "Off", ["1"] = "Normal", ["2"] = "Time Scaled" },
            ["FlagRules"] = new Dictionary<string, string> { ["0"] = "None", ["1"] = "Penalties Only", ["2"] = "Full" },
            ["TrackLimitsRules"] = new Dictionary<string, string> { ["0"] = "Off", ["1"] = "Lenient", ["2"] = "Normal", ["3"] = "Strict" },
            ["Weather"] = new Dictionary<string, string> { ["0"] = "Fixed", ["1"] = "Random", ["2"] = "Real", ["3"] = "Scripted" },
        };

        // ── PIT STOP ESTIMATE ─────────────────────────────────────────────
        // Key in the /rest/strategy/pitstop-estimate reply (seconds) -> published property.
        private readonly Dictionary<string, PitStopMapping> _pitStopMappings = new Dictionary<string, PitStopMapping>
        {
            ["damage"] = new PitStopMapping("PitStopEstimate.Damage", "0.0"),
            ["driverSwap"] = new PitStopMapping("PitStopEstimate.DriverSwap", "0.0"),
            ["fuel"] = new PitStopMapping("PitStopEstimate.Fuel", "0.0"),
            ["penalties"] = new PitStopMapping("PitStopEstimate.Penalties", "0.0"),
            ["tires"] = new PitStopMapping("PitStopEstimate.Tires", "0.0"),
            ["total"] = new PitStopMapping("PitStopEstimate.Total", "0.0"),
            ["ve"] = new PitStopMapping("PitStopEstimate.VE", "0.0"),
        };
    }
}
