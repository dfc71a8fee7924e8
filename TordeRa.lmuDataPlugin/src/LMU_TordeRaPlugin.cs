/*
 * Runs as a SimHub data plugin for the game named by GameName. Init creates one HttpClient with a
 * 5-second timeout, loads section switches from a JSON file in common storage, and starts the
 * JSON-data, consumption and session-worker background tasks plus a one-second weather timer. On
 * each DataUpdate call it copies the host's game-state flags, then derives lap, fuel and
 * remaining-lap figures only while that game is running live and not paused, in a menu or in
 * replay. End cancels every loop, waits a bounded time for them, closes the websocket and disposes
 * the timer and client.
 */
using GameReaderCommon;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Forms;

namespace TordeRa.lmuDataPlugin
{
    [PluginDescription("Tordera simhub's plugin for LMU")]
    [PluginAuthor("Drabevel")]
    [PluginName("TordeRa LMU Data plugin")]
    public partial class LMU_TordeRaPlugin : IPlugin, IDataPlugin, IWPFSettings
    {
        /// <summary>
        /// Created on the first call to GetWPFSettingsControl and returned on every later call.
        /// </summary>
        private SettingsControl _settingsControlWpf;

        /// <summary>
        /// Handles for background loops; End waits on the JSON-data, consumption and session-worker
        /// handles through SafeWaitAsync.
        /// </summary>
        private Task _jsonDataTask;
        private Task _consumptionsTask;
        private Task _carLoadTask;
        private Task _trackLoadTask;
        private string _curGame;
        private bool _gameRunning;
        private Guid _sessionId;
        private bool _outFromPitFlag;
        private bool _inToPitFlag;
        private bool _lapInvalidated;
        /// <summary>
        /// Session time left at the start of the current lap; the next lap boundary subtracts the
        /// new time left from it to get the lap time.
        /// </summary>
        private double _sessionTimeStamp;
        private float _lastLapTime;
        private Task _sessionWorkerTask;

        /// <summary>
        /// Set together with _updateConsumptionFlag at each new lap: the flag goes true and this
        /// counter is set to 10.
        /// </summary>
        private int _updateConsumptionDelayCounter;
        private bool _updateConsumptionFlag;
        private bool _needUpdateData;
        private float _shFuelConsumptionValue;
        private float _sessionTimeLeftInSeconds;
        private float _bestLapTime;
        /// <summary>
        /// Laps that fit in the remaining session time, recomputed on each UpdateSessionData call.
        /// </summary>
        private float _computedRemainLaps;
        private float _fuelNeededUntilEnd;
        private float _fuelConsumption;
        private int _maxFuel;
        private float _currentFuel;
        private int _isInPit;
        private string _carId;

        /// <summary>
        /// Raw telemetry values kept as object because PluginManager.GetPropertyValue returns
        /// untyped values.
        /// </summary>
        private object _mFrontAntiSway;
        private object _mRearAntiSway;
        private object _mMotorMap;
        private object _mMigration;
        private float _fuelCons;

        private float _bestLap;
        private double _averageLapTime;

        private JArray _pitMenuJSONData;

        // ── REST ENDPOINTS ────────────────────────────────────────────────
        // HttpClient: re-use and give it a short timeout so slow REST calls
        // never stall the main thread or the close handshake.
        private HttpClient _httpClient;
        private const string UrlGameState = "http://localhost:6397/rest/sessions/GetGameState";
        private const string UrlRepairRefuel = "http://localhost:6397/rest/garage/UIScreen/RepairAndRefuel";
        private const string UrlTireManagement = "http://localhost:6397/rest/garage/UIScreen/TireManagement";
        private const string UrlSessionInfo = "http://localhost:6397/rest/watch/sessionInfo";
        private const string UrlCarSetup = "http://localhost:6397/rest/garage/UIScreen/CarSetupOverview";
        private const string UrlSessionsForEvent = "http://localhost:6397/rest/sessions/GetSessionsInfoForEvent";
        private const string UrlLoadingScreen = "http://localhost:6397/navigation/GetLoadingScreen";
        private const string ApiBaseUrl = "http://localhost:6397/rest/";

        /// <summary>
        /// Compared with the host's game name so that updates and the weather timer run only for
        /// this game.
        /// </summary>
        private readonly string GameName = "LMU";
        /// <summary>
        /// Serves both as the weather timer period and as the millisecond limit when waiting for
        /// the websocket to close in End.
        /// </summary>
        private const int TimerIntervalMs = 1000;

        // ── WEBSOCKET ──────────────────────────────────────────────────────
        private ClientWebSocket _webSocket;
        /// <summary>
        /// May still be null when End runs, hence the null-conditional cancel there.
        /// </summary>
        private CancellationTokenSource _wsCts;
        private Task _wsTask;
        private bool _wsConnected;

        // Track Data
        private JObject _trackJsonData;
        private string _trackSegment;
        private int? _segmentNumber;
        private string _sessionTrackId;
        private double _driverTrackPositionPercent;
        private string _sessionCarClass;
        private int _timeDT;
        private int _timeSNG;
        private int _timePIT;
        private bool _trackDataLoading;

        //Car Data

        private JObject _carJsonData;
        private string _sessionCarId;
        private bool _carDataLoading;

        // Weather
        private System.Timers.Timer _weatherTimer;
        private JObject _weatherData;
        private int _currentSessionLengthMinutes;
        private bool _weatherTimerRunning;
        private TrackCondition? _lastTrackCondition;

        /// <summary>
        /// Set true at the start of End, before the token sources are cancelled.
        /// </summary>
        public bool IsEnded { get; private set; }
        public bool GetJSonDataIsEnded { get; private set; }
        public bool CalculateConsumptionsIsEnded { get; private set; }
        /// <summary>
        /// When true, ShouldUpdateSessionData returns false and session figures stop changing.
        /// </summary>
        public bool StopUpdate { get; set; }

        public int Priority => 1;
        public PluginManager PluginManager { get; set; }
        public string AssemblyVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public float? AverageLapTime { get; private set; }

        public void Init(PluginManager pluginManager)
        {
            PluginManager = pluginManager;
            // The 5-second timeout and the JSON Accept header apply to every request sent through
            // this shared client.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Histories are emptied before the background tasks start, so the consumption loop
            // begins from empty lists.
            ClearAllHistories();
            // The path must be set before LoadConfiguration, which reads from it.
            LMURepairAndRefuelData.Path = PluginManager.GetCommonStoragePath("TordeRa.lmuDataPlugin.json");
            LoadConfiguration();

            // Started after configuration is loaded, so the loops see the configured timeout and
            // section flags.
            StartTask(ref _jsonDataTask, Lmu_GetJSonDataThread, "GetJSonDataThread");
            StartTask(ref _consumptionsTask, Lmu_CalculateConsumptionsThread, "CalculateConsumptionsThread");
            _sessionWorkerTask = Task.Run(() => SessionWorkerLoop(_ctsSession.Token));

            // Created stopped; DataUpdate starts and stops it as the game state changes.
            _weatherTimer = new System.Timers.Timer(TimerIntervalMs);
            _weatherTimer.Elapsed += async (s, e) =>
            {
                await FetchWeather();
            };

            // Weather properties are only set up if the section was enabled when Init ran.
            if (PluginSections.Weather)
            InitializeWeatherProperties();

            AddPropertyToSimHUB(pluginManager);
            SimHub.Logging.Current.Info("[TordeRa Fusion] Initialized. Version: " + this.AssemblyVersion);
        }

        private void LoadConfiguration()
        {
            // With no config file the timeout falls back to 300, and the section flags keep
            // whatever values they already hold.
            if (!File.Exists(LMURepairAndRefuelData.Path))
            {
                DataUpdateSettings.DataUpdateThreadTimeout = 300;
                return;
            }
            try
            {
                JObject config = JObject.Parse(File.ReadAllText(LMURepairAndRefuelData.Path));
                DataUpdateSettings.DataUpdateThreadTimeout = JsonObject.GetValue<int>(config, "DataUpdateThreadTimeout", 300);

                // A missing key yields null and the section defaults to true. A value that cannot
                // convert to bool throws into the catch, leaving earlier flags already set and
                // resetting the timeout to 300.
                PluginSections.Energy = config["Section_Energy"]?.Value<bool>() ?? true;
                PluginSections.Extended = config["Section_Extended"]?.Value<bool>() ?? true;
                PluginSections.GameInfos = config["Section_GameInfos"]?.Value<bool>() ?? true;
                PluginSections.Pit = config["Section_Pit"]?.Value<bool>() ?? true;
                PluginSections.PitMenu = config["Section_PitMenu"]?.Value<bool>() ?? true;
                PluginSections.TeamInfos = config["Section_TeamInfos"]?.Value<bool>() ?? true;
                PluginSections.VehicleInfos = config["Section_VehicleInfos"]?.Value<bool>() ?? true;
                PluginSections.TrackInfos = config["Section_TrackInfos"]?.Value<bool>() ?? true;
                PluginSections.Tyres = config["Section_Tyres"]?.Value<bool>() ?? true;
                PluginSections.VehicleCond = config["Section_VehicleCond"]?.Value<bool>() ?? true;
                PluginSections.Weather = config["Section_Weather"]?.Value<bool>() ?? true;
                PluginSections.Session = config["Section_Session"]?.Value<bool>() ?? true;
                PluginSections.TrackData = config["Section_TrackData"]?.Value<bool>() ?? true;
                PluginSections.PitStopEst = config["Section_PitStopEst"]?.Value<bool>() ?? true;
                PluginSections.RacePlayer = config["Section_RacePlayer"]?.Value<bool>() ?? true;
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error("LoadConfiguration: " + ex.Message);
                DataUpdateSettings.DataUpdateThreadTimeout = 300;
            }
        }

        private void ClearAllHistories()
        {
            _lapTimes.Clear();
            _energyConsumptions.Clear();
            _clearEnergyConsumptions.Clear();
            _fuelConsumptions.Clear();
            _fuelRatioAvg.Clear();
        }

        /// <summary>
        /// ref lets the caller's field receive the task handle. Exceptions thrown inside the action
        /// end up in the returned task, not in this catch.
        /// </summary>
        private void StartTask(ref Task task, Func<Task> action, string name)
        {
            try
            {
                task = Task.Run(action);
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error("Error starting task " + name + ": " + ex.Message);
            }
        }

        public void End(PluginManager pluginManager)
        {
            // The ended flags are raised before cancellation so they are already true when the
            // loops observe the cancel.
            CalculateConsumptionsIsEnded = GetJSonDataIsEnded = IsEnded = true;
            _ctsJsonData.Cancel();
            _ctsConsumptions.Cancel();
            _ctsSession.Cancel();
            _wsCts?.Cancel();

            // Each SafeWaitAsync gives up after 2 s, and the combined wait is capped at 3000 ms.
            // The Wait result is ignored, so shutdown continues even if a task hangs.
            Task.WhenAll(
                SafeWaitAsync(_jsonDataTask, "GetJSonDataTask"),
                SafeWaitAsync(_consumptionsTask, "CalculateConsumptionsTask"),
                SafeWaitAsync(_sessionWorkerTask, "SessionWorkerTask")).Wait(millisecondsTimeout: 3000);

            // A close handshake is only attempted on an open socket; it waits up to
            // TimerIntervalMs and swallows any error so disposal below still runs.
            if (_webSocket?.State == WebSocketState.Open)
            {
                try
                {
                    _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Plugin stopping", CancellationToken.None).Wait(TimerIntervalMs);
                }
                catch
                {
                }
            }
            _webSocket?.Dispose();
            _weatherTimer?.Stop();
            _weatherTimer?.Dispose();
            _httpClient?.Dispose();
            SimHub.Logging.Current.Info("[TordeRa Fusion] Plugin stopped.");
        }
        /// <summary>
        /// A null task returns at once. Task.WhenAny does not rethrow, so a faulted task counts as
        /// finished and is not logged here. Only a task still running after 2 s is reported.
        /// </summary>
        private async Task SafeWaitAsync(Task t, string name)
        {
            if (t == null) return;
            try
            {
                // attende al max 2s
                var completed = await Task.WhenAny(t, Task.Delay(2000));
                if (completed != t) // non ha terminato nel tempo dato
                    SimHub.Logging.Current.Info($"Task {name} could not be stopped cleanly.");
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error($"Error stopping task {name}: {ex.Message}");
            }
        }
        /// <summary>
        /// Returns null for the Windows Forms control; the WPF control below is used instead.
        /// </summary>
        public System.Windows.Forms.Control GetSettingsControl(PluginManager pluginManager) => null;

        public System.Windows.Controls.Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            if (this._settingsControlWpf == null)
            {
                this._settingsControlWpf = new SettingsControl();
                this._settingsControlWpf.AssemblyVersion = this.AssemblyVersion;
                // The control is its own DataContext, so its bindings resolve against its own
                // properties.
                this._settingsControlWpf.DataContext = this._settingsControlWpf;
            }
            return this._settingsControlWpf;
        }

        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            // Flags must be refreshed first because every Should* check below reads them.
            UpdateGameStateFlags(data);

            // Sets the reload flag only while it is false; nothing in this method clears it again.
            if (ShouldReloadSessionStaticInfo())
            {
                _loadSessionStaticInfoFromWS = true;
            }
            // ── DATA UPDATE ───────────────────────────────────────────────
            if (ShouldUpdateSessionData(data))
            {
                UpdateSessionData(pluginManager, data);
            }

            // ── WEATHER TIMER ─────────────────────────────────────────────
            bool shouldRunWeather = _gameRunning && !_gamePaused && !_gameReplay && _curGame == GameName;

            // _weatherTimerRunning prevents repeated Start calls. The stop branch does not check
            // the section flag, so a running timer still stops when play ends.
            if (shouldRunWeather && !_weatherTimerRunning && PluginSections.Weather)
            {
                _weatherTimer.Start();
                _weatherTimerRunning = true;
            }
            else if (!shouldRunWeather && _weatherTimerRunning)
            {
                _weatherTimer.Stop();
                _weatherTimerRunning = false;
            }
            if (shouldRunWeather && PluginSections.Weather)
            {
                // Falls back to "RACE" when NewData is null, then upper-cases it so later
                // comparisons are case-independent.
                _currentSession = data.NewData?.SessionTypeName ?? "RACE";
                _currentSession = _currentSession.ToUpperInvariant();
                _lastSessionTimeLeft = data.NewData?.SessionTimeLeft ?? TimeSpan.Zero;
                UpdateCurrentNode(_lastSessionTimeLeft);
            }

            // Car and track tracking run whenever NewData exists, even in menus or for other
            // games.
            if (data?.NewData != null)
            {
                UpdateCarTracking(data);
                UpdateTrackTracking(data);
            }

            if (ShouldRefreshSimHubProperties())
            {
                SetPropertiesInSimhub(pluginManager);
            }
        }

        // ── HELPERS ───────────────────────────────────────────────────────
        private void UpdateGameStateFlags(GameData data)
        {
            _curGame = data.GameName;
            _gameInMenu = data.GameInMenu;
            _gameRunning = data.GameRunning;
            _gamePaused = data.GamePaused;
            _gameReplay = data.GameReplay;

            // The session type comes from the previous sample, or "Unknown" when there is none.
            _sessionTypeName = data.OldData?.SessionTypeName ?? "Unknown";
        }

        private bool ShouldReloadSessionStaticInfo()
        {
            return _curGame == GameName && _gameRunning && _gameInMenu && !_loadSessionStaticInfoFromWS;
        }

        private bool ShouldUpdateSessionData(GameData data)
        {
            // Requires OldData because UpdateSessionData dereferences it without a null check.
            return _curGame == GameName && _gameRunning && !_gameInMenu && !_gamePaused && !_gameReplay && !StopUpdate && data.OldData != null;
        }

        private bool ShouldRefreshSimHubProperties()
        {
            // Once more than 200 ms have passed, the flag is raised and the timestamp resets. This
            // method never lowers the flag.
            if ((DateTime.Now - _lastUpdate).TotalMilliseconds > 200)
            {
                _needUpdateData = true;
                _lastUpdate = DateTime.Now;
            }
            return _needUpdateData;
        }

        private void UpdateSessionData(PluginManager pluginManager, GameData data)
        {
            var oldData = data.OldData;
            var newData = data.NewData;

            // Values are read from OldData, the previous sample, so they lag NewData by one
            // update.
            _isInPit = oldData.IsInPit;
            _carClass = oldData.CarClass;
            _carModel = oldData.CarModel;
            _carId = oldData.CarId;

            if (PluginSections.Extended)
            {
                // Each raw telemetry read is followed by its Update* call, which consumes the
                // freshly stored field.
                _mFrontAntiSway = PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.PlayerNativeTelemetry.mFrontAntiSway");
                _mRearAntiSway = PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.PlayerNativeTelemetry.mRearAntiSway");
                UpdateAntisway();
                _mMotorMap = PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.PlayerNativeTelemetry.mMotorMap");
                UpdateMotormap();
                _mMigration = PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.PlayerNativeTelemetry.mMigration");
                UpdateBrakemig();

                // Formatted with no decimals, so 56.4 becomes "56".
                LMURepairAndRefuelData.VM_BRAKE_BALANCE = oldData.BrakeBias.ToString("0");
                LMURepairAndRefuelData.VM_ANTILOCKBRAKESYSTEMMAP = oldData.ABSLevel;
                LMURepairAndRefuelData.VM_TRACTIONCONTROLMAP = oldData.TCLevel;
                LMURepairAndRefuelData.VM_TRACTIONCONTROLPOWERCUTMAP = ConvertToInt(PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.PlayerNativeTelemetry.mTCCut"));
                LMURepairAndRefuelData.VM_TRACTIONCONTROLSLIPANGLEMAP = ConvertToInt(PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.PlayerNativeTelemetry.mTCSlip"));
            }

            // The same per-lap fuel figure is published here and used below to compute the fuel
            // needed until the end.
            LMURepairAndRefuelData.FuelLiterPerLap = _fuelCons;
            _bestLap = (float)oldData.BestLapTime.TotalSeconds;
            float allTime = (float)oldData.AllTimeBest.TotalSeconds;
            // Uses the session best when it is positive, otherwise the all-time best, which may
            // also be 0.
            _bestLapTime = (_bestLap > 0f) ? _bestLap : allTime;
            _sessionTimeLeftInSeconds = (float)oldData.SessionTimeLeft.TotalSeconds;
            _shFuelConsumptionValue = _fuelCons;
            _averageLapTime = Math.Round(UpdateAndGetAverageLapTime(data), 3);
            // Prefers the average lap time, then the best lap, otherwise 0. Example: 1800 s left
            // with a 120 s average gives 15 laps; at 3.2 per lap that needs 48.
            _computedRemainLaps = _averageLapTime > 0.0
            ? _sessionTimeLeftInSeconds / (float)_averageLapTime
            : _bestLapTime > 0f
                ? _sessionTimeLeftInSeconds / _bestLapTime
                : 0f;
            _fuelNeededUntilEnd = _computedRemainLaps * _shFuelConsumptionValue;
            // Truncated toward zero, so a maximum of 74.9 is stored as 74.
            _maxFuel = (int)oldData.MaxFuel;
            _currentFuel = (float)oldData.Fuel;

            // Pit transitions are detected from the old and new samples before the session and lap
            // checks.
            UpdatePitFlags(oldData, newData);

            // A session change is handled before the lap check in the same call.
            if (IsSessionChanged(oldData, newData, data.SessionId))
            {
                ResetSessionData(data.SessionId, _sessionTimeLeftInSeconds);
            }
            if (IsNewLap(oldData, newData))
            {
                // Lap time is the drop in session time left since the last boundary. Example: 3600
                // at the previous boundary and 3490 now gives 110 s.
                _lastLapTime = (float)(_sessionTimeStamp - _sessionTimeLeftInSeconds);
                _sessionTimeStamp = _sessionTimeLeftInSeconds;
                _updateConsumptionFlag = true;
                _updateConsumptionDelayCounter = 10;
                // Validity is captured from OldData at the boundary, the sample that still belongs
                // to the finished lap.
                _isLapValid = oldData.IsLapValid;
                _lapInvalidated = oldData.LapInvalidated;
            }
        }

        /// <summary>
        /// IsInPit is compared through dynamic binding: a drop from old to new marks leaving the
        /// pit, and a rise marks entering it. Flags are only ever set here, never cleared.
        /// </summary>
        private void UpdatePitFlags(object oldData, object newData)
        {
            if (((dynamic)oldData).IsInPit > ((dynamic)newData).IsInPit)
                _outFromPitFlag = true;

            if (((dynamic)oldData).IsInPit < ((dynamic)newData).IsInPit)
                _inToPitFlag = true;
        }
    }
}
