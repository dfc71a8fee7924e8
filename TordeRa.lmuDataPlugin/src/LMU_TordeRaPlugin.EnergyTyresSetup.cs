/*
 * Turns Le Mans Ultimate repair-and-refuel JSON and the sim's lap data into the display values
 * stored on LMURepairAndRefuelData. It covers virtual energy and fuel refill estimates, battery,
 * brake, suspension and body wear, pit-menu tyre choices and pressures, and hybrid setup labels.
 * It also keeps a rolling average of lap times. The handlers only write output fields and keep no
 * state between calls, except the lap-time code, which keeps _lapCache and the last track
 * condition. Values that are not available for the current car or session are written as -1 (or
 * "Unknown"/"NoChange" for text), so consumers can tell them apart from real zeros.
 */
using GameReaderCommon;
using log4net;
using MahApps.Metro.Controls;
using TordeRa.lmuDataPlugin.model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Documents;

namespace TordeRa.lmuDataPlugin
{
    public partial class LMU_TordeRaPlugin : IPlugin, IDataPlugin, IWPFSettings
    {
        // =============================================================
        // ================= Virtual Energy & Fuel =====================
        // =============================================================
        private void HandleVirtualEnergyAndFuel(JObject repairAndRefuel)
        {

            // Every energy and battery value below is read from this sub-object, and each missing
            // key falls back to 0.
            var fuelInfo = JsonObject.GetObject(repairAndRefuel, "fuelInfo");

            // Per-lap virtual-energy use, in percent of the full tank. A zero value is replaced
            // with 1.0 so the later divisions by it stay finite. Example: 3.5 means each lap uses
            // 3.5% of the tank.
            double estimatedFuelconsflat = LMURepairAndRefuelData.VirtualEnergyFractionPerLap != 0
                                            ? LMURepairAndRefuelData.VirtualEnergyFractionPerLap
                                            : 1.0;

            int currentVE = JsonObject.GetValue<int>(fuelInfo, "currentVirtualEnergy", 0);
            int maxVE = JsonObject.GetValue<int>(fuelInfo, "maxVirtualEnergy", 0);
            // Current energy as a percentage rounded to one decimal, e.g. 450 of 900 gives 50.0. A
            // missing or zero maximum gives 0 instead of dividing by zero.
            float currentVEPercent = maxVE > 0 ? (float)Math.Round((currentVE / (double)maxVE) * 100, 1) : 0;

            // Percent of the tank still needed to finish, e.g. 10 remaining laps at 3.5 per lap
            // gives 35.
            double neededEnergy = _computedRemainLaps * estimatedFuelconsflat;

            // Capped at a full tank (100). Below that it is non-zero only when more is needed than
            // is held, and it is then the whole amount, not the shortfall. Example: needing 35
            // with 50 held gives 0, and needing 60 with 50 held gives 60.
            double protectNeededEnergy = neededEnergy >= 100
                ? 100
                : neededEnergy > currentVEPercent ? neededEnergy : 0.0;

            // Adds one extra lap of energy as a margin.
            var safeNeededEnergy = protectNeededEnergy + estimatedFuelconsflat;
            double virtualEnergyRemainLaps = estimatedFuelconsflat > 0 ? currentVEPercent / estimatedFuelconsflat : 0;


            // Converts the energy need into fuel by counting laps and multiplying by fuel per lap.
            // Example: 60 / 3.0 = 20 laps, times 2.5 per lap, gives 50.
            double refillFuel = (estimatedFuelconsflat > 0 ? (protectNeededEnergy / estimatedFuelconsflat) : 0) * _shFuelConsumptionValue;
            // The safe variants add one lap of fuel to each estimate.
            double refillFuel_safe = refillFuel + _shFuelConsumptionValue;
            float fuelUntilEnd_safe = _fuelNeededUntilEnd + _shFuelConsumptionValue;

            // Update battery info
            int maxBattery = JsonObject.GetValue<int>(fuelInfo, "maxBattery", 0);
            // A zero maximum battery means the car reports no battery, so all three battery fields
            // become -1.
            if (maxBattery != 0)
            {
                LMURepairAndRefuelData.CurrentBattery = JsonObject.GetValue<int>(fuelInfo, "currentBattery", 0);
                LMURepairAndRefuelData.MaxBattery = maxBattery;
                // The multiply by 100f runs before the divide, so integer division cannot truncate
                // the result to 0. Example: 300 of 400 gives 75.
                LMURepairAndRefuelData.CurrentBatteryP = (int)(100f * LMURepairAndRefuelData.CurrentBattery / maxBattery);
            }
            else
            {
                LMURepairAndRefuelData.CurrentBatteryP = LMURepairAndRefuelData.MaxBattery = LMURepairAndRefuelData.CurrentBattery = -1;
            }

            // Fuel to refill
            if (_bestLapTime > 0)
            {
                // Only written when a best lap exists, because the fuel-to-end figure depends on
                // lap pace.
                LMURepairAndRefuelData.FuelNeededUntilEnd = (float)Math.Round(_fuelNeededUntilEnd, 1);

                // No refill is suggested when the fuel on board already covers the distance to the
                // end.
                bool needsFuel = _currentFuel < _fuelNeededUntilEnd;

                // Hyper and GT3 cars size the refill from the virtual-energy estimate above, while
                // LMP2 and GT2 cars use the plain fuel-to-end figure. Both are clamped to
                // _maxFuel.
                if (_carClass.Contains("Hyper") || _carClass.Contains("GT3"))
                {
                    LMURepairAndRefuelData.FueltoRefill = needsFuel ? (float)Math.Round(Math.Min(refillFuel, _maxFuel), 1) : 0;
                    LMURepairAndRefuelData.FueltoRefill_safe = needsFuel ? (float)Math.Round(Math.Min(refillFuel_safe, _maxFuel), 1) : 0;
                }
                else if (_carClass.Contains("LMP2") || _carClass.Contains("GT2"))
                {
                    LMURepairAndRefuelData.FueltoRefill = needsFuel ? (float)Math.Round(Math.Min(_fuelNeededUntilEnd, _maxFuel), 1) : 0;
                    LMURepairAndRefuelData.FueltoRefill_safe = needsFuel ? (float)Math.Round(Math.Min(fuelUntilEnd_safe, _maxFuel), 1) : 0;

                }
                else
                {
                    // A class matched by neither branch gets -1 for all fuel outputs.
                    LMURepairAndRefuelData.FuelNeededUntilEnd = LMURepairAndRefuelData.FueltoRefill_safe = LMURepairAndRefuelData.FueltoRefill = -1f;
                }
            }
            else
            {
                // With no best lap yet, the fuel outputs are unavailable and set to -1.
                LMURepairAndRefuelData.FuelNeededUntilEnd = LMURepairAndRefuelData.FueltoRefill_safe = LMURepairAndRefuelData.FueltoRefill = -1f;
            }

            // A zero FuelRatio turns off every virtual-energy output; all of them become -1 in the
            // else branch.
            if (LMURepairAndRefuelData.FuelRatio != 0)
            {
                // Per-lap energy in raw units, truncated toward zero. Example: 900 * 3.5 / 100 =
                // 31.5, which gives 31.
                LMURepairAndRefuelData.EnergyPerLastLap = (int)(maxVE * (estimatedFuelconsflat / 100));
                LMURepairAndRefuelData.MaxVirtualEnergy = maxVE;
                LMURepairAndRefuelData.CurrentVirtualEnergy = currentVE;
                LMURepairAndRefuelData.VirtualEnergy = currentVEPercent;
                LMURepairAndRefuelData.VirtualEnergyRemainLaps = (float)Math.Round(virtualEnergyRemainLaps, 1);
                LMURepairAndRefuelData.VirtualEnergyNeededUntilEnd = (float)Math.Round(neededEnergy, 0);
                // Rounded to whole percent and capped at 100. Both refill values are 0 while the
                // current level already covers the need.
                LMURepairAndRefuelData.VirtualEnergytoRefill = currentVEPercent >= neededEnergy ? 0 : (float)Math.Round(Math.Min(protectNeededEnergy, 100), 0);
                LMURepairAndRefuelData.VirtualEnergytoRefill_safe = currentVEPercent >= neededEnergy ? 0 : (float)Math.Round(Math.Min(safeNeededEnergy, 100), 0);


                // All three guards keep Average() from running on an empty sequence and skip cars
                // with no energy maximum.
                if (_clearEnergyConsumptions.Any() && _lapTimes.Any() && maxVE >0)
                {
                    // Average lap seconds times remaining percent, divided by average clear-lap
                    // consumption and then by 60. Example: 120 * 50 / 3.5 / 60 ≈ 28.6.
                    LMURepairAndRefuelData.EnergyTimeElapsed = (float)Math.Round((_lapTimes.Average() * currentVEPercent / _clearEnergyConsumptions.Average() / 60) , 1);
                }
                else
                {
                    LMURepairAndRefuelData.EnergyTimeElapsed = 0;
                }

                // Each average falls back to 0 when its history is still empty.
                LMURepairAndRefuelData.EnergyPerLast5Lap = _energyConsumptions.Any() ? (float)Math.Round(_energyConsumptions.Average(), 2) : 0f;
                LMURepairAndRefuelData.EnergyPerLast5ClearLap = _clearEnergyConsumptions.Any() ? (float)Math.Round(_clearEnergyConsumptions.Average(), 2) : 0f;

                // Uses the stored FuelRatio until any per-lap ratio samples exist.
                LMURepairAndRefuelData.ComputedFuelRatio_Last5Lap = _fuelRatioAvg.Any()
                                                                        ? (float)Math.Round(_fuelRatioAvg.Average(), 2)
                                                                        : LMURepairAndRefuelData.FuelRatio;
            }
            else
            {
                LMURepairAndRefuelData.CurrentVirtualEnergy = LMURepairAndRefuelData.MaxVirtualEnergy = -1;
                LMURepairAndRefuelData.VirtualEnergyNeededUntilEnd = LMURepairAndRefuelData.VirtualEnergy = LMURepairAndRefuelData.VirtualEnergytoRefill_safe= LMURepairAndRefuelData.VirtualEnergytoRefill =LMURepairAndRefuelData.EnergyPerLast5Lap=
                    LMURepairAndRefuelData.EnergyTimeElapsed=LMURepairAndRefuelData.ComputedFuelRatio_Last5Lap = LMURepairAndRefuelData.EnergyPerLast5ClearLap =  -1f;
            }

            // Written on every call, whichever branches ran above.
            LMURepairAndRefuelData.Computedremainlaps = (float)Math.Round(_computedRemainLaps, 1);
        }

        // =============================================================
        // =============== Vehicle Wearable Conditions ==================
        // =============================================================
        private void HandleVehicleCondition(JObject tireManagement)
        {
            // A missing or non-object wearables entry leaves every wear field at its previous
            // value.
            if (!(tireManagement["wearables"] is JObject wearables))
            {
                return;
            }

            var brakes = JsonObject.GetArray(wearables, "brakes");
            // Entries are taken in FL, FR, RL, RR order. An array with fewer than four entries
            // leaves the old values in place.
            if (brakes.Count >= 4)
            {
                LMURepairAndRefuelData.FL_BrakeCondition = (float)brakes[0];
                LMURepairAndRefuelData.FR_BrakeCondition = (float)brakes[1];
                LMURepairAndRefuelData.RL_BrakeCondition = (float)brakes[2];
                LMURepairAndRefuelData.RR_BrakeCondition = (float)brakes[3];
            }

            var suspension = JsonObject.GetArray(wearables, "suspension");
            if (suspension.Count >= 4)
            {
                LMURepairAndRefuelData.FL_SuspensionDamage = (float)suspension[0];
                LMURepairAndRefuelData.FR_SuspensionDamage = (float)suspension[1];
                LMURepairAndRefuelData.RL_SuspensionDamage = (float)suspension[2];
                LMURepairAndRefuelData.RR_SuspensionDamage = (float)suspension[3];
            }

            var body = JsonObject.GetObject(wearables, "body");
            // Body damage is read from the "aero" value, and is 0 when the body object has no
            // values.
            LMURepairAndRefuelData.VehicleDamage = body.HasValues
                                                    ? JsonObject.GetValue<float>(body, "aero")
                                                    : 0;
        }


        /// <summary>
        /// Truncates numeric values toward zero (2.9 gives 2) and parses other values from their
        /// text. Null or unparseable input returns -1, which is why callers only use results of 0
        /// or more as list indexes.
        /// </summary>
        private int ConvertToInt(object value)
        {
            if (value == null) return -1;

            if (value is int intValue) return intValue;
            if (value is long longValue) return (int)longValue;
            if (value is double doubleValue) return (int)doubleValue;
            if (value is float floatValue) return (int)floatValue;
            if (int.TryParse(value.ToString(), out int result)) return result;

            return -1;
        }

        private void UpdateAntisway()
        {
            // Anti-sway labels are only mapped for classes containing "Hyper", compared
            // case-insensitively. For other classes the labels keep their previous values.
            if (string.IsNullOrEmpty(_carClass) || _carClass.IndexOf("Hyper", StringComparison.OrdinalIgnoreCase)< 0)
            {
                return; // early return
            }

            // Front sway
            int frontVal = ConvertToInt(_mFrontAntiSway);
            if (frontVal >= 0)
            {
                // The raw setting is used as an index into the label list. An index past the end
                // leaves the old label in place.
                var frontSway = FrontARB(_carModel);
                if (frontVal < frontSway.Count)
                    LMURepairAndRefuelData.VM_FRONT_ANTISWAY = frontSway[frontVal];
            }

            // Rear sway
            int rearVal = ConvertToInt(_mRearAntiSway);
            if (rearVal >= 0)
            {
                var rearSway = RearARB(_carModel);
                if (rearVal < rearSway.Count)
                    LMURepairAndRefuelData.VM_REAR_ANTISWAY = rearSway[rearVal];
            }
        }

        private void UpdateMotormap()
        {
            // The same index-into-labels pattern as the anti-sway code, with the label list chosen
            // by class and model.
            int value = ConvertToInt(_mMotorMap);
            if (value >= 0)
            {
                var motorMap = MotorMap(_carClass, _carModel);
                if (value < motorMap.Count)
                    LMURepairAndRefuelData.VM_ELECTRIC_MOTOR_MAP = motorMap[value];
            }
        }


        private void UpdateBrakemig()
        {
            // A preset without a known list gets two blank labels, so settings 0 and 1 show an
            // empty string and higher settings keep the old label.
            int value = ConvertToInt(_mMigration);
            if (value >= 0)
            {
                var migration = BrakeMig(_carModel);
                if (value < migration.Count)
                    LMURepairAndRefuelData.VM_BRAKE_MIGRATION = migration[value];
            }
        }

        /// <summary>
        /// Scans the menu for entries whose "PMC Value" equals the requested id. It returns the
        /// first currentSetting that parses as an invariant-culture float, and keeps scanning past
        /// matches that don't parse. It returns 0 when nothing matches, which looks the same as a
        /// real setting of 0.
        /// </summary>
        private float GetPMCValue(JArray pitMenu, int pmcValue)
        {
            if (pitMenu == null || pitMenu.Count == 0) return 0;

            foreach (var pm in pitMenu)
            {
                int itemId = JsonObject.GetValue<int>(pm as JObject, "PMC Value", -1);
                if (itemId == pmcValue)
                {
                    object settingObj = JsonObject.GetValue<object>(pm as JObject, "currentSetting", null);
                    if (settingObj != null && float.TryParse(settingObj.ToString(),NumberStyles.Float,CultureInfo.InvariantCulture, out float val))
                    {
                        return val;
                    }
                }
            }

            return 0;
        }

         /// <summary>
         /// Unlike GetPMCValue, the first matching entry decides the result. currentSetting is used
         /// as an index into that entry's "settings" array, and a bad index or empty text returns
         /// the default without looking at later entries. Example: currentSetting 2 with three
         /// settings returns the third entry's text, trimmed.
         /// </summary>
         private string GetPMCText(JArray pitMenu, int pmcValue,string defaultValue = "Unknown")
        {
            if (pitMenu == null) return defaultValue;

            foreach (JToken token in pitMenu)
            {
                JObject item = token as JObject;
                int itemId = JsonObject.GetValue<int>(item, "PMC Value", -1);
                if (itemId != pmcValue)
                    continue;

                int currentSetting = JsonObject.GetValue<int>(item, "currentSetting");
                JArray items = JsonObject.GetArray(item, "settings");

                if (items == null || currentSetting < 0 || currentSetting >= items.Count)
                    break;

                string text = JsonObject.GetValue<string>(items[currentSetting] as JObject, "text");
                if (string.IsNullOrEmpty(text))
                    break;

                return text.Trim();
            }

            return defaultValue;
        }

        /// <summary>
        /// Same lookup as GetPMCText, but it returns the selected setting's "type" field untrimmed.
        /// </summary>
        private string GetPMCType(JArray pitMenu, int pmcValue, string defaultValue = "NoChange")
        {
            if (pitMenu == null) return defaultValue;

            foreach (JToken token in pitMenu)
            {
                JObject item = token as JObject;
                int itemId = JsonObject.GetValue<int>(item, "PMC Value", -1);
                if (itemId != pmcValue)
                    continue;

                int currentSetting = JsonObject.GetValue<int>(item, "currentSetting");
                JArray items = JsonObject.GetArray(item, "settings");

                if (items == null || currentSetting < 0 || currentSetting >= items.Count)
                    break;

                string type = JsonObject.GetValue<string>(items[currentSetting] as JObject, "type");
                if (string.IsNullOrEmpty(type))
                    break;

                return type;
            }

            return defaultValue;
        }

        private void SetTyrePressureData(JArray pitMenu, int index, out int kPa, out float bar, out float psi)
        {
            // The default "Not Available" contains no digits, so a missing menu entry ends in the
            // all-zero branch below.
            string pressureText = GetPMCText(pitMenu, index, "Not Available");

            // Takes the first run of digits as kPa. Example: "165 kPa" gives 165, then 1.65 bar,
            // and psi through the shared conversion constant.
            var match = Regex.Match(pressureText, @"\d+");
            if (string.IsNullOrEmpty(match.Value) ||
                !int.TryParse(match.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out kPa))
            {
                kPa = 0;
                bar = 0.0f;
                psi = 0.0f;
                return;
            }

            bar = (float)Math.Round(kPa / 100.0, 2);
            psi = (float)Math.Round(kPa * LMUConstants.PsiConvert, 2);
        }

        /// <summary>
        /// Wheels are handled in FL, FR, RL, RR order, and each wheel is paired with pit-menu ids
        /// 13 to 16 in that same order.
        /// </summary>
        private void SetTyreCompoundAndChange(List<JToken> wheels, JArray pitMenu, string carClass, string trackName)
        {
            string[] wheelKeys = { "FL", "FR", "RL", "RR" };
            int[] pmcIndexes = { 13, 14, 15, 16 };

            string[] map = GetTyreMappings(carClass, trackName);

            for (int i = 0; i < LMUConstants.TYRE_COUNT; i++)
            {
                // A missing or null wheel entry writes "Unknown" for all three of that wheel's
                // tyre fields.
                if (i >= wheels.Count || wheels[i] == null)
                {
                    SetTyreDataToRefuel(wheelKeys[i], "Unknown", "Unknown", "Unknown");
                    continue;
                }

                int? compoundValue = JsonObject.GetValue<int?>(wheels[i] as JObject, "compound");
                float tyreChangeValue = GetPMCValue(pitMenu, pmcIndexes[i]);
                string tyreChangeText = GetPMCText(pitMenu, pmcIndexes[i], "No Change");
                string tyreChangeType = GetPMCType(pitMenu, pmcIndexes[i], "NoChange");
                string tyreCompoundText = GetCompoundName(compoundValue, map);

                SetTyreDataToRefuel(wheelKeys[i], tyreCompoundText, tyreChangeText, tyreChangeType);
            }
        }

        /// <summary>
        /// Returns the compound names in the order of the game's compound index. The chosen list
        /// decides how many index values have a name.
        /// </summary>
        private string[] GetTyreMappings(string carClass, string trackName)
        {
            string[] SoftMedHardWet = { "Soft", "Medium", "Hard", "Wet" };
            string[] MedHardWet = { "Medium", "Hard", "Wet" };
            string[] MedWet = { "Medium", "Wet" };

            bool isHyper = !string.IsNullOrEmpty(carClass) && carClass.IndexOf("Hyper", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isGTE = !string.IsNullOrEmpty(carClass) && carClass.IndexOf("GTE", StringComparison.OrdinalIgnoreCase) >= 0;

            // Track names are compared exactly and case-sensitively.
            bool isSpecialTrack = trackName == "Circuit de la Sarthe" || trackName == "Circuit de Spa-Francorchamps";

            // Because && binds tighter than ||, this reads as (Hyper on a special track) or any
            // GTE, which gives four compounds. Other Hyper cars get three and every other class
            // gets two. Example: a Hyper car elsewhere with compound 2 maps to "Wet".
            return isHyper && isSpecialTrack || isGTE
                ? SoftMedHardWet
                : isHyper ? MedHardWet : MedWet;
        }

        /// <summary>
        /// A missing index, or one past the end of the chosen list, gives "Unknown". Example: index
        /// 3 with the two-entry list.
        /// </summary>
        private string GetCompoundName(int? index, string[] map)
        {
            if (!index.HasValue || index.Value >= map.Length)
                return "Unknown";
            return map[index.Value];
        }

        /// <summary>
        /// Routes values to the per-wheel fields. A key that is not FL, FR, RL or RR is ignored.
        /// </summary>
        private void SetTyreDataToRefuel(string wheelKey, string compound, string change, string changeType)
        {
            switch (wheelKey)
            {
                case "FL":
                    LMURepairAndRefuelData.FL_TyreCompound_Name = compound;
                    LMURepairAndRefuelData.FL_TyreChange_Name = change;
                    LMURepairAndRefuelData.FL_TyreChange_Type = changeType;
                    break;
                case "FR":
                    LMURepairAndRefuelData.FR_TyreCompound_Name = compound;
                    LMURepairAndRefuelData.FR_TyreChange_Name = change;
                    LMURepairAndRefuelData.FR_TyreChange_Type = changeType;
                    break;
                case "RL":
                    LMURepairAndRefuelData.RL_TyreCompound_Name = compound;
                    LMURepairAndRefuelData.RL_TyreChange_Name = change;
                    LMURepairAndRefuelData.RL_TyreChange_Type = changeType;
                    break;
                case "RR":
                    LMURepairAndRefuelData.RR_TyreCompound_Name = compound;
                    LMURepairAndRefuelData.RR_TyreChange_Name = change;
                    LMURepairAndRefuelData.RR_TyreChange_Type = changeType;
                    break;
            }
        }


        /// <summary>
        /// Keeps a rolling average of up to ten accepted lap times per session, car and track. The
        /// checks run in a fixed order: a session or track change resets the cache, a wetness
        /// change restarts it, then invalid or repeated laps are skipped, then slow outliers are
        /// rejected. It returns 0 until a lap has been accepted.
        /// </summary>
        private float UpdateAndGetAverageLapTime(GameReaderCommon.GameData data)
        {
            if (data?.NewData == null)
                return 0f;

            // --- Metadata ---
            string sessionId = data.SessionId.ToString();
            string carId = data.NewData.CarId;
            string trackId = data.NewData.TrackId;
            int completedLaps = data.NewData.CompletedLaps;
            float lastLap = (float)data.NewData.LastLapTime.TotalSeconds;

            // --- Track conditions ---
            TrackCondition condition = GetTrackCondition(LMURepairAndRefuelData.TrackWetness);

            // --- Handle session or track change ---
            if (IsSessionOrTrackChanged(sessionId, carId, trackId, completedLaps))
            {
                // A reset discards all history, so the first call after any session, car or track
                // change returns 0.
                ResetLapCache(sessionId, carId, trackId, condition);
                return 0f;
            }

            // --- Track condition change (Wet → Dry, etc.) ---
            if (IsTrackConditionChanged(condition))
            {
                // The history is only restarted if at least 10 seconds have passed since the last
                // condition change, so rapid flips between conditions don't wipe it repeatedly.
                // The new condition and time are recorded either way, and the raw last lap is
                // returned instead of the average.
                if ((DateTime.UtcNow - _lastTrackChangeTime).TotalSeconds >=10)
                {
                    _lapCache.LapTimes.Clear();
                    _lapCache.LapTimes.Add(lastLap);
                    AverageLapTime = lastLap;
                }
                _lastTrackCondition = condition;
                _lastTrackChangeTime = DateTime.UtcNow;
                return lastLap;
            }

            // --- Validate lap ---
            if (IsInvalidOrDuplicateLap(lastLap))
                return AverageLapTime ?? 0f;

            // Recorded before the outlier check, so a lap rejected below still counts as seen and
            // won't be tested again on later calls.
            _lapCache.LastLapTime = lastLap;

            // --- Compute average with outlier rejection ---
            float avgTime = _lapCache.LapTimes.Any() ? _lapCache.LapTimes.Average() : lastLap;
            // A lap is accepted if it is at most 3 s slower than the current average, and faster
            // laps are always accepted. Example: with an average of 100, a 102.5 lap is kept and a
            // 104 lap is dropped.
            if (lastLap <= avgTime + 3f)  // Skipping the lap due to significant difference in lap times ( Spin, pit lane, ...) 
            {
                // Works as a first-in, first-out window: the oldest lap is removed before the
                // eleventh would be added.
                if (_lapCache.LapTimes.Count == 10)
                    _lapCache.LapTimes.RemoveAt(0);

                _lapCache.LapTimes.Add(lastLap);
                AverageLapTime = _lapCache.LapTimes.Average();
            }

            return AverageLapTime ?? 0f;
        }

        /// <summary>
        /// Wetness of 50 or more is VeryWet, 10 up to 50 is Wet, and anything below is Dry.
        /// Example: 30 gives Wet.
        /// </summary>
        private TrackCondition GetTrackCondition(float wetness) =>
            wetness >= 50
                ? TrackCondition.VeryWet
                : wetness >= 10
                    ? TrackCondition.Wet
                    : TrackCondition.Dry;

        /// <summary>
        /// A completed-lap count of 0 also counts as a change, so the cache is reset on every call
        /// until the first lap is completed.
        /// </summary>
        private bool IsSessionOrTrackChanged(string sessionId, string carId, string trackId, int completedLaps) =>
            _lapCache.LastSessionId != sessionId ||
            _lapCache.LastCarId != carId ||
            _lapCache.LastTrackId != trackId ||
            completedLaps == 0 ;

        private void ResetLapCache(string sessionId, string carId, string trackId, TrackCondition condition)
        {
            _lapCache.LapTimes.Clear();
            // The -1 sentinel means any positive first lap can't match it in the duplicate check.
            _lapCache.LastLapTime = -1;
            _lapCache.LastSessionId = sessionId;
            _lapCache.LastCarModel = _carModel;
            _lapCache.LastCarId = carId;
            _lapCache.LastTrackId = trackId;


            _lastTrackCondition = condition;
            _lastTrackChangeTime = DateTime.UtcNow;
            // A null average makes callers return 0 until a lap is accepted.
            AverageLapTime = null;
        }

        private bool IsTrackConditionChanged(TrackCondition c) =>
            _lastTrackCondition != c;

        /// <summary>
        /// Rejects non-positive times and any lap within 1 ms of the last one stored, so a lap time
        /// that is still unchanged on a later call is only counted once.
        /// </summary>
        private bool IsInvalidOrDuplicateLap(float lastLap) =>
            lastLap <= 0 ||
            Math.Abs(lastLap - _lapCache.LastLapTime) < 1e-3f;



        // Front anti-sway dictionary
        private List<string> FrontARB(string preset)
        {
            // The fallback list is built from the current raw value, so that value is a valid
            // index into it. Example: a value of 3 gives Detached, P1, P2, P3, and index 3 is P3.
            var genericList = GeneratePListFromValue(ConvertToInt(_mFrontAntiSway));

            // A model with its own entry in the team map uses that list instead of the generated
            // one.
            return TeamMappings.GetOrDefault(TeamMappings.FrontARBMap, preset, genericList);
        }

        // Rear anti-sway dictionary
        private List<string> RearARB(string preset)
        {

            var genericList = GeneratePListFromValue(ConvertToInt(_mRearAntiSway));

            return TeamMappings.GetOrDefault(TeamMappings.RearARBMap, preset, genericList);
        }

        // Helper to generate a list of "Detached", "P1", "P2", ... "PN"
        private List<string> GeneratePListFromValue(int count)
        {
            // Zero, the -1 "no value" result or any other negative count gives only "Detached".
            if (count <= 0)
                return new List<string> { "Detached" };

            // The count is capped at 30, so a raw value above 30 builds a 31-entry list. Such a
            // value is then out of range in UpdateAntisway and leaves the label unchanged.
            int validCount = Math.Min(Math.Max(count, 1), 30);

            // Add "Detached" at the start
            var list = new List<string>(validCount + 1);
            list.Add("Detached");

            // Generate "P1", "P2", ..., "PN"
            for (int i = 1; i <= validCount; i++)
                list.Add($"P{i}");

            return list;
        }

        private List<string> MotorMap(string carClass, string carModel)
        {
            // Within Hyper, the model's team set picks the list. A Hyper model found in none of
            // these sets falls through to the final two-entry list.
            if (carClass.IndexOf("Hyper", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (TeamMappings.Contains(TeamMappings.LMU_LMDH, carModel))
                {
                    // Hertz Mapping - Motor power is linked to class (for each car in a class)
                    return new List<string> { "Off", "10kW", "20kW", "30kW", "40kW" ,"50kW"};
                }
                if (TeamMappings.Contains(TeamMappings.LMU_LMH, carModel))
                {
                    // Aston Mapping - Motor power is linked to class (for each car in a class)
                    return new List<string> { "Off", "20kW", "40kW", "60kW", "80kW", "100kW", "120kW", "140kW", "160kW", "180kW", "200kW" };
                }
                if (TeamMappings.Contains(TeamMappings.LMU_LMH_NOHYBRID, carModel))
                {
                    return new List<string> { "Safety-car", "Race" };

                }
            }
            // LMP3 has a single label, so only setting 0 is mapped.
            if (carClass.IndexOf("LMP3", StringComparison.OrdinalIgnoreCase) >= 0)
            {

                return new List<string> { "Race" };
            }


            // Every other class and model gets the two-label default.
            return new List<string> { "Safety-car", "Race" };
        }

        private List<string> BrakeMig(string preset)
        {
            // A null or empty preset gives two blank labels, so settings 0 and 1 display nothing.
            if (string.IsNullOrEmpty(preset))
                return new List<string> { "", "" };




            // Multi-team car types list (Dump)
            var multiMigList = new List<string> { "2.5% F", "2.0% F", "1.5% F", "1.0% F", "0.5% F", "Disabled" };
            // Any model found in one of the three Hyper team sets shares the same six-step
            // migration list, indexed from 0.
            if (TeamMappings.Contains(TeamMappings.LMU_LMDH, preset) || TeamMappings.Contains(TeamMappings.LMU_LMH, preset) || TeamMappings.Contains(TeamMappings.LMU_LMH_NOHYBRID, preset))
                return multiMigList;

            // Default value
            return new List<string> { "", "" };

        }

    }


}
