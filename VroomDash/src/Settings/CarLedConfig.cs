/*
 * Holds one car's LED settings: the LED count, color slots, a blink interval and per-gear RPM
 * thresholds that are looked up by LED index.
 */
using System.Collections.Generic;

namespace VroomDash.Settings
{
    public class CarLedConfig
    {
        public const int MaxLeds = 16;

        public int LedCount { get; set; }
        /// <summary>
        /// The array is sized MaxLeds + 1, so it has 17 slots, indexed 0 to 16.
        /// </summary>
        public string[] Colors { get; set; } = new string[MaxLeds + 1];
        public int RedlineBlinkInterval { get; set; }
        public Dictionary<string, int[]> RpmByGear { get; set; } = new Dictionary<string, int[]>();

        public int GetRpm(int ledIndex, string gear)
        {
            // Tries the gear's thresholds first, then the "R" entry, then returns 0; for example,
            // if gear "4" has no entry and R = [5000, 6000], index 1 gives 6000.
            if (RpmByGear.TryGetValue(gear, out int[] thresholds) && ledIndex < thresholds.Length)
                return thresholds[ledIndex];

            // Fallback R
            if (RpmByGear.TryGetValue("R", out int[] rFallback) && ledIndex < rFallback.Length)
                return rFallback[ledIndex];

            return 0;
        }
    }
}
