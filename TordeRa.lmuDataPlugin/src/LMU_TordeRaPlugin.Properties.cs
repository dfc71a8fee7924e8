/*
 * Publishes the plugin's telemetry and session data to SimHub as named properties, grouped into
 * sections that are each switched on or off by a flag on PluginSections. GetSimHubProperties is a
 * lazy iterator that yields (key, value) pairs, reading values from LMURepairAndRefuelData, a few
 * private fields, weather lookups and the _dataFields dictionary, with fixed fallbacks where a key
 * is absent. AddPropertyToSimHUB walks that sequence to create each property with the plugin
 * manager. SetPropertiesInSimhub walks it again to push current values, then clears
 * _needUpdateData. Because both walks re-run the iterator, the keys produced depend on the section
 * flags at the moment of each call.
 */
using SimHub.Plugins;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace TordeRa.lmuDataPlugin
{
    public partial class LMU_TordeRaPlugin : IPlugin, IDataPlugin, IWPFSettings
    {
        //SimhubOutput
        #region Simhub Output

        private IEnumerable<(string Key, object Value)> GetSimHubProperties()
        {
            // The body runs only when a caller enumerates it, and again on each enumeration. Every
            // value is read at that moment, not cached. This version key is yielded
            // unconditionally, so the sequence is never empty even when every section flag is
            // false.
            yield return ("PluginVersion", AssemblyVersion);

            // Each section block reads its flag once, when enumeration reaches it. Changing a flag
            // between the add pass and a later set pass changes which keys the set pass produces.
            if (PluginSections.Energy)
            {
                yield return ("Energy.Batt.Current", LMURepairAndRefuelData.CurrentBattery);
                yield return ("Energy.Batt.Current_%", LMURepairAndRefuelData.CurrentBatteryP);
                yield return ("Energy.Batt.Max", LMURepairAndRefuelData.MaxBattery);

                // The key strings are the property names SimHub exposes to dashboards and
                // formulas. Renaming one changes the name consumers must bind to.
                yield return ("Energy.ComputedFuelRatio_LastLap", LMURepairAndRefuelData.ComputedFuelRatioLastLap);
                yield return ("Energy.ComputedFuelRatio_PerLast5Lap", LMURepairAndRefuelData.ComputedFuelRatio_Last5Lap);

                yield return ("Energy.Fuel.FractionPerLap_%", LMURepairAndRefuelData.FuelFractionPerLap);
                yield return ("Energy.Fuel.LiterPerLap_Average", LMURepairAndRefuelData.FuelLiterPerLap);
                yield return ("Energy.Fuel.NeededUntilEnd_L", LMURepairAndRefuelData.FuelNeededUntilEnd);
                yield return ("Energy.Fuel.toRefill_L", LMURepairAndRefuelData.FueltoRefill);
                yield return ("Energy.Fuel.toRefill_safe_L", LMURepairAndRefuelData.FueltoRefill_safe);

                // In this block, key suffixes do not always match the field names. For example,
                // "Energy.VE.Current_%" reads VirtualEnergy while "Energy.VE.Current" reads
                // CurrentVirtualEnergy, so check the field, not the key, when tracing a value.
                yield return ("Energy.VE.Current_%", LMURepairAndRefuelData.VirtualEnergy);
                yield return ("Energy.VE.Current", LMURepairAndRefuelData.CurrentVirtualEnergy);
                yield return ("Energy.VE.FractionPerLap_%", LMURepairAndRefuelData.VirtualEnergyFractionPerLap);
                yield return ("Energy.VE.Max", LMURepairAndRefuelData.MaxVirtualEnergy);
                yield return ("Energy.VE.NeededUntilEnd_%", LMURepairAndRefuelData.VirtualEnergyNeededUntilEnd);
                yield return ("Energy.VE.PerLast5ClearLap_%", LMURepairAndRefuelData.EnergyPerLast5ClearLap);
                yield return ("Energy.VE.PerLast5Lap_%", LMURepairAndRefuelData.EnergyPerLast5Lap);
                yield return ("Energy.VE.PerLastLap_%", LMURepairAndRefuelData.EnergyPerLastLapP);
                yield return ("Energy.VE.PerLastLap", LMURepairAndRefuelData.EnergyPerLastLap);
                yield return ("Energy.VE.TimeElapsed", LMURepairAndRefuelData.EnergyTimeElapsed);
                yield return ("Energy.VE.toRefill_%", LMURepairAndRefuelData.VirtualEnergytoRefill);
                yield return ("Energy.VE.toRefill_safe_%", LMURepairAndRefuelData.VirtualEnergytoRefill_safe);
                yield return ("Energy.VE.Computed_RemainLaps", LMURepairAndRefuelData.VirtualEnergyRemainLaps);
            }

            if (PluginSections.Extended)
            {
                // Values are passed through as they are held on LMURepairAndRefuelData, with no
                // conversion or rounding in this block.
                yield return ("Extended.VM_ANTILOCKBRAKESYSTEMMAP", LMURepairAndRefuelData.VM_ANTILOCKBRAKESYSTEMMAP);
                yield return ("Extended.VM_BRAKE_BALANCE", LMURepairAndRefuelData.VM_BRAKE_BALANCE);
                yield return ("Extended.VM_BRAKE_MIGRATION", LMURepairAndRefuelData.VM_BRAKE_MIGRATION);
                yield return ("Extended.VM_ELECTRIC_MOTOR_MAP", LMURepairAndRefuelData.VM_ELECTRIC_MOTOR_MAP);
                yield return ("Extended.VM_FRONT_ANTISWAY", LMURepairAndRefuelData.VM_FRONT_ANTISWAY);
                yield return ("Extended.VM_REAR_ANTISWAY", LMURepairAndRefuelData.VM_REAR_ANTISWAY);
                yield return ("Extended.VM_TRACTIONCONTROLMAP", LMURepairAndRefuelData.VM_TRACTIONCONTROLMAP);
                yield return ("Extended.VM_TRACTIONCONTROLPOWERCUTMAP", LMURepairAndRefuelData.VM_TRACTIONCONTROLPOWERCUTMAP);
                yield return ("Extended.VM_TRACTIONCONTROLSLIPANGLEMAP", LMURepairAndRefuelData.VM_TRACTIONCONTROLSLIPANGLEMAP);
                yield return ("Extended.VM_BRAKE_PRESSURE", LMURepairAndRefuelData.VM_BRAKE_PRESSURE);
            }

            if (PluginSections.GameInfos)
            {
                yield return ("GameInfos.isReplayActive", LMURepairAndRefuelData.IsReplayActive);
                yield return ("GameInfos.MultiStintState", LMURepairAndRefuelData.MultiStintState);
                yield return ("GameInfos.PitEntryDist", LMURepairAndRefuelData.PitEntryDist);
                yield return ("GameInfos.PitState", LMURepairAndRefuelData.PitState);
                yield return ("GameInfos.RaceFinished", LMURepairAndRefuelData.RaceFinished);
                yield return ("GameInfos.TimeOfDay", LMURepairAndRefuelData.TimeOfDay);
                yield return ("GameInfos.LengthTime", LMURepairAndRefuelData.LengthTime);
                yield return ("GameInfos.Computed_RemainLaps", LMURepairAndRefuelData.Computedremainlaps);
                // The one GameInfos value not taken from LMURepairAndRefuelData; it comes from the
                // plugin's own _averageLapTime field.
                yield return ("GameInfos.Average_10LastLapsTime", _averageLapTime);
                yield return ("GameInfos.GapToFirstInClassLaps", LMURepairAndRefuelData.GapToFirstInClassLaps);
                yield return ("GameInfos.GapToFirstInClassTime", LMURepairAndRefuelData.GapToFirstInClassTime);
                yield return ("GameInfos.GapToLastInClassLaps", LMURepairAndRefuelData.GapToLastInClassLaps);
                yield return ("GameInfos.GapToLastInClassTime", LMURepairAndRefuelData.GapToLastInClassTime);
                yield return ("GameInfos.PosInClass", LMURepairAndRefuelData.PosInClass);
                yield return ("GameInfos.PosOverall", LMURepairAndRefuelData.PosOverall);
            }

            if (PluginSections.Pit)
            {
                yield return ("Pit.StopAndGo", LMURepairAndRefuelData.PassStopAndGo);
                yield return ("Pit.StopAndGo_Value", LMURepairAndRefuelData.PassStopAndGoValue);
                yield return ("Pit.MaxAvailableTires", LMURepairAndRefuelData.MaxAvailableTires);
                yield return ("Pit.NewTires", LMURepairAndRefuelData.NewTires);
                // The only value in this method rounded before publishing. Math.Round to 3
                // decimals turns 24.56789 into 24.568. The default midpoint rule rounds exact
                // halves to the even digit.
                yield return ("Pit.StopLength", Math.Round(LMURepairAndRefuelData.PitStopLength, 3));
            }

            if (PluginSections.PitMenu)
            {
                yield return ("PitMenu.FuelRatio", LMURepairAndRefuelData.FuelRatio);
                yield return ("PitMenu.Fuel", LMURepairAndRefuelData.PitMenuFuel);
                yield return ("PitMenu.Grille", LMURepairAndRefuelData.Grille);
                yield return ("PitMenu.RepairDamage", LMURepairAndRefuelData.RepairDamage);
                yield return ("PitMenu.ReplaceBrakes", LMURepairAndRefuelData.ReplaceBrakes);
                // Each wheel is published four ways for the new pressure: bar, kPa, a kPa text
                // form and psi. Each form reads its own field, so all four must be kept in step
                // wherever they are set.
                yield return ("PitMenu.Tyre.FL_Tyre_NewPressure_Bar", LMURepairAndRefuelData.FL_Tyre_NewPressure_Bar);
                yield return ("PitMenu.Tyre.FL_Tyre_NewPressure_kPa", LMURepairAndRefuelData.FL_Tyre_NewPressure_kPa);
                yield return ("PitMenu.Tyre.FL_Tyre_NewPressure_kPa_Text", LMURepairAndRefuelData.FL_Tyre_NewPressure_kPa_Text);
                yield return ("PitMenu.Tyre.FL_Tyre_NewPressure_Psi", LMURepairAndRefuelData.FL_Tyre_NewPressure_Psi);
                yield return ("PitMenu.Tyre.FL_TyreChange_Name", LMURepairAndRefuelData.FL_TyreChange_Name);
                yield return ("PitMenu.Tyre.FL_TyreChange_Type", LMURepairAndRefuelData.FL_TyreChange_Type);
                yield return ("PitMenu.Tyre.FR_Tyre_NewPressure_Bar", LMURepairAndRefuelData.FR_Tyre_NewPressure_Bar);
                yield return ("PitMenu.Tyre.FR_Tyre_NewPressure_kPa", LMURepairAndRefuelData.FR_Tyre_NewPressure_kPa);
                yield return ("PitMenu.Tyre.FR_Tyre_NewPressure_kPa_Text", LMURepairAndRefuelData.FR_Tyre_NewPressure_kPa_Text);
                yield return ("PitMenu.Tyre.FR_Tyre_NewPressure_Psi", LMURepairAndRefuelData.FR_Tyre_NewPressure_Psi);
                yield return ("PitMenu.Tyre.FR_TyreChange_Name", LMURepairAndRefuelData.FR_TyreChange_Name);
                yield return ("PitMenu.Tyre.FR_TyreChange_Type", LMURepairAndRefuelData.FR_TyreChange_Type);
                yield return ("PitMenu.Tyre.RL_Tyre_NewPressure_Bar", LMURepairAndRefuelData.RL_Tyre_NewPressure_Bar);
                yield return ("PitMenu.Tyre.RL_Tyre_NewPressure_kPa", LMURepairAndRefuelData.RL_Tyre_NewPressure_kPa);
                yield return ("PitMenu.Tyre.RL_Tyre_NewPressure_kPa_Text", LMURepairAndRefuelData.RL_Tyre_NewPressure_kPa_Text);
                yield return ("PitMenu.Tyre.RL_Tyre_NewPressure_Psi", LMURepairAndRefuelData.RL_Tyre_NewPressure_Psi);
                yield return ("PitMenu.Tyre.RL_TyreChange_Name", LMURepairAndRefuelData.RL_TyreChange_Name);
                yield return ("PitMenu.Tyre.RL_TyreChange_Type", LMURepairAndRefuelData.RL_TyreChange_Type);
                yield return ("PitMenu.Tyre.RR_Tyre_NewPressure_Bar", LMURepairAndRefuelData.RR_Tyre_NewPressure_Bar);
                yield return ("PitMenu.Tyre.RR_Tyre_NewPressure_kPa", LMURepairAndRefuelData.RR_Tyre_NewPressure_kPa);
                yield return ("PitMenu.Tyre.RR_Tyre_NewPressure_kPa_Text", LMURepairAndRefuelData.RR_Tyre_NewPressure_kPa_Text);
                yield return ("PitMenu.Tyre.RR_Tyre_NewPressure_Psi", LMURepairAndRefuelData.RR_Tyre_NewPressure_Psi);
                yield return ("PitMenu.Tyre.RR_TyreChange_Name", LMURepairAndRefuelData.RR_TyreChange_Name);
                yield return ("PitMenu.Tyre.RR_TyreChange_Type", LMURepairAndRefuelData.RR_TyreChange_Type);
                // Two keys for the pit-menu energy: one carries the raw value and one a text form
                // from a separate field.
                yield return ("PitMenu.Virtual_Energy", LMURepairAndRefuelData.PitMVirtualEnergy);
                yield return ("PitMenu.Virtual_Energy_Text", LMURepairAndRefuelData.PitMVirtualEnergy_Text);
                yield return ("PitMenu.Wing", LMURepairAndRefuelData.Wing);
            }

            if (PluginSections.TeamInfos)
            {
                yield return ("TeamInfos.Driver", LMURepairAndRefuelData.Driver);
                yield return ("TeamInfos.TeamName", LMURepairAndRefuelData.TeamName);
                yield return ("TeamInfos.TeamHeadquarters", LMURepairAndRefuelData.TeamHeadquarters);
                yield return ("TeamInfos.TeamFounded", LMURepairAndRefuelData.TeamFounded);
            }

            if (PluginSections.VehicleInfos)
            {
                yield return ("VehicleInfos.Name", LMURepairAndRefuelData.VehicleName);
                yield return ("VehicleInfos.Class", LMURepairAndRefuelData.VehicleClass);
                yield return ("VehicleInfos.Number", LMURepairAndRefuelData.VehicleNumber);
                yield return ("VehicleInfos.Id", LMURepairAndRefuelData.VehicleId);
                yield return ("VehicleInfos.Engine", LMURepairAndRefuelData.VehicleEngine);
                yield return ("VehicleInfos.LiveryName", LMURepairAndRefuelData.VehicleLiveryName);
                yield return ("VehicleInfos.Manufacturer", LMURepairAndRefuelData.VehicleManufacturer);
            }

            if (PluginSections.TrackInfos)
            {
                yield return ("TrackInfos.GrandPrixName", LMURepairAndRefuelData.GrandPrixName);
                yield return ("TrackInfos.Location", LMURepairAndRefuelData.Location);
                yield return ("TrackInfos.OpeningYear", LMURepairAndRefuelData.OpeningYear);
                yield return ("TrackInfos.Length", LMURepairAndRefuelData.TrackLength);
                yield return ("TrackInfos.Name", LMURepairAndRefuelData.TrackName);
                yield return ("TrackInfos.Id", LMURepairAndRefuelData.TrackId);
                yield return ("TrackInfos.Layout", LMURepairAndRefuelData.TrackLayout);
            }

            if (PluginSections.Tyres)
            {
                yield return ("Tyre.FL_TyreCompound_Name", LMURepairAndRefuelData.FL_TyreCompound_Name);
                yield return ("Tyre.FL_TyrePressure_Bar", LMURepairAndRefuelData.FL_TyrePressure_Bar);
                // The kPa keys read the unsuffixed pressure fields, for example FL_TyrePressure,
                // while bar and psi read suffixed fields.
                yield return ("Tyre.FL_TyrePressure_kPa", LMURepairAndRefuelData.FL_TyrePressure);
                yield return ("Tyre.FL_TyrePressure_Psi", LMURepairAndRefuelData.FL_TyrePressure_Psi);
                yield return ("Tyre.FR_TyreCompound_Name", LMURepairAndRefuelData.FR_TyreCompound_Name);
                yield return ("Tyre.FR_TyrePressure_Bar", LMURepairAndRefuelData.FR_TyrePressure_Bar);
                yield return ("Tyre.FR_TyrePressure_kPa", LMURepairAndRefuelData.FR_TyrePressure);
                yield return ("Tyre.FR_TyrePressure_Psi", LMURepairAndRefuelData.FR_TyrePressure_Psi);
                yield return ("Tyre.RL_TyreCompound_Name", LMURepairAndRefuelData.RL_TyreCompound_Name);
                yield return ("Tyre.RL_TyrePressure_Bar", LMURepairAndRefuelData.RL_TyrePressure_Bar);
                yield return ("Tyre.RL_TyrePressure_kPa", LMURepairAndRefuelData.RL_TyrePressure);
                yield return ("Tyre.RL_TyrePressure_Psi", LMURepairAndRefuelData.RL_TyrePressure_Psi);
                yield return ("Tyre.RR_TyreCompound_Name", LMURepairAndRefuelData.RR_TyreCompound_Name);
                yield return ("Tyre.RR_TyrePressure_Bar", LMURepairAndRefuelData.RR_TyrePressure_Bar);
                yield return ("Tyre.RR_TyrePressure_kPa", LMURepairAndRefuelData.RR_TyrePressure);
                yield return ("Tyre.RR_TyrePressure_Psi", LMURepairAndRefuelData.RR_TyrePressure_Psi);
                yield return ("Tyre.OptimalCompoundTemp_Soft", LMURepairAndRefuelData.OptimalCompoundConditionsSoft);
                yield return ("Tyre.OptimalCompoundTemp_Medium", LMURepairAndRefuelData.OptimalCompoundConditionsMedium);
                yield return ("Tyre.OptimalCompoundTemp_Hard", LMURepairAndRefuelData.OptimalCompoundConditionsHard);
                yield return ("Tyre.OptimalCompoundTemp_Wet", LMURepairAndRefuelData.OptimalCompoundConditionsWet);
            }

            if (PluginSections.VehicleCond)
            {
                yield return ("VehicleCondition.FL_SuspensionDamage", LMURepairAndRefuelData.FL_SuspensionDamage);
                yield return ("VehicleCondition.FR_SuspensionDamage", LMURepairAndRefuelData.FR_SuspensionDamage);
                yield return ("VehicleCondition.RL_SuspensionDamage", LMURepairAndRefuelData.RL_SuspensionDamage);
                yield return ("VehicleCondition.RR_SuspensionDamage", LMURepairAndRefuelData.RR_SuspensionDamage);
                yield return ("VehicleCondition.FL_BrakeCondition", LMURepairAndRefuelData.FL_BrakeCondition);
                yield return ("VehicleCondition.FR_BrakeCondition", LMURepairAndRefuelData.FR_BrakeCondition);
                yield return ("VehicleCondition.RL_BrakeCondition", LMURepairAndRefuelData.RL_BrakeCondition);
                yield return ("VehicleCondition.RR_BrakeCondition", LMURepairAndRefuelData.RR_BrakeCondition);
                // The key contains parentheses as part of its name; consumers must use it exactly
                // as written.
                yield return ("VehicleCondition.VehicleDamage_(Aero)", LMURepairAndRefuelData.VehicleDamage);
            }

            if (PluginSections.Weather)
            {
                yield return ("WeatherInfos.Current.AmbientTemp", LMURepairAndRefuelData.AmbientTemp);
                yield return ("WeatherInfos.Current.CloudCoverage_%", LMURepairAndRefuelData.CloudCoverage);
                yield return ("WeatherInfos.Current.Humidity_%", LMURepairAndRefuelData.Humidity);
                yield return ("WeatherInfos.Current.LightLevel_%", LMURepairAndRefuelData.LightLevel);
                yield return ("WeatherInfos.Current.Raining_%", LMURepairAndRefuelData.Raining);
                yield return ("WeatherInfos.Current.RainIntensity_%", LMURepairAndRefuelData.RainIntensity);
                yield return ("WeatherInfos.RainChance_%", LMURepairAndRefuelData.RainChance);
                yield return ("WeatherInfos.Track.Temp", LMURepairAndRefuelData.TrackTemp);
                yield return ("WeatherInfos.Track.Wetness_%", LMURepairAndRefuelData.TrackWetness);
                yield return ("WeatherInfos.Track.Wetness_Text", LMURepairAndRefuelData.TrackWetness_Text);

                // Yields two keys for every node and metric pair: the value and a "Str" variant.
                // With 4 nodes and 3 metrics this gives 4 × 3 × 2 = 24 properties. The string
                // passed to GetWeatherData is identical to the published key, so the weather store
                // must use the same naming.
                foreach (var node in _weatherNodes)
                {
                    foreach (var metric in _weatherMetrics)
                    {
                        yield return ($"Weather.{node}_{metric}", GetWeatherData($"Weather.{node}_{metric}"));
                        yield return ($"Weather.{node}_{metric}Str", GetWeatherData($"Weather.{node}_{metric}Str"));
                    }
                }

                // Fixed weather keys, looked up through GetWeatherData with the same string as the
                // key.
                yield return ("Weather.CurrentSessionLengthMinutes", GetWeatherData("Weather.CurrentSessionLengthMinutes"));
                yield return ("Weather.CurrentNodeDurationMinutes", GetWeatherData("Weather.CurrentNodeDurationMinutes"));
                yield return ("Weather.CurrentNodeName", GetWeatherData("Weather.CurrentNodeName"));

                // Despite the loop variable's name, this iterates _weatherMetrics. It yields one
                // CURRENTNODE_ value and one "Str" variant per metric, so 3 metrics give 6 keys.
                foreach (var node in _weatherMetrics)
                {
                    yield return ($"Weather.CURRENTNODE_{node}", GetWeatherData($"Weather.CURRENTNODE_{node}"));
                    yield return ($"Weather.CURRENTNODE_{node}Str", GetWeatherData($"Weather.CURRENTNODE_{node}Str"));
                }

                // Four fixed countdown keys. Their values come entirely from GetWeatherData.
                yield return ("Weather.TimeUntil_NODE_25", GetWeatherData("Weather.TimeUntil_NODE_25"));
                yield return ("Weather.TimeUntil_NODE_50", GetWeatherData("Weather.TimeUntil_NODE_50"));
                yield return ("Weather.TimeUntil_NODE_75", GetWeatherData("Weather.TimeUntil_NODE_75"));
                yield return ("Weather.TimeUntil_FINISH", GetWeatherData("Weather.TimeUntil_FINISH"));
            }

            if (PluginSections.Session)
            {
                // Publishes one property per entry in _propertyConfigs. The config key is both the
                // _dataFields lookup and the published name. When the lookup misses, the entry's
                // DefaultValue is used, so each key appears even before any data has arrived.
                foreach (var config in _propertyConfigs)
                {
                    // Every value in this section is a string, whether taken from _dataFields or
                    // from the default.
                    string value = _dataFields.TryGetValue(config.Key, out string existingValue) ? existingValue : config.Value.DefaultValue;
                    yield return (config.Key, value);
                }
            }

            if (PluginSections.PitStopEst)
            {
                // The published key and the _dataFields lookup both use
                // mapping.Value.PropertyName, not the mapping's own dictionary key. A missing
                // field shows as "No Data".
                foreach (var mapping in _pitStopMappings)
                {
                    string value = _dataFields.TryGetValue(mapping.Value.PropertyName, out string existingValue) ? existingValue : "No Data";
                    yield return (mapping.Value.PropertyName, value);
                }
            }

            if (PluginSections.TrackData)
            {
                // The track name is shown only once _trackSegment is non-null. Until then it
                // reports "Unknown", even if LMURepairAndRefuelData.TrackName is already filled.
                yield return ("Track.Name", _trackSegment != null ? LMURepairAndRefuelData.TrackName : "Unknown");
                yield return ("Track.SegmentName", _trackSegment ?? "Unknown");
                // Casting the fallback to object gives both operands of ?? a common type. This
                // lets the property carry either the segment number or the text "Unknown".
                yield return ("Track.SegmentNumber", _segmentNumber ?? (object)"Unknown");
                // Each lookup uses its own out variable because all of them share the method's
                // scope. A miss yields "No Data".
                yield return ("Track.Corners", _dataFields.TryGetValue("Track.Corners", out string corners) ? corners : "No Data");
                yield return ("Track.Time.DriveThrough", _dataFields.TryGetValue("Track.Time.DriveThrough", out string dt) ? dt : "No Data");
                yield return ("Track.Time.StopAndGo", _dataFields.TryGetValue("Track.Time.StopAndGo", out string sg) ? sg : "No Data");
                yield return ("Track.Time.PitStop", _dataFields.TryGetValue("Track.Time.PitStop", out string ps) ? ps : "No Data");
                // Published under the TrackData flag even though its key starts with "Redline"
                // rather than "Track".
                yield return ("Redline.PerGear", _dataFields.TryGetValue("Redline.PerGear", out string pg) ? pg : "No Data");
            }

            if (PluginSections.RacePlayer)
            {
                // Fallbacks differ by meaning here. A missing finish status becomes an empty
                // string, while a missing penalty count becomes "0", so dashboards can treat the
                // counts as numbers.
                yield return ("Race.Player.FinishStatus", _dataFields.TryGetValue("Race.Player.FinishStatus", out string status) ? status : "");
                yield return ("Race.Player.Penalties.DT", _dataFields.TryGetValue("Race.Player.Penalties.DT", out string penaltiesDT) ? penaltiesDT : "0");
                yield return ("Race.Player.Penalties.SG", _dataFields.TryGetValue("Race.Player.Penalties.SG", out string penaltiesSG) ? penaltiesSG : "0");
                yield return ("Race.Player.Penalties.TIME", _dataFields.TryGetValue("Race.Player.Penalties.TIME", out string penaltiesTIME) ? penaltiesTIME : "0");
            }
        }
        /// <summary>
        /// Creates every property the current section flags produce, registering each pair with
        /// this plugin's runtime type as owner. Sections that are off at this call are not created
        /// here. No exception is caught, so a failing value read stops the loop and reaches the
        /// caller.
        /// </summary>
        private void AddPropertyToSimHUB(PluginManager pluginManager)
        {
            // Enumerating starts the iterator, so every value read and every GetWeatherData call
            // happens during this loop.
            foreach (var (key, value) in GetSimHubProperties())
            {
                pluginManager.AddProperty(key, this.GetType(), value);
            }
        }
        /// <summary>
        /// Pushes the current value of every enabled property to SimHub in one pass, and marks the
        /// pending update as done only when the whole pass succeeds.
        /// </summary>
        private void SetPropertiesInSimhub(PluginManager pluginManager)
        {
            try
            {
                // This re-runs GetSimHubProperties from the start, so values are fresh for this
                // pass, and section flags are read again.
                foreach (var (key, value) in GetSimHubProperties())
                {
                    pluginManager.SetPropertyValue(key, this.GetType(), value);
                }
                // Reached only after every pair has been set. If any value read or
                // SetPropertyValue call throws, the flag keeps its previous value.
                _needUpdateData = false;
            }
            catch (Exception ex)
            {
                // Failures are logged at Info level with the full exception text and are not
                // rethrown. Properties after the failing one keep their old values until a later
                // pass succeeds.
                SimHub.Logging.Current.Info($"SetPropertiesInSimhub: {ex}");
            }
        }
        #endregion
    }
}
