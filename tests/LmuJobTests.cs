using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Threading.Tasks;
using TordeRa.lmuDataPlugin;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One test a job of the LMU data plug-in, each started as SimHub starts it.
    /// </summary>
    public class LmuJobTests
    {

        /// <summary>
        /// The settings JSON replaces LmuGame's default, so the timeout must read back as 150
        /// rather than 100. The two sections set to false must publish nothing, while the other
        /// sections still publish.
        /// </summary>
        [Fact]
        public void Init_reads_the_settings_file_and_leaves_out_a_switched_off_section()
        {
            using var game = new LmuGame("{ \"DataUpdateThreadTimeout\": 150, \"Section_Weather\": false, \"Section_Session\": false }");
            // The session worker's first fetch comes after 2 s.
            game.Host.Play(LmuGame.Frame(), 3);

            var names = game.Host.PluginManager.PropertyNames.ToList();
            Assert.Equal(150, DataUpdateSettings.DataUpdateThreadTimeout);
            Assert.Contains("LMU_TordeRaPlugin.Energy.VE.Current", names);
            Assert.Contains("LMU_TordeRaPlugin.Track.Corners", names);
            // Weather has no dot after it, so the check also matches WeatherInfos names, and those
            // must be gone too. The dot after Session keeps that check to the Session group's own
            // names.
            Assert.DoesNotContain(names, n => n.StartsWith("LMU_TordeRaPlugin.Weather") || n.StartsWith("LMU_TordeRaPlugin.Session."));
        }

        [Fact]
        public void Live_poll_publishes_pit_menu_tyres_game_weather_energy_and_wear()
        {
            using var game = new LmuGame();
            // The test waits until Pit.NewTires shows the served 8. The asserts below expect the
            // rest of the live values to be published by then.
            game.Host.PlayUntil(LmuGame.Frame(), () => game.Num("Pit.NewTires") == 8);

            Assert.Equal("Yes", game.Text("Pit.StopAndGo"));
            // With a precision argument, xUnit rounds both doubles to that many decimals before
            // comparing them, so 27.346 must match to the thousandth.
            Assert.Equal(27.346, game.Num("Pit.StopLength"), 3);
            Assert.Equal(1.2, game.Num("PitMenu.FuelRatio"), 3);
            Assert.Equal("Repair All", game.Text("PitMenu.RepairDamage"));
            Assert.Equal(140, game.Num("PitMenu.Tyre.FL_Tyre_NewPressure_kPa"));
            Assert.Equal(1.51, game.Num("PitMenu.Tyre.RR_Tyre_NewPressure_Bar"), 3);
            Assert.Equal("Medium New", game.Text("PitMenu.Tyre.FL_TyreChange_Name"));
            Assert.Equal("New", game.Text("PitMenu.Tyre.FL_TyreChange_Type"));
            Assert.Equal(250, game.Num("Tyre.FL_TyrePressure_kPa"));
            // 250 kPa at 0.145038 psi per kPa is 36.26 psi, which is matched to two decimals.
            Assert.Equal(36.26, game.Num("Tyre.FL_TyrePressure_Psi"), 2);
            Assert.Equal(90, game.Num("Tyre.OptimalCompoundTemp_Medium"));
            Assert.Equal("12:30", game.Text("GameInfos.TimeOfDay"));
            Assert.Equal(2, game.Num("GameInfos.PosInClass"));
            Assert.Equal(21.5, game.Num("WeatherInfos.Current.AmbientTemp"), 3);
            Assert.Equal("Slightly wet", game.Text("WeatherInfos.Track.Wetness_Text"));
            Assert.Equal(630, game.Num("Energy.VE.Current"));
            Assert.Equal(70, game.Num("Energy.VE.Current_%"), 3);
            Assert.Equal(75, game.Num("Energy.Batt.Current_%"));
            Assert.Equal(0.9, game.Num("VehicleCondition.FL_BrakeCondition"), 3);
            Assert.Equal(0.05, game.Num("VehicleCondition.VehicleDamage_(Aero)"), 3);
        }

        [Fact]
        public void Static_session_info_is_loaded_while_the_game_is_in_its_menu()
        {
            using var game = new LmuGame();
            var menu = LmuGame.Frame();
            // The static info must arrive while the frame says the game is in its menu, not only
            // while racing.
            menu.GameInMenu = true;
            // The test waits on the driver name and then on the brake pressure, so the asserts
            // below hold whichever of the two arrives first.
            game.Host.PlayUntil(menu, () => game.Text("TeamInfos.Driver") == "Test Driver");
            game.Host.PlayUntil(menu, () => game.Text("Extended.VM_BRAKE_PRESSURE") == "95%");

            Assert.Equal("P3", game.Text("Extended.VM_FRONT_ANTISWAY"));
            Assert.Equal(40, game.Num("WeatherInfos.RainChance_%"));
            Assert.Equal(60, game.Num("GameInfos.LengthTime"));
            Assert.Equal("Porsche Penske Motorsport", game.Text("TeamInfos.TeamName"));
            Assert.Equal("Porsche 963", game.Text("VehicleInfos.Name"));
            Assert.Equal("13.626 Kms", game.Text("TrackInfos.Length"));
            Assert.Equal("Circuit de la Sarthe", game.Text("TrackInfos.Name"));
        }

        [Fact]
        public void Telemetry_gives_electronics_lap_average_remaining_laps_and_fuel_for_a_hypercar()
        {
            using var game = new LmuGame();
            var frame = LmuGame.Frame();
            // The raw telemetry values are longs, which is the type Newtonsoft.Json gives whole
            // numbers read into an object, as the host does when it reads a frames file.
            frame.Properties["DataCorePlugin.GameRawData.PlayerNativeTelemetry.mFrontAntiSway"] = 3L;
            frame.Properties["DataCorePlugin.GameRawData.PlayerNativeTelemetry.mRearAntiSway"] = 0L;
            frame.Properties["DataCorePlugin.GameRawData.PlayerNativeTelemetry.mMotorMap"] = 2L;
            frame.Properties["DataCorePlugin.GameRawData.PlayerNativeTelemetry.mMigration"] = 1L;
            frame.Properties["DataCorePlugin.GameRawData.PlayerNativeTelemetry.mTCCut"] = 4L;
            frame.Properties["DataCorePlugin.GameRawData.PlayerNativeTelemetry.mTCSlip"] = 5L;
            // The fuel use per lap comes from the consumption worker, after its first lap.
            game.Host.PlayUntil(frame, () => game.Num("Energy.Fuel.toRefill_L") == 80);

            // The frame's brake bias of 56.4 shows as the whole "56". ABS level 2 and TC level 3
            // pass through as numbers, and the cut and slip maps come from mTCCut 4 and mTCSlip 5.
            Assert.Equal("56", game.Text("Extended.VM_BRAKE_BALANCE"));
            Assert.Equal(2, game.Num("Extended.VM_ANTILOCKBRAKESYSTEMMAP"));
            Assert.Equal(3, game.Num("Extended.VM_TRACTIONCONTROLMAP"));
            Assert.Equal(4, game.Num("Extended.VM_TRACTIONCONTROLPOWERCUTMAP"));
            Assert.Equal(5, game.Num("Extended.VM_TRACTIONCONTROLSLIPANGLEMAP"));
            // The anti-roll bar values 3 and 0 show as "P3" and "Detached", motor map 2 shows as
            // "20kW", and migration 1 shows as "2.0% F".
            Assert.Equal("P3", game.Text("Extended.VM_FRONT_ANTISWAY"));
            Assert.Equal("Detached", game.Text("Extended.VM_REAR_ANTISWAY"));
            Assert.Equal("20kW", game.Text("Extended.VM_ELECTRIC_MOTOR_MAP"));
            Assert.Equal("2.0% F", game.Text("Extended.VM_BRAKE_MIGRATION"));
            // Every lap played so far lasted the frame's 100 s, so the average of the last ten
            // laps is 100.
            Assert.Equal(100, game.Num("GameInfos.Average_10LastLapsTime"), 3);
            // 3000 s left at 100 s a lap, 2.8 L and 3.5 % of energy a lap, 50 L and 70 % left.
            Assert.Equal(30, game.Num("GameInfos.Computed_RemainLaps"), 3);
            // 30 laps at 2.8 L a lap gives 84 L.
            Assert.Equal(84, game.Num("Energy.Fuel.NeededUntilEnd_L"), 3);
            Assert.Equal(82.8, game.Num("Energy.Fuel.toRefill_safe_L"), 3);
            // 30 laps at 3.5 % a lap gives 105 %.
            Assert.Equal(105, game.Num("Energy.VE.NeededUntilEnd_%"), 3);
            Assert.Equal(100, game.Num("Energy.VE.toRefill_%"), 3);
            // The 70 % left, at 3.5 % a lap, lasts 20 laps.
            Assert.Equal(20, game.Num("Energy.VE.Computed_RemainLaps"), 3);
        }

        [Fact]
        public void A_lap_change_reads_the_expected_usage_into_consumption_and_fuel_ratios()
        {
            using var game = new LmuGame();
            // The first figures come at the session's start, the next after the lap change.
            game.Host.PlayUntil(LmuGame.Frame(lap: 2), () => game.Num("Energy.VE.PerLastLap_%") == 3.5);
            Assert.Equal(3.1, game.Num("Energy.Fuel.FractionPerLap_%"), 3);
            // 2.8 L for 3.5 % of energy is a ratio of 0.8.
            Assert.Equal(0.8, game.Num("Energy.ComputedFuelRatio_LastLap"), 3);

            // This rewrites the served tire-management file so the next lap reads an energy use of
            // 36, 3.36 L of fuel and a fraction of 0.04. The replacements match exact text, so if
            // the file's spacing or numbers differ they change nothing, and the next wait never
            // sees 4 %.
            game.Serve("rest/garage/UIScreen/TireManagement.json", File.ReadAllText(Path.Combine(game.Api, "rest/garage/UIScreen/TireManagement.json"))
                .Replace("\"virtualEnergyConsumption\": 31.5", "\"virtualEnergyConsumption\": 36")
                .Replace("\"fuelConsumption\": 2.8", "\"fuelConsumption\": 3.36").Replace("\"virtualEnergyFractionPerLap\": 0.035", "\"virtualEnergyFractionPerLap\": 0.04"));
            // Moving the frame to lap 3 is the lap change that must bring in the new 4 %.
            game.Host.PlayUntil(LmuGame.Frame(lap: 3), () => game.Num("Energy.VE.PerLastLap_%") == 4);

            // This lap's own 3.36 L for 4 %, not the lap before's 2.8 L.
            Assert.Equal(0.84, game.Num("Energy.ComputedFuelRatio_LastLap"), 3);
            // The two laps so far, at 3.5 % and 4 %, average to 3.75 %.
            game.Host.PlayUntil(LmuGame.Frame(lap: 3), () => game.Num("Energy.VE.PerLast5Lap_%") == 3.75);
            Assert.Equal(3.75, game.Num("Energy.VE.PerLast5ClearLap_%"), 3);
            // 0.82 is the mean of the two laps' ratios, 0.8 and 0.84. Pooling 6.16 L over 7.5 %
            // would instead give 0.821, which fails at three decimals.
            Assert.Equal(0.82, game.Num("Energy.ComputedFuelRatio_PerLast5Lap"), 3);
        }

        [Fact]
        public void Weather_forecast_gives_node_values_the_current_node_and_time_until_each_node()
        {
            using var game = new LmuGame();
            // 20 of 60 minutes done.
            game.Host.PlayUntil(LmuGame.Frame(minutesLeft: 40), () => game.Num("Weather.CurrentSessionLengthMinutes") == 60);

            Assert.Equal(23, game.Num("Weather.NODE_50_WNV_TEMPERATURE"));
            Assert.Equal("23°C", game.Text("Weather.NODE_50_WNV_TEMPERATUREStr"));
            Assert.Equal(20, game.Num("Weather.CURRENTNODE_WNV_RAIN_CHANCE"));
            Assert.Equal("20%", game.Text("Weather.CURRENTNODE_WNV_RAIN_CHANCEStr"));
            // The current node's 15 minutes are a quarter of the 60-minute session.
            Assert.Equal(15, game.Num("Weather.CurrentNodeDurationMinutes"), 3);
            // Node 50 falls at 30 of the 60 minutes, which is 10 minutes after the 20 already
            // done.
            Assert.Equal(10, game.Num("Weather.TimeUntil_NODE_50"), 3);
            // Node 25 fell at 15 minutes, which has already passed, and the value shows 0 rather
            // than −5.
            Assert.Equal(0, game.Num("Weather.TimeUntil_NODE_25"), 3);
        }

        [Fact]
        public void Session_worker_publishes_session_settings_pit_stop_estimate_and_corners()
        {
            using var game = new LmuGame();
            // The asserts below cover both session settings and the pit stop estimate, so the test
            // waits until both the corner count and the estimate total have appeared.
            game.Host.PlayUntil(LmuGame.Frame(), () => game.Text("Track.Corners") == "38" && game.Text("PitStopEstimate.Total") == "27.4");

            Assert.Equal("Light Rubber", game.Text("Session.TrackSurface.Practice"));
            Assert.Equal("Heavy Rubber", game.Text("Session.TrackSurface.Race"));
            Assert.Equal("On", game.Text("Session.TireWarmers"));
            Assert.Equal("x2", game.Text("Session.TireWear"));
            Assert.Equal("12", game.Text("Session.TiresAvailable"));
            Assert.Equal("Strict", game.Text("Session.TrackLimits.Rules"));
            // A number with no text in its table is shown as it is.
            Assert.Equal("9", game.Text("Session.TimeScale"));
            Assert.Equal("12.3", game.Text("PitStopEstimate.Fuel"));
            // The value is compared as text, so its one decimal place, "0.0", is part of what is
            // checked.
            Assert.Equal("0.0", game.Text("PitStopEstimate.DriverSwap"));
        }

        [Fact]
        public void Live_standings_give_the_players_finish_status_and_penalties()
        {
            using var game = new LmuGame();
            // Once the drive-through count shows 1, the player's other penalty counts and finish
            // status are read as text.
            game.Host.PlayUntil(LmuGame.Frame(), () => game.Text("Race.Player.Penalties.DT") == "1");

            Assert.Equal("5", game.Text("Race.Player.Penalties.TIME"));
            Assert.Equal("0", game.Text("Race.Player.Penalties.SG"));
            Assert.Equal("FSTAT_NONE", game.Text("Race.Player.FinishStatus"));
        }

        [Fact]
        public void Track_and_car_files_give_the_segment_class_times_and_redline_of_the_gear()
        {
            using var game = new LmuGame();
            // The test waits on both the segment name from the track file and the gear's redline
            // from the car file, since the asserts below read values from each.
            game.Host.PlayUntil(LmuGame.Frame(), () => game.Text("Track.SegmentName") == "Mulsanne Straight" && game.Text("Redline.PerGear") == "8100");

            Assert.Equal(4, game.Num("Track.SegmentNumber"));
            Assert.Equal("35", game.Text("Track.Time.DriveThrough"));
            Assert.Equal("65", game.Text("Track.Time.StopAndGo"));
            Assert.Equal("40", game.Text("Track.Time.PitStop"));
        }

        [Fact]
        public void End_stops_the_workers_and_closes_the_socket()
        {
            // This test takes no using, because disposal is the step under test and is timed.
            var game = new LmuGame();
            game.Host.PlayUntil(LmuGame.Frame(), () => game.Text("Race.Player.Penalties.DT") == "1");

            var watch = Stopwatch.StartNew();
            game.Dispose();

            // End and the server's stop must return together within 5 s.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
            // Data.Field reads each named private field of the plug-in; passing the name as the
            // message shows which worker was still running.
            foreach (var task in new[] { "_jsonDataTask", "_consumptionsTask", "_sessionWorkerTask" })
                Assert.True(Data.Field<Task>(game.Plugin, task).IsCompleted, task);
            // Any state other than Open passes, whether the socket closed cleanly or was aborted.
            Assert.NotEqual(WebSocketState.Open, Data.Field<ClientWebSocket>(game.Plugin, "_webSocket").State);
        }
    }
}
