/*
 * Runs as a SimHub plugin that publishes dashboard properties. Init loads the saved settings,
 * starts a background manifest fetch, and attaches value delegates that SimHub evaluates on
 * demand: update flags, per-car LED data, toggles and two hundred color values. Each color
 * property name is built by joining a base name with a kind suffix. Preset kinds read static
 * fields of ColorConstants by reflection, and custom kinds read properties of the current Settings
 * object. DataUpdate runs every telemetry frame, fires the SpeedWarning event on an upward speed
 * crossing, and on a car or gear change recomputes the redline and per-LED RPM values the
 * delegates return.
 */
using GameReaderCommon;
using Newtonsoft.Json;
using SimHub.Plugins;
using SimHub.Plugins.Styles;
using System;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VroomDash.Core.Update;
using VroomDash.Settings;


namespace VroomDash.Core
{
    [PluginDescription("Vroom Dash Manager")]
    [PluginAuthor("Selritia")]
    [PluginName("Vroom Dash")]
    public class VroomDash : IPlugin, IDataPlugin, IWPFSettingsV2
    {
        /// <summary>
        /// LED config for the car last seen in DataUpdate; it may be null, so every delegate
        /// reading it falls back to a default.
        /// </summary>
        private CarLedConfig _currentLedConfig;
        /// <summary>
        /// Starts as "", the same key DataUpdate substitutes for a null CarId, so a null CarId
        /// never causes a reload.
        /// </summary>
        private string _currentCarId = "";
        /// <summary>
        /// Set to "" on a car change; NormalizeGear never returns "", so the next frame always
        /// recomputes the RPMs.
        /// </summary>
        private string _currentGear = "N";
        private int _redlineRpm;
        /// <summary>
        /// DataUpdate writes indexes 1 and up; index 0 is never written there, because the redline
        /// goes to _redlineRpm.
        /// </summary>
        private int[] _ledRpms = new int[17];

        /// <summary>
        /// Each name yields three properties per kind, e.g. BackgroundDay, BackgroundAltDay and
        /// BackgroundAlt2Day.
        /// </summary>
        private readonly string[] colorSettingsWithAlts = new[]
        {
            "Background",
            "Border",
            "Data",
            "Highlight",
            "Warning"
        };
        /// <summary>
        /// Each name yields base, Background and TextHeader variants per kind, e.g.
        /// EnergyBackgroundNightCold.
        /// </summary>
        private readonly string[] colorSettingsWithBackgroundAndTextHeader = new[]
        {
            "Energy",
            "Fuel",
            "Hybrid"
        };

        /// <summary>
        /// Sixteen names, each yielding one property per kind; with 5×3 and 3×3 above, that gives
        /// 40 properties per kind.
        /// </summary>
        private readonly string[] otherColorSettings = new[]
        {
            "Brakes",
            "Electronics",
            "TyreBackground",
            "DataTextHeader",
        "PitLimiter",
        "PitRequest",
        "PopupBackground",
        "PopupData",
        "RpmDefaultBackground",
        "RpmDefaultMeter",
        "RpmDefaultLimiter",
        "RpmOfficialBackground",
        "RpmOfficialLed1",
        "RpmOfficialLed2",
        "RpmOfficialLed3",
        "RpmOfficialLimiter" };

        /// <summary>
        /// Preset kinds are resolved against static fields of ColorConstants: 3 kinds × 40 gives
        /// 120 properties.
        /// </summary>
        private readonly string[] presetColorSettingsKinds = new[] { "Day", "NightWarm", "NightCold" };

        /// <summary>
        /// Custom kinds are resolved against properties of VroomPluginSettings: 2 kinds × 40 gives
        /// 80 properties.
        /// </summary>
        private readonly string[] customColorSettingKinds = new[] { "DayCustom", "NightCustom" };

        public VroomPluginSettings Settings { get; set; } // Vroom Dash Settings

        /// <summary>
        /// Set in Init; null until then.
        /// </summary>
        public UpdateManager UpdateManager { get; private set; }

        /// <summary>
        /// Instance of the current plugin manager
        /// </summary>
        public PluginManager PluginManager { get; set; }

        /// <summary>
        /// Plugin logo on top of the left menu in the simulator settings
        /// </summary>
        public ImageSource PictureIcon => new BitmapImage(new Uri("pack://application:,,,/VroomDash;component/Assets/duck64.png"));

        /// <summary>
        /// Plugin name in the simulator settings
        /// </summary>
        public string LeftMenuTitle => "Vroom Dash Manager";


        // Main Constructor
        public VroomDash()
        {

        }

        /// <summary>
        /// Called once after plugins startup
        /// Plugins are rebuilt at game change
        /// </summary>
        /// <param name="pluginManager"></param>
        public void Init(PluginManager pluginManager)
        {


            // Charger les settings
            Settings = this.ReadCommonSettings<VroomPluginSettings>("GeneralSettings", () => new VroomPluginSettings());


            // The fetch is started without being awaited, so Init goes on at once; the update
            // delegates below read the component objects only when evaluated.
            UpdateManager = new UpdateManager();
            _ = Task.Run(() => UpdateManager.FetchManifestAsync());

            foreach (var componentState in UpdateManager.Components)
            {
                // Builds the property suffix, e.g. "My Dash v1.2.simhubdash" becomes "My Dash
                // v1.2", then "MyDashv1.2", then "MyDashv1_2".
                string settingsName = componentState.Name.Replace(".simhubdash", "").Replace(" ", "").Replace(".", "_");

                // The foreach variable is captured fresh on each pass, so each delegate reads its
                // own component.
                this.AttachDelegate($"Update.{settingsName}", () =>
                {
                    // Reports an update only for a component with a known local version, not for
                    // one that was never installed.
                    return !string.IsNullOrEmpty(componentState.LocalVersion) && componentState.HasUpdate;
                });
            }

            // Current datetime
            this.AttachDelegate(name: "CurrentDateTime", valueProvider: () => DateTime.Now);


            // Loads the LED configs from DashTemplates/Vroom Dash/JavascriptExtensions/lmu under
            // SimHub's base directory, before any delegate reads them.
            CarLedConfigLoader.LoadAll(Path.Combine(new string[] { AppDomain.CurrentDomain.BaseDirectory, "DashTemplates", "Vroom Dash", "JavascriptExtensions", "lmu" }));
            // Config for the empty car key, used until DataUpdate sees a car with a non-empty
            // CarId.
            _currentLedConfig = CarLedConfigLoader.Get("");


            // Per-Car LED Script

            this.AttachDelegate("CarLedCount", () => _currentLedConfig?.LedCount ?? 0);
            this.AttachDelegate("CarRedlineBlinkInterval", () => _currentLedConfig?.RedlineBlinkInterval ?? 0);
            // Index 0 of Colors is the redline color, matching GetRpm(0, gear) being the redline
            // RPM in DataUpdate.
            this.AttachDelegate("CarRedlineColor", () => _currentLedConfig?.Colors[0] ?? "#00000000");
            this.AttachDelegate("CarRedlineRpm", () => _redlineRpm);
            this.AttachDelegate("CarLedColors", () => _currentLedConfig?.Colors ?? new string[17]);
            // Returns the shared array itself, so readers see values that DataUpdate rewrites in
            // place.
            this.AttachDelegate("CarLedRpms", () => _ledRpms ?? new int[17]);


            /* ##########################
              *         Rev Lights
              * ##########################*/

            // Attached properties for javascript backends
            this.AttachDelegate("SelectedRevLights", () => Settings?.SelectedRevLights ?? 1);
            // Returns the current tick count, so the value differs on every poll.
            this.AttachDelegate("RevLightsChanged", () => DateTime.Now.Ticks);


            /*########################*/
            /*   Others Settings      */
            /*########################*/

            this.AttachDelegate("IsRpmDisplayEnabled", () => Settings?.IsRpmDisplayEnabled ?? true);
            this.AttachDelegate("IsOfficialLedsStyleDimmed", () => Settings?.IsOfficialLedsStyleDimmed ?? false);
            this.AttachDelegate("IsOfficialLedsStyleTraditionnal", () => Settings?.IsOfficialLedsStyleTraditionnal ?? false);
            this.AttachDelegate("IsIdleScreenActivated", () => Settings?.IsIdleScreenActivated ?? false);
            this.AttachDelegate("IsDeltaPredActivated", () => Settings?.IsDeltaPredActivated ?? false);
            this.AttachDelegate("IsCustomDayColorsActivated", () => Settings?.IsCustomDayColorsActivated ?? false);
            this.AttachDelegate("IsDeltaHiddenDuringQuali", () => Settings?.IsDeltaHiddenDuringQuali ?? false);
            this.AttachDelegate("IsAbsTcTracesActivated", () => Settings?.IsAbsTcTracesActivated ?? true);
            this.AttachDelegate("InputTraceSize", () => Settings?.InputTraceSize ?? 3);
            this.AttachDelegate("InputTracePointsCount", () => Settings?.InputTracePointsCount ?? 150);
            this.AttachDelegate("InputSteeringDisplay", () => Settings?.InputSteeringDisplay ?? false);
            this.AttachDelegate("IsNightModeEnabled", () => Settings?.IsNightModeEnabled ?? false);
            this.AttachDelegate("IsNightModeWarmActivated", () => Settings?.IsNightModeWarmActivated ?? true);
            this.AttachDelegate("IsNightModeColdActivated", () => Settings?.IsNightModeColdActivated ?? false);
            this.AttachDelegate("IsNightModeCustomColorsActivated", () => Settings?.IsNightModeCustomColorsActivated ?? false);
            this.AttachDelegate("IsNightModeAutomatic", () => Settings?.IsNightModeAutomatic ?? false);
            this.AttachDelegate("AmbiantLightLevelThreshold", () => Settings?.AmbiantLightLevelThreshold ?? 35);
            this.AttachDelegate("IsNightModeManualEnabled", () => Settings?.IsNightModeManualEnabled ?? true);
            this.AttachDelegate("IsNightModeManuallyActivated", () => Settings?.IsNightModeManuallyActivated ?? false);
            this.AttachDelegate("IsSterringDisplayActivated", () => Settings?.IsSterringDisplayActivated ?? false);
            this.AttachDelegate("IsLiftLedsEnabled", () => Settings?.IsLiftLedsEnabled ?? true);


            // [[[[[[[[[[ override colors using flat properties ]]]]]]]]]
            // Nomenclature, for example: BackgroundDay
            foreach (var settingsKind in presetColorSettingsKinds)
            {

                // // Nomenclature, for example: Alt(ernative) in BackgroundAltDay
                foreach (var settingsWithAlts in colorSettingsWithAlts)
                {
                    var baseSettingName = $"{settingsWithAlts}{settingsKind}";
                    var altSettingName = $"{settingsWithAlts}Alt{settingsKind}";
                    var alt2SettingName = $"{settingsWithAlts}Alt2{settingsKind}";

                    // Looked up by reflection on each evaluation, so ColorConstants must declare a
                    // public static field with exactly this composed name; otherwise GetField
                    // returns null and the evaluation throws.
                    this.AttachDelegate($"{baseSettingName}", () => typeof(ColorConstants).GetField(baseSettingName).GetValue(null) as string);
                    this.AttachDelegate($"{altSettingName}", () => typeof(ColorConstants).GetField(altSettingName).GetValue(null) as string);
                    this.AttachDelegate($"{alt2SettingName}", () => typeof(ColorConstants).GetField(alt2SettingName).GetValue(null) as string);
                }


                // [[[[[[[[[[ override colors using a flat structured on base object ]]]]]]]]]
                // // Nomenclature, for example: Background(PostFix) in EnergyBackgroundDay
                foreach (var settingsWithBackgroundAndTextHeader in colorSettingsWithBackgroundAndTextHeader)
                {
                    var baseSettingName = $"{settingsWithBackgroundAndTextHeader}{settingsKind}";
                    var backgroundSettingName = $"{settingsWithBackgroundAndTextHeader}Background{settingsKind}";
                    var textHeaderSettingName = $"{settingsWithBackgroundAndTextHeader}TextHeader{settingsKind}";

                    // Same lookup as above, e.g. "Fuel" + "TextHeader" + "Day" reads the field
                    // FuelTextHeaderDay.
                    this.AttachDelegate($"{baseSettingName}", () => typeof(ColorConstants).GetField(baseSettingName).GetValue(null) as string);
                    this.AttachDelegate($"{backgroundSettingName}", () => typeof(ColorConstants).GetField(backgroundSettingName).GetValue(null) as string);
                    this.AttachDelegate($"{textHeaderSettingName}", () => typeof(ColorConstants).GetField(textHeaderSettingName).GetValue(null) as string);
                }

                // Nomenclature, for example: Brakes in BrakesDay
                foreach (var otherSettings in otherColorSettings)
                {
                    var settingName = $"{otherSettings}{settingsKind}";

                    // E.g. "RpmOfficialLed2" + "NightWarm" reads the field
                    // RpmOfficialLed2NightWarm.
                    this.AttachDelegate($"{settingName}", () => typeof(ColorConstants).GetField(settingName).GetValue(null) as string);
                }
            }




            // [[[[[[[[[[ override customs colors ]]]]]]]]]
            // Nomenclature, for example: BackgroundDayCustom
            foreach (var settingsKind in customColorSettingKinds)
            {

                // // Nomenclature, for example: Alt(ernative) in BackgroundAltDayCustom
                foreach (var settingsWithAlts in colorSettingsWithAlts)
                {
                    var baseSettingName = $"{settingsWithAlts}{settingsKind}";
                    var altSettingName = $"{settingsWithAlts}Alt{settingsKind}";
                    var alt2SettingName = $"{settingsWithAlts}Alt2{settingsKind}";
                    // Reads this.Settings at evaluation time, so a replacement from ReloadSettings
                    // is picked up; a null value falls back to white "#FFFFFF".
                    this.AttachDelegate($"{baseSettingName}", () => (typeof(VroomPluginSettings).GetProperty(baseSettingName).GetValue(this.Settings) ?? "#FFFFFF") as string);
                    this.AttachDelegate($"{altSettingName}", () => (typeof(VroomPluginSettings).GetProperty(altSettingName).GetValue(this.Settings) ?? "#FFFFFF") as string);
                    this.AttachDelegate($"{alt2SettingName}", () => (typeof(VroomPluginSettings).GetProperty(alt2SettingName).GetValue(this.Settings) ?? "#FFFFFF") as string);
                }

                // [[[[[[[[[[ override customs colors using a structured based object ]]]]]]]]]
                // Nomenclature, for example: EnergyBackgroundDayCustom
                foreach (var settingsWithBackgroundAndTextHeader in colorSettingsWithBackgroundAndTextHeader)
                {
                    var baseSettingName = $"{settingsWithBackgroundAndTextHeader}{settingsKind}";
                    var backgroundSettingName = $"{settingsWithBackgroundAndTextHeader}Background{settingsKind}";
                    var textHeaderSettingName = $"{settingsWithBackgroundAndTextHeader}TextHeader{settingsKind}";

                    // Needs a public property on VroomPluginSettings named e.g. HybridDayCustom,
                    // or the lookup returns null and the evaluation throws.
                    this.AttachDelegate($"{baseSettingName}", () => (typeof(VroomPluginSettings).GetProperty(baseSettingName).GetValue(this.Settings) ?? "#FFFFFF") as string);
                    this.AttachDelegate($"{backgroundSettingName}", () => (typeof(VroomPluginSettings).GetProperty(backgroundSettingName).GetValue(this.Settings) ?? "#FFFFFF") as string);
                    this.AttachDelegate($"{textHeaderSettingName}", () => (typeof(VroomPluginSettings).GetProperty(textHeaderSettingName).GetValue(this.Settings) ?? "#FFFFFF") as string);

                }
                // Nomenclature, for example: Electronics in ElectronicsDayCustom
                foreach (var otherSettings in otherColorSettings)
                {
                    var settingName = $"{otherSettings}{settingsKind}";

                    // E.g. "Electronics" + "DayCustom" reads the property ElectronicsDayCustom.
                    this.AttachDelegate($"{settingName}", () => (typeof(VroomPluginSettings).GetProperty(settingName).GetValue(this.Settings) ?? "#FFFFFF") as string);
                }
            }



            // [[[[[[[[[[ Actions ]]]]]]]]]

            this.AddAction(
            actionName: "ToggleNightModeManually",
            actionExecute: (a, b) =>
            {
                // Flips the flag and saves at once, so the toggle survives a restart even without
                // a clean End.
                Settings.IsNightModeManuallyActivated = !Settings.IsNightModeManuallyActivated;
                this.SaveCommonSettings("GeneralSettings", Settings);
            });

            // Declare a 'Warning' event, triggered from DataUpdate
            this.AddEvent("SpeedWarning");


            // Changes the level in memory only; it is persisted when End or another save writes
            // Settings.
            this.AddAction(
            actionName: "IncrementSpeedWarning",
            actionExecute: (a, b) => Settings.SpeedWarningLevel++);


            this.AddAction(
            actionName: "DecrementSpeedWarning",
            actionExecute: (a, b) => Settings.SpeedWarningLevel--);


            this.AddInputMapping("InputPressed",
                         action =>
                         {

                         },

                         action =>
                         {

                         }


                 );

        }
        /// <summary>
        /// Called at data update frequency
        /// </summary>
        /// <param name="pluginManager"></param>
        /// <param name="data"></param>
        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            // Nothing is updated while no game is running or the frame has no new data, so LED
            // values keep their last state.
            if (data.GameRunning && data.NewData != null)
            {
                // An edge trigger: with level 100, old 98 and new 101 it fires; on the next frame
                // old is 101, so it does not fire again until speed drops below 100.
                if (data.OldData != null)
                {
                    // Speed notification trigger
                    if (data.OldData.SpeedKmh < Settings.SpeedWarningLevel && data.NewData.SpeedKmh >= Settings.SpeedWarningLevel)
                    {
                        // Trigger Speed 'Warning' event
                        this.TriggerEvent("SpeedWarning");
                    }
                }


                // CarId
                var currentCarId = data.NewData.CarId ?? "";

                // On a car change, loads that car's config and clears the gear, so the block below
                // recomputes RPMs even if the gear number is unchanged.
                if (currentCarId != _currentCarId)
                {
                    _currentCarId = currentCarId;

                    _currentLedConfig = CarLedConfigLoader.Get(currentCarId);

                    _currentGear = "";
                }

                // Gear
                var gear = NormalizeGear(data.NewData.Gear);

                // With no config loaded the gear is not stored, so the RPMs stay as they were.
                if (gear != _currentGear && _currentLedConfig != null)
                {
                    _currentGear = gear;

                    // Slot 0 of the config is the redline, which is why the loop below starts at
                    // 1.
                    _redlineRpm = _currentLedConfig.GetRpm(0, gear);

                    // Writes into the existing array, so the CarLedRpms delegate returns the
                    // updated values; the array must have more than MaxLeds elements.
                    for (int i = 1; i <= CarLedConfig.MaxLeds; i++)
                        _ledRpms[i] = _currentLedConfig.GetRpm(i, gear);
                }
            }
        }

        /// <summary>
        /// Maps any raw gear to "R", "N" or "1" to "8": null becomes "N", " r " becomes "R", "03"
        /// becomes "3", and "9" or "P" becomes "N".
        /// </summary>
        private static string NormalizeGear(string gear)
        {
            if (string.IsNullOrEmpty(gear))
                return "N";

            gear = gear.Trim().ToUpper();

            if (gear == "R" || gear == "N")
                return gear;

            // Re-formatting the parsed number removes leading zeros, so "03" and "3" select the
            // same RPM entries.
            if (int.TryParse(gear, out int gearNumber) && gearNumber >= 1 && gearNumber <= 8)
                return gearNumber.ToString();

            return "N";
        }

        /// <summary>
        /// Called at plugin manager stop, when game is closed, etc...
        /// </summary>
        /// <param name="pluginManager"></param>
        public void End(PluginManager pluginManager)
        {
            // Save settings
            this.SaveCommonSettings("GeneralSettings", Settings);
        }


        /// <summary>
        /// Returns the settings control, return null if no settings control is required
        /// </summary>
        /// <param name="pluginManager"></param>
        /// <returns></returns>
        public System.Windows.Controls.Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            // Builds a new control on each call and hands it this plugin instance.
            return new UI.SettingsControlDemo(this);
        }



        /// <summary>
        /// Rev Lights Methods
        /// </summary>
        public void SetRevLightsVersion(int version)
        {
            // Validate version
            if (version >= 1 && version <= 2)
            {
                // A version outside 1–2, or missing Settings, is ignored: nothing is saved or
                // logged.
                if (this.Settings != null)
                {
                    this.Settings.SelectedRevLights = version;
                    // Saved at once, and the SelectedRevLights delegate reports the new value on
                    // its next evaluation.
                    this.SaveCommonSettings("GeneralSettings", this.Settings);
                    SimHub.Logging.Current.Info($"Rev Lights changed to version {version}");
                }
            }
        }

        /// <summary>
        /// Optional: Get the current version
        /// </summary>
        /// <returns></returns>
        public int GetCurrentRevLightsVersion()
        {
            // Returns 1, the same default the SelectedRevLights delegate uses, when no settings
            // are loaded.
            return this.Settings?.SelectedRevLights ?? 1;
        }



        /// <summary>
        /// Settings management Method
        /// </summary>
        public void SaveSettings()
        {

            // Writes under the same GeneralSettings key that Init reads and End writes.
            this.SaveCommonSettings("GeneralSettings", Settings);
        }
        public void ReloadSettings()
        {
            // Replaces the Settings object; delegates read Settings on each call, so they switch
            // to it with no re-attachment.
            Settings = this.ReadCommonSettings<VroomPluginSettings>("GeneralSettings", () => new VroomPluginSettings());
        }
    }
}
