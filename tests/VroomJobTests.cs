/*
 * Exercises the VroomDash plug-in's jobs the way SimHub starts them. Each test builds a VroomGame,
 * which copies the settings folder, starts the plug-in through the host and, when asked, serves
 * the update site on port 6400. The test then drives the plug-in with frames, triggered actions or
 * direct calls. Results are read back as published properties, fired events, settings on disk and
 * installed files. The Frame helper yields a running LMU frame for one car, gear and speed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GameReaderCommon;
using Newtonsoft.Json.Linq;
using SimHubHost;
using VroomDash.Core.Update;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One test a job of the VroomDash plug-in, each started as SimHub starts it.
    /// </summary>
    public class VroomJobTests
    {
        /// <summary>
        /// The default car has an LED config in the test data, and Unknown Car does not.
        /// </summary>
        public static Frame Frame(string carId = "Porsche 963", string gear = "3", double speed = 100) => new Frame
        {
            GameName = "LMU",
            GameRunning = true,
            NewData = new StatusDataBase { CarId = carId, Gear = gear, SpeedKmh = speed }
        };

        [Fact]
        public void Init_reads_the_settings_and_publishes_them_End_and_SetRevLightsVersion_save_them()
        {
            using (var game = new VroomGame(updateSite: false))
            {
                // These values come from the copied settings file; the custom background keeps six
                // hex digits, while the preset one has eight.
                Assert.Equal(2, game["SelectedRevLights"]);
                Assert.Equal(false, game["IsNightModeEnabled"]);
                Assert.Equal(true, game["IsRpmDisplayEnabled"]);
                Assert.Equal("#112233", game["BackgroundDayCustom"]);
                Assert.Equal("#FF454545", game["BackgroundDay"]);

                // Version 3 is not accepted and leaves 2 published; version 1 is taken and written
                // to the settings file at once.
                game.Plugin.SetRevLightsVersion(3);
                Assert.Equal(2, game["SelectedRevLights"]);
                game.Plugin.SetRevLightsVersion(1);
                Assert.Equal(1, (int)JObject.Parse(File.ReadAllText(game.SettingsPath))["SelectedRevLights"]);

                game.Plugin.Settings.IsIdleScreenActivated = true;
                // End saves settings changed directly on the object, since the file then holds
                // IsIdleScreenActivated as true.
                game.Host.End();
                Assert.True((bool)JObject.Parse(File.ReadAllText(game.SettingsPath))["IsIdleScreenActivated"]);
            }

            // With the settings file deleted, the defaults apply: rev lights 1 and a speed warning
            // level of 100.
            using (var fresh = new VroomGame(updateSite: false, settingsFile: false))
            {
                Assert.Equal(1, fresh["SelectedRevLights"]);
                Assert.Equal(100, fresh.Plugin.Settings.SpeedWarningLevel);
            }
        }

        [Fact]
        public void Every_preset_and_custom_colour_reads_back_a_value()
        {
            using var game = new VroomGame(updateSite: false);
            var kinds = new[] { "Day", "NightWarm", "NightCold", "DayCustom", "NightCustom" };
            var colours = game.Host.PluginManager.PropertyNames.Where(n => kinds.Any(k => n.EndsWith(k))).ToList();

            // Five colour kinds for 40 names each give 200 properties.
            Assert.Equal(5 * 40, colours.Count);
            // Each value must be upper-case hex with six or eight digits after #, or a plain word;
            // a value that is not a string reads as null and fails the match.
            Assert.All(colours, name => Assert.Matches("^(#[0-9A-F]{6}([0-9A-F]{2})?|[A-Za-z]+)$", game.Host.PluginManager.GetPropertyValue(name) as string));
            Assert.Equal("#53E6FF", game["DataNightCold"]);
            Assert.Equal("#FFFFFF", game["RpmOfficialLimiterNightCustom"]);
        }

        [Fact]
        public void The_cars_led_config_gives_count_colours_redline_and_thresholds_for_the_gear()
        {
            using var game = new VroomGame(updateSite: false);
            game.Host.Play(Frame());

            // Gear 3 of the default car has 16 LEDs, and its thresholds run up to index 16, so the
            // array holds an entry for each LED from index 1.
            Assert.Equal(16, game["CarLedCount"]);
            Assert.Equal(100, game["CarRedlineBlinkInterval"]);
            Assert.Equal("#FFFF0000", game["CarRedlineColor"]);
            Assert.Equal("#FF00FF00", ((string[])game["CarLedColors"])[1]);
            Assert.Equal(8100, game["CarRedlineRpm"]);
            Assert.Equal(6000, ((int[])game["CarLedRpms"])[1]);
            Assert.Equal(7500, ((int[])game["CarLedRpms"])[16]);

            // A car without a config gets the blank one: no LEDs, a fully transparent colour and a
            // redline of 0.
            game.Host.Play(Frame(carId: "Unknown Car"));
            Assert.Equal(0, game["CarLedCount"]);
            Assert.Equal("#00000000", game["CarRedlineColor"]);
            Assert.Equal(0, game["CarRedlineRpm"]);
        }

        [Fact]
        public void SpeedWarning_fires_once_a_crossing_and_the_actions_move_its_level()
        {
            using var game = new VroomGame(updateSite: false);
            Assert.Equal(150, game.Plugin.Settings.SpeedWarningLevel);

            // Going from 140 to 160 crosses 150 and fires; 170 stays above; 140 drops below; 150
            // reaches the level again and fires, because equal counts as reached. That makes two
            // events.
            foreach (var speed in new[] { 140, 160, 170, 140, 150 })
                game.Host.Play(Frame(speed: speed));
            Assert.Equal(2, game.Host.PluginManager.FiredEvents["VroomDash.SpeedWarning"]);

            // Two steps up and one step down leave the level at 151.
            game.Host.PluginManager.TriggerAction("VroomDash.IncrementSpeedWarning");
            game.Host.PluginManager.TriggerAction("VroomDash.IncrementSpeedWarning");
            game.Host.PluginManager.TriggerAction("VroomDash.DecrementSpeedWarning");
            Assert.Equal(151, game.Plugin.Settings.SpeedWarningLevel);
            // 150 is now below the level, so only 151 fires, giving the third event.
            foreach (var speed in new[] { 140, 150, 151 })
                game.Host.Play(Frame(speed: speed));
            Assert.Equal(3, game.Host.PluginManager.FiredEvents["VroomDash.SpeedWarning"]);
        }

        [Fact]
        public void ToggleNightModeManually_flips_the_setting_and_saves_it_at_once()
        {
            using var game = new VroomGame(updateSite: false);
            Assert.Equal(false, game["IsNightModeManuallyActivated"]);

            // The toggle writes the settings file itself, with no End in between.
            game.Host.PluginManager.TriggerAction("VroomDash.ToggleNightModeManually");

            Assert.Equal(true, game["IsNightModeManuallyActivated"]);
            Assert.True((bool)JObject.Parse(File.ReadAllText(game.SettingsPath))["IsNightModeManuallyActivated"]);
        }

        [Fact]
        public void The_manifest_flags_updates_and_a_dashboard_installs_with_its_bundled_files()
        {
            string dashTemplates = Path.Combine(AppContext.BaseDirectory, "DashTemplates");
            using var game = new VroomGame();
            var updates = game.Plugin.UpdateManager;
            // Init fetches the manifest in the background; its last component comes last.
            var weather = updates.Components.Single(c => c.Name == "Vroom Weather.simhubdash");
            // The background fetch gets up to 10 seconds to set the remote version.
            Assert.True(SpinWait.SpinUntil(() => weather.RemoteVersion != null, TimeSpan.FromSeconds(10)));
            try
            {
                // The plug-in and its DLL are flagged for update, but the LMU DLL is not.
                Assert.Equal(true, game["Update.VroomDash"]);
                Assert.Equal(true, game["Update.VroomDash_dll"]);
                Assert.Equal(false, game["Update.TordeRa_lmuDataPlugin_dll"]);
                // Not installed, so not flagged.
                Assert.Equal(false, game["Update.VroomWeather"]);

                updates.FetchPatchNotesAsync().Wait();
                Assert.Equal("1.3.0", Assert.Single(updates.PatchNotes).Version);

                // Reports records every progress value, so the last one shows the download reached
                // 100.
                var progress = new Reports();
                Assert.True(updates.DownloadComponentAsync(weather, progress).Result);
                updates.CommitInstalledVersion(weather);
                Assert.Equal(100, progress.Last());

                // The dashboard is installed under DashTemplates beside the test binaries,
                // together with a second dashboard bundled with it.
                Assert.Equal("2.0.0", File.ReadAllText(Path.Combine(dashTemplates, "Vroom Weather", "JavascriptExtensions", "version.txt")));
                Assert.True(File.Exists(Path.Combine(dashTemplates, "Vroom Inputs", "Vroom Inputs.djson")));
                // LocalVersion is only reread by RefreshComponentVersions; after that, the
                // installed 2.0.0 clears the flag.
                updates.RefreshComponentVersions();
                Assert.Equal("2.0.0", weather.LocalVersion);
                Assert.Equal(false, game["Update.VroomWeather"]);

                // A plug-in is installed as its DLL in the SimHub folder.
                var plugin = new ComponentState { Name = "Installed.dll", Type = "plugin", DownloadUrl = "http://localhost:6400/files/updates.json" };
                // The download URL points at the manifest file, which serves only as a payload to
                // save as Installed.dll.
                Assert.True(updates.DownloadComponentAsync(plugin).Result);
                Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "Installed.dll")));
            }
            finally
            {
                // Removes what was installed beside the binaries, so later tests and runs start
                // without it.
                File.Delete(Path.Combine(AppContext.BaseDirectory, "Installed.dll"));
                foreach (var installed in new[] { "Vroom Weather", "Vroom Inputs" })
                    if (Directory.Exists(Path.Combine(dashTemplates, installed))) Directory.Delete(Path.Combine(dashTemplates, installed), true);
            }
        }

        /// <summary>
        /// Collects every progress report in the order it arrives, so a test can check the last
        /// one.
        /// </summary>
        private sealed class Reports : List<int>, IProgress<int>
        {
            public void Report(int value) => Add(value);
        }
    }
}
