/*
 * Holds one process-wide set of values in static auto-properties, covering energy and fuel, pit
 * menu choices, tyres, damage, track, team and vehicle details, pit state, class gaps and weather.
 * Every property except Path starts at a sentinel: INVALID_INT (-1) for ints, INVALID_FLOAT (-1.0)
 * for floats and doubles, INVALID_STRING for strings, and false for bools. Readers compare against
 * these to tell a value that was never written from one that was. Nothing here resets a property,
 * so each keeps its last assigned value until code elsewhere overwrites it, and the class enforces
 * no order of writes.
 */
using Newtonsoft.Json.Linq;

namespace TordeRa.lmuDataPlugin
{
    public class LMURepairAndRefuelData
    {
        // -1 Wert für Zahlenwerte
        public const int INVALID_INT = -1;
        /// <summary>
        /// The double-typed properties (EnergyPerLastLapP, VirtualEnergyFractionPerLap) use this
        /// sentinel too. The float -1.0f widens exactly to -1.0, so an equality test against
        /// INVALID_FLOAT still matches an untouched double.
        /// </summary>
        public const float INVALID_FLOAT = -1.0f;
        /// <summary>
        /// Strings default to this literal rather than null, so a reader can format any string
        /// property without a null check; a real value equal to this text reads the same as unset.
        /// </summary>
        public const string INVALID_STRING = "N/A";
        /// <summary>
        /// This is the only property with no initializer, so it stays null, not INVALID_STRING,
        /// until assigned.
        /// </summary>
        public static string Path { get; set; }

        // Energy_

        public static float EnergyTimeElapsed { get; set; } = INVALID_FLOAT;
        /// <summary>
        /// Last-lap energy is kept in a double form and an int form with separate sentinels. An
        /// unset int reads -1 and an unset double reads -1.0, and nothing keeps the two in step.
        /// </summary>
        public static double EnergyPerLastLapP { get; set; } = INVALID_FLOAT;
        public static int EnergyPerLastLap { get; set; } = INVALID_INT;
        public static float EnergyPerLast5Lap { get; set; } = INVALID_FLOAT;
        public static float EnergyPerLast5ClearLap { get; set; } = INVALID_FLOAT;
        /// <summary>
        /// For int properties, a stored -1 cannot be told apart from unset, whether it was written
        /// or left from startup, so the validity check is value != INVALID_INT.
        /// </summary>
        public static int CurrentVirtualEnergy { get; set; } = INVALID_INT;
        public static int CurrentBattery { get; set; } = INVALID_INT;
        public static int CurrentBatteryP { get; set; } = INVALID_INT;
        public static int MaxBattery { get; set; } = INVALID_INT;
        public static int MaxVirtualEnergy { get; set; } = INVALID_INT;
        public static float VirtualEnergy { get; set; } = INVALID_FLOAT;
        public static float FuelRatio { get; set; } = INVALID_FLOAT;
        public static float PitStopLength { get; set; } = INVALID_FLOAT;
        public static float FuelFractionPerLap { get; set; } = INVALID_FLOAT;
        public static float FuelLiterPerLap { get; set; } = INVALID_FLOAT;
        public static double VirtualEnergyFractionPerLap { get; set; } = INVALID_FLOAT;
        public static float FuelNeededUntilEnd { get; set; } = INVALID_FLOAT;
        public static float VirtualEnergyNeededUntilEnd { get; set; } = INVALID_FLOAT;
        public static float ComputedFuelRatioLastLap { get; set; } = INVALID_FLOAT;
        public static float ComputedFuelRatio_Last5Lap { get; set; } = INVALID_FLOAT;
        public static float FueltoRefill { get; set; } = INVALID_FLOAT;
        public static float VirtualEnergytoRefill { get; set; } = INVALID_FLOAT;
        public static float FueltoRefill_safe { get; set; } = INVALID_FLOAT;
        public static float VirtualEnergytoRefill_safe { get; set; } = INVALID_FLOAT;
        public static float Computedremainlaps { get; set; } = INVALID_FLOAT;
        public static float VirtualEnergyRemainLaps { get; set; } = INVALID_FLOAT;
        public static string RepairDamage { get; set; } = INVALID_STRING;
        public static string PassStopAndGo { get; set; } = INVALID_STRING;
        /// <summary>
        /// This is the numeric companion of the string PassStopAndGo. The two are separate
        /// properties with their own sentinels, so one can hold data while the other still reads
        /// N/A.
        /// </summary>
        public static float PassStopAndGoValue { get; set; } = INVALID_FLOAT;
        public static string Wing { get; set; } = INVALID_STRING;
        public static string Grille { get; set; } = INVALID_STRING;
        public static int MaxAvailableTires { get; set; } = INVALID_INT;
        public static int NewTires { get; set; } = INVALID_INT;
        public static string ReplaceBrakes { get; set; } = INVALID_STRING;
        public static string PitMenuFuel { get; set; } = INVALID_STRING;
        public static float PitMVirtualEnergy { get; set; } = INVALID_FLOAT;
        /// <summary>
        /// The text form is kept beside the float PitMVirtualEnergy, and code that writes one must
        /// also write the other for them to agree.
        /// </summary>
        public static string PitMVirtualEnergy_Text { get; set; } = INVALID_STRING;
        public static string TimeOfDay { get; set; } = INVALID_STRING;
        public static int RainChance { get; set; } = INVALID_INT;
        /// <summary>
        /// The VM_ settings mix types: those declared int default to -1 and the rest are strings
        /// defaulting to INVALID_STRING, so the unset test depends on each property's type.
        /// </summary>
        public static int VM_ANTILOCKBRAKESYSTEMMAP { get; set; } = INVALID_INT;
        public static string VM_BRAKE_BALANCE { get; set; } = INVALID_STRING;
        public static string VM_BRAKE_MIGRATION { get; set; } = INVALID_STRING;
        public static string VM_ELECTRIC_MOTOR_MAP { get; set; } = INVALID_STRING;
        public static string VM_ENGINE_MIXTURE { get; set; } = INVALID_STRING;
        public static int VM_TRACTIONCONTROLMAP { get; set; } = INVALID_INT;
        public static int VM_TRACTIONCONTROLPOWERCUTMAP { get; set; } = INVALID_INT;
        public static int VM_TRACTIONCONTROLSLIPANGLEMAP { get; set; } = INVALID_INT;
        public static string VM_REAR_ANTISWAY { get; set; } = INVALID_STRING;
        public static string VM_FRONT_ANTISWAY { get; set; } = INVALID_STRING;
        public static string VM_BRAKE_PRESSURE { get; set; } = INVALID_STRING;
        /// <summary>
        /// Each wheel's pressure is stored three times, here and in _Bar and _Psi, as independent
        /// properties. No conversion happens in this class, so writers set each unit themselves,
        /// and one they skip stays at -1.
        /// </summary>
        public static float FL_TyrePressure { get; set; } = INVALID_FLOAT;
        public static float FR_TyrePressure { get; set; } = INVALID_FLOAT;
        public static float RL_TyrePressure { get; set; } = INVALID_FLOAT;
        public static float RR_TyrePressure { get; set; } = INVALID_FLOAT;
        public static float FL_TyrePressure_Bar { get; set; } = INVALID_FLOAT;
        public static float FR_TyrePressure_Bar { get; set; } = INVALID_FLOAT;
        public static float RL_TyrePressure_Bar { get; set; } = INVALID_FLOAT;
        public static float RR_TyrePressure_Bar { get; set; } = INVALID_FLOAT;
        public static float FL_TyrePressure_Psi { get; set; } = INVALID_FLOAT;
        public static float FR_TyrePressure_Psi { get; set; } = INVALID_FLOAT;
        public static float RL_TyrePressure_Psi { get; set; } = INVALID_FLOAT;
        public static float RR_TyrePressure_Psi { get; set; } = INVALID_FLOAT;
        public static string FL_TyreCompound_Name { get; set; } = INVALID_STRING;
        public static string FR_TyreCompound_Name { get; set; } = INVALID_STRING;
        public static string RL_TyreCompound_Name { get; set; } = INVALID_STRING;
        public static string RR_TyreCompound_Name { get; set; } = INVALID_STRING;
        public static string FL_TyreChange_Name { get; set; } = INVALID_STRING;
        public static string FR_TyreChange_Name { get; set; } = INVALID_STRING;
        public static string RL_TyreChange_Name { get; set; } = INVALID_STRING;
        public static string RR_TyreChange_Name { get; set; } = INVALID_STRING;
        public static string FL_TyreChange_Type { get; set; } = INVALID_STRING;
        public static string FR_TyreChange_Type { get; set; } = INVALID_STRING;
        public static string RL_TyreChange_Type { get; set; } = INVALID_STRING;
        public static string RR_TyreChange_Type { get; set; } = INVALID_STRING;
        /// <summary>
        /// The new pressures use the same three-unit layout, plus a kPa text form per wheel that
        /// starts at INVALID_STRING. Setting FL_Tyre_NewPressure_kPa alone leaves its _Bar, _Psi
        /// and _Text forms still unset.
        /// </summary>
        public static float FL_Tyre_NewPressure_kPa { get; set; } = INVALID_FLOAT;
        public static float FR_Tyre_NewPressure_kPa { get; set; } = INVALID_FLOAT;
        public static float RL_Tyre_NewPressure_kPa { get; set; } = INVALID_FLOAT;
        public static float RR_Tyre_NewPressure_kPa { get; set; } = INVALID_FLOAT;
        public static float FL_Tyre_NewPressure_Bar { get; set; } = INVALID_FLOAT;
        public static float FR_Tyre_NewPressure_Bar { get; set; } = INVALID_FLOAT;
        public static float RL_Tyre_NewPressure_Bar { get; set; } = INVALID_FLOAT;
        public static float RR_Tyre_NewPressure_Bar { get; set; } = INVALID_FLOAT;
        public static float FL_Tyre_NewPressure_Psi { get; set; } = INVALID_FLOAT;
        public static float FR_Tyre_NewPressure_Psi { get; set; } = INVALID_FLOAT;
        public static float RL_Tyre_NewPressure_Psi { get; set; } = INVALID_FLOAT;
        public static float RR_Tyre_NewPressure_Psi { get; set; } = INVALID_FLOAT;
        public static string FL_Tyre_NewPressure_kPa_Text { get; set; } = INVALID_STRING;
        public static string FR_Tyre_NewPressure_kPa_Text { get; set; } = INVALID_STRING;
        public static string RL_Tyre_NewPressure_kPa_Text { get; set; } = INVALID_STRING;
        public static string RR_Tyre_NewPressure_kPa_Text { get; set; } = INVALID_STRING;
        /// <summary>
        /// Damage and brake values are floats with -1 marking unset, so a reading of 0 is a real
        /// value, not the default.
        /// </summary>
        public static float FL_SuspensionDamage { get; set; } = INVALID_FLOAT;
        public static float FR_SuspensionDamage { get; set; } = INVALID_FLOAT;
        public static float RL_SuspensionDamage { get; set; } = INVALID_FLOAT;
        public static float RR_SuspensionDamage { get; set; } = INVALID_FLOAT;
        public static float FL_BrakeCondition { get; set; } = INVALID_FLOAT;
        public static float FR_BrakeCondition { get; set; } = INVALID_FLOAT;
        public static float RL_BrakeCondition { get; set; } = INVALID_FLOAT;
        public static float RR_BrakeCondition { get; set; } = INVALID_FLOAT;
        public static float VehicleDamage { get; set; } = INVALID_FLOAT;
        public static float OptimalCompoundConditionsSoft { get; set; } = INVALID_FLOAT;
        public static float OptimalCompoundConditionsMedium { get; set; } = INVALID_FLOAT;
        public static float OptimalCompoundConditionsHard { get; set; } = INVALID_FLOAT;
        public static float OptimalCompoundConditionsWet { get; set; } = INVALID_FLOAT;
        public static string GrandPrixName { get; set; } = INVALID_STRING;
        public static string Location { get; set; } = INVALID_STRING;
        /// <summary>
        /// OpeningYear and TrackLength are strings, not numbers, so numeric use needs parsing, and
        /// an unset one holds INVALID_STRING, which will not parse as a number.
        /// </summary>
        public static string OpeningYear { get; set; } = INVALID_STRING;
        public static string TrackLength { get; set; } = INVALID_STRING;
        public static string TrackName { get; set; } = INVALID_STRING;
        public static string TrackId { get; set; } = INVALID_STRING;
        public static string TrackLayout { get; set; } = INVALID_STRING;
        public static string Driver { get; set; } = INVALID_STRING;
        public static string TeamName { get; set; } = INVALID_STRING;
        public static string TeamHeadquarters { get; set; } = INVALID_STRING;
        public static string TeamFounded { get; set; } = INVALID_STRING;
        public static string VehicleName { get; set; } = INVALID_STRING;
        public static string VehicleClass { get; set; } = INVALID_STRING;
        public static string VehicleNumber { get; set; } = INVALID_STRING;
        public static string VehicleId { get; set; } = INVALID_STRING;
        public static string VehicleLiveryName { get; set; } = INVALID_STRING;
        public static string VehicleManufacturer { get; set; } = INVALID_STRING;
        public static string VehicleEngine { get; set; } = INVALID_STRING;
        /// <summary>
        /// Bools start false and have no separate sentinel, so an unwritten flag cannot be told
        /// from a real false.
        /// </summary>
        public static bool RaceFinished { get; set; } = false;
        public static bool IsReplayActive { get; set; } = false;
        // PitState
        public static string PitState { get; set; } = INVALID_STRING;
        public static float PitEntryDist { get; set; } = INVALID_FLOAT;
        public static string MultiStintState { get; set; } = INVALID_STRING;
        public static int LengthTime { get; set; } = INVALID_INT;
        /// <summary>
        /// Each gap is split into a lap count (int) and a time (float), which are set as separate
        /// properties. Both start at -1, so one may be updated while the other still reads unset.
        /// </summary>
        public static int GapToFirstInClassLaps { get; set; } = INVALID_INT;
        public static float GapToFirstInClassTime { get; set; } = INVALID_FLOAT;
        public static int GapToLastInClassLaps { get; set; } = INVALID_INT;
        public static float GapToLastInClassTime { get; set; } = INVALID_FLOAT;
        /// <summary>
        /// Class position and overall position are independent ints, and each stays -1 until
        /// written.
        /// </summary>
        public static int PosInClass { get; set; } = INVALID_INT;
        public static int PosOverall { get; set; } = INVALID_INT;
        public static float TrackTemp { get; set; } = INVALID_FLOAT;
        public static float TrackWetness { get; set; } = INVALID_FLOAT;
        /// <summary>
        /// This text version of TrackWetness is stored separately and is not derived from the float
        /// here.
        /// </summary>
        public static string TrackWetness_Text { get; set; } = INVALID_STRING;
        public static float AmbientTemp { get; set; } = INVALID_FLOAT;
        public static float CloudCoverage { get; set; } = INVALID_FLOAT;
        public static float Humidity { get; set; } = INVALID_FLOAT;
        public static float LightLevel { get; set; } = INVALID_FLOAT;
        public static float RainIntensity { get; set; } = INVALID_FLOAT;
        /// <summary>
        /// Raining is a float, not a bool, so it starts at -1.0 like the other weather values
        /// rather than false.
        /// </summary>
        public static float Raining { get; set; } = INVALID_FLOAT;
    }
} // TordeRa.lmuDataPlugin
