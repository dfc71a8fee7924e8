using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using TordeRa.lmuDataPlugin;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules, branches and error paths the LMU plug-in's jobs rest on.
    /// </summary>
    public class LmuRuleTests
    {
        [Fact]
        public void Wetness_reads_as_the_first_band_it_does_not_exceed()
        {
            var plugin = new LMU_TordeRaPlugin();
            var expected = new Dictionary<double, string>
            {
                [0] = "Dry", [0.005] = "Dry", [0.05] = "Damp", [0.12] = "Slightly wet", [0.3] = "Wet", [0.6] = "Very wet", [1.0] = "Extremely wet", [1.2] = "Unknown"
            };
            foreach (var band in expected)
            {
                Data.Call<object>(plugin, "HandleGameAndWeatherInfo", new JObject(), new JObject { ["averagePathWetness"] = band.Key }, new JObject());
                Assert.Equal(band.Value, LMURepairAndRefuelData.TrackWetness_Text);
            }
        }

        [Fact]
        public void Pit_menu_pressure_text_gives_kpa_bar_and_psi_and_zero_without_a_number()
        {
            var plugin = new LMU_TordeRaPlugin();
            var menu = JArray.Parse(@"[ { 'PMC Value': 17, 'currentSetting': 1, 'settings': [ { 'text': '130 kPa' }, { 'text': ' 140 kPa ' } ] },
                                        { 'PMC Value': 18, 'currentSetting': 0, 'settings': [ { 'text': 'Not Available' } ] },
                                        { 'PMC Value': 19, 'currentSetting': 3, 'settings': [ { 'text': '150 kPa' } ] } ]");

            foreach (var (category, kPa, bar, psi) in new[] { (17, 140, 1.4f, 20.31f), (18, 0, 0f, 0f), (19, 0, 0f, 0f), (20, 0, 0f, 0f) })
            {
                var args = new object[] { menu, category, null, null, null };
                Data.Call<object>(plugin, "SetTyrePressureData", args);
                Assert.Equal((kPa, bar, psi), ((int)args[2], (float)args[3], (float)args[4]));
            }
        }

        [Fact]
        public void Tyre_compounds_follow_the_class_and_the_track()
        {
            var plugin = new LMU_TordeRaPlugin();
            string Compound(string carClass, string track, int? index) =>
                Data.Call<string>(plugin, "GetCompoundName", index, Data.Call<string[]>(plugin, "GetTyreMappings", carClass, track));

            Assert.Equal("Soft", Compound("Hypercar", "Circuit de la Sarthe", 0));
            Assert.Equal("Soft", Compound("Hypercar", "Circuit de Spa-Francorchamps", 0));
            Assert.Equal("Medium", Compound("Hypercar", "Autodromo Nazionale Monza", 0));
            Assert.Equal("Unknown", Compound("Hypercar", "Autodromo Nazionale Monza", 3));
            Assert.Equal("Wet", Compound("GTE", "Autodromo Nazionale Monza", 3));
            Assert.Equal("Wet", Compound("LMP2", "Circuit de la Sarthe", 1));
            Assert.Equal("Unknown", Compound("LMP2", "Circuit de la Sarthe", null));
        }

        [Fact]
        public void The_five_lap_histories_hold_the_last_five_laps()
        {
            using var game = new LmuGame();
            string tireManagement = File.ReadAllText(Path.Combine(game.Api, "rest/garage/UIScreen/TireManagement.json"));
            // Lap n uses n % of the 900 units of virtual energy; the first figures come at the session's start.
            for (int n = 1; n <= 6; n++)
            {
                game.Serve("rest/garage/UIScreen/TireManagement.json", tireManagement.Replace("\"virtualEnergyConsumption\": 31.5", $"\"virtualEnergyConsumption\": {9 * n}"));
                game.Host.PlayUntil(LmuGame.Frame(lap: n + 1), () => game.Num("Energy.VE.PerLastLap_%") == n, 30);
            }
            game.Host.PlayUntil(LmuGame.Frame(lap: 7), () => game.Num("Energy.VE.PerLast5Lap_%") == 4);
            game.Host.Play(LmuGame.Frame(lap: 7), 0.5);

            Assert.Equal(4, game.Num("Energy.VE.PerLast5ClearLap_%"), 3);
        }
    }
}
