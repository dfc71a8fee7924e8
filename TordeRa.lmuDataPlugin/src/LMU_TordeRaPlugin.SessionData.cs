/*
 * Feeds SimHub properties with live session data from a local REST and WebSocket service and with
 * per-track and per-car JSON files. A WebSocket receive loop joins each message from its frames,
 * keeps only "LiveStandings" messages, and writes the player's finish status and penalty counts.
 * Polling methods fetch weather, session, pit-stop and session-setup JSON; weather is split into
 * five nodes at the quarters of the session, and GetWeatherData resolves property names such as
 * "Weather.NODE_25_Humidity" against the stored weather object. Per-frame car and track tracking
 * clear their state when the car, track or game changes. They reuse an in-memory cache, or else
 * start one background load that reads a local file under ApplicationData or downloads it and
 * saves it, with a 15 second retry after failure. Every output goes through SetDataField, which
 * stores the value in _dataFields and registers each SimHub property once through EnsureProperty.
 */
using GameReaderCommon;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TordeRa.lmuDataPlugin
{
    public partial class LMU_TordeRaPlugin : IPlugin, IDataPlugin, IWPFSettings
    {
        /// <summary>
        /// Listener class for Receive-Loop: Sets Standings-Data from JSON.
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        private async Task WebSocketListener(CancellationToken token)
        {
            // The 64 KB buffer is reused for every frame; a larger message arrives in several
            // frames and is joined in the MemoryStream below.
            byte[] buffer = new byte[65536];

            // The loop runs until the token is cancelled or _wsConnected is cleared, which happens
            // here on a socket that is no longer Open or on a Close frame.
            while (!token.IsCancellationRequested && _wsConnected)
            {
                try
                {
                    // This is checked before every receive, so the loop ends instead of calling
                    // ReceiveAsync on a socket that has left the Open state.
                    if (_webSocket.State != WebSocketState.Open)
                    {
                        _wsConnected = false;
                        break;
                    }

                    using (var ms = new MemoryStream())
                    {
                        WebSocketReceiveResult result;

                        // Frames are read until EndOfMessage so that a split message is parsed
                        // whole; for example, a 150 KB message needs at least three reads of the
                        // 64 KB buffer.
                        do
                        {
                            result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), token);

                            // A Close frame leaves this inner loop with _wsConnected false, and
                            // the check after it then leaves the outer loop too, so any partial
                            // message is discarded.
                            if (result.MessageType == WebSocketMessageType.Close)
                            {
                                _wsConnected = false;
                                break;
                            }

                            ms.Write(buffer, 0, result.Count);

                        } while (!result.EndOfMessage);

                        if (!_wsConnected)
                            break;

                        // Decoding only after all the bytes are joined keeps multi-byte UTF-8
                        // characters intact when they are split across frames.
                        string message = Encoding.UTF8.GetString(ms.ToArray());

                        await ProcessWebSocketMessage(message);
                    }
                }
                catch (TaskCanceledException)
                {
                    // Any other exception, including another cancellation type, falls through to
                    // the empty catch below; the while condition then ends the loop once the token
                    // is cancelled or the flag is cleared.
                    break;
                }
                catch
                {
                    // Ignore transient WebSocket read errors.
                }
            }
        }

        /// <summary>
        /// Update the received data with data of the driver.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private async Task ProcessWebSocketMessage(string message)
        {
            // Messages are dropped unless the RacePlayer section is on and the plugin's own game
            // is running live (not in a replay); unlike the weather path, a pause does not stop
            // processing.
            if (!PluginSections.RacePlayer)
                return;

            if (!_gameRunning || _gameReplay || _curGame != this.GameName)
                return;

            try
            {
                JObject jsonObj = JObject.Parse(message);
                // Only "LiveStandings" messages with a non-empty array body go on; every other
                // topic is ignored.
                string topic = jsonObj["topic"]?.ToString();

                if (topic != "LiveStandings")
                    return;

                JArray standings = jsonObj["body"] as JArray;
                if (standings == null || standings.Count == 0)
                    return;

                // 🔥 Sortiere Standings nach Position (wichtig!)
                var sortedStandings = standings
                    .Cast<JObject>()
                    .OrderBy(d => d["position"]?.ToObject<int>() ?? int.MaxValue)
                    .ToList();

                // Entries without a position sort last through int.MaxValue. A body entry that is
                // not an object makes Cast throw, and the empty catch then drops the whole
                // message.
                await UpdatePlayerDataFromWebSocket(sortedStandings);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Get the Driver data from received Standings-Data and match to properties.
        /// </summary>
        /// <param name="sortedStandings"></param>
        /// <returns></returns>
        private async Task UpdatePlayerDataFromWebSocket(List<JObject> sortedStandings)
        {
            // Only the first entry flagged as the player is used. Because the list is sorted, that
            // is the best-placed entry if more than one carries the flag.
            foreach (var driver in sortedStandings)
            {
                if (driver["player"]?.ToObject<bool?>() == true)
                {
                    // A missing finishStatus is written as an empty string, not as "No Data".
                    string finishStatus = driver["finishStatus"]?.ToString() ?? "";
                    SetDataField("Race.Player.FinishStatus", finishStatus);

                    // The penalty fields are written only when a penalties object is present;
                    // otherwise their last values stay in _dataFields. A missing or null count
                    // becomes "0".
                    if (driver["penalties"] is JObject penalties)
                    {
                        SetDataField("Race.Player.Penalties.DT", (penalties["DT"]?.ToObject<int?>() ?? 0).ToString());
                        SetDataField("Race.Player.Penalties.SG", (penalties["SG"]?.ToObject<int?>() ?? 0).ToString());
                        SetDataField("Race.Player.Penalties.TIME", (penalties["TIME"]?.ToObject<int?>() ?? 0).ToString());
                    }

                    break; // player found -> done
                }
            }

            // Nothing before this awaits, so the whole method completes synchronously on the
            // caller.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Initializes all Weatherproperties from the _weatherNodes, _weatherMetrics and other properties.
        /// </summary>
        private void InitializeWeatherProperties()
        {
            // One numeric and one "Str" property are registered for each node and metric pair. For
            // example, node NODE_25 and metric Humidity give Weather.NODE_25_Humidity and
            // Weather.NODE_25_HumidityStr, which are the names GetWeatherData later splits apart.
            foreach (var node in _weatherNodes)
            {
                foreach (var metric in _weatherMetrics)
                {
                    EnsureProperty("Weather." + node + "_" + metric, 0.0);
                    EnsureProperty("Weather." + node + "_" + metric + "Str", "");
                }
            }

            // The session length is registered with an int default, while the duration and node
            // values use doubles, matching the types GetWeatherData returns.
            EnsureProperty("Weather.CurrentSessionLengthMinutes", 0);
            EnsureProperty("Weather.CurrentNodeDurationMinutes", 0.0);
            EnsureProperty("Weather.CurrentNodeName", "");

            foreach (var metric in _weatherMetrics)
            {
                // The CURRENTNODE_ properties mirror the metrics of whichever node
                // UpdateCurrentNode last selected.
                EnsureProperty("Weather.CURRENTNODE_" + metric, 0.0);
                EnsureProperty("Weather.CURRENTNODE_" + metric + "Str", "");
            }

            // No TimeUntil property exists for START, because GetTimeUntilNode would give 0 for
            // it.
            EnsureProperty("Weather.TimeUntil_NODE_25", 0.0);
            EnsureProperty("Weather.TimeUntil_NODE_50", 0.0);
            EnsureProperty("Weather.TimeUntil_NODE_75", 0.0);
            EnsureProperty("Weather.TimeUntil_FINISH", 0.0);
        }

        /// <summary>
        /// Fetches the Weatherdata of the session and matches the _weatherData to the session specific data.
        /// </summary>
        /// <returns></returns>
        private async Task FetchWeather()
        {
            // When the game is not running, is paused, is a replay or is another game, nothing is
            // fetched, and _weatherData and the session length keep their last values.
            if (!_gameRunning || _gamePaused || _gameReplay || _curGame != this.GameName) return;

            try
            {
                string weatherJson = await _httpClient.GetStringAsync("http://localhost:6397/rest/sessions/weather");
                JObject root = JObject.Parse(weatherJson);
                // The weather JSON is keyed by session name. When the current session is absent,
                // an empty JObject is stored, so later lookups find no tokens and return defaults.
                _weatherData = root[_currentSession] as JObject ?? new JObject();

                // A second request supplies the session length: the first scheduled session whose
                // name matches the current session is used.
                string sessionsJson = await _httpClient.GetStringAsync(UrlSessionsForEvent);
                JObject sessionsRoot = JObject.Parse(sessionsJson);
                JArray scheduledSessions = sessionsRoot["scheduledSessions"] as JArray;

                if (scheduledSessions != null)
                {
                    foreach (JToken session in scheduledSessions)
                    {
                        string sessionName = session["name"]?.ToString() ?? "";

                        if (IsMatchingSessionName(sessionName, _currentSession))
                        {
                            // If no scheduled session matches, _currentSessionLengthMinutes keeps
                            // its previous value, because the loop ends without assigning it.
                            _currentSessionLengthMinutes = session["lengthTime"]?.ToObject<int>() ?? 0;
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any HTTP or parse failure is only logged. If only the second request failed,
                // _weatherData has already been replaced by then.
                SimHub.Logging.Current.Error("FetchWeather: " + ex.Message);
            }
        }

        /// <summary>
        /// Updates the _currentNode depending on the session time left.
        /// </summary>
        /// <param name="sessionTimeLeft"></param>
        private void UpdateCurrentNode(TimeSpan sessionTimeLeft)
        {
            // Without a known length every call reports START, which also keeps the division below
            // from using a zero total.
            if (_currentSessionLengthMinutes <= 0) { _currentNode = "START"; return; }

            double total = _currentSessionLengthMinutes * 60.0;
            // Elapsed time is clamped to the range 0 to total: a time left above the session
            // length gives 0, and a negative time left gives the full total.
            double elapsed = Math.Max(0, Math.Min(total, total - sessionTimeLeft.TotalSeconds));
            double progress = elapsed / total;

            // For example, in a 60 min session with 40 min left, elapsed is 1200 s of 3600 s, so
            // progress is 0.333 and the node is NODE_25. FINISH is chosen only when the time left
            // is 0 or below.
            if (progress < 0.25) _currentNode = "START";
            else if (progress < 0.50) _currentNode = "NODE_25";
            else if (progress < 0.75) _currentNode = "NODE_50";
            else if (progress < 1.00) _currentNode = "NODE_75";
            else _currentNode = "FINISH";
        }

        /// <summary>
        /// Returns the weatherdata depend on the input name.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private object GetWeatherData(string name)
        {
            // Names are accepted with or without the "Weather." prefix.
            if (name.StartsWith("Weather."))
                name = name.Substring("Weather.".Length);

            // A "Str" suffix selects a string result. Each fallback below returns "" for Str names
            // and 0.0 otherwise, matching the defaults that InitializeWeatherProperties registers.
            bool isStr = name.EndsWith("Str");

            // Outside a live session of this game, every weather value reads as zero or empty
            // rather than as stale data.
            if (!_gameRunning || _gamePaused || _gameReplay || _curGame != this.GameName)
                return isStr ? (object)"" : 0.0;

            if (name == "CurrentSessionLengthMinutes") return _currentSessionLengthMinutes;
            // The five nodes (START, 25, 50, 75, FINISH) mark the quarters of the session, so the
            // current node lasts a quarter: a 60 min session gives 15.0 minutes per node.
            if (name == "CurrentNodeDurationMinutes") return _currentSessionLengthMinutes / 4.0;
            if (name == "CurrentNodeName") return _currentNode;

            // For example, "TimeUntil_NODE_50" becomes GetTimeUntilNode("NODE_50").
            if (name.StartsWith("TimeUntil_"))
                return GetTimeUntilNode(name.Substring("TimeUntil_".Length));

            // This is handled before the general parse because "CURRENTNODE_Humidity" would
            // otherwise split into a node key of CURRENTNODE.
            if (name.StartsWith("CURRENTNODE_"))
                return GetCurrentNodeMetric(name, isStr);

            if (_weatherData == null) return isStr ? (object)"" : 0.0;

            // The three characters of "Str" are cut off, so "NODE_25_HumidityStr" becomes
            // "NODE_25_Humidity".
            string cleanName = isStr ? name.Substring(0, name.Length - 3) : name;

            string[] parts = cleanName.Split('_');
            // A name without an underscore has no node and metric pair, so it gets the default.
            if (parts.Length < 2) return isStr ? (object)"" : 0.0;

            // NODE_25_Humidity -> nodeKey = NODE_25, metricKey = Humidity
            string nodeKey = (parts[0] == "NODE" && parts.Length >= 3) ? parts[0] + "_" + parts[1] : parts[0];
            // For other nodes, such as START_Temperature, the first part is the node and the rest
            // is the metric. Metric names that contain underscores are joined back together in
            // both branches.
            string metricKey = (parts[0] == "NODE" && parts.Length >= 3)
                ? string.Join("_", parts, 2, parts.Length - 2)
                : string.Join("_", parts, 1, parts.Length - 1);

            // The value is found as _weatherData[node][metric]; if either level is missing, the
            // default is returned.
            JToken token = _weatherData[nodeKey]?[metricKey];
            if (token == null) return isStr ? (object)"" : 0.0;

            // The numeric result comes from currentValue, and a missing currentValue gives 0.0;
            // the string result comes from stringValue.
            if (!isStr) return Convert.ToDouble(token["currentValue"] ?? 0.0);
            return token["stringValue"]?.ToString() ?? "";
        }

        /// <summary>
        /// Get the Data of the _currentNode from the _weatherData.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="isString"></param>
        /// <returns></returns>
        private object GetCurrentNodeMetric(string name, bool isString)
        {
            // An empty current node name also gives the default, because there is no node to look
            // in.
            if (_weatherData == null || string.IsNullOrEmpty(_currentNode))
                return isString ? (object)"" : 0.0;

            // The prefix is removed, and for string names the trailing "Str" as well; for example,
            // "CURRENTNODE_HumidityStr" becomes "Humidity".
            string metric = isString
                ? name.Substring("CURRENTNODE_".Length, name.Length - "CURRENTNODE_".Length - 3)
                : name.Substring("CURRENTNODE_".Length);

            JToken metricToken = _weatherData[_currentNode]?[metric];

            if (metricToken == null)
                return isString ? (object)"" : 0.0;

            if (!isString)
                return metricToken["currentValue"]?.ToObject<double>() ?? 0.0;

            return metricToken["stringValue"]?.ToString() ?? "";
        }

        /// <summary>
        /// Calculates the time to drive until the desired node.
        /// </summary>
        /// <param name="nodeName"></param>
        /// <returns></returns>
        private double GetTimeUntilNode(string nodeName)
        {
            // Both a known session length and a positive time left are needed, so the result is 0
            // before the length is known and after the session ends.
            if (_currentSessionLengthMinutes <= 0 || _lastSessionTimeLeft.TotalMinutes <= 0)
                return 0.0;

            // Any other name, START included, maps to a fraction of 0, so the result is 0 once any
            // time has elapsed.
            double nodeTotal = nodeName == "NODE_25" ? 0.25 :
                               nodeName == "NODE_50" ? 0.50 :
                               nodeName == "NODE_75" ? 0.75 :
                               nodeName == "FINISH" ? 1.0 : 0.0;

            // For example, in a 60 min session with 40 min left, 20 min have elapsed. NODE_50 then
            // gives 30 − 20 = 10 min, and NODE_25 gives 15 − 20 = −5, which is returned as 0.
            double elapsedMinutes = _currentSessionLengthMinutes - _lastSessionTimeLeft.TotalMinutes;
            double remainingUntilNode = (_currentSessionLengthMinutes * nodeTotal) - elapsedMinutes;

            return (remainingUntilNode > 0) ? remainingUntilNode : 0.0;
        }

        /// <summary>
        /// Compares both names to match the sessionnames.
        /// </summary>
        /// <param name="apiName"></param>
        /// <param name="internalSession"></param>
        /// <returns></returns>
        private bool IsMatchingSessionName(string apiName, string internalSession)
        {
            if (string.IsNullOrEmpty(apiName) || string.IsNullOrEmpty(internalSession))
                return false;

            string apiUpper = apiName.ToUpperInvariant();
            string sessUpper = internalSession.ToUpperInvariant();

            // Only the three internal names are recognised, compared exactly apart from case,
            // while the API name only has to contain the word; so "Practice 1" matches PRACTICE.
            // Any other internal session never matches.
            if (sessUpper == "PRACTICE" && apiUpper.Contains("PRACTICE")) return true;
            if (sessUpper == "QUALIFY" && apiUpper.Contains("QUALIFY")) return true;
            if (sessUpper == "RACE" && apiUpper.Contains("RACE")) return true;

            return false;
        }

        /// <summary>
        /// Session JSON is fetched only when the Session section is on, with an empty JObject
        /// passed as the fallback value.
        /// </summary>
        private async Task FetchSessionData()
        {
            if (!PluginSections.Session) return;

            var data = await SafeGetJsonDataAsync("http://localhost:6397/rest/sessions", new JObject());
            PopulateSessionProperties(data);
        }

        private async Task FetchPitStopData()
        {
            // The pit-stop estimate is read as a flat name-to-number dictionary. Every mapping is
            // written on each call, and a missing key is written as 0 in the mapping's format; no
            // section switch gates this.
            var pitStopData = await SafeGetJsonDataAsync("http://localhost:6397/rest/strategy/pitstop-estimate", new Dictionary<string, double>());

            foreach (var mapping in _pitStopMappings)
            {
                double value = pitStopData.ContainsKey(mapping.Key) ? pitStopData[mapping.Key] : 0.0;
                SetDataField(mapping.Value.PropertyName, value.ToString(mapping.Value.Format));
            }
        }

        private async Task FetchSessionTrackData()
        {
            if (!PluginSections.TrackData) return;

            // The session-setup screen data is the source for the track fields, with an empty
            // JObject as the fallback value.
            var data = await SafeGetJsonDataAsync("http://localhost:6397/rest/garage/UIScreen/SessionSetup", new JObject());
            PopulateSessionTrackProperties(data);
        }

        private void PopulateSessionProperties(JObject sessionData)
        {
            if (!PluginSections.Session) return;

            // Each configured property whose key starts with "Session." is read by its JSON path,
            // then translated through its mapping table.
            foreach (var kvp in _propertyConfigs.Where(c => c.Key.StartsWith("Session.")))
            {
                string extracted = ExtractJsonValue(sessionData, kvp.Value.JsonPath);

                if (extracted != null)
                    SetDataField(kvp.Key, ApplyMapping(kvp.Value.MappingKey, extracted));
                else
                {
                    // When a value is missing, the default is written only if the key has never
                    // been set, so a known field keeps its last value instead of going back to the
                    // default.
                    if (!_dataFields.ContainsKey(kvp.Key))
                        SetDataField(kvp.Key, kvp.Value.DefaultValue);
                }
            }
        }

        private void PopulateSessionTrackProperties(JObject trackData)
        {
            if (!PluginSections.TrackData) return;

            // Update Track.Corners
            string corners = trackData["trackInfo"]?["corners"]?.ToString() ?? "No Data";
            // "No Data" is written when trackInfo or its corners value is missing.
            SetDataField("Track.Corners", corners);
        }

        private string ExtractJsonValue(JToken token, string jsonPath)
        {
            if (token == null || string.IsNullOrWhiteSpace(jsonPath))
                return null;

            // SelectToken throws on an invalid path or when a path matches more than one token;
            // both cases become null, just as a missing value does, so callers use their defaults.
            try { return token.SelectToken(jsonPath)?.ToString(); }
            catch { return null; }
        }

        private string ApplyMapping(string mappingKey, string value)
        {
            if (string.IsNullOrWhiteSpace(mappingKey))
                return value;

            // An unknown table, or a value not found in the table, returns the input unchanged;
            // for example, an unmapped "3" stays "3".
            if (_mappingTables.TryGetValue(mappingKey, out var mapping) && value != null)
            {
                return mapping.TryGetValue(value, out var mapped) ? mapped : value;
            }

            return value;
        }

        private void SetDataField(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key))
                return;

            // A null value is stored as "No Data". The property itself is registered only once,
            // with the value given on the first call as its default.
            _dataFields[key] = value ?? "No Data";
            EnsureProperty(key, value);
        }

        private void EnsureProperty(string propertyName, object defaultValue)
        {
            if (string.IsNullOrWhiteSpace(propertyName))
                return;

            // The lock guards _addedProperties, which the WebSocket loop and the polling paths can
            // reach at the same time. The name is recorded before AddProperty runs, so a failing
            // AddProperty is not tried again.
            lock (_propertyLock)
            {
                if (_addedProperties.Contains(propertyName))
                    return;

                _addedProperties.Add(propertyName);
            }

            // AddProperty is called outside the lock, and any failure is swallowed.
            try { PluginManager?.AddProperty(propertyName, this.GetType(), defaultValue); }
            catch { }
        }

        private void UpdateCarTracking(GameData data)
        {
            if (string.IsNullOrWhiteSpace(data.NewData.CarId))
                return;

            if (!PluginSections.TrackData) return;

            string carId = data.NewData.CarId;
            // A change of car or of game, compared without regard to case, clears the loaded data,
            // the loading flag and the retry delay.
            if (!string.Equals(carId, _sessionCarId, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(_curGame, data.GameName, StringComparison.OrdinalIgnoreCase))
            {
                _sessionCarId = carId;
                _carJsonData = null;
                _carDataLoading = false;
                _nextCarRetryUtc = DateTime.MinValue;
            }

            // The cache key joins game and car with "|". It is null when no game name is known,
            // which turns off both the cache and loading.
            string carCacheKey = string.IsNullOrWhiteSpace(_curGame)
                ? null
                : _curGame + "|" + _sessionCarId;

            // A cache hit provides the car data without any load.
            if (_carJsonData == null && carCacheKey != null && _carDataCache.TryGetValue(carCacheKey, out var cachedCar))
                _carJsonData = cachedCar;

            // A load starts only when there is no data, no load is flagged, the game is known and
            // the retry time has passed.
            if (_carJsonData == null && !_carDataLoading && !string.IsNullOrWhiteSpace(_curGame) && DateTime.UtcNow >= _nextCarRetryUtc)
            {
                _carDataLoading = true;
                // If an earlier task is still running, no new one starts; that task's finally
                // clears _carDataLoading, and a later frame tries again.
                if (_carLoadTask == null || _carLoadTask.IsCompleted)
                {
                    _carLoadTask = Task.Run(async () =>
                    {
                        try
                        {
                            // The task reads _sessionCarId and _curGame when it runs, not when it
                            // is scheduled.
                            bool loaded = await LoadCarData(_sessionCarId, _curGame).ConfigureAwait(false);
                            if (!loaded)
                            {
                                // A failed load delays the next attempt by 15 seconds.
                                _nextCarRetryUtc = DateTime.UtcNow.AddSeconds(15);
                                return;
                            }

                            if (carCacheKey != null && _carJsonData != null)
                            {
                                _carDataCache[carCacheKey] = _carJsonData;
                            }
                        }
                        finally
                        {
                            _carDataLoading = false;
                        }
                    });
                }
            }

            // The gear is turned into a key such as "R", "N" or "3", as looked up in the car's
            // ledRpm object; for example, −1 becomes "R" and 0 becomes "N".
            int gear;
            // SimHub hands reverse as "R"; any other gear value that fails to convert is treated as neutral.
            try { gear = Convert.ToInt32(data.NewData.Gear); }
            catch { gear = data.NewData.Gear == "R" ? -1 : 0; }

            string gearKey = gear < 0 ? "R" :
                             gear == 0 ? "N" :
                             gear.ToString();

            var redline = GetRedlineForGear(gearKey);
            // The value stays "No Data" until the car data has loaded and holds an entry for the
            // current gear.
            SetDataField("Redline.PerGear", redline.HasValue ? redline.Value.ToString() : "No Data");
        }

        private void UpdateTrackTracking(GameData data)
        {
            if (string.IsNullOrWhiteSpace(data.NewData.TrackId))
                return;

            if (!PluginSections.TrackData) return;
            // The track id is normalised by turning spaces into hyphens and lowering case; for
            // example, "Some Track" becomes "some-track". This form is used for the local file
            // name, the URL and the cache key.
            string trackId = data.NewData.TrackId.Replace(" ", "-").ToLowerInvariant();
            // A change of track or of game clears the loaded track data, the loading flag and the
            // retry delay.
            if (!string.Equals(trackId, _sessionTrackId, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(_curGame, data.GameName, StringComparison.OrdinalIgnoreCase))
            {
                _sessionTrackId = trackId;
                _trackJsonData = null;           // Alte Daten löschen!
                _trackDataLoading = false;
                _nextTrackRetryUtc = DateTime.MinValue;
            }
            // The position and car class are saved on every call for the segment and pit-time
            // lookups below.
            _driverTrackPositionPercent = data.NewData.TrackPositionPercent;
            _sessionCarClass = data.NewData.CarClass;


            string trackCacheKey = string.IsNullOrWhiteSpace(_curGame)
                ? null
                : _curGame + "|" + _sessionTrackId;

            // NUR FALLS NÖTIG, Daten holen etc.
            if (_trackJsonData == null && trackCacheKey != null && _trackDataCache.TryGetValue(trackCacheKey, out var cachedTrack))
                _trackJsonData = cachedTrack;

            // Unlike the car path, this checks the track id rather than the game; LoadTrackData
            // itself returns early when the game name is empty.
            if (_trackJsonData == null && !_trackDataLoading && !string.IsNullOrWhiteSpace(_sessionTrackId) && DateTime.UtcNow >= _nextTrackRetryUtc)
            {
                _trackDataLoading = true;
                if (_trackLoadTask == null || _trackLoadTask.IsCompleted)
                {
                    _trackLoadTask = Task.Run(async () =>
                    {
                        try
                        {
                            // Whether the load worked is judged by _trackJsonData being set, since
                            // LoadTrackData returns no result. After a track change during the
                            // load, the new track starts its own load once this one has ended.
                            await LoadTrackData(trackId, _curGame ?? string.Empty).ConfigureAwait(false);
                            if (trackId != _sessionTrackId) return;
                            if (_trackJsonData != null && trackCacheKey != null)
                            {
                                _trackDataCache[trackCacheKey] = _trackJsonData;
                            }
                            else
                            {
                                // No data after the load means the next attempt waits 15 seconds.
                                _nextTrackRetryUtc = DateTime.UtcNow.AddSeconds(15);
                            }
                        }
                        finally
                        {
                            _trackDataLoading = false;
                        }
                    });
                }
            }

            (_trackSegment, _segmentNumber) = FetchSegment(_driverTrackPositionPercent);
            // The times stay −1 when there is no track data or no class, and any value that is not
            // positive is written as "No Data".
            ExtractTimesFromTrackData(_trackJsonData, _sessionCarClass, out _timeDT, out _timeSNG, out _timePIT);
            SetDataField("Track.Time.DriveThrough", _timeDT > 0 ? _timeDT.ToString() : "No Data");
            SetDataField("Track.Time.StopAndGo", _timeSNG > 0 ? _timeSNG.ToString() : "No Data");
            SetDataField("Track.Time.PitStop", _timePIT > 0 ? _timePIT.ToString() : "No Data");


            // usw. (Segment etc. wird erst nach Daten-Load in den nächsten Frames gesetzt)
        }

        private async Task LoadTrackData(string trackId, string gameName)
        {
            if (string.IsNullOrWhiteSpace(trackId) || string.IsNullOrWhiteSpace(gameName)) return;

            try
            {
                string mainDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                // The local file under ApplicationData, at SimHub/TrackData/<game>/<trackId>.json,
                // keeps track data between runs and is checked before any download.
                string localPath = Path.Combine(mainDir, "SimHub", "TrackData", gameName, trackId + ".json");

                string url = $"https://raw.githubusercontent.com/Lovely-Sim-Racing/lovely-track-data/main/data/lmu/{trackId}.json";

                if (File.Exists(localPath))
                {
                    string localJson = File.ReadAllText(localPath);
                    // Data of a track left while it loaded is not kept.
                    if (trackId == _sessionTrackId) _trackJsonData = JObject.Parse(localJson);
                    return;
                }

                // The folder is created before the download so that the later write can succeed.
                Directory.CreateDirectory(Path.GetDirectoryName(localPath));

                var json = await SafeGetStringRawAsync(url).ConfigureAwait(false);
                // An empty download leaves _trackJsonData null, so the caller sets the 15 second
                // retry.
                if (string.IsNullOrEmpty(json)) return;

                // The JSON is parsed before it is written, so invalid JSON throws and is never
                // saved as a local file.
                var trackJson = JObject.Parse(json);
                if (trackId == _sessionTrackId) _trackJsonData = trackJson;
                File.WriteAllText(localPath, json);
            }
            catch (Exception ex)
            {
                // Failures are only logged; the caller then finds no data and retries later.
                SimHub.Logging.Current.Warn($"LoadTrackData: {ex.Message}");
            }
        }

        private (string, int?) FetchSegment(double pos)
        {
            // Without track data the segment is empty and its number is null.
            if (_trackJsonData == null) return ("", null);

            // Kurven
            if (_trackJsonData["turn"] is JArray turns)
            {
                // Turns are checked before straights and the first match wins, so a position
                // inside both a turn and a straight resolves to the turn.
                foreach (var turn in turns)
                {
                    double start = turn["start"]?.Value<double>() ?? 0;
                    double end = turn["end"]?.Value<double>() ?? 0;
                    double? marker = turn["marker"]?.Value<double?>();

                    // Positions are fractions of a lap and the range test is inclusive. A range
                    // with start above end wraps past the line; for example, start 0.95 and end
                    // 0.05 cover both 0.97 and 0.02. A marker within 0.01 of the position matches
                    // even outside the range.
                    if ((start <= end && pos >= start && pos <= end) ||
                        (start > end && (pos >= start || pos <= end)) ||  // wrap-around
                        (marker.HasValue && Math.Abs(pos - marker.Value) < 0.01))
                    {
                        string name = turn["name"]?.ToString();
                        // A turn without a number gives null.
                        int? number = turn["number"]?.Value<int>();
                        return (name, number);
                    }
                }
            }

            // Geraden
            if (_trackJsonData["straight"] is JArray straights)
            {
                // Straights use the same inclusive and wrap-around test, but without a marker.
                foreach (var straight in straights)
                {
                    double start = straight["start"]?.Value<double>() ?? 0;
                    double end = straight["end"]?.Value<double>() ?? 0;

                    if ((start <= end && pos >= start && pos <= end) ||
                        (start > end && (pos >= start || pos <= end)))  // wrap-around
                    {
                        string name = straight["name"]?.ToString();
                        int? number = straight["number"]?.Value<int>();
                        return (name, number);
                    }
                }
            }

            // A position covered by no turn or straight gives an empty name and a null number.
            return ("", null);
        }

        private void ExtractTimesFromTrackData(JObject trackData, string carClass, out int timeDT, out int timeSNG, out int timePIT)
        {
            // −1 means "not found", which the caller shows as "No Data".
            timeDT = timeSNG = timePIT = -1;

            if (trackData == null || string.IsNullOrEmpty(carClass))
                return;

            // The class is lowercased to match the keys; for example, "Hypercar" becomes
            // "hypercar".
            carClass = carClass.ToLowerInvariant();

            // Sicherer Zugriff auf "time" – mit null-Prüfung
            var timeToken = trackData["time"];
            if (timeToken == null || timeToken.Type != JTokenType.Array)
                return;

            // "time" is an array of objects keyed by class. Every section is scanned, so a later
            // match overwrites an earlier one.
            foreach (var section in timeToken)
            {
                if (section.Type != JTokenType.Object)
                    continue;

                var classArray = section[carClass];
                if (classArray == null || classArray.Type != JTokenType.Array)
                    continue;

                foreach (var item in classArray)
                {
                    // name sicher lesen
                    string name = item["name"]?.ToString()?.ToLowerInvariant();

                    // time als int? lesen
                    int? time = item["time"]?.Value<int>();

                    if (time.HasValue && !string.IsNullOrEmpty(name))
                    {
                        // Both "sng10" and "sg30" set the stop-and-go time, and whichever comes
                        // last wins.
                        if (name == "dt")
                            timeDT = time.Value;
                        else if (name == "sng10" || name == "sg30")
                            timeSNG = time.Value;
                        else if (name == "pit")
                            timePIT = time.Value;
                    }
                }
            }
        }

        private async Task<bool> LoadCarData(string carId, string gameName)
        {
            if (string.IsNullOrWhiteSpace(carId) || string.IsNullOrWhiteSpace(gameName)) return false;

            try
            {
                // Each source that sets _carJsonData first checks that the car is still the
                // session car; if it is not, false is returned and the caller waits 15 seconds
                // before retrying.
                string cacheKey = gameName + "|" + carId;
                if (_carDataCache.TryGetValue(cacheKey, out var cached))
                {
                    if (!string.Equals(carId, _sessionCarId, StringComparison.OrdinalIgnoreCase)) return false;
                    _carJsonData = cached;
                    return true;
                }

                string mainDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                // The file name keeps the id and replaces characters that are invalid in file
                // names. The URL slug instead lowercases the id, turns spaces and underscores into
                // hyphens and escapes it; for example, "My Car_GT3" becomes "my-car-gt3".
                string fileName = SanitizeFileName(carId) + ".json";
                string localPath = Path.Combine(mainDir, "SimHub", "CarData", gameName, fileName);

                string slug = Uri.EscapeDataString(carId.Replace(" ", "-").Replace("_", "-").ToLowerInvariant());

                string url = $"https://raw.githubusercontent.com/Lovely-Sim-Racing/lovely-car-data/refs/heads/main/data/lmu/{slug}.json";

                if (File.Exists(localPath))
                {
                    if (!string.Equals(carId, _sessionCarId, StringComparison.OrdinalIgnoreCase)) return false;
                    string localJson = File.ReadAllText(localPath);
                    _carJsonData = JObject.Parse(localJson);
                    _carDataCache[cacheKey] = _carJsonData;
                    return true;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(localPath));

                var json = await SafeGetStringRawAsync(url).ConfigureAwait(false);
                // An empty download counts as a failure.
                if (string.IsNullOrWhiteSpace(json)) return false;
                if (!string.Equals(carId, _sessionCarId, StringComparison.OrdinalIgnoreCase)) return false;

                // The JSON is parsed before it is written, so invalid JSON throws, is logged below
                // and is never saved as a local file.
                _carJsonData = JObject.Parse(json);
                _carDataCache[cacheKey] = _carJsonData;
                File.WriteAllText(localPath, json);
                return true;
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Warn($"LoadCarData: {ex.Message}");
                return false;
            }
        }

        #region Helper methods
        private string SanitizeFileName(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            // Each character that is invalid in a file name becomes '_'; on Windows, for example,
            // "a:b" becomes "a_b".
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
        #endregion

        /// <summary>
        /// Returns the redline level of the _carJsonData depends on requested gear nubmer.
        /// </summary>
        /// <param name="gearKey"></param>
        /// <returns></returns>
        private int? GetRedlineForGear(string gearKey)
        {
            if (_carJsonData == null || string.IsNullOrWhiteSpace(gearKey))
                return null;

            // Only the first element of ledRpm is used, as an object keyed by gear ("R", "N", "1"
            // and so on).
            JArray ledArray = _carJsonData["ledRpm"] as JArray;
            if (ledArray == null || ledArray.Count == 0)
                return null;

            JObject led = ledArray[0] as JObject;
            if (led == null)
                return null;

            // The redline is the first value in that gear's array. A missing gear, an empty array
            // or a first element that is not an object gives null.
            if (led[gearKey] is JArray gearArray && gearArray.Count > 0)
            {
                var first = gearArray.First;
                return first?.Value<int?>();
            }

            return null;
        }
    }
}
