/*
 * Reads every *.json file in a folder into a CarLedConfig keyed by the file's carId, then serves
 * lookups by car id. LoadAll fills a shared static table and empties it before reading, so each
 * call replaces the previous set. Get returns the matching config or one shared blank config,
 * never null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using SimHub.Logging;

namespace VroomDash.Settings
{
    public static class CarLedConfigLoader
    {
        /// <summary>
        /// Keys are compared without regard to case; when two files share a carId, the file
        /// enumerated later overwrites the earlier one.
        /// </summary>
        private static readonly Dictionary<string, CarLedConfig> _configs = new Dictionary<string, CarLedConfig>(StringComparer.OrdinalIgnoreCase);
        private static readonly CarLedConfig _empty = CreateEmptyConfig();

        public static void LoadAll(string folderPath)
        {
            // The table is cleared before the folder check, so a missing folder leaves no configs
            // loaded.
            _configs.Clear();
            if (!Directory.Exists(folderPath))
            {
                Current.Warn($"[VroomDash] LED config folder not found: {folderPath}");
                return;
            }

            foreach (string file in Directory.GetFiles(folderPath, "*.json"))
            {
                // A file that fails to read or parse is logged and skipped, and loading continues
                // with the remaining files.
                try
                {
                    string json = File.ReadAllText(file);
                    JObject root = JObject.Parse(json);
                    CarLedConfig config = ParseConfig(root);
                    // A file without a carId is still parsed but is then dropped.
                    string carId = root["carId"]?.ToString();
                    if (!string.IsNullOrEmpty(carId))
                        _configs[carId] = config;
                }
                catch (Exception ex)
                {
                    Current.Warn($"[VroomDash] Failed to load LED config: {Path.GetFileName(file)} - {ex.Message}");
                }
            }
            Current.Info($"[VroomDash] Loaded {_configs.Count} car LED configs");
        }

        public static CarLedConfig Get(string carId)
        {
            // The null check comes first because Dictionary.TryGetValue throws on a null key.
            if (!string.IsNullOrEmpty(carId) && _configs.TryGetValue(carId, out CarLedConfig config))
                return config;
            return _empty;
        }

        private static CarLedConfig ParseConfig(JObject json)
        {
            var config = new CarLedConfig
            {
                LedCount = json["ledNumber"]?.Value<int>() ?? 0,
                RedlineBlinkInterval = json["redlineBlinkInterval"]?.Value<int>() ?? 0
            };

            JArray colors = json["ledColor"] as JArray;
            if (colors != null)
            {
                // The loop stops after MaxLeds + 1 entries so the colors fit the array: a list of
                // 20 colors fills indices 0 to 16 and the rest are ignored. If the list is
                // shorter, the remaining slots stay null.
                for (int i = 0; i < colors.Count && i <= CarLedConfig.MaxLeds; i++)
                    config.Colors[i] = colors[i]?.Value<string>() ?? "#00000000";
            }

            JArray ledRpm = json["ledRpm"] as JArray;
            if (ledRpm != null && ledRpm.Count > 0)
            {
                // Only the first object in ledRpm is read, and each of its property names becomes
                // a gear key; for example, "R": [7000, 7200] maps R to that array.
                JObject rpmByGear = ledRpm[0] as JObject;
                if (rpmByGear != null)
                {
                    foreach (var gearProp in rpmByGear.Properties())
                    {
                        JArray thresholds = gearProp.Value as JArray;
                        if (thresholds != null)
                        {
                            int[] values = new int[thresholds.Count];
                            for (int i = 0; i < thresholds.Count; i++)
                                values[i] = thresholds[i]?.Value<int?>() ?? 0;
                            config.RpmByGear[gearProp.Name] = values;
                        }
                    }
                }
            }

            return config;
        }

        private static CarLedConfig CreateEmptyConfig()
        {
            var config = new CarLedConfig();
            // Fills all 17 slots, so the config that Get returns for an unknown car has a color
            // string in every slot.
            for (int i = 0; i <= CarLedConfig.MaxLeds; i++)
                config.Colors[i] = "#00000000";
            return config;
        }
    }
}
