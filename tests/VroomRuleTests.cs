/*
 * Checks VroomDash rules directly, without playing frames. The tests cover gear normalising
 * through the private static NormalizeGear by reflection, LED thresholds in CarLedConfig, and
 * loading LED config files through the static CarLedConfigLoader. A last test fetches the manifest
 * with no update site listening.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using VroomDash.Settings;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules, branches and error paths the VroomDash plug-in's jobs rest on.
    /// </summary>
    public class VroomRuleTests
    {
        [Fact]
        public void Gear_text_becomes_R_N_or_1_to_8()
        {
            var normalize = typeof(VroomDash.Core.VroomDash).GetMethod("NormalizeGear", BindingFlags.NonPublic | BindingFlags.Static);
            // Text is trimmed and upper-cased and leading zeros are dropped; gears 1 to 8 stay,
            // and everything else, including 0, 9, -1, other letters, empty text and null, becomes
            // N.
            var expected = new Dictionary<string, string> { [""] = "N", [" r "] = "R", ["n"] = "N", [" 3 "] = "3", ["03"] = "3", ["8"] = "8", ["9"] = "N", ["0"] = "N", ["-1"] = "N", ["x"] = "N" };
            foreach (var gear in expected)
                Assert.Equal(gear.Value, normalize.Invoke(null, new object[] { gear.Key }));
            Assert.Equal("N", normalize.Invoke(null, new object[] { null }));
        }

        [Fact]
        public void Led_rpm_falls_back_to_the_R_row_then_to_zero()
        {
            // GetRpm takes the index in the gear's row; past the row's end, or for a gear with no
            // row, it takes the same index in the R row, and 0 if that is missing too. So (2, "3")
            // gives 4100, (1, "5") gives 4000 and (3, "3") gives 0.
            var config = new CarLedConfig { RpmByGear = { ["R"] = new[] { 7000, 4000, 4100 }, ["3"] = new[] { 8100, 6000 } } };
            Assert.Equal(6000, config.GetRpm(1, "3"));
            Assert.Equal(4100, config.GetRpm(2, "3"));
            Assert.Equal(4000, config.GetRpm(1, "5"));
            Assert.Equal(0, config.GetRpm(3, "3"));
            Assert.Equal(0, new CarLedConfig { RpmByGear = { ["3"] = new[] { 8100 } } }.GetRpm(0, "4"));
        }

        [Fact]
        public void Led_configs_that_are_bad_or_have_no_car_id_are_skipped_and_unknown_cars_get_the_blank_config()
        {
            string folder = Path.Combine(Path.GetTempPath(), "tordera-tests", "leds-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // a.json is valid but holds nulls; b.json is cut off, c.json has no carId, and d.json
            // gives its LED count as text.
            File.WriteAllText(Path.Combine(folder, "a.json"), "{ \"carId\": \"Car A\", \"ledNumber\": 12, \"ledColor\": [ \"#FF112233\", null ], \"ledRpm\": [ { \"3\": [ 8100, null ] } ] }");
            File.WriteAllText(Path.Combine(folder, "b.json"), "{ \"carId\": \"Car B\", \"ledNumber\": ");
            File.WriteAllText(Path.Combine(folder, "c.json"), "{ \"ledNumber\": 8 }");
            File.WriteAllText(Path.Combine(folder, "d.json"), "{ \"carId\": \"Car D\", \"ledNumber\": \"many\" }");

            CarLedConfigLoader.LoadAll(folder);

            // The lookup ignores case; a null colour becomes fully transparent and a null
            // threshold becomes 0.
            Assert.Equal(12, CarLedConfigLoader.Get("car a").LedCount);
            Assert.Equal("#00000000", CarLedConfigLoader.Get("Car A").Colors[1]);
            Assert.Equal(0, CarLedConfigLoader.Get("Car A").GetRpm(1, "3"));
            foreach (var carId in new[] { "Car B", "Car D", "", null })
            {
                var blank = CarLedConfigLoader.Get(carId);
                Assert.Equal(0, blank.LedCount);
                Assert.All(blank.Colors, colour => Assert.Equal("#00000000", colour));
            }
            // Loading from a missing folder drops the configs loaded before, so Car A reads blank
            // again.
            CarLedConfigLoader.LoadAll(Path.Combine(folder, "missing"));
            Assert.Equal(0, CarLedConfigLoader.Get("Car A").LedCount);
        }

        [Fact]
        public void A_manifest_that_cannot_be_fetched_sets_LastError_and_flags_no_update()
        {
            using var game = new VroomGame(updateSite: false);
            var updates = game.Plugin.UpdateManager;
            // No server listens on the update port, so the fetch fails.
            updates.FetchManifestAsync().Wait();

            Assert.False(updates.ManifestLoaded);
            Assert.NotNull(updates.LastError);
            foreach (var name in new[] { "Update.VroomDash", "Update.VroomDash_dll", "Update.TordeRa_lmuDataPlugin_dll" })
                Assert.Equal(false, game[name]);
        }
    }
}
