/*
 * Holds color strings as constants, with each setting in three variants suffixed Day, NightWarm
 * and NightCold. Values come in three forms, sometimes mixed within one setting: eight-digit hex,
 * six-digit hex, and color names such as Gray or Turquoise. Whatever parses them must accept all
 * three. Because they are const, the values are copied into any assembly that uses them, so a
 * changed value takes effect there only after that assembly is rebuilt.
 */
namespace VroomDash.Settings
{
    public static class ColorConstants
    {
        /// <summary>
        /// The Background variants differ in form: Day has eight hex digits and the two night
        /// variants have six.
        /// </summary>
        public const string BackgroundDay        = "#FF454545";
        public const string BackgroundNightWarm  = "#793D00";
        public const string BackgroundNightCold  = "#00233C";

        /// <summary>
        /// Both night variants share one value here. They are separate constants, so editing one
        /// leaves the other unchanged.
        /// </summary>
        public const string BackgroundAltDay         = "#FF161616";
        public const string BackgroundAltNightWarm   = "#0F0F0F";
        public const string BackgroundAltNightCold   = "#0F0F0F";

        /// <summary>
        /// Day differs from the two night variants, which are both #FFFFFF.
        /// </summary>
        public const string BackgroundAlt2Day        = "#FF121428";
        public const string BackgroundAlt2NightWarm  = "#FFFFFF";
        public const string BackgroundAlt2NightCold  = "#FFFFFF";

        /// <summary>
        /// Day uses the color name Gray rather than hex.
        /// </summary>
        public const string BorderDay        = "Gray";
        public const string BorderNightWarm  = "#824100";
        public const string BorderNightCold  = "#00518C";

        public const string BorderAltDay        = "#FF161616";
        public const string BorderAltNightWarm  = "#D94044";
        public const string BorderAltNightCold  = "#007CA6";

        /// <summary>
        /// Holds #FFFFFF in every variant, as do HighlightAlt, HighlightAlt2, WarningAlt and
        /// WarningAlt2.
        /// </summary>
        public const string BorderAlt2Day        = "#FFFFFF";
        public const string BorderAlt2NightWarm  = "#FFFFFF";
        public const string BorderAlt2NightCold  = "#FFFFFF";

        /// <summary>
        /// NightWarm #FF9428 and NightCold #53E6FF recur in Brakes, Electronics, DataTextHeader and
        /// Warning; each copy is its own constant and must be edited on its own.
        /// </summary>
        public const string DataDay        = "#FFFFFF";
        public const string DataNightWarm  = "#FF9428";
        public const string DataNightCold  = "#53E6FF";

        public const string DataAltDay        = "DarkGray";
        public const string DataAltNightWarm  = "#C16100";
        public const string DataAltNightCold  = "#007CA6";

        /// <summary>
        /// Day is the name Black and NightWarm the hex #000000, while NightCold is #FFFFFF.
        /// </summary>
        public const string DataAlt2Day        = "Black";
        public const string DataAlt2NightWarm  = "#000000";
        public const string DataAlt2NightCold  = "#FFFFFF";

        public const string BrakesDay        = "Turquoise";
        public const string BrakesNightWarm  = "#FF9428";
        public const string BrakesNightCold  = "#53E6FF";

        public const string ElectronicsDay        = "LightGreen";
        public const string ElectronicsNightWarm  = "#FF9428";
        public const string ElectronicsNightCold  = "#53E6FF";

        /// <summary>
        /// Energy, Fuel and Hybrid share the night pair #C16100 and #007CA6 and differ only in Day.
        /// </summary>
        public const string EnergyDay        = "DarkOrange";
        public const string EnergyNightWarm  = "#C16100";
        public const string EnergyNightCold  = "#007CA6";

        public const string FuelDay        = "Firebrick";
        public const string FuelNightWarm  = "#C16100";
        public const string FuelNightCold  = "#007CA6";

        public const string HybridDay        = "#FF006BA2";
        public const string HybridNightWarm  = "#C16100";
        public const string HybridNightCold  = "#007CA6";

        /// <summary>
        /// The Fuel, Energy and Hybrid backgrounds share #462300 and #00233C at night, while each
        /// has its own Day value.
        /// </summary>
        public const string FuelBackgroundDay        = "#FF360000";
        public const string FuelBackgroundNightWarm  = "#462300";
        public const string FuelBackgroundNightCold  = "#00233C";

        public const string EnergyBackgroundDay        = "#FF362100";
        public const string EnergyBackgroundNightWarm  = "#462300";
        public const string EnergyBackgroundNightCold  = "#00233C";

        public const string HybridBackgroundDay        = "#FF002335";
        public const string HybridBackgroundNightWarm  = "#462300";
        public const string HybridBackgroundNightCold  = "#00233C";

        public const string TyreBackgroundDay        = "#FF121428";
        public const string TyreBackgroundNightWarm  = "#0F0F0F";
        public const string TyreBackgroundNightCold  = "#000C17";

        public const string DataTextHeaderDay        = "#FFFFFF";
        public const string DataTextHeaderNightWarm  = "#FF9428";
        public const string DataTextHeaderNightCold  = "#53E6FF";

        /// <summary>
        /// The Energy, Fuel and Hybrid headers match one another in every variant and differ from
        /// DataTextHeader only at NightWarm.
        /// </summary>
        public const string EnergyTextHeaderDay        = "#FFFFFF";
        public const string EnergyTextHeaderNightWarm  = "#FFCA95";
        public const string EnergyTextHeaderNightCold  = "#53E6FF";

        public const string FuelTextHeaderDay        = "#FFFFFF";
        public const string FuelTextHeaderNightWarm  = "#FFCA95";
        public const string FuelTextHeaderNightCold  = "#53E6FF";

        public const string HybridTextHeaderDay        = "#FFFFFF";
        public const string HybridTextHeaderNightWarm  = "#FFCA95";
        public const string HybridTextHeaderNightCold  = "#53E6FF";

        /// <summary>
        /// The night pair #008691 and #B01376 reappears in RpmDefaultLimiter, and Day is a color
        /// name in both.
        /// </summary>
        public const string HighlightDay        = "MediumVioletRed";
        public const string HighlightNightWarm  = "#008691";
        public const string HighlightNightCold  = "#B01376";

        public const string HighlightAltDay        = "#FFFFFF";
        public const string HighlightAltNightWarm  = "#FFFFFF";
        public const string HighlightAltNightCold  = "#FFFFFF";

        public const string HighlightAlt2Day        = "#FFFFFF";
        public const string HighlightAlt2NightWarm  = "#FFFFFF";
        public const string HighlightAlt2NightCold  = "#FFFFFF";

        /// <summary>
        /// Both night variants are #01DC11, shared with PitRequest; Day is hex here and a color
        /// name in PitRequest.
        /// </summary>
        public const string PitLimiterDay        = "#FF32FF32";
        public const string PitLimiterNightWarm  = "#01DC11";
        public const string PitLimiterNightCold  = "#01DC11";

        public const string PitRequestDay        = "LimeGreen";
        public const string PitRequestNightWarm  = "#01DC11";
        public const string PitRequestNightCold  = "#01DC11";

        /// <summary>
        /// The night variants repeat the BackgroundAlt value #0F0F0F.
        /// </summary>
        public const string PopupBackgroundDay        = "#FF1C1D26";
        public const string PopupBackgroundNightWarm  = "#0F0F0F";
        public const string PopupBackgroundNightCold  = "#0F0F0F";

        public const string PopupDataDay        = "MediumSpringGreen";
        public const string PopupDataNightWarm  = "#FFB76F";
        public const string PopupDataNightCold  = "#53E6FF";

        /// <summary>
        /// Day is the name DimGray, and the night pair matches the Fuel, Energy and Hybrid
        /// backgrounds.
        /// </summary>
        public const string RpmDefaultBackgroundDay        = "DimGray";
        public const string RpmDefaultBackgroundNightWarm  = "#462300";
        public const string RpmDefaultBackgroundNightCold  = "#00233C";

        public const string RpmDefaultMeterDay        = "#FF8B8B8B";
        public const string RpmDefaultMeterNightWarm  = "#C16100";
        public const string RpmDefaultMeterNightCold  = "#00518C";

        public const string RpmDefaultLimiterDay        = "Magenta";
        public const string RpmDefaultLimiterNightWarm  = "#008691";
        public const string RpmDefaultLimiterNightCold  = "#B01376";

        /// <summary>
        /// Every RpmOfficial constant holds #FFFFFF in all three variants, so they cannot be told
        /// apart by value.
        /// </summary>
        public const string RpmOfficialBackgroundDay        = "#FFFFFF";
        public const string RpmOfficialBackgroundNightWarm  = "#FFFFFF";
        public const string RpmOfficialBackgroundNightCold  = "#FFFFFF";

        public const string RpmOfficialLed1Day        = "#FFFFFF";
        public const string RpmOfficialLed1NightWarm  = "#FFFFFF";
        public const string RpmOfficialLed1NightCold  = "#FFFFFF";

        public const string RpmOfficialLed2Day        = "#FFFFFF";
        public const string RpmOfficialLed2NightWarm  = "#FFFFFF";
        public const string RpmOfficialLed2NightCold  = "#FFFFFF";

        public const string RpmOfficialLed3Day        = "#FFFFFF";
        public const string RpmOfficialLed3NightWarm  = "#FFFFFF";
        public const string RpmOfficialLed3NightCold  = "#FFFFFF";

        public const string RpmOfficialLimiterDay        = "#FFFFFF";
        public const string RpmOfficialLimiterNightWarm  = "#FFFFFF";
        public const string RpmOfficialLimiterNightCold  = "#FFFFFF";

        /// <summary>
        /// Day is the name Brown, and the night pair matches Data.
        /// </summary>
        public const string WarningDay        = "Brown";
        public const string WarningNightWarm  = "#FF9428";
        public const string WarningNightCold  = "#53E6FF";

        public const string WarningAltDay        = "#FFFFFF";
        public const string WarningAltNightWarm  = "#FFFFFF";
        public const string WarningAltNightCold  = "#FFFFFF";

        public const string WarningAlt2Day        = "#FFFFFF";
        public const string WarningAlt2NightWarm  = "#FFFFFF";
        public const string WarningAlt2NightCold  = "#FFFFFF";
    }
}
