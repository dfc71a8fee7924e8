/*
 * Checks the LMU plug-in's rules in two ways. Some tests build a bare LMU_TordeRaPlugin and call
 * its non-public methods by reflection through Data.Call, then read the results from the argument
 * array or from the static LMURepairAndRefuelData. Others start the plug-in through LmuGame,
 * change what the local game service serves with Serve or by editing files under Api, and play
 * frames with PlayUntil until a published property reaches the awaited value. Num and Text read
 * values by property name, so each assertion names the exact property it depends on.
 */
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
            // Each result is read back at once because the text lands in a static field that the
            // next call overwrites.
            var plugin = new LMU_TordeRaPlugin();
            var expected = new Dictionary<double, string>
            {
                [0] = "Dry", [0.005] = "Dry", [0.05] = "Damp", [0.12] = "Slightly wet", [0.3] = "Wet", [0.6] = "Very wet", [1.0] = "Extremely wet", [1.2] = "Unknown"
            };
            foreach (var band in expected)
            {
                // Only the second JObject carries data; 0 and 0.005 both read Dry, and 1.2, past
                // the last band, reads Unknown.
                Data.Call<object>(plugin, "HandleGameAndWeatherInfo", new JObject(), new JObject { ["averagePathWetness"] = band.Key }, new JObject());
                Assert.Equal(band.Value, LMURepairAndRefuelData.TrackWetness_Text);
            }
        }

        [Fact]
        public void Pit_menu_pressure_text_gives_kpa_bar_and_psi_and_zero_without_a_number()
        {
            var plugin = new LMU_TordeRaPlugin();
            // Category 17 picks its second setting, which is padded with spaces; 18's only setting
            // has no number; 19's currentSetting points past its only setting; 20 is not in the
            // menu at all.
            var menu = JArray.Parse(@"[ { 'PMC Value': 17, 'currentSetting': 1, 'settings': [ { 'text': '130 kPa' }, { 'text': ' 140 kPa ' } ] },
                                        { 'PMC Value': 18, 'currentSetting': 0, 'settings': [ { 'text': 'Not Available' } ] },
                                        { 'PMC Value': 19, 'currentSetting': 3, 'settings': [ { 'text': '150 kPa' } ] } ]");

            foreach (var (category, kPa, bar, psi) in new[] { (17, 140, 1.4f, 20.31f), (18, 0, 0f, 0f), (19, 0, 0f, 0f), (20, 0, 0f, 0f) })
            {
                // The three nulls are out values that reflection writes back into this array,
                // which is why they are read from args after the call.
                var args = new object[] { menu, category, null, null, null };
                Data.Call<object>(plugin, "SetTyrePressureData", args);
                // 140 kPa gives 1.4 bar and 20.31 psi, and every case without a usable number
                // gives zeros in all three.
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
            // At the same track, index 3 is Unknown for Hypercar but Wet for GTE, and index 0
            // changed with the track above, so the list depends on both class and track.
            Assert.Equal("Unknown", Compound("Hypercar", "Autodromo Nazionale Monza", 3));
            Assert.Equal("Wet", Compound("GTE", "Autodromo Nazionale Monza", 3));
            Assert.Equal("Wet", Compound("LMP2", "Circuit de la Sarthe", 1));
            Assert.Equal("Unknown", Compound("LMP2", "Circuit de la Sarthe", null));
        }

        [Fact]
        public void The_five_lap_histories_hold_the_last_five_laps()
        {
            using var game = new LmuGame();
            // The text is kept unchanged so that every pass finds the literal 31.5 to replace; a
            // copy from an earlier pass would no longer contain it.
            string tireManagement = File.ReadAllText(Path.Combine(game.Api, "rest/garage/UIScreen/TireManagement.json"));
            // Lap n uses n % of the 900 units of virtual energy; the first figures come at the session's start.
            for (int n = 1; n <= 6; n++)
            {
                game.Serve("rest/garage/UIScreen/TireManagement.json", tireManagement.Replace("\"virtualEnergyConsumption\": 31.5", $"\"virtualEnergyConsumption\": {9 * n}"));
                game.Host.PlayUntil(LmuGame.Frame(lap: n + 1), () => game.Num("Energy.VE.PerLastLap_%") == n, 30);
            }
            // The last five laps used 2 to 6 %, which averages 4, so reaching 4 shows lap 1 has
            // left the window.
            game.Host.PlayUntil(LmuGame.Frame(lap: 7), () => game.Num("Energy.VE.PerLast5Lap_%") == 4);
            game.Host.Play(LmuGame.Frame(lap: 7), 0.5);

            // No lap here is set apart, so the clear-lap average is expected to equal the five-lap
            // one, 4, to three decimals.
            Assert.Equal(4, game.Num("Energy.VE.PerLast5ClearLap_%"), 3);
        }
        [Fact]
        public void The_lap_average_keeps_ten_laps_drops_laps_over_three_seconds_slower_and_restarts_at_lap_zero()
        {
            using var game = new LmuGame();
            game.Serve("rest/watch/sessionInfo.json", "{ \"averagePathWetness\": 0 }");
            double Average(int completed, double lastLap)
            {
                // Lap completed + 1 is running, and lastLap is the time of the lap just finished.
                game.Host.Play(LmuGame.Frame(lap: completed + 1, lastLap: lastLap), 0.3);
                return game.Num("GameInfos.Average_10LastLapsTime");
            }

            Assert.Equal(100, Average(1, 100), 2);
            Assert.Equal(101, Average(2, 102), 2);
            // 104.5 is 3.5 s over the average of 101, so it is dropped and the average stays 101.
            Assert.Equal(101, Average(3, 104.5), 2);
            // 103.9 is 2.9 s over, so it counts: (100 + 102 + 103.9) / 3 = 101.967.
            Assert.Equal(101.97, Average(4, 103.9), 2);
            // A lap time equal to the last one is the same lap read again.
            Assert.Equal(101.967, Average(5, 103.9), 2);
            // These add laps of 100.5 to 101.0 s, which makes nine laps in all.
            for (int lap = 5; lap <= 10; lap++) Average(lap, 100 + lap / 10.0);
            // The ten laps sum to 1011.5, giving 101.15.
            Assert.Equal(101.15, Average(11, 101.1), 2);
            // The oldest lap, 100, leaves the window: (1011.5 − 100 + 101.8) / 10 = 101.33.
            Assert.Equal(101.33, Average(12, 101.8), 2);
            // A frame with zero laps completed clears the history.
            Assert.Equal(0, Average(0, 101), 2);
        }

        [Fact]
        public void The_current_node_follows_the_share_of_the_session_done()
        {
            using var game = new LmuGame();
            game.Host.PlayUntil(LmuGame.Frame(minutesLeft: 70), () => game.Num("Weather.CurrentSessionLengthMinutes") == 60);
            // Of a 60-minute session, 45.1 minutes left is about 24.8 % done and still START,
            // while 45.0 left is exactly 25 % and gives NODE_25; 70 minutes left also reads START.
            foreach (var (minutesLeft, node) in new[] { (70.0, "START"), (45.1, "START"), (45.0, "NODE_25"), (30.0, "NODE_50"), (15.0, "NODE_75"), (0.0, "FINISH") })
            {
                game.Host.Play(LmuGame.Frame(minutesLeft: minutesLeft), 0.3);
                Assert.Equal(node, game.Text("Weather.CurrentNodeName"));
            }
        }

        [Fact]
        public void Remaining_laps_and_refill_depend_on_the_lap_times_known_and_the_class()
        {
            using var game = new LmuGame();
            // 30 laps at 2.8 L need 84 L; an LMP2 refills that, and one lap more to be safe.
            game.Host.PlayUntil(LmuGame.Frame(carClass: "LMP2"), () => game.Num("Energy.Fuel.toRefill_L") == 84);
            // The safe figure is 84 L plus one lap's 2.8 L.
            Assert.Equal(86.8, game.Num("Energy.Fuel.toRefill_safe_L"), 3);

            var full = LmuGame.Frame(carClass: "LMP2");
            // 90 L aboard is more than the 84 L needed, and neither refill figure goes below 0.
            full.NewData.Fuel = 90;
            game.Host.PlayUntil(full, () => game.Num("Energy.Fuel.toRefill_L") == 0);
            Assert.Equal(0, game.Num("Energy.Fuel.toRefill_safe_L"));

            game.Host.PlayUntil(LmuGame.Frame(carClass: "GTE"), () => game.Num("Energy.Fuel.toRefill_L") == -1);
            Assert.Equal(-1, game.Num("Energy.Fuel.NeededUntilEnd_L"));

            // With no lap average the best lap counts: 3000 s at 99 s.
            var noAverage = LmuGame.Frame(lap: 1, carClass: "LMP2");
            // 3000 / 99 is 30.303, so landing within 1e-3 of 30.3 means the figure is rounded to
            // one decimal.
            game.Host.PlayUntil(noAverage, () => Math.Abs(game.Num("GameInfos.Computed_RemainLaps") - 30.3) < 1e-3
                && Math.Abs(game.Num("Energy.Fuel.NeededUntilEnd_L") - 84.8) < 1e-3);

            var noLapTime = LmuGame.Frame(lap: 1, carClass: "LMP2");
            noLapTime.NewData.BestLapTime = TimeSpan.Zero;
            // With neither a lap average nor a best lap, no remaining laps are computed and the
            // refill reads −1, as it does for GTE.
            game.Host.PlayUntil(noLapTime, () => game.Num("GameInfos.Computed_RemainLaps") == 0 && game.Num("Energy.Fuel.toRefill_L") == -1);
        }

        [Fact]
        public void A_failed_reply_of_the_live_poll_keeps_every_value()
        {
            using var game = new LmuGame();
            var frame = LmuGame.Frame();
            game.Host.PlayUntil(frame, () => game.Num("Pit.NewTires") == 8);

            string sessionInfo = Path.Combine(game.Api, "rest/watch/sessionInfo.json");
            string kept = File.ReadAllText(sessionInfo);
            // The request for sessionInfo.json now fails, while TireManagement.json reports 3 new
            // tyres.
            File.Delete(sessionInfo);
            game.Serve("rest/garage/UIScreen/TireManagement.json", File.ReadAllText(Path.Combine(game.Api, "rest/garage/UIScreen/TireManagement.json"))
                .Replace("\"newTires\": 8", "\"newTires\": 3"));
            game.Host.Play(frame, 1);
            // The failed poll publishes nothing, not even the changed tyre count.
            Assert.Equal(8, game.Num("Pit.NewTires"));

            File.WriteAllText(sessionInfo, kept);
            game.Host.PlayUntil(frame, () => game.Num("Pit.NewTires") == 3);
        }

        [Fact]
        public void Track_segments_prefer_turns_wrap_past_the_line_class_times_need_the_class_and_reverse_reads_the_R_row()
        {
            using var game = new LmuGame();
            game.Host.PlayUntil(LmuGame.Frame(), () => game.Text("Track.SegmentName") == "Mulsanne Straight");
            // At 0.19 the position lies in both a turn and a straight, and the turn wins; 0.99
            // lies in a segment that wraps past the line; 0.9 lies in no segment.
            foreach (var (position, segment) in new[] { (0.19, "Tertre Rouge"), (0.99, "Pit Straight"), (0.9, "") })
            {
                var frame = LmuGame.Frame();
                frame.NewData.TrackPositionPercent = position;
                game.Host.Play(frame, 0.3);
                Assert.Equal(segment, game.Text("Track.SegmentName"));
            }

            game.Host.Play(LmuGame.Frame(carClass: "LMP2"), 0.3);
            // Pit-stop time is looked up by class, and LMP2 finds none.
            Assert.Equal("No Data", game.Text("Track.Time.PitStop"));

            var reverse = LmuGame.Frame();
            reverse.NewData.Gear = "R";
            game.Host.Play(reverse, 0.3);
            // In reverse, the redline comes from the R row.
            Assert.Equal("6800", game.Text("Redline.PerGear"));
        }

        [Fact]
        public void A_session_setting_missing_from_the_reply_reads_no_data_until_it_was_seen()
        {
            using var game = new LmuGame();
            string sessions = File.ReadAllText(Path.Combine(game.Api, "rest/sessions.json"));
            // The trailing comma is removed as well, so the JSON stays valid.
            string withoutWarmers = sessions.Replace("\"SESSSET_tire_warmers\": { \"currentValue\": 1 },", "");
            game.Serve("rest/sessions.json", withoutWarmers);
            var frame = LmuGame.Frame();
            game.Host.PlayUntil(frame, () => game.Text("Session.TireWear") == "x2");
            // The reply is read, as the tire wear value shows, yet a setting never seen reads No
            // Data.
            Assert.Equal("No Data", game.Text("Session.TireWarmers"));

            game.Serve("rest/sessions.json", sessions);
            game.Host.PlayUntil(frame, () => game.Text("Session.TireWarmers") == "On");
            game.Serve("rest/sessions.json", withoutWarmers.Replace("\"SESSSET_tire_wear\": { \"currentValue\": 2 }", "\"SESSSET_tire_wear\": { \"currentValue\": 3 }"));
            game.Host.PlayUntil(frame, () => game.Text("Session.TireWear") == "x3");
            // When the warmers setting goes missing again, the last value seen, On, is kept.
            Assert.Equal("On", game.Text("Session.TireWarmers"));
        }
    }
}
