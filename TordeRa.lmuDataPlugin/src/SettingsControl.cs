/*
 * Backs the plugin's WPF settings tab. It loads the plugin settings file into the shared
 * DataUpdateSettings and PluginSections values and mirrors the section flags onto fifteen
 * checkboxes. It writes the file back whenever a checkbox, the update timeout or the tab's
 * visibility changes. Named presets of the fifteen flags come from two places: a fixed in-code
 * table and a JSON file beside the settings file. Applying either kind goes through
 * ApplySectionsFromJson and then SaveSettings, and a searchable read-only table lists the
 * properties each section publishes.
 */
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using SimHub.Plugins.Styles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;


namespace TordeRa.lmuDataPlugin
{
    public partial class SettingsControl : UserControl
    {
        public string AssemblyVersion { get; set; }

        public SettingsControl()
        {
            InitializeComponent();
        }

        // ── Presets ───────────────────────────────────────────────────────────
        // Human-readable persistent store — sits with the settings file in PluginsData\Common.
        // Format: { "<preset name>": { "Energy": bool, "Extended": bool, "GameInfos": bool, "Pit": bool, "PitMenu": bool, "TeamInfos": bool, "VehicleInfos": bool, "TrackInfos": bool, "Tyres": bool, "VehicleCond": bool, "Weather": bool, "Session": bool, "TrackData": bool, "PitStopEst": bool, "RacePlayer": bool } }
        private static readonly string PresetsPath = Path.Combine(Path.GetDirectoryName(LMURepairAndRefuelData.Path), "TordeRa.lmuDataPlugin_presets.json");

        // ── Built-in presets (hardcoded, always available, shown in separate combobox) ──
        private static JObject MakePreset(
            bool energy, bool extended, bool gameInfos, bool pit, bool pitMenu,
            bool teamInfos, bool vehicleInfos, bool trackInfos, bool tyres,
            bool vehicleCond, bool weather, bool session, bool trackData,
            bool pitStopEst, bool racePlayer) =>
            new JObject {
                ["Energy"]       = energy,       ["Electronics"]  = extended,
                ["GameInfos"]    = gameInfos,    ["Pit"]          = pit,
                ["PitMenu"]      = pitMenu,      ["TeamInfos"]    = teamInfos,
                ["VehicleInfos"] = vehicleInfos, ["TrackInfos"]   = trackInfos,
                ["Tyres"]        = tyres,        ["VehicleCond"]  = vehicleCond,
                ["Weather"]      = weather,      ["Session"]      = session,
                ["TrackData"]    = trackData,    ["PitStopEst"]   = pitStopEst,
                ["RacePlayer"]   = racePlayer
            };

        /// <summary>
        /// Each entry maps a name to a full set of fifteen flags built by MakePreset, in the column
        /// order of the header row below. So "Lovely Dashboard" turns on Energy, Extended, Tyres
        /// and VehicleCond and turns off the other eleven. MakePreset stores the Extended flag
        /// under the key "Electronics", which ApplySectionsFromJson checks first. These names are
        /// also reserved, because OnSavePresetClicked refuses to write a user preset under any of
        /// them.
        /// </summary>
        private static readonly Dictionary<string, JObject> BuiltInPresets =
            new Dictionary<string, JObject>
            {
                // Name      Energy Extended GameInfos  Pit  PitMenu TeamInfos VehicleInfos TrackInfos Tyres VehicleCond Weather Session TrackData PitStopEst RacePlayer
                ["All sections"]     = MakePreset(true,  true,  true,  true,  true,  true,  true,  true,  true,  true,  true,  true,  true,  true,  true),
                // NeoSuperDash: all sections enabled — incl. PitStop, TrackData, PitStopEst, RacePlayer
                ["NeoSuperDash"]     = MakePreset(true,  true,  true,  true,  true,  true,  true,  true,  true,  true,  true,  true,  true,  true,  true),
                // Lovely Dashboard: reduced section set
                ["Lovely Dashboard"] = MakePreset(true,  true,  false, false, false, false, false, false, true,  true,  false, false, false, false, false),
            };
        #region AssemblyInfo
        // Flat list of all known plugin properties — used for in-tab search.
        private List<PropertyRow> _allRows;

        /// <summary>
        /// Fills the tab from disk in a fixed order: settings first, then the controls, then the
        /// property table and both preset lists.
        /// </summary>
        private void OnLoad(object sender, RoutedEventArgs e)
        {
            // Handlers come off before the checkboxes are set, because each IsChecked assignment
            // would otherwise raise Checked or Unchecked. ApplySectionsAndSave would then read the
            // remaining boxes while they still hold their initial state, overwrite PluginSections
            // with that mix and save it.
            SetSectionHandlers(attach: false);
            // LoadSettings must run first so PluginSections and DataUpdateSettings hold the file's
            // values before they are copied into the controls.
            LoadSettings();
            // If this assignment raises ValueChanged, that handler saves the settings file; since
            // LoadSettings has already run, it writes back the values just read.
            DataUpdateThreadTimeout.Value = DataUpdateSettings.DataUpdateThreadTimeout;
            ChkEnergy.IsChecked        = PluginSections.Energy;
            ChkExtended.IsChecked      = PluginSections.Extended;
            ChkGameInfos.IsChecked     = PluginSections.GameInfos;
            ChkPit.IsChecked           = PluginSections.Pit;
            ChkPitMenu.IsChecked       = PluginSections.PitMenu;
            ChkTeamInfos.IsChecked     = PluginSections.TeamInfos;
            ChkVehicleInfos.IsChecked  = PluginSections.VehicleInfos;
            ChkTrackInfos.IsChecked    = PluginSections.TrackInfos;
            ChkTyres.IsChecked         = PluginSections.Tyres;
            ChkVehicleCond.IsChecked   = PluginSections.VehicleCond;
            ChkWeather.IsChecked       = PluginSections.Weather;
            ChkSession.IsChecked       = PluginSections.Session;
            ChkTrackData.IsChecked     = PluginSections.TrackData;
            ChkPitStopEst.IsChecked    = PluginSections.PitStopEst;
            ChkRacePlayer.IsChecked    = PluginSections.RacePlayer;
            // Reattached only after all fifteen boxes match PluginSections, so from here on each
            // click updates the flags and saves.
            SetSectionHandlers(attach: true);
            // Builds _allRows, which OnSearchChanged needs; text typed into the search box before
            // this point is ignored.
            PopulatePropertiesTable();
            // User preset names are read from the presets file on disk, while built-in names go
            // into a separate combobox.
            RefreshPresetList();
            // Built-in preset names.
            CmbBuiltInPresets.ItemsSource = BuiltInPresets.Keys.ToList();
        }

        /// <summary>
        /// Saving when the options section stops being visible writes the current values once the
        /// user leaves it, on top of the per-change saves.
        /// </summary>
        private void SHSection_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!SHSectionPluginOptions.IsVisible)
                SaveSettings();
        }

        private void DataUpdateThreadTimeout_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            // A cleared numeric box reports null; that case is ignored, so the previous timeout
            // stays in effect and nothing is saved.
            if (DataUpdateThreadTimeout.Value.HasValue)
            {
                // The cast drops any fraction, e.g. 250.7 becomes 250.
                DataUpdateSettings.DataUpdateThreadTimeout = (int)DataUpdateThreadTimeout.Value.Value;
                SaveSettings();
            }
        }

        /// <summary>
        /// Both directions do the same work: they re-read all fifteen boxes and save, rather than
        /// updating only the box that changed.
        /// </summary>
        private void OnSectionChecked(object sender, RoutedEventArgs e)   => ApplySectionsAndSave();
        private void OnSectionUnchecked(object sender, RoutedEventArgs e) => ApplySectionsAndSave();
        #endregion

        #region Search & Preset Handlers

        private void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            // _allRows is null until OnLoad has run PopulatePropertiesTable.
            if (_allRows == null) return;
            string query = TxtSearch.Text?.Trim() ?? "";
            // Matching is a case-insensitive substring test on either column. Example: "tyre"
            // keeps the three Tyres-section rows plus the two Pit Menu rows whose property text
            // contains "Tyre", five rows in all; the "Tire" rows under Session Settings don't
            // match.
            var filtered = string.IsNullOrEmpty(query)
                ? _allRows
                : _allRows.Where(r =>
                    r.Section.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    r.Property.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // With an empty query the grid gets the full _allRows list back.
            PropertiesGrid.ItemsSource = filtered;
            // The count shows only while filtering and is pluralised, e.g. "1 result", "5 results"
            // or "0 results".
            TxtSearchCount.Text = string.IsNullOrEmpty(query) ? "" : $"{filtered.Count} result{(filtered.Count != 1 ? "s" : "")}";
        }

        /// <summary>
        /// Applies a built-in preset: the flags go into PluginSections and the checkboxes, then
        /// into the settings file, while the presets file is left untouched.
        /// </summary>
        private void OnLoadBuiltInPresetClicked(object sender, RoutedEventArgs e)
        {
            if (CmbBuiltInPresets.SelectedItem == null) return;
            string name = CmbBuiltInPresets.SelectedItem.ToString();
            // A name not found in the table is ignored without a message.
            if (!BuiltInPresets.TryGetValue(name, out JObject src)) return;
            ApplySectionsFromJson(src);
            // ApplySectionsFromJson only changes memory and the boxes, with handlers detached, so
            // this explicit save is what persists the preset.
            SaveSettings();
            MessageBox.Show($"Built-in preset \"{name}\" has been loaded.\n\nPlease restart SimHub for the changes to take full effect.",
                "Preset Loaded", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Stores the current section flags as a user preset in the presets file, under the trimmed
        /// name from TxtPresetName.
        /// </summary>
        private void OnSavePresetClicked(object sender, RoutedEventArgs e)
        {
            string name = TxtPresetName.Text?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("Please enter a preset name.", "Preset", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Built-in names are reserved
            if (BuiltInPresets.ContainsKey(name))
            {
                // The lookup uses the dictionary's default comparer, which is case-sensitive, so
                // only an exact built-in name is refused.
                MessageBox.Show($"\"{name}\" is a built-in preset and cannot be overwritten.\nPlease choose a different name.",
                    "Reserved Name", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The file is read fresh rather than rebuilt from the combobox. If the file exists but
            // can't be parsed, LoadPresetsFile returns an empty object, and this save writes a
            // file holding only the new entry.
            JObject presets = LoadPresetsFile();
            // An existing name needs a Yes before it is replaced; any other answer leaves the file
            // unchanged.
            if (presets.ContainsKey(name))
            {
                var r = MessageBox.Show($"Preset \"{name}\" already exists.\nDo you want to update it?",
                    "Update Preset", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (r != MessageBoxResult.Yes) return;
            }
            // Stores the flags as they are in PluginSections, using the key "Extended" rather than
            // the built-in table's "Electronics".
            presets[name] = CurrentSectionsToJson();
            // On a failed write SavePresetsFile has already shown an error, and returning here
            // leaves the list and the typed name as they were.
            if (!SavePresetsFile(presets)) return;
            RefreshPresetList();
            // Selects the new entry after the list is rebuilt, so Load and Delete act on it
            // straight away.
            CmbPresets.SelectedItem = name;
            TxtPresetName.Text = "";
        }

        /// <summary>
        /// Reads the presets file again and applies the chosen entry.
        /// </summary>
        private void OnLoadPresetClicked(object sender, RoutedEventArgs e)
        {
            if (CmbPresets.SelectedItem == null) return;
            string name = CmbPresets.SelectedItem.ToString();
            JObject presets = LoadPresetsFile();
            // A name that has left the file since the list was built is skipped without a message.
            if (!presets.ContainsKey(name)) return;

            // An entry that isn't a JSON object becomes null here, which ApplySectionsFromJson
            // ignores.
            ApplySectionsFromJson(presets[name] as JObject);

            // Persisting happens here, since ApplySectionsFromJson doesn't save.
            SaveSettings();
            // Putting the name back in the text box means a later Save targets this preset and
            // asks before updating it.
            TxtPresetName.Text = name;
            MessageBox.Show($"Preset \"{name}\" has been loaded.\n\nPlease restart SimHub for the changes to take full effect.",
                "Preset Loaded", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Removes the selected preset from the presets file after the user answers Yes.
        /// </summary>
        private void OnDeletePresetClicked(object sender, RoutedEventArgs e)
        {
            if (CmbPresets.SelectedItem == null) return;
            string name = CmbPresets.SelectedItem.ToString();
            var r = MessageBox.Show($"Delete preset \"{name}\"?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes) return;
            JObject presets = LoadPresetsFile();
            // Removing a name that is no longer present leaves the object unchanged, and the file
            // is rewritten anyway.
            presets.Remove(name);
            SavePresetsFile(presets);
            // The list is rebuilt from disk, so if the write failed it still shows the entry.
            RefreshPresetList();
        }

        // ── Section handler helpers ───────────────────────────────────────────
        private void SetSectionHandlers(bool attach)
        {
            // Covers every section checkbox. A new box must also be added to OnLoad,
            // ApplySectionsAndSave, ApplySectionsFromJson, CurrentSectionsToJson, LoadSettings and
            // SaveSettings, which each list all fifteen sections.
            foreach (var cb in new[] { ChkEnergy, ChkExtended, ChkGameInfos, ChkPit, ChkPitMenu,
                                       ChkTeamInfos, ChkVehicleInfos, ChkTrackInfos, ChkTyres,
                                       ChkVehicleCond, ChkWeather, ChkSession, ChkTrackData, ChkPitStopEst, ChkRacePlayer })
            {
                // Removing first keeps each box at one subscription, so calling with attach true
                // twice doesn't fire the handlers twice; removing a handler that isn't subscribed
                // has no effect.
                cb.Checked   -= OnSectionChecked;
                cb.Unchecked -= OnSectionUnchecked;
                if (attach)
                {
                    cb.Checked   += OnSectionChecked;
                    cb.Unchecked += OnSectionUnchecked;
                }
            }
        }

        /// <summary>
        /// Copies all fifteen checkbox states into PluginSections, then writes the settings file.
        /// </summary>
        private void ApplySectionsAndSave()
        {
            // An indeterminate (null) checkbox counts as off.
            PluginSections.Energy       = ChkEnergy.IsChecked       ?? false;
            PluginSections.Extended     = ChkExtended.IsChecked     ?? false;
            PluginSections.GameInfos    = ChkGameInfos.IsChecked    ?? false;
            PluginSections.Pit          = ChkPit.IsChecked          ?? false;
            PluginSections.PitMenu      = ChkPitMenu.IsChecked      ?? false;
            PluginSections.TeamInfos    = ChkTeamInfos.IsChecked    ?? false;
            PluginSections.VehicleInfos = ChkVehicleInfos.IsChecked ?? false;
            PluginSections.TrackInfos   = ChkTrackInfos.IsChecked   ?? false;
            PluginSections.Tyres        = ChkTyres.IsChecked        ?? false;
            PluginSections.VehicleCond  = ChkVehicleCond.IsChecked  ?? false;
            PluginSections.Weather      = ChkWeather.IsChecked      ?? false;
            PluginSections.Session      = ChkSession.IsChecked      ?? false;
            PluginSections.TrackData    = ChkTrackData.IsChecked    ?? false;
            PluginSections.PitStopEst   = ChkPitStopEst.IsChecked   ?? false;
            PluginSections.RacePlayer   = ChkRacePlayer.IsChecked   ?? false;

            SaveSettings();
        }

        /// <summary>
        /// Applies a preset object to both PluginSections and the checkboxes; any missing key keeps
        /// its current flag.
        /// </summary>
        private void ApplySectionsFromJson(JObject j)
        {
            // Null comes from a user preset entry that isn't an object, and nothing changes then.
            if (j == null) return;
            // Detached so the assignments below don't each call ApplySectionsAndSave and save.
            SetSectionHandlers(attach: false);
            // Each line assigns right to left: the JSON value, or the current flag if the key is
            // absent, goes into PluginSections, and the same value then sets the checkbox.
            ChkEnergy.IsChecked       = PluginSections.Energy       = j["Energy"]?.Value<bool>()       ?? PluginSections.Energy;
            // Accepts the extended flag under "Electronics", as the built-in table writes it, or
            // under "Extended", as CurrentSectionsToJson writes it; "Electronics" wins when both
            // are present.
            ChkExtended.IsChecked     = PluginSections.Extended     = (j["Electronics"] ?? j["Extended"])?.Value<bool>() ?? PluginSections.Extended;
            ChkGameInfos.IsChecked    = PluginSections.GameInfos    = j["GameInfos"]?.Value<bool>()    ?? PluginSections.GameInfos;
            ChkPit.IsChecked          = PluginSections.Pit          = j["Pit"]?.Value<bool>()          ?? PluginSections.Pit;
            ChkPitMenu.IsChecked      = PluginSections.PitMenu      = j["PitMenu"]?.Value<bool>()      ?? PluginSections.PitMenu;
            ChkTeamInfos.IsChecked    = PluginSections.TeamInfos    = j["TeamInfos"]?.Value<bool>()    ?? PluginSections.TeamInfos;
            ChkVehicleInfos.IsChecked = PluginSections.VehicleInfos = j["VehicleInfos"]?.Value<bool>() ?? PluginSections.VehicleInfos;
            ChkTrackInfos.IsChecked   = PluginSections.TrackInfos   = j["TrackInfos"]?.Value<bool>()   ?? PluginSections.TrackInfos;
            ChkTyres.IsChecked        = PluginSections.Tyres        = j["Tyres"]?.Value<bool>()        ?? PluginSections.Tyres;
            ChkVehicleCond.IsChecked  = PluginSections.VehicleCond  = j["VehicleCond"]?.Value<bool>()  ?? PluginSections.VehicleCond;
            ChkWeather.IsChecked      = PluginSections.Weather      = j["Weather"]?.Value<bool>()      ?? PluginSections.Weather;
            ChkSession.IsChecked      = PluginSections.Session      = j["Session"]?.Value<bool>()      ?? PluginSections.Session;
            ChkTrackData.IsChecked    = PluginSections.TrackData    = j["TrackData"]?.Value<bool>()    ?? PluginSections.TrackData;
            ChkPitStopEst.IsChecked   = PluginSections.PitStopEst   = j["PitStopEst"]?.Value<bool>()   ?? PluginSections.PitStopEst;
            ChkRacePlayer.IsChecked   = PluginSections.RacePlayer   = j["RacePlayer"]?.Value<bool>()   ?? PluginSections.RacePlayer;
            // Reattaching restores normal click handling; this method doesn't save, so callers
            // call SaveSettings themselves.
            SetSectionHandlers(attach: true);
        }

        /// <summary>
        /// Snapshot of PluginSections in the preset format, whose keys lack the "Section_" prefix
        /// used in the settings file.
        /// </summary>
        private JObject CurrentSectionsToJson() => new JObject
        {
            ["Energy"]       = PluginSections.Energy,
            ["Extended"]     = PluginSections.Extended,
            ["GameInfos"]    = PluginSections.GameInfos,
            ["Pit"]          = PluginSections.Pit,
            ["PitMenu"]      = PluginSections.PitMenu,
            ["TeamInfos"]    = PluginSections.TeamInfos,
            ["VehicleInfos"] = PluginSections.VehicleInfos,
            ["TrackInfos"]   = PluginSections.TrackInfos,
            ["Tyres"]        = PluginSections.Tyres,
            ["VehicleCond"]  = PluginSections.VehicleCond,
            ["Weather"]      = PluginSections.Weather,
            ["Session"]      = PluginSections.Session,
            ["TrackData"]    = PluginSections.TrackData,
            ["PitStopEst"]   = PluginSections.PitStopEst,
            ["RacePlayer"]   = PluginSections.RacePlayer
        };

        private void RefreshPresetList()
        {
            JObject presets = LoadPresetsFile();
            // Names are taken from the file's top-level properties and sorted, so the combobox
            // order doesn't depend on the order in which presets were saved.
            CmbPresets.ItemsSource = presets.Properties().Select(p => p.Name).OrderBy(n => n).ToList();
        }

        /// <summary>
        /// Never returns null: a missing file, a read error or invalid JSON all give an empty
        /// object, and only the errors are logged.
        /// </summary>
        private JObject LoadPresetsFile()
        {
            try
            {
                if (File.Exists(PresetsPath))
                    return JObject.Parse(File.ReadAllText(PresetsPath));
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error("LoadPresetsFile: " + ex);
            }
            return new JObject();
        }

        /// <summary>
        /// Returns true only if the whole file was written, and callers decide from that result
        /// whether to refresh.
        /// </summary>
        private bool SavePresetsFile(JObject presets)
        {
            try
            {
                // Creates the folder if it doesn't exist yet, so the first save also works.
                Directory.CreateDirectory(Path.GetDirectoryName(PresetsPath));
                // Indented output keeps the file readable and editable by hand.
                File.WriteAllText(PresetsPath, presets.ToString(Newtonsoft.Json.Formatting.Indented));
                return true;
            }
            catch (Exception ex)
            {
                // Write failures are logged and shown. Save then keeps the name in its box; Delete
                // reloads the preset list from disk, so it shows what the file really holds.
                SimHub.Logging.Current.Error("SavePresetsFile: " + ex);
                MessageBox.Show("The presets file could not be saved:\n" + ex.Message, "Preset", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
        #endregion

        #region Save and Load
        /// <summary>
        /// Reads the settings file into DataUpdateSettings and PluginSections, with defaults that
        /// depend on which case applies.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                // With no file, only the timeout is set (200), and the section flags keep whatever
                // values they already had.
                if (File.Exists(LMURepairAndRefuelData.Path))
                {
                    JObject j = JObject.Parse(File.ReadAllText(LMURepairAndRefuelData.Path));
                    // A file without this key, or with null, gives 300, not the 200 used when the
                    // file is missing or unreadable.
                    DataUpdateSettings.DataUpdateThreadTimeout = j["DataUpdateThreadTimeout"]?.ToObject<int?>() ?? 300;
                    // Each missing section key defaults to on, so a file written without a given
                    // section's key turns that section on.
                    PluginSections.Energy       = j["Section_Energy"]?.Value<bool>()       ?? true;
                    PluginSections.Extended     = j["Section_Extended"]?.Value<bool>()     ?? true;
                    PluginSections.GameInfos    = j["Section_GameInfos"]?.Value<bool>()    ?? true;
                    PluginSections.Pit          = j["Section_Pit"]?.Value<bool>()          ?? true;
                    PluginSections.PitMenu      = j["Section_PitMenu"]?.Value<bool>()      ?? true;
                    PluginSections.TeamInfos    = j["Section_TeamInfos"]?.Value<bool>()    ?? true;
                    PluginSections.VehicleInfos = j["Section_VehicleInfos"]?.Value<bool>() ?? true;
                    PluginSections.TrackInfos   = j["Section_TrackInfos"]?.Value<bool>()   ?? true;
                    PluginSections.Tyres        = j["Section_Tyres"]?.Value<bool>()        ?? true;
                    PluginSections.VehicleCond  = j["Section_VehicleCond"]?.Value<bool>()  ?? true;
                    PluginSections.Weather      = j["Section_Weather"]?.Value<bool>()      ?? true;
                    PluginSections.Session      = j["Section_Session"]?.Value<bool>()      ?? true;
                    PluginSections.TrackData    = j["Section_TrackData"]?.Value<bool>()    ?? true;
                    PluginSections.PitStopEst   = j["Section_PitStopEst"]?.Value<bool>()   ?? true;
                    PluginSections.RacePlayer   = j["Section_RacePlayer"]?.Value<bool>()   ?? true;
                }
                else
                {
                    DataUpdateSettings.DataUpdateThreadTimeout = 200;
                }
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error("LoadSettings: " + ex);
                // A read or parse failure lands here; any flags assigned before the failure keep
                // their new values, and the timeout falls back to 200.
                DataUpdateSettings.DataUpdateThreadTimeout = 200;
            }
        }

        /// <summary>
        /// Writes the timeout and all fifteen flags, rebuilding the file from scratch each time
        /// instead of merging into it, so keys other than these don't survive a save.
        /// </summary>
        private void SaveSettings()
        {
            // Settings keys carry the "Section_" prefix, unlike the preset keys.
            JObject j = new JObject {
                ["DataUpdateThreadTimeout"] = DataUpdateSettings.DataUpdateThreadTimeout,
                ["Section_Energy"]          = PluginSections.Energy,
                ["Section_Extended"]        = PluginSections.Extended,
                ["Section_GameInfos"]       = PluginSections.GameInfos,
                ["Section_Pit"]             = PluginSections.Pit,
                ["Section_PitMenu"]         = PluginSections.PitMenu,
                ["Section_TeamInfos"]       = PluginSections.TeamInfos,
                ["Section_VehicleInfos"]    = PluginSections.VehicleInfos,
                ["Section_TrackInfos"]      = PluginSections.TrackInfos,
                ["Section_Tyres"]           = PluginSections.Tyres,
                ["Section_VehicleCond"]     = PluginSections.VehicleCond,
                ["Section_Weather"]         = PluginSections.Weather,
                ["Section_Session"]         = PluginSections.Session,
                ["Section_TrackData"]       = PluginSections.TrackData,
                ["Section_PitStopEst"]      = PluginSections.PitStopEst,
                ["Section_RacePlayer"]      = PluginSections.RacePlayer
            };
            try
            {
                // Written unindented; a failure is only logged, with no message to the user,
                // unlike a failed write of the presets file.
                File.WriteAllText(LMURepairAndRefuelData.Path, j.ToString());
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error("SaveSettings: " + ex);
            }
        }
        #endregion

        #region Properties Summary
        /// <summary>
        /// Immutable row for the properties table; OnSearchChanged filters on both fields.
        /// </summary>
        private class PropertyRow
        {
            public string Section  { get; }
            public string Property { get; }
            public PropertyRow(string section, string property) { Section = section; Property = property; }
        }

        /// <summary>
        /// Fills _allRows with a fixed list of display rows, each naming a section and a
        /// slash-separated group of property names.
        /// </summary>
        private void PopulatePropertiesTable()
        {
            // Mirrors the keys of GetSimHubProperties — update alongside those.
            _allRows = new List<PropertyRow>
            {
                // Energy section
                new PropertyRow("Energy",          "Batt.Current / Current_% / Max"),
                new PropertyRow("Energy",          "Fuel.FractionPerLap_% / LiterPerLap_Average"),
                new PropertyRow("Energy",          "Fuel.NeededUntilEnd_L / toRefill_L / toRefill_safe_L"),
                new PropertyRow("Energy",          "VE.Current / Current_% / Max"),
                new PropertyRow("Energy",          "VE.FractionPerLap_% / PerLastLap / PerLast5Lap_%"),
                new PropertyRow("Energy",          "VE.NeededUntilEnd_% / toRefill_% / toRefill_safe_%"),
                new PropertyRow("Energy",          "VE.TimeElapsed / Computed_RemainLaps"),
                new PropertyRow("Energy",          "ComputedFuelRatio_LastLap / PerLast5Lap"),
                // Electronics section
                new PropertyRow("Electronics",     "VM_ANTILOCKBRAKESYSTEMMAP"),
                new PropertyRow("Electronics",     "VM_BRAKE_BALANCE / VM_BRAKE_MIGRATION / VM_BRAKE_PRESSURE"),
                new PropertyRow("Electronics",     "VM_ELECTRIC_MOTOR_MAP"),
                new PropertyRow("Electronics",     "VM_FRONT_ANTISWAY / VM_REAR_ANTISWAY"),
                new PropertyRow("Electronics",     "VM_TRACTIONCONTROLMAP / POWERCUTMAP / SLIPANGLEMAP"),
                // Game Infos section
                new PropertyRow("Game Infos",      "isReplayActive / RaceFinished / PitState / PitEntryDist"),
                new PropertyRow("Game Infos",      "MultiStintState / TimeOfDay / LengthTime"),
                new PropertyRow("Game Infos",      "Computed_RemainLaps / Average_10LastLapsTime"),
                new PropertyRow("Game Infos",      "GapToFirst/LastInClass (Laps/Time) / PosInClass / PosOverall"),
                // Pit section
                new PropertyRow("Pit",             "StopAndGo / StopAndGo_Value"),
                new PropertyRow("Pit",             "MaxAvailableTires / NewTires / StopLength"),
                // PitMenu section
                new PropertyRow("Pit Menu",        "FuelRatio / Fuel / Grille / Wing"),
                new PropertyRow("Pit Menu",        "RepairDamage / ReplaceBrakes"),
                new PropertyRow("Pit Menu",        "Tyre.FL/FR/RL/RR_Tyre_NewPressure_kPa/Bar/Psi/Text"),
                new PropertyRow("Pit Menu",        "Tyre.FL/FR/RL/RR_TyreChange_Name"),
                new PropertyRow("Pit Menu",        "Virtual_Energy / Virtual_Energy_Text"),
                // TeamInfos section
                new PropertyRow("Team Infos",      "Driver / TeamName / TeamHeadquarters / TeamFounded"),
                // VehicleInfos section
                new PropertyRow("Vehicle Infos",   "Name / Class / Number / Id"),
                new PropertyRow("Vehicle Infos",   "Engine / LiveryName / Manufacturer"),
                // TrackInfos section
                new PropertyRow("Track Infos",     "GrandPrixName / Location / OpeningYear / Length"),
                new PropertyRow("Track Infos",     "Name / Id / Layout"),
                // Tyres section
                new PropertyRow("Tyres",           "FL/FR/RL/RR_TyreCompound_Name"),
                new PropertyRow("Tyres",           "FL/FR/RL/RR_TyrePressure_kPa / Bar / Psi"),
                new PropertyRow("Tyres",           "OptimalCompoundTemp_Soft / Medium / Hard / Wet"),
                // VehicleCond section
                new PropertyRow("Vehicle Condition","FL/FR/RL/RR_BrakeCondition"),
                new PropertyRow("Vehicle Condition","FL/FR/RL/RR_SuspensionDamage"),
                new PropertyRow("Vehicle Condition","VehicleDamage_(Aero)"),
                // Weather section
                new PropertyRow("Weather",         "Current.AmbientTemp / CloudCoverage_% / Humidity_%"),
                new PropertyRow("Weather",         "Current.LightLevel_% / Raining_% / RainIntensity_%"),
                new PropertyRow("Weather",         "RainChance_% / Track.Temp / Track.Wetness_% / Wetness_Text"),
                new PropertyRow("Weather",         "{NODE}_WNV_TEMPERATURE/RAIN_CHANCE/WINDSPEED/... (×5 nodes)"),
                new PropertyRow("Weather",         "CURRENTNODE_{metric} / TimeUntil_NODE_25/50/75/FINISH"),
                new PropertyRow("Weather",         "CurrentSessionLengthMinutes / CurrentNodeDurationMinutes / CurrentNodeName"),
                // SessionInfos section
                new PropertyRow("Session Settings","TrackSurface.Practice / Quali / Race (+ .TimeScale)"),
                new PropertyRow("Session Settings","TireWarmers / TireWear / FuelUsage / TiresAvailable"),
                new PropertyRow("Session Settings","DamageSimulation / MechanicalFailures / FlagRules"),
                new PropertyRow("Session Settings","TrackLimits.Rules / PointsAllowed"),
                new PropertyRow("Session Settings","Weather / Weather.TimeScale / TimeScale"),
                // TrackData section
                new PropertyRow("Track Data",      "Name / SegmentName / SegmentNumber / Corners"),
                new PropertyRow("Track Data",      "Time.DriveThrough / StopAndGo / PitStop"),
                new PropertyRow("Track Data",      "Redline.PerGear"),
                // PitStopEstimate section
                new PropertyRow("Pit Stop Estimate","Damage / DriverSwap / Fuel / Penalties"),
                new PropertyRow("Pit Stop Estimate","Tires / Total / VE"),
                // RacePlayer section
                new PropertyRow("Race Player",     "Player.FinishStatus"),
                new PropertyRow("Race Player",     "Player.Penalties.DT / SG / TIME"),
            };
            // The total comes from PluginSections.TotalPropertyCount, not _allRows.Count, since
            // each row groups several properties.
            TxtTotalCount.Text = $"{PluginSections.TotalPropertyCount} properties";
            // The grid starts unfiltered, and OnSearchChanged swaps in filtered lists later.
            PropertiesGrid.ItemsSource = _allRows;
        }
        #endregion
    }
}
