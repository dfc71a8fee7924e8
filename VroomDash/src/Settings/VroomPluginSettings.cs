/*
 * Holds the plugin's user options as a plain mutable object whose initializers supply the
 * defaults: feature toggles, update-check state, input-trace sizing, night-mode choices and two
 * parallel sets of custom colors. It has no methods and no validation, so any value, including
 * out-of-range integers or malformed color strings, is stored as given.
 */
using System;

namespace VroomDash.Settings
{
    public class VroomPluginSettings
    {
        public string DashboardVersion { get; set; } = "0.9";
        /// <summary>
        /// DateTime.MinValue marks that no check has been recorded yet; it sorts before any real
        /// timestamp.
        /// </summary>
        public DateTime LastUpdateCheck { get; set; } = DateTime.MinValue;
        public bool AutoCheckUpdates { get; set; } = true;

        /// <summary>
        /// Seven bools default to true: AutoCheckUpdates, the RPM display, lift LEDs, ABS/TC
        /// traces, night mode, its warm variant and IsNightModeManualEnabled. Every other bool
        /// starts false.
        /// </summary>
        public bool IsRpmDisplayEnabled { get; set; } = true;

        /// <summary>
        /// Neither official-LED style flag is set by default, and nothing here stops Dimmed and
        /// Traditionnal from both being true.
        /// </summary>
        public bool IsOfficialLedsStyleDimmed { get; set; }

        public bool IsOfficialLedsStyleTraditionnal { get; set; }

        public bool IsLiftLedsEnabled { get; set; } = true;

        public bool IsIdleScreenActivated { get; set; }

        public bool IsDeltaPredActivated { get; set; }

        public bool IsAbsTcTracesActivated { get; set; } = true;

        /// <summary>
        /// This is stored separately from InputSteeringDisplay; both flags start false.
        /// </summary>
        public bool IsSterringDisplayActivated { get; set; }

        /// <summary>
        /// The trace size defaults to 3 and the point count to 200. Both are plain ints with no
        /// lower bound, so zero or negative values are kept as set.
        /// </summary>
        public int InputTraceSize { get; set; } = 3;

        public int InputTracePointsCount { get; set; } = 200;

        public bool InputSteeringDisplay { get; set; }

        /// <summary>
        /// Unlike the members around it, this is a public field rather than an auto-property; it
        /// defaults to 100.
        /// </summary>
        public int SpeedWarningLevel = 100;

        /// <summary>
        /// This is an int selector starting at 1, so the class itself places no limit on which
        /// values are valid.
        /// </summary>
        public int SelectedRevLights { get; set; } = 1;

        /// <summary>
        /// By name, this flag pairs with the Day color set below, as
        /// IsNightModeCustomColorsActivated does with the Night set; both start false.
        /// </summary>
        public bool IsCustomDayColorsActivated { get; set; }

        public bool IsNightModeEnabled { get; set; } = true;

        /// <summary>
        /// Warm starts on and cold starts off. The class does not keep them exclusive, so setting
        /// one does not clear the other.
        /// </summary>
        public bool IsNightModeWarmActivated { get; set; } = true;

        public bool IsNightModeColdActivated { get; set; }

        public bool IsNightModeCustomColorsActivated { get; set; }
        
        /// <summary>
        /// Three independent bools relate to how night mode is chosen: this one starts false,
        /// IsNightModeManualEnabled starts true and IsNightModeManuallyActivated starts false. No
        /// rule here ties them together.
        /// </summary>
        public bool IsNightModeAutomatic { get; set; }

        public bool IsNightModeManuallyActivated { get; set; }
        
        public int AmbiantLightLevelThreshold { get; set; } = 35;
        
        public bool IsNightModeManualEnabled { get; set; } = true;

        public bool IsDeltaHiddenDuringQuali { get; set; }

        /// <summary>
        /// There are 40 Day custom color properties, each defaulting to the six-digit string
        /// "#FFFFFF"; CarLedConfigLoader uses the eight-digit "#00000000" for LED slots instead. No
        /// format check is made.
        /// </summary>
        public string BackgroundDayCustom { get; set; } = "#FFFFFF";
        public string BackgroundAltDayCustom { get; set; } = "#FFFFFF";
        public string BackgroundAlt2DayCustom { get; set; } = "#FFFFFF";
        public string BorderDayCustom { get; set; } = "#FFFFFF";
        public string BorderAltDayCustom { get; set; } = "#FFFFFF";
        public string BorderAlt2DayCustom { get; set; } = "#FFFFFF";
        public string DataDayCustom { get; set; } = "#FFFFFF";
        public string DataAltDayCustom { get; set; } = "#FFFFFF";
        public string DataAlt2DayCustom { get; set; } = "#FFFFFF";
        public string BrakesDayCustom { get; set; } = "#FFFFFF";
        public string ElectronicsDayCustom { get; set; } = "#FFFFFF";
        public string EnergyDayCustom { get; set; } = "#FFFFFF";
        public string FuelDayCustom { get; set; } = "#FFFFFF";
        public string HybridDayCustom { get; set; } = "#FFFFFF";
        public string FuelBackgroundDayCustom { get; set; } = "#FFFFFF";
        public string EnergyBackgroundDayCustom { get; set; } = "#FFFFFF";
        public string HybridBackgroundDayCustom { get; set; } = "#FFFFFF";
        public string TyreBackgroundDayCustom { get; set; } = "#FFFFFF";
        public string DataTextHeaderDayCustom { get; set; } = "#FFFFFF";
        public string EnergyTextHeaderDayCustom { get; set; } = "#FFFFFF";
        public string FuelTextHeaderDayCustom { get; set; } = "#FFFFFF";
        public string HybridTextHeaderDayCustom { get; set; } = "#FFFFFF";
        public string HighlightDayCustom { get; set; } = "#FFFFFF";
        public string HighlightAltDayCustom { get; set; } = "#FFFFFF";
        public string HighlightAlt2DayCustom { get; set; } = "#FFFFFF";
        public string PitLimiterDayCustom { get; set; } = "#FFFFFF";
        public string PitRequestDayCustom { get; set; } = "#FFFFFF";
        public string PopupBackgroundDayCustom { get; set; } = "#FFFFFF";
        public string PopupDataDayCustom { get; set; } = "#FFFFFF";
        public string RpmDefaultBackgroundDayCustom { get; set; } = "#FFFFFF";
        public string RpmDefaultMeterDayCustom { get; set; } = "#FFFFFF";
        public string RpmDefaultLimiterDayCustom { get; set; } = "#FFFFFF";
        public string RpmOfficialBackgroundDayCustom { get; set; } = "#FFFFFF";
        public string RpmOfficialLed1DayCustom { get; set; } = "#FFFFFF";
        public string RpmOfficialLed2DayCustom { get; set; } = "#FFFFFF";
        public string RpmOfficialLed3DayCustom { get; set; } = "#FFFFFF";
        public string RpmOfficialLimiterDayCustom { get; set; } = "#FFFFFF";
        public string WarningDayCustom { get; set; } = "#FFFFFF";
        public string WarningAltDayCustom { get; set; } = "#FFFFFF";
        public string WarningAlt2DayCustom { get; set; } = "#FFFFFF";
        /// <summary>
        /// The Night set mirrors the Day set name for name, with Day replaced by Night: 40
        /// properties with the same default. A new color slot therefore needs adding in both sets
        /// to keep them aligned.
        /// </summary>
        public string BackgroundNightCustom { get; set; } = "#FFFFFF";
        public string BackgroundAltNightCustom { get; set; } = "#FFFFFF";
        public string BackgroundAlt2NightCustom { get; set; } = "#FFFFFF";
        public string BorderNightCustom { get; set; } = "#FFFFFF";
        public string BorderAltNightCustom { get; set; } = "#FFFFFF";
        public string BorderAlt2NightCustom { get; set; } = "#FFFFFF";
        public string DataNightCustom { get; set; } = "#FFFFFF";
        public string DataAltNightCustom { get; set; } = "#FFFFFF";
        public string DataAlt2NightCustom { get; set; } = "#FFFFFF";
        public string BrakesNightCustom { get; set; } = "#FFFFFF";
        public string ElectronicsNightCustom { get; set; } = "#FFFFFF";
        public string EnergyNightCustom { get; set; } = "#FFFFFF";
        public string FuelNightCustom { get; set; } = "#FFFFFF";
        public string HybridNightCustom { get; set; } = "#FFFFFF";
        public string FuelBackgroundNightCustom { get; set; } = "#FFFFFF";
        public string EnergyBackgroundNightCustom { get; set; } = "#FFFFFF";
        public string HybridBackgroundNightCustom { get; set; } = "#FFFFFF";
        public string TyreBackgroundNightCustom { get; set; } = "#FFFFFF";
        public string DataTextHeaderNightCustom { get; set; } = "#FFFFFF";
        public string EnergyTextHeaderNightCustom { get; set; } = "#FFFFFF";
        public string FuelTextHeaderNightCustom { get; set; } = "#FFFFFF";
        public string HybridTextHeaderNightCustom { get; set; } = "#FFFFFF";
        public string HighlightNightCustom { get; set; } = "#FFFFFF";
        public string HighlightAltNightCustom { get; set; } = "#FFFFFF";
        public string HighlightAlt2NightCustom { get; set; } = "#FFFFFF";
        public string PitLimiterNightCustom { get; set; } = "#FFFFFF";
        public string PitRequestNightCustom { get; set; } = "#FFFFFF";
        public string PopupBackgroundNightCustom { get; set; } = "#FFFFFF";
        public string PopupDataNightCustom { get; set; } = "#FFFFFF";
        public string RpmDefaultBackgroundNightCustom { get; set; } = "#FFFFFF";
        public string RpmDefaultMeterNightCustom { get; set; } = "#FFFFFF";
        public string RpmDefaultLimiterNightCustom { get; set; } = "#FFFFFF";
        public string RpmOfficialBackgroundNightCustom { get; set; } = "#FFFFFF";
        public string RpmOfficialLed1NightCustom { get; set; } = "#FFFFFF";
        public string RpmOfficialLed2NightCustom { get; set; } = "#FFFFFF";
        public string RpmOfficialLed3NightCustom { get; set; } = "#FFFFFF";
        public string RpmOfficialLimiterNightCustom { get; set; } = "#FFFFFF";
        public string WarningNightCustom { get; set; } = "#FFFFFF";
        public string WarningAltNightCustom { get; set; } = "#FFFFFF";
        public string WarningAlt2NightCustom { get; set; } = "#FFFFFF";
    }
}
