/*
 * Polls the game's local HTTP endpoints and copies the returned JSON into the
 * LMURepairAndRefuelData fields. LoadSessionStaticInfo fills mostly static details: garage setup
 * values, the scheduled session, and the track, car and team. LoadDynamicGameData fetches four
 * endpoints at once and passes the parsed objects to one handler per topic. Every request goes
 * through SafeGetStringWithStatusAsync, which never throws and returns a body plus a success flag;
 * on a failed request the loaders return early and keep earlier values. The handlers share the
 * cached pit-menu array _pitMenuJSONData, which is refreshed only while _pitStopUpdatePause is -1.
 */
using GameReaderCommon;
using log4net.Util;
using MahApps.Metro.Controls;
using Microsoft.CSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;


namespace TordeRa.lmuDataPlugin
{
    public partial class LMU_TordeRaPlugin : IPlugin, IDataPlugin, IWPFSettings
    {
        /// <summary>
        /// Returns the response body with a success flag instead of throwing. Every failure returns
        /// ("{}", false), so callers can parse the text safely and still tell a real empty object
        /// from a failed call by the flag. No cancellation token is passed, so how long a request
        /// may wait is left to how _httpClient is configured.
        /// </summary>
        private async Task<(string json, bool success)> SafeGetStringWithStatusAsync(string url)
        {
            try
            {
                using (var response = await _httpClient.GetAsync(url).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        // Silently skip 404 and 503, only warn for other errors
                        if (response.StatusCode != System.Net.HttpStatusCode.NotFound
                            && response.StatusCode != System.Net.HttpStatusCode.ServiceUnavailable)
                        {
                            // Only unexpected status codes are logged. 404 and 503 return quietly,
                            // so an endpoint that is not available yet does not flood the log on
                            // every poll.
                            SimHub.Logging.Current.Warn($"HTTP {(int)response.StatusCode} on {url}");
                        }
                        return ("{}", false);
                    }
                    string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // A successful response with a blank body still counts as success, but it is
                    // given as "{}" so SafeParse returns an empty object rather than logging a
                    // parse error.
                    return (string.IsNullOrWhiteSpace(content) ? "{}" : content, true);
                }
            }
            catch (HttpRequestException)
            {
                return ("{}", false); // connection failed
            }
            catch (TaskCanceledException)
            {
                return ("{}", false); // timeout
            }
            catch (Exception ex)
            {
                // This catch-all means the method's task never faults. Task.WhenAll callers can
                // therefore read .Result without handling exceptions.
                SimHub.Logging.Current.Warn($"HTTP unexpected error on {url}: {ex.Message}");
                return ("{}", false);
            }
        }

        /// <summary>
        /// Returns raw string or null. No semantic fallback.
        /// Use when you need to distinguish "not found" from actual content.
        /// </summary>
        private async Task<string> SafeGetStringRawAsync(string url)
        {
            // Unlike SafeGetStringWithStatusAsync, this method logs nothing and keeps no flag. Any
            // non-success status, exception or timeout gives null, while a successful empty body
            // is returned as is.
            try
            {
                // The token source cancels the request after five seconds, whatever timeout the
                // shared client has. The token is disposed together with the response once the
                // body has been read.
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5)))
                using (var response = await _httpClient.GetAsync(url, cts.Token).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode) return null;
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Deserializes JSON directly to a typed object using JsonConvert.DeserializeObject&lt;T&gt;.
        /// </summary>
        private async Task<T> SafeGetJsonDataAsync<T>(string url, T fallback)
        {
            string raw = await SafeGetStringRawAsync(url).ConfigureAwait(false);
            // Null (failed request) and blank bodies both skip deserialization and yield the
            // caller's fallback.
            if (string.IsNullOrWhiteSpace(raw)) return fallback;
            // Malformed JSON or a type mismatch throws inside JsonConvert. The catch below turns
            // that into the fallback instead of an exception.
            try { return JsonConvert.DeserializeObject<T>(raw); }
            catch { return fallback; }
        }

        /// <summary>
        /// JObject.Parse throws when the text is not valid JSON or its root is not an object, for
        /// example an array. Both cases are logged here and replaced by an empty JObject, so later
        /// lookups run against an object that simply lacks keys.
        /// </summary>
        private static JObject SafeParse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return new JObject();
            try
            {
                return JObject.Parse(json);
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Warn($"JSON parse error: {ex.Message}");
                return new JObject();
            }
        }

        #region Session

        /// <summary>
        /// Starts up to three loaders at the same time, each gated by the PluginSections flags that
        /// need its data. A disabled group is replaced by an already completed task, so WhenAll
        /// only waits for the requests that were actually issued.
        /// </summary>
        private async Task LoadSessionStaticInfo()
        {
            await Task.WhenAll(
                PluginSections.Extended ? LoadCarSetupOverview() : Task.CompletedTask,
                (PluginSections.GameInfos || PluginSections.Weather) ? LoadEventSessionInfo() : Task.CompletedTask,
                (PluginSections.TeamInfos || PluginSections.VehicleInfos || PluginSections.TrackInfos) ? LoadPlayerName() : Task.CompletedTask
            ).ConfigureAwait(false);
        }

        private async Task LoadCarSetupOverview()
        {
            var (content, ok) = await SafeGetStringWithStatusAsync(UrlCarSetup).ConfigureAwait(false);
            if (!ok)
            {
                // Returning before parsing leaves the three VM_ values as they were. A failed
                // request therefore never blanks them.
                return; // keep last known values
            }
            JObject parsed = SafeParse(content);
            JObject carSetup = JsonObject.GetObject(parsed, "carSetup");
            JObject garage = JsonObject.GetObject(carSetup, "garageValues");

            // SetGarageValue passes "" as the default for stringValue, so a key missing from a
            // successful response stores an empty string after Trim rather than keeping the old
            // value.
            SetGarageValue("VM_BRAKE_PRESSURE", v => LMURepairAndRefuelData.VM_BRAKE_PRESSURE = v.Trim(), garage);
            SetGarageValue("VM_FRONT_ANTISWAY", v => LMURepairAndRefuelData.VM_FRONT_ANTISWAY = v.Trim(), garage);
            SetGarageValue("VM_REAR_ANTISWAY", v => LMURepairAndRefuelData.VM_REAR_ANTISWAY = v.Trim(), garage);
        }

        private async Task LoadEventSessionInfo()
        {
            var (content, ok) = await SafeGetStringWithStatusAsync(UrlSessionsForEvent).ConfigureAwait(false);
            if (!ok)
            {
                return;
            }
            JObject parsed = SafeParse(content);
            JArray sessions = JsonObject.GetArray(parsed, "scheduledSessions");
            // Each scheduled session whose name equals _sessionTypeName, ignoring case, overwrites
            // RainChance and LengthTime. The loop does not break, so the last match wins; with no
            // match, the previous values stay.
            foreach (JObject s in sessions.OfType<JObject>())
            {
                if (string.Equals(JsonObject.GetValue<string>(s, "name", ""), _sessionTypeName, StringComparison.OrdinalIgnoreCase))
                {
                    LMURepairAndRefuelData.RainChance = JsonObject.GetValue<int>(s, "rainChance");
                    LMURepairAndRefuelData.LengthTime = JsonObject.GetValue<int>(s, "lengthTime");
                }
            }
        }

        private async Task LoadPlayerName()
        {
            // Both requests start before either is awaited, so they run at the same time.
            var tSession = SafeGetStringWithStatusAsync(UrlSessionInfo);
            var tLoading = SafeGetStringWithStatusAsync(UrlLoadingScreen);

            await Task.WhenAll(tSession, tLoading).ConfigureAwait(false);

            // Reading Result here does not block, because WhenAll has already finished and
            // SafeGetStringWithStatusAsync never faults.
            var (sessionContent, sessionOk) = tSession.Result;
            var (loadingContent, loadingOk) = tLoading.Result;

            // The driver name is updated on its own. A session-info success still applies when the
            // loading-screen request fails, and the reverse also holds.
            if (sessionOk)
            {
                JObject session = SafeParse(sessionContent);
                LMURepairAndRefuelData.Driver = JsonObject.GetValue<string>(session, "playerName", "Unknown");
            }

            if (!loadingOk)
            {
                return;
            }
            JObject loading = SafeParse(loadingContent);
            JObject track = JsonObject.GetObject(loading, "trackInfo");
            JObject car = JsonObject.GetObject(loading, "selectedCar");

            string trackLen = JsonObject.GetValue<string>(track, "trackLength");
            LMURepairAndRefuelData.GrandPrixName = JsonObject.GetValue<string>(track, "grandPrixName", "Unknown");
            LMURepairAndRefuelData.Location = JsonObject.GetValue<string>(track, "location", "Unknown");
            LMURepairAndRefuelData.OpeningYear = JsonObject.GetValue<string>(track, "openingYear", "Unknown");
            // A non-empty length gets a unit suffix, for example "13.6" becomes "13.6 Kms". A
            // missing or empty value becomes "Unknown".
            LMURepairAndRefuelData.TrackLength = !string.IsNullOrEmpty(trackLen) ? trackLen + " Kms" : "Unknown";
            LMURepairAndRefuelData.TrackName = JsonObject.GetValue<string>(track, "trackName", "Unknown");
            LMURepairAndRefuelData.TrackId = JsonObject.GetValue<string>(track, "id", "Unknown");
            LMURepairAndRefuelData.TrackLayout = JsonObject.GetValue<string>(track, "layoutName", "Unknown");
            LMURepairAndRefuelData.VehicleName = JsonObject.GetValue<string>(car, "desc", "Unknown");
            LMURepairAndRefuelData.VehicleClass = JsonObject.GetValue<string>(car, "fullPathTree", "Unknown");
            LMURepairAndRefuelData.VehicleNumber = JsonObject.GetValue<string>(car, "number", "Unknown");
            LMURepairAndRefuelData.VehicleId = JsonObject.GetValue<string>(car, "id", "Unknown");
            LMURepairAndRefuelData.VehicleEngine = JsonObject.GetValue<string>(car, "engine", "Unknown");
            LMURepairAndRefuelData.VehicleLiveryName = JsonObject.GetValue<string>(car, "liveryName", "Unknown");
            LMURepairAndRefuelData.VehicleManufacturer = JsonObject.GetValue<string>(car, "manufacturer", "Unknown");
            LMURepairAndRefuelData.TeamName = JsonObject.GetValue<string>(car, "fullTeam", "Unknown");
            LMURepairAndRefuelData.TeamHeadquarters = JsonObject.GetValue<string>(car, "teamHeadquarters", "Unknown");
            LMURepairAndRefuelData.TeamFounded = JsonObject.GetValue<string>(car, "teamFounded", "Unknown");
        }

        /// <summary>
        /// Looks up garageValues[key].stringValue, with "" as the fallback, and hands the text to
        /// the setter. This keeps each garage field assignment to a single line above.
        /// </summary>
        private void SetGarageValue(string key, Action<string> setter, JObject garageValues)
        {
            JObject obj = JsonObject.GetObject(garageValues, key);
            setter(JsonObject.GetValue<string>(obj, "stringValue", ""));
        }

        #endregion

        #region DataUpdate

        private async Task LoadDynamicGameData()
        {
            // When no section that uses dynamic data is enabled, the method returns before any
            // HTTP request is made.
            bool needsAnyData = PluginSections.Energy || PluginSections.Extended || PluginSections.GameInfos
                || PluginSections.Pit || PluginSections.PitMenu || PluginSections.TeamInfos
                || PluginSections.VehicleInfos || PluginSections.TrackInfos || PluginSections.Tyres
                || PluginSections.VehicleCond || PluginSections.Weather;

            if (!needsAnyData) { return; }

            var result = await FetchGameJsonData();
            // A null result means at least one of the four requests failed. Nothing below runs, so
            // every field from the last successful poll keeps its value.
            if (result == null) { return; }

            var (gameState, repairRefuel, tireMgmt, sessionInfo) = result.Value;

            // Order matters: HandlePitMenuAndInventory may refresh _pitMenuJSONData, and
            // HandleTyreData reads that array right after. It also reads TrackName, which
            // LoadPlayerName sets.
            HandlePitMenuAndInventory(tireMgmt, repairRefuel);
            HandleTyreData(tireMgmt);
            HandleGameAndWeatherInfo(gameState, sessionInfo, tireMgmt);
            HandleVirtualEnergyAndFuel(repairRefuel);
            HandleVehicleCondition(tireMgmt);
        }

        /// <summary>
        /// Fires all HTTP requests concurrently and waits for all to complete.
        /// If any fail, returns null so the caller can bail out cleanly.
        /// </summary>
        private async Task<(JObject, JObject, JObject, JObject)?> FetchGameJsonData()
        {
            var t0 = SafeGetStringWithStatusAsync(UrlGameState);
            var t1 = SafeGetStringWithStatusAsync(UrlRepairRefuel);
            var t2 = SafeGetStringWithStatusAsync(UrlTireManagement);
            var t3 = SafeGetStringWithStatusAsync(UrlSessionInfo);

            await Task.WhenAll(t0, t1, t2, t3).ConfigureAwait(false);

            var (gameJson, gameOk) = t0.Result;
            var (repairJson, repairOk) = t1.Result;
            var (tireJson, tireOk) = t2.Result;
            var (sessionJson, sessionOk) = t3.Result;

            // The result is all-or-nothing. Even one failed endpoint discards the other three
            // bodies, so handlers never mix fresh data with fallback "{}" objects.
            if (!gameOk || !repairOk || !tireOk || !sessionOk)
            {
                return null; // one or more requests failed — signal to caller
            }

            return (SafeParse(gameJson), SafeParse(repairJson), SafeParse(tireJson), SafeParse(sessionJson));
        }

        private void HandlePitMenuAndInventory(JObject tireManagement, JObject repairAndRefuel)
        {
            // While _pitStopUpdatePause is -1, the pit-menu snapshot is refreshed on every call. A
            // count of n instead holds the old array for n+1 calls: for example, 2 becomes 1, then
            // 0, then -1, and the fourth call refreshes again. The pit-menu fields below are still
            // recomputed from whichever array is held.
            if (_pitStopUpdatePause == -1)
            {
                _pitMenuJSONData = JsonObject.GetArray(JsonObject.GetObject(tireManagement, "pitMenu"), "pitMenu");
            }
            else
            {
                if (_pitStopUpdatePause == 0) { _pitStopUpdatePause = -1; }
                else { _pitStopUpdatePause--; }
            }

            JObject inventory = JsonObject.GetObject(tireManagement, "tireInventory");
            LMURepairAndRefuelData.MaxAvailableTires = JsonObject.GetValue<int>(inventory, "maxAvailableTires");
            LMURepairAndRefuelData.NewTires = JsonObject.GetValue<int>(inventory, "newTires");

            LMURepairAndRefuelData.PitStopLength = JsonObject.GetValue<float>(
                JsonObject.GetObject(repairAndRefuel, "pitStopLength"), "timeInSeconds");

            JObject pos = JsonObject.GetObject(tireManagement, "racePosition");
            LMURepairAndRefuelData.GapToFirstInClassLaps = JsonObject.GetValue<int>(pos, "gapToFirstInClassLaps");
            LMURepairAndRefuelData.GapToFirstInClassTime = JsonObject.GetValue<float>(pos, "gapToFirstInClassTime");
            LMURepairAndRefuelData.GapToLastInClassLaps = JsonObject.GetValue<int>(pos, "gapToLastInClassLaps");
            LMURepairAndRefuelData.GapToLastInClassTime = JsonObject.GetValue<float>(pos, "gapToLastInClassTime");
            LMURepairAndRefuelData.PosInClass = JsonObject.GetValue<int>(pos, "placeInClass");
            LMURepairAndRefuelData.PosOverall = JsonObject.GetValue<int>(pos, "placeOverall");

            LMURepairAndRefuelData.PassStopAndGo = GetPMCText(_pitMenuJSONData, PitMenuCategory.StopAndGo, "No");
            LMURepairAndRefuelData.PassStopAndGoValue = GetPMCValue(_pitMenuJSONData, PitMenuCategory.StopAndGo);
            LMURepairAndRefuelData.RepairDamage = GetPMCText(_pitMenuJSONData, PitMenuCategory.RepairState, "Unknown");

            // The fuel entry is read as text with "1.0" passed as the fallback. Text containing
            // "laps" is shown as is with a ratio of 0. Any other text is parsed as a ratio with
            // the invariant culture, so "0.85" gives 0.85 whatever the system locale. Unparsable
            // text gives 1, and PitMenuFuel is then "0".
            string fuelText = GetPMCText(_pitMenuJSONData, PitMenuCategory.Fuel, "1.0");
            if (fuelText.Contains("laps"))
            {
                LMURepairAndRefuelData.PitMenuFuel = fuelText;
                LMURepairAndRefuelData.FuelRatio = 0f;
            }
            else
            {
                LMURepairAndRefuelData.PitMenuFuel = "0";
                LMURepairAndRefuelData.FuelRatio = float.TryParse(fuelText, NumberStyles.Float, CultureInfo.InvariantCulture, out float fr) ? fr : 1f;
            }

            LMURepairAndRefuelData.PitMVirtualEnergy = GetPMCValue(_pitMenuJSONData, PitMenuCategory.Energy);
            LMURepairAndRefuelData.PitMVirtualEnergy_Text = GetPMCText(_pitMenuJSONData, PitMenuCategory.Energy, "Not Available");
            LMURepairAndRefuelData.Wing = GetPMCText(_pitMenuJSONData, PitMenuCategory.WingAngle, "0");
            LMURepairAndRefuelData.Grille = GetPMCText(_pitMenuJSONData, PitMenuCategory.RadiatorLevel, "Not Available");
            LMURepairAndRefuelData.ReplaceBrakes = GetPMCText(_pitMenuJSONData, PitMenuCategory.ReplaceBrakes, "Not Available");

            LMURepairAndRefuelData.FL_Tyre_NewPressure_kPa_Text = GetPMCText(_pitMenuJSONData, PitMenuCategory.TireFL, "Not Available");
            LMURepairAndRefuelData.FR_Tyre_NewPressure_kPa_Text = GetPMCText(_pitMenuJSONData, PitMenuCategory.TireFR, "Not Available");
            LMURepairAndRefuelData.RL_Tyre_NewPressure_kPa_Text = GetPMCText(_pitMenuJSONData, PitMenuCategory.TireRL, "Not Available");
            LMURepairAndRefuelData.RR_Tyre_NewPressure_kPa_Text = GetPMCText(_pitMenuJSONData, PitMenuCategory.TireRR, "Not Available");

            // The same conversion runs for each of the four corners. The kPa, bar and psi values
            // come back as out parameters, so each corner's three numbers always come from one
            // pit-menu entry.
            SetTyrePressureData(_pitMenuJSONData, PitMenuCategory.TireFL, out int fl_kpa, out float fl_bar, out float fl_psi);
            LMURepairAndRefuelData.FL_Tyre_NewPressure_kPa = fl_kpa;
            LMURepairAndRefuelData.FL_Tyre_NewPressure_Bar = fl_bar;
            LMURepairAndRefuelData.FL_Tyre_NewPressure_Psi = fl_psi;

            SetTyrePressureData(_pitMenuJSONData, PitMenuCategory.TireFR, out int fr_kpa, out float fr_bar, out float fr_psi);
            LMURepairAndRefuelData.FR_Tyre_NewPressure_kPa = fr_kpa;
            LMURepairAndRefuelData.FR_Tyre_NewPressure_Bar = fr_bar;
            LMURepairAndRefuelData.FR_Tyre_NewPressure_Psi = fr_psi;

            SetTyrePressureData(_pitMenuJSONData, PitMenuCategory.TireRL, out int rl_kpa, out float rl_bar, out float rl_psi);
            LMURepairAndRefuelData.RL_Tyre_NewPressure_kPa = rl_kpa;
            LMURepairAndRefuelData.RL_Tyre_NewPressure_Bar = rl_bar;
            LMURepairAndRefuelData.RL_Tyre_NewPressure_Psi = rl_psi;

            SetTyrePressureData(_pitMenuJSONData, PitMenuCategory.TireRR, out int rr_kpa, out float rr_bar, out float rr_psi);
            LMURepairAndRefuelData.RR_Tyre_NewPressure_kPa = rr_kpa;
            LMURepairAndRefuelData.RR_Tyre_NewPressure_Bar = rr_bar;
            LMURepairAndRefuelData.RR_Tyre_NewPressure_Psi = rr_psi;
        }

        private void HandleTyreData(JObject tireManagement)
        {
            // The wheel list is copied with ToList so the corners can be indexed 0 to 3.
            List<JToken> wheelInfo = JsonObject.GetArray(JsonObject.GetObject(tireManagement, "wheelInfo"), "wheelLocs").ToList();

            // With fewer than LMUConstants.TYRE_COUNT entries, the method returns before anything
            // is written, including compounds and optimal temperatures, so a partial response
            // cannot leave some corners updated and others stale.
            if (wheelInfo == null || wheelInfo.Count < LMUConstants.TYRE_COUNT)
            {
                return;
            }

            SetTyreCompoundAndChange(wheelInfo, _pitMenuJSONData, _carClass, LMURepairAndRefuelData.TrackName);

            // The entries are read by position: 0, 1, 2 and 3 are stored as FL, FR, RL and RR.
            float psiFL = JsonObject.GetValue<float>(wheelInfo[0] as JObject, "tirePressure");
            float psiFR = JsonObject.GetValue<float>(wheelInfo[1] as JObject, "tirePressure");
            float psiRL = JsonObject.GetValue<float>(wheelInfo[2] as JObject, "tirePressure");
            float psiRR = JsonObject.GetValue<float>(wheelInfo[3] as JObject, "tirePressure");

            LMURepairAndRefuelData.FL_TyrePressure = (int)Math.Round(psiFL);
            LMURepairAndRefuelData.FR_TyrePressure = (int)Math.Round(psiFR);
            LMURepairAndRefuelData.RL_TyrePressure = (int)Math.Round(psiRL);
            LMURepairAndRefuelData.RR_TyrePressure = (int)Math.Round(psiRR);

            // The raw tirePressure value is divided by 100 and rounded to two places, so 172.4
            // becomes 1.72 in the _Bar field. The field without a suffix holds the raw value
            // rounded to a whole number (172).
            LMURepairAndRefuelData.FL_TyrePressure_Bar = (float)Math.Round(psiFL / 100f, 2);
            LMURepairAndRefuelData.FR_TyrePressure_Bar = (float)Math.Round(psiFR / 100f, 2);
            LMURepairAndRefuelData.RL_TyrePressure_Bar = (float)Math.Round(psiRL / 100f, 2);
            LMURepairAndRefuelData.RR_TyrePressure_Bar = (float)Math.Round(psiRR / 100f, 2);

            // The psi fields scale the same raw value by LMUConstants.PsiConvert and round to two
            // decimals.
            LMURepairAndRefuelData.FL_TyrePressure_Psi = (float)Math.Round(psiFL * LMUConstants.PsiConvert, 2);
            LMURepairAndRefuelData.FR_TyrePressure_Psi = (float)Math.Round(psiFR * LMUConstants.PsiConvert, 2);
            LMURepairAndRefuelData.RL_TyrePressure_Psi = (float)Math.Round(psiRL * LMUConstants.PsiConvert, 2);
            LMURepairAndRefuelData.RR_TyrePressure_Psi = (float)Math.Round(psiRR * LMUConstants.PsiConvert, 2);

            JArray compounds = JsonObject.GetArray(JsonObject.GetObject(tireManagement, "optimalCompoundConditions"), "compounds");

            // Finds the first compound whose type matches, ignoring case, and reads its
            // optimalTemperature with -1 as the fallback. When no compound matches, FirstOrDefault
            // yields null, and that null is what GetValue receives.
            float GetOptimalTemp(string type)
            {
                return JsonObject.GetValue<float>(
                    compounds.OfType<JObject>().FirstOrDefault(r => string.Equals(JsonObject.GetValue<string>(r, "type", ""), type, StringComparison.OrdinalIgnoreCase)),
                    "optimalTemperature", -1f);
            }

            LMURepairAndRefuelData.OptimalCompoundConditionsSoft = GetOptimalTemp("Soft");
            LMURepairAndRefuelData.OptimalCompoundConditionsMedium = GetOptimalTemp("Medium");
            LMURepairAndRefuelData.OptimalCompoundConditionsHard = GetOptimalTemp("Hard");
            LMURepairAndRefuelData.OptimalCompoundConditionsWet = GetOptimalTemp("Wet");
        }

        private void HandleGameAndWeatherInfo(JObject gameState, JObject sessionInfo, JObject tireManagement)
        {
            LMURepairAndRefuelData.MultiStintState = JsonObject.GetValue<string>(gameState, "MultiStintState", "Unknown");
            LMURepairAndRefuelData.PitEntryDist = (float)Math.Round(JsonObject.GetValue<float>(gameState, "PitEntryDist", 0f), 2);
            LMURepairAndRefuelData.PitState = JsonObject.GetValue<string>(gameState, "PitState", "Unknown");
            LMURepairAndRefuelData.IsReplayActive = JsonObject.GetValue<bool>(gameState, "isReplayActive", false);
            LMURepairAndRefuelData.RaceFinished = JsonObject.GetValue<bool>(gameState, "raceFinished", false);

            float timeOfDayRaw = JsonObject.GetValue<float>(gameState, "timeOfDay", 0f);
            // The value is taken as seconds into the day and formatted as hours and minutes: 50400
            // gives "14:00". The format shows only the hours part of the TimeSpan, so 90000 (25 h)
            // gives "01:00". Zero or negative input gives "00:00".
            LMURepairAndRefuelData.TimeOfDay = timeOfDayRaw > 0f ? TimeSpan.FromSeconds(timeOfDayRaw).ToString(@"hh\:mm") : "00:00";

            JObject weather = JsonObject.GetObject(tireManagement, "currentWeather");
            // The weather values are read as fractions and stored as percentages with two
            // decimals: 0.357 becomes 35.7.
            LMURepairAndRefuelData.CloudCoverage = (float)Math.Round(JsonObject.GetValue<float>(weather, "cloudCoverage", 0f) * 100f, 2);
            LMURepairAndRefuelData.Humidity = (float)Math.Round(JsonObject.GetValue<float>(weather, "humidity", 0f) * 100f, 2);
            LMURepairAndRefuelData.LightLevel = (float)Math.Round(JsonObject.GetValue<float>(weather, "lightLevel", 0f) * 100f, 2);
            LMURepairAndRefuelData.RainIntensity = (float)Math.Round(JsonObject.GetValue<float>(weather, "rainIntensity", 0f) * 100f, 2);
            LMURepairAndRefuelData.Raining = (float)Math.Round(JsonObject.GetValue<float>(weather, "raining", 0f) * 100f, 2);

            // The temperatures are read as doubles and rounded to one decimal before being
            // narrowed to float, so 23.47 becomes 23.5.
            LMURepairAndRefuelData.AmbientTemp = (float)Math.Round(JsonObject.GetValue<double>(sessionInfo, "ambientTemp", 0f), 1);
            LMURepairAndRefuelData.TrackTemp = (float)Math.Round(JsonObject.GetValue<double>(sessionInfo, "trackTemp", 0f), 1);

            // Wetness is turned into a percentage before it is classified, so the thresholds below
            // are in percent.
            float wetnessValue = JsonObject.GetValue<float>(sessionInfo, "averagePathWetness") * 100f;
            LMURepairAndRefuelData.TrackWetness = (float)Math.Round(wetnessValue, 2);

            string[] wetnessLabels = { "Dry", "Damp", "Slightly wet", "Wet", "Very wet", "Extremely wet" };
            float[] wetnessThresholds = { 0.5f, 7.5f, 17.5f, 40f, 70f, 100f };
            LMURepairAndRefuelData.TrackWetness_Text = "Unknown";
            // The first threshold that the value does not exceed picks the label. For example, 12
            // is above 0.5 and 7.5 but at most 17.5, so it is "Slightly wet". Negative values fall
            // into "Dry". Values above 100 and NaN match nothing and keep "Unknown".
            for (int i = 0; i < wetnessThresholds.Length; i++)
            {
                if (wetnessValue <= wetnessThresholds[i])
                {
                    LMURepairAndRefuelData.TrackWetness_Text = wetnessLabels[i];
                    break;
                }
            }
        }

        #endregion
    }
}
