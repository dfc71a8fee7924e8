/*
 * Runs the plug-in's background loops against the game's local REST and WebSocket endpoints.
 * Lmu_GetJSonDataThread polls dynamic game data and sets _needUpdateData after each successful
 * poll. Lmu_CalculateConsumptionsThread waits until _updateConsumptionFlag is raised for a new
 * lap, lets a short countdown pass, then reads the expected per-lap usage from the tire-management
 * reply and feeds the energy, fuel and lap-time histories. SessionWorkerLoop fetches session
 * settings, pit-stop estimates and track data about once a second, and it starts or cancels the
 * WebSocket that InitializeWebSocket connects and subscribes to live standings. The loops talk to
 * each other only through the shared fields.
 */
using GameReaderCommon;
using MahApps.Metro;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TordeRa.lmuDataPlugin
{
    public partial class LMU_TordeRaPlugin : IPlugin, IDataPlugin, IWPFSettings
    {
        /// <summary>
        /// True when the session type name changes, when IsSessionRestart flips, or when the id
        /// differs from the stored _sessionId. Both data arguments are dynamic, so these members
        /// are resolved at run time and a missing one throws.
        /// </summary>
        private bool IsSessionChanged(dynamic oldData, dynamic newData, Guid newSessionId)
        {
            return oldData.SessionTypeName != newData.SessionTypeName ||
                   oldData.IsSessionRestart != newData.IsSessionRestart ||
                   !newSessionId.Equals(_sessionId);
        }

        /// <summary>
        /// The fuel ratios are set back to the configured FuelRatio, not to 0. That is the same
        /// fallback the consumption loop uses when it cannot compute a ratio. The method ends with
        /// ClearAllHistories.
        /// </summary>
        private void ResetSessionData(Guid newSessionId, float sessionTimeLeft)
        {
            _sessionId = newSessionId;
            _lastLapTime = 0;
            _sessionTimeStamp = sessionTimeLeft;

            // Reset consumption related properties
            LMURepairAndRefuelData.EnergyPerLastLapP = 0;
            LMURepairAndRefuelData.EnergyPerLastLap = 0;
            LMURepairAndRefuelData.EnergyPerLast5Lap = 0;
            LMURepairAndRefuelData.EnergyPerLast5ClearLap = 0;
            LMURepairAndRefuelData.ComputedFuelRatioLastLap = LMURepairAndRefuelData.FuelRatio;
            LMURepairAndRefuelData.ComputedFuelRatio_Last5Lap = LMURepairAndRefuelData.FuelRatio;

            ClearAllHistories();
        }

        /// <summary>
        /// The second condition means that after ResetSessionData zeroes EnergyPerLastLapP, and
        /// while no computation is pending, a computation is asked for without waiting for the lap
        /// counter to rise.
        /// </summary>
        private bool IsNewLap(dynamic oldData, dynamic newData)
        {
            return oldData.CurrentLap < newData.CurrentLap ||
                  (LMURepairAndRefuelData.EnergyPerLastLapP == 0 && !_updateConsumptionFlag);
        }

        /// <summary>
        /// With HISTORY_SIZE 5, values 1 to 5 go to indices 0 to 4 and leave index 4. The sixth
        /// value moves the index to (4 + 1) % 5 = 0 and overwrites the oldest value. If a list has
        /// been emptied, the first branch takes the index from Count, so a stale index does no
        /// harm.
        /// </summary>
        private void AddOrUpdateCircularList<T>(List<T> list, ref int index, T value)
        {
            if (list.Count < LMUConstants.HISTORY_SIZE)
            {
                list.Add(value);
                index = list.Count - 1;
            }
            else
            {
                index = (index + 1) % LMUConstants.HISTORY_SIZE;
                list[index] = value;
            }
        }

        private async Task Lmu_CalculateConsumptionsThread()
        {
            try
            {
                await Task.Delay(500, _ctsConsumptions.Token);

                while (!IsEnded && !_ctsConsumptions.IsCancellationRequested)
                {
                    if (!_gameRunning || _gameInMenu || _gamePaused || _gameReplay || _curGame != GameName)
                    {
                        await Task.Delay(500, _ctsConsumptions.Token);
                        continue;
                    }

                    if (!PluginSections.Energy)
                    {
                        await Task.Delay(500, _ctsConsumptions.Token);
                        continue;
                    }

                    if (!_updateConsumptionFlag)
                    {
                        await Task.Delay(500, _ctsConsumptions.Token);
                        continue;
                    }

                    // ResetConsumptionFlags sets this to 10, so it counts down through 10 to 0
                    // with a 500 ms wait each time. That gives 11 waits, about 5.5 s, before the
                    // request is made at -1.
                    if (_updateConsumptionDelayCounter >= 0)
                    {
                        _updateConsumptionDelayCounter--;
                        await Task.Delay(500, _ctsConsumptions.Token);
                    }
                    else
                    {
                        try
                        {
                            // The continue skips the trailing delay, but the flag has just been
                            // cleared, so the next pass sleeps in the check above.
                            var (pathJson, isValid) = await SafeGetStringWithStatusAsync(UrlTireManagement).ConfigureAwait(false);
                            if (!isValid)
                            {
                                ResetConsumptionFlags();
                                continue;
                            }

                            var json = SafeParse(pathJson);
                            var expectedUsage = JsonObject.GetObject(json, "expectedUsage");
                            // An empty or missing expectedUsage object has no values, so the lap
                            // is dropped rather than stored as -1 defaults.
                            if (!expectedUsage.HasValues)
                            {
                                ResetConsumptionFlags();
                                continue;
                            }

                            _fuelCons = JsonObject.GetValue<float>(expectedUsage, "fuelConsumption", -1f);
                            var fuelFrac = JsonObject.GetValue<double>(expectedUsage, "fuelFractionPerLap", -1);
                            var energyFrac = JsonObject.GetValue<double>(expectedUsage, "virtualEnergyFractionPerLap", -0.01);
                            var energyPerLap = JsonObject.GetValue<float>(expectedUsage, "virtualEnergyConsumption", -1f);
                            // This is the per-lap energy as a percentage of the tank; for example
                            // 4.2 of a 120 maximum gives 3.5. It is -1 while the maximum is
                            // unknown.
                            var energy = LMURepairAndRefuelData.MaxVirtualEnergy > 0
                                ? (energyPerLap / LMURepairAndRefuelData.MaxVirtualEnergy) * 100f
                                : -1f;

                            _computedFuelRatioLastLap = (energyFrac > 0 && _fuelCons > 0f) ?
                                (_fuelCons / (float)energyFrac) / 100 :
                                LMURepairAndRefuelData.FuelRatio;

                            UpdateFuelAndEnergyData(_fuelCons, fuelFrac, energyFrac, energy);

                            AddOrUpdateCircularList(_energyConsumptions, ref _energyCurrentIndex, (float)energy);
                            AddOrUpdateCircularList(_fuelRatioAvg, ref _fuelRatioCurrentIndex, _computedFuelRatioLastLap);

                            // The three histories below are always written together, so as long as
                            // they are also emptied together, their write indexes stay equal.
                            if (_isLapValid && !_lapInvalidated && !_outFromPitFlag && !_inToPitFlag && _isInPit == 0)
                            {
                                AddOrUpdateCircularList(_clearEnergyConsumptions, ref _clearEnergyCurrentIndex, (float)energy);
                                AddOrUpdateCircularList(_fuelConsumptions, ref _fuelCurrentIndex, _fuelCons);
                                AddOrUpdateCircularList(_lapTimes, ref _lapTimeCurrentIndex, _lastLapTime);
                            }
                        }
                        catch (Exception ex)
                        {
                            SimHub.Logging.Current.Error($"Lmu_CalculateConsumptionsThread: {ex.Message}");
                        }

                        // This also runs after an exception, so a failing request waits for the
                        // next lap's flag instead of repeating every 500 ms.
                        ResetConsumptionFlags();
                        await Task.Delay(500, _ctsConsumptions.Token);
                    }
                }
            }
            catch (TaskCanceledException)
            {
                SimHub.Logging.Current.Info("Lmu_CalculateConsumptionsThread canceled.");
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error("Unhandled in Lmu_CalculateConsumptionsThread: " + ex.Message);
            }
        }

        /// <summary>
        /// Called after every attempt, whether it succeeded, was rejected or threw. The pit in and
        /// out flags are cleared here so that they only apply to the lap just processed.
        /// </summary>
        private void ResetConsumptionFlags()
        {
            _updateConsumptionFlag = false;
            _updateConsumptionDelayCounter = 10;
            _outFromPitFlag = false;
            _inToPitFlag = false;
        }

        /// <summary>
        /// Fractions come in as 0..1 and are stored as percentages; for example, fuelFrac 0.0345
        /// becomes 3.45. The energy argument is already a percentage, so it is only rounded. A
        /// computed ratio of 0.01 or less is replaced by FuelRatio.
        /// </summary>
        private void UpdateFuelAndEnergyData(float fuelCons, double fuelFrac, double energyFrac, double energy)
        {
            LMURepairAndRefuelData.FuelFractionPerLap = (float)Math.Round(fuelFrac * 100, 4);
            LMURepairAndRefuelData.VirtualEnergyFractionPerLap = Math.Round(energyFrac * 100, 6);
            LMURepairAndRefuelData.EnergyPerLastLapP = Math.Round(energy, 6);
            LMURepairAndRefuelData.ComputedFuelRatioLastLap = _computedFuelRatioLastLap > 0.01F ?
                (float)Math.Round(_computedFuelRatioLastLap, 2) : LMURepairAndRefuelData.FuelRatio;
            _fuelConsumption = fuelCons;
        }


        private async Task Lmu_GetJSonDataThread()
        {
            try
            {
                await Task.Delay(100, _ctsJsonData.Token);

                while (!IsEnded && !_ctsJsonData.IsCancellationRequested)
                {
                    if (_gameRunning && !_gamePaused && !_gameReplay && _curGame == GameName)
                    {
                        try
                        {
                            if (_loadSessionStaticInfoFromWS)
                            {
                                await LoadSessionStaticInfo();
                                _loadSessionStaticInfoFromWS = false;
                            }

                            await LoadDynamicGameData();

                            // Set only when both loads complete without throwing; a failed poll
                            // leaves the flag as it was.
                            _needUpdateData = true;
                        }
                        catch (Exception ex)
                        {
                            SimHub.Logging.Current.Error($"Lmu_GetJSonDataThread: {ex}");
                        }
                    }
                    // This delay also runs while the game is inactive, so the loop keeps ticking
                    // at the same interval.
                    await Task.Delay(DataUpdateSettings.DataUpdateThreadTimeout, _ctsJsonData.Token);
                }
            }
            catch (TaskCanceledException) { SimHub.Logging.Current.Info("Lmu_GetJSonDataThread canceled."); }
            catch (Exception ex) { SimHub.Logging.Current.Error("Unhandled in Lmu_GetJSonDataThread: " + ex.Message); }
        }

        /// <summary>
        /// The first delay and the delay at the end of each pass are outside the try block, so a
        /// cancellation there leaves the method as a cancelled task. A cancellation during a fetch
        /// ends the loop through the break.
        /// </summary>
        private async Task SessionWorkerLoop(CancellationToken token)
        {
            // Give the game 2s to boot (tokenable delay)
            await Task.Delay(2000, token).ConfigureAwait(false);

            // One-time initial fetch
            await TryInitialSessionDataFetch().ConfigureAwait(false);

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Takes one snapshot of the game name and running flag, so every check in this
                    // pass agrees even if another thread changes them.
                    var local = _curGame;
                    var gameRunning = _gameRunning;
                    var isActiveGame = gameRunning && local == GameName;

                    // WebSocket lifecycle
                    if (isActiveGame && !_wsConnected && PluginSections.RacePlayer)
                    {
                        // InitializeWebSocket later puts the listener task in _wsTask, so no new
                        // connection attempt starts while that listener is still running.
                        if (_wsTask == null || _wsTask.IsCompleted)
                            _wsTask = Task.Run(() => InitializeWebSocket());
                    }
                    // Cancelling _wsCts stops the listener, which was given that token.
                    if (!isActiveGame || !PluginSections.RacePlayer)
                    {
                        if (_wsConnected)
                        {
                            _wsConnected = false;
                            _wsCts?.Cancel();
                        }
                    }

                    // Quick idle cadence when game not active
                    if (!isActiveGame)
                    {
                        await Task.Delay(500, token).ConfigureAwait(false);
                        continue;
                    }

                    // Self-paced 1s minimum spacing
                    var now = DateTime.UtcNow;
                    if (now - _sessionLastUpdate < TimeSpan.FromSeconds(1))
                    {
                        await Task.Delay(100, token).ConfigureAwait(false);
                        continue;
                    }
                    _sessionLastUpdate = now;

                    // Fetches
                    if (PluginSections.Session)
                        await FetchSessionData().ConfigureAwait(false);

                    if (PluginSections.PitStopEst)
                        await FetchPitStopData().ConfigureAwait(false);

                    if (PluginSections.TrackData)
                        await FetchSessionTrackData().ConfigureAwait(false);

                    // Load track data if available
                    if (!string.IsNullOrWhiteSpace(_sessionTrackId) && _trackJsonData == null)
                        await LoadTrackData(_sessionTrackId, GameName.ToLowerInvariant()).ConfigureAwait(false);
                }
                catch (TaskCanceledException) { break; }
                catch (Exception ex) { SimHub.Logging.Current.Error("SessionWorkerLoop: " + ex.Message); }

                // Fixed 1s cadence (tokenable delay)
                await Task.Delay(TimerIntervalMs, token).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Runs once before the loop, whether or not the game is running. Each request passes an
        /// empty JObject as its fallback, and any error is logged only at Debug level.
        /// </summary>
        private async Task TryInitialSessionDataFetch()
        {
            try
            {
                if (PluginSections.Session)
                {
                    var sessionData = await SafeGetJsonDataAsync(
                        "http://localhost:6397/rest/sessions",
                        new JObject());
                    PopulateSessionProperties(sessionData);
                }

                if (PluginSections.TrackData)
                {
                    var jsonResult = await SafeGetJsonDataAsync(
                        "http://localhost:6397/rest/garage/UIScreen/SessionSetup",
                        new JObject());
                    PopulateSessionTrackProperties(jsonResult);
                }
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Debug("TryInitialSessionDataFetch: " + ex.Message);
            }
        }

        /// <summary>
        /// Waits 3 s first, and again on every retry, so failed attempts are about 13 s apart. Each
        /// retry awaits a recursive call, so the chain goes on until a connection succeeds or the
        /// game is no longer running.
        /// </summary>
        private async Task InitializeWebSocket()
        {
            await Task.Delay(3000);

            try
            {
                // The previous attempt's socket and token source are released before new ones
                // are made.
                _webSocket?.Dispose();
                _wsCts?.Dispose();
                _wsCts = new CancellationTokenSource();
                _webSocket = new ClientWebSocket();
                await _webSocket.ConnectAsync(new Uri("ws://localhost:6398/websocket/ui"), _wsCts.Token);
                // Set before subscribing, so if SendAsync throws, the catch block sets it back to
                // false.
                _wsConnected = true;

                byte[] subscribeMsg = Encoding.UTF8.GetBytes("{\"messageType\":\"SUB\",\"topic\":\"LiveStandings\"}");
                await _webSocket.SendAsync(new ArraySegment<byte>(subscribeMsg), WebSocketMessageType.Text, true, _wsCts.Token);

                // Replaces the connection task in _wsTask with the listener, which gets the same
                // token that SessionWorkerLoop cancels.
                _wsTask = Task.Run(() => WebSocketListener(_wsCts.Token));
            }
            catch
            {
                _wsConnected = false;
                if (_gameRunning && _curGame == GameName)
                {
                    await Task.Delay(10000);
                    await InitializeWebSocket();
                }
            }
        }
    }
}
