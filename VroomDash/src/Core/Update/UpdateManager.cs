/*
 * Tracks the versions of a fixed set of plugin DLLs and dashboard templates, compares them with a
 * remote JSON manifest, and installs downloads. The constructor reads each dashboard's version.txt
 * into a map keyed by name, drops dashboards whose template folder is gone, and then builds one
 * ComponentState per known component. Plugin versions come from each DLL's assembly version
 * instead. FetchManifestAsync must run before any download, because it is the only place that
 * fills in download URLs. A download installs files but records no version; CommitInstalledVersion
 * does that and writes the map to a JSON file.
 */
using System;
using Newtonsoft.Json;
using SimHub;
using SimHub.Logging;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using VroomDash.Core.Update.DTO;
using VroomDash.Tech;

namespace VroomDash.Core.Update
{
    public class UpdateManager
    {
        // The update site; the VROOMDASH_UPDATE_URL environment variable points it elsewhere, such as
        // a server on this machine.
        private static string UpdateSiteUrl => Environment.GetEnvironmentVariable("VROOMDASH_UPDATE_URL") ?? "https://updates.example/files/";
        /// <summary>
        /// UpdateSiteUrl is read on every access and file names are appended to it directly, so a
        /// replacement base must end with '/'.
        /// </summary>
        private static string ManifestUrl => UpdateSiteUrl + "manifest.json";
        /// <summary>
        /// SaveLocalVersions writes this file under the base directory's JavascriptExtensions
        /// folder; nothing in this class reads it back.
        /// </summary>
        private const string VersionsFileName = "VroomDashVersions.json";

        /// <summary>
        /// One client serves every request, and each request is limited by the 15-second timeout
        /// set in the constructor.
        /// </summary>
        private readonly HttpClient _http;
        private readonly string _simHubRoot;
        private readonly string _dashTemplatesPath;
        private readonly string _versionsFilePath;

        /// <summary>
        /// Only these names are tracked, and manifest entries with other names are ignored. Type
        /// chooses both the version source and the install path. For dashboards, the text before
        /// the first '.' of Name is the map key and the template folder name, so 'Vroom Fuel
        /// Energy.simhubdash' gives 'Vroom Fuel Energy'.
        /// </summary>
        private static readonly ComponentInfo[] KnownComponents = new[]
        {
            new ComponentInfo { Name = "VroomDash.dll", Type = "plugin" },
            new ComponentInfo { Name = "TordeRa.lmuDataPlugin.dll", Type = "plugin" },
            new ComponentInfo { Name = "Vroom Dash.simhubdash", Type = "dashboard" },
            new ComponentInfo { Name = "Vroom Fuel Energy.simhubdash", Type = "dashboard" },
            new ComponentInfo { Name = "Vroom Inputs.simhubdash", Type = "dashboard" },
            new ComponentInfo { Name = "Vroom Weather.simhubdash", Type = "dashboard" }
        };

        /// <summary>
        /// Holds the last manifest parsed without error; a failed fetch leaves the previous one in
        /// place.
        /// </summary>
        public UpdateManifest Manifest { get; private set; }
        public bool ManifestLoaded { get; private set; }
        /// <summary>
        /// Holds the message from the last failed manifest fetch or main download; only a
        /// successful manifest fetch clears it.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Holds one state per KnownComponents entry, in that order. InitializeComponents replaces
        /// the contents, and the rest of the class updates the entries in place.
        /// </summary>
        public List<ComponentState> Components { get; private set; } = new List<ComponentState>();
        public List<PatchNote> PatchNotes { get; private set; } = new List<PatchNote>();

        /// <summary>
        /// Maps a dashboard key (the name before the first '.') to its version text; plugin keys
        /// enter only through CommitInstalledVersion.
        /// </summary>
        private Dictionary<string, string> _localVersions = new Dictionary<string, string>();

        /// <summary>
        /// The order matters: the map must be loaded before it is pruned, and pruned before the
        /// states read from it. Components is still empty when ValidateInstalledDashboards runs
        /// here, so only its map pruning has an effect.
        /// </summary>
        public UpdateManager()
        {
            // Plugin DLLs are read from and copied into this directory, and DashTemplates and
            // JavascriptExtensions are resolved under it.
            _simHubRoot = AppDomain.CurrentDomain.BaseDirectory;
            _dashTemplatesPath = Path.Combine(_simHubRoot, "DashTemplates");
            _versionsFilePath = Path.Combine(_simHubRoot, "JavascriptExtensions", VersionsFileName);
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

            LoadLocalVersions();
            ValidateInstalledDashboards();
            InitializeComponents();
        }

        /// <summary>
        /// A dashboard counts as removed when the map holds its version but DashTemplates has no
        /// folder for it. For example, if key 'Vroom Weather' is present and 'DashTemplates/Vroom
        /// Weather' is missing, the entry is logged, the matching state's LocalVersion becomes null
        /// and the key is dropped. The versions file is not rewritten.
        /// </summary>
        public void ValidateInstalledDashboards()
        {
            KnownComponents
                .Where(known =>
                    string.Equals(known.Type, "dashboard", StringComparison.OrdinalIgnoreCase) &&
                    _localVersions.ContainsKey(known.Name.Split('.')[0]) &&
                    !Directory.Exists(Path.Combine(_dashTemplatesPath,
                        Path.GetFileNameWithoutExtension(known.Name))))
                .ToList()
                .ForEach(known =>
                {
                    Current.Info($"[VroomDash] Dashboard removed from disk: {known.Name}");
                    // Matches against the current states by exact, case-sensitive name.
                    Components.Where(c => string.Equals(c.Name, known.Name))
                              .ToList()
                              .ForEach(c => c.LocalVersion = null);
                    _localVersions.Remove(known.Name.Split('.')[0]);
                });
        }
        /// <summary>
        /// Builds fresh states, so remote versions and URLs from an earlier manifest fetch are lost
        /// and FetchManifestAsync must run again.
        /// </summary>
        public void InitializeComponents()
        {
            Components.Clear();
            foreach (var c in KnownComponents)
            {
                Components.Add(new ComponentState
                {
                    Name = c.Name,
                    Type = c.Type,
                    LocalVersion = GetLocalVersion(c),
                    RemoteVersion = null,
                    DownloadUrl = null
                });
            }
        }

        /// <summary>
        /// Keeps remote data and re-reads only local versions: plugins from their DLLs, and
        /// dashboards from the in-memory map, which reflects the disk only after LoadLocalVersions
        /// has run.
        /// </summary>
        public void RefreshComponentVersions()
        {
            foreach (var comp in Components)
            {
                var known = KnownComponents.FirstOrDefault(k => k.Name == comp.Name);
                if (known != null)
                    comp.LocalVersion = GetLocalVersion(known);
            }
        }

        /// <summary>
        /// Plugins are skipped. A dashboard whose version.txt is missing loses its map entry, and
        /// one whose file exists has its entry replaced.
        /// </summary>
        public void LoadLocalVersions()
        {
            try
            {
                // Only read .version.txt for dashboards — plugin DLLs store their version in the DLL itself
                var dashboards = KnownComponents
                    .Where(comp => string.Equals(comp.Type, "dashboard", StringComparison.OrdinalIgnoreCase));

                foreach (var dashboard in dashboards)
                {
                    var templateName = dashboard.Name.Split('.')[0];
                    var versionFile = Path.Combine(
                        _simHubRoot,
                        "DashTemplates",
                        templateName,
                        "JavascriptExtensions",
                        "version.txt");

                    if (File.Exists(versionFile))
                    {
                        // The version is stored exactly as read, with no trimming of whitespace or
                        // line breaks.
                        var version = File.ReadAllText(versionFile);
                        _localVersions.AddOrReplace(templateName, version);
                    }
                    else
                    {
                        _localVersions.Remove(templateName);
                    }
                }
            }
            catch (Exception ex)
            {
                Current.Info($"[VroomDash] Cannot read versions file: {ex.Message}");
                // Discards any entries read before the failure, so every dashboard then reports no
                // local version.
                _localVersions = new Dictionary<string, string>();
            }
        }
        /// <summary>
        /// Writes the whole map as indented JSON and creates the folder if needed. Failures are
        /// only logged, so the in-memory map can differ from the file.
        /// </summary>
        private void SaveLocalVersions()
        {
            try
            {
                var dir = Path.GetDirectoryName(_versionsFilePath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                string json = JsonConvert.SerializeObject(_localVersions, Formatting.Indented);
                File.WriteAllText(_versionsFilePath, json);
            }
            catch (Exception ex)
            {
                Current.Info($"[VroomDash] Cannot write versions file: {ex.Message}");
            }
        }
        /// <summary>
        /// The plugin test ignores case. Any other type reads the map and returns null when the key
        /// is absent.
        /// </summary>
        private string GetLocalVersion(ComponentInfo known)
        {
            if (string.Equals(known.Type, "plugin", StringComparison.OrdinalIgnoreCase))
                return GetPluginDllVersion(known.Name);

            _localVersions.TryGetValue(known.Name.Split('.')[0], out var version);
            return version;
        }
        private string GetPluginDllVersion(string dllName)
        {
            try
            {
                var dllPath = Path.Combine(_simHubRoot, dllName);
                if (!File.Exists(dllPath))
                    return null;

                return System.Reflection.AssemblyName
                    .GetAssemblyName(dllPath)
                    .Version
                    .ToString();
            }
            catch (Exception ex)
            {
                Current.Info($"[VroomDash] Cannot read DLL version for {dllName}: {ex.Message}");
                return null;
            }
        }
        /// <summary>
        /// Every call rewrites the full file.
        /// </summary>
        private void SetLocalVersion(string name, string version)
        {
            _localVersions[name] = version;
            SaveLocalVersions();
        }

        /// <summary>
        /// The download methods do not call this, so call it after a successful install. It sets
        /// LocalVersion to RemoteVersion and stores it under the name before the first '.'. A
        /// plugin such as 'TordeRa.lmuDataPlugin.dll' is therefore saved as 'TordeRa', although
        /// plugin versions are later read from the DLL.
        /// </summary>
        public void CommitInstalledVersion(ComponentState component)
        {
            component.LocalVersion = component.RemoteVersion;
            SetLocalVersion(component.Name.Split('.')[0], component.RemoteVersion);
        }

        /// <summary>
        /// Loads the manifest and copies each matching entry's version, URLs and bundled list onto
        /// the state with the same name.
        /// </summary>
        public async Task FetchManifestAsync()
        {
            try
            {
                var json = await _http.GetStringAsync(ManifestUrl);
                Manifest = JsonConvert.DeserializeObject<UpdateManifest>(json);
                // This is set even when the body is the JSON literal null and Manifest ends up
                // null, which the next check allows for.
                ManifestLoaded = true;
                LastError = null;

                if (Manifest?.Components != null)
                {
                    foreach (var remote in Manifest.Components)
                    {
                        // Uses an ordinal, case-sensitive match; states missing from the manifest
                        // keep whatever remote values they had.
                        var comp = Components.FirstOrDefault(c => c.Name == remote.Name);
                        if (comp != null)
                        {
                            comp.RemoteVersion = remote.Version;
                            comp.DownloadUrl = remote.Url;
                            // DownloadUrl and InstallerUrl both take the entry's url.
                            comp.InstallerUrl = remote.Url;
                            comp.ManualUrl = remote.ManualUrl;
                            comp.BundledFiles = remote.Bundled;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Manifest and the states' remote fields stay as the last successful fetch left
                // them.
                ManifestLoaded = false;
                LastError = ex.Message;
                Current.Info($"[VroomDash] Manifest fetch failed: {ex.Message}");
            }
        }

        private static string PatchNotesUrl => UpdateSiteUrl + "updates.json";

        /// <summary>
        /// Replaces PatchNotes on every call; a failed request or a JSON null yields an empty list,
        /// never null.
        /// </summary>
        public async Task FetchPatchNotesAsync()
        {
            try
            {
                // The current Unix time in seconds makes each request URL differ, so a cache keyed
                // on the URL does not return an earlier response.
                string bustUrl = $"{PatchNotesUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
                var json = await _http.GetStringAsync(bustUrl);
                var file = Newtonsoft.Json.JsonConvert.DeserializeObject<PatchNotesFile>(json);
                PatchNotes = file?.Updates ?? new System.Collections.Generic.List<PatchNote>();
            }
            catch (Exception ex)
            {
                PatchNotes = new System.Collections.Generic.List<PatchNote>();
                Current.Info($"[VroomDash] Patch notes fetch failed: {ex.Message}");
            }
        }
        /// <summary>
        /// Streams the file to a temp file, installs it by type, then fetches its bundled files.
        /// Returns false at once when no DownloadUrl is set, which is the case before
        /// FetchManifestAsync has matched this component. The local version is not recorded here.
        /// </summary>
        public async Task<bool> DownloadComponentAsync(ComponentState component, IProgress<int> progress = null)
        {
            if (string.IsNullOrEmpty(component.DownloadUrl))
                return false;

            string tempFile = null;
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body can be streamed
                // with progress instead of buffered whole.
                using (HttpResponseMessage response = await _http
                    .GetAsync(component.DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();

                    // This is -1 when the server sends no length, which turns progress reporting
                    // off.
                    var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                    tempFile = await DownloadFileToTempFile(progress, response, totalBytes);
                }

                // This comparison is case-sensitive, unlike the type check in GetLocalVersion. Any
                // other type is copied over the file of the same name in the base directory.
                if (component.Type == "dashboard")
                    MoveTempFileDashBoardToDashFolder(component, tempFile);
                else
                    File.Copy(tempFile, Path.Combine(_simHubRoot, component.Name), true);

                try { File.Delete(tempFile); } catch { }

                // The main file is already installed at this point, so false may mean only that a
                // bundled file failed.
                return await DownloadBundledFiles(component);
            }
            catch (Exception ex)
            {
                // tempFile is null when the request itself failed. Any error from the delete is
                // swallowed so the original message is the one reported.
                try { File.Delete(tempFile); } catch { }
                LastError = $"Download failed ({component.Name}): {ex.Message}";
                Current.Info($"[VroomDash] {LastError}");
                return false;
            }
        }

        /// <summary>
        /// Every bundled file is tried even after one fails, because each download is awaited
        /// before &amp;&amp; is evaluated; returns true when there are none.
        /// </summary>
        private async Task<bool> DownloadBundledFiles(ComponentState component)
        {
            bool success = true;
            if (component.BundledFiles != null)
            {
                foreach (var bundled in component.BundledFiles)
                {
                    bool bundledResult = await DownloadBundledFileAsync(bundled, component.Type);
                    success = success && bundledResult;
                }
            }
            return success;
        }

        /// <summary>
        /// Deletes DashTemplates/&lt;name without extension&gt;, then extracts the archive into
        /// DashTemplates itself. ZipFile.ExtractToDirectory without an overwrite flag throws when a
        /// file already exists, which is why the old folder goes first. The archive's root folder
        /// must match the component name for the new files to land where the old ones were removed.
        /// </summary>
        private void MoveTempFileDashBoardToDashFolder(ComponentState component, string tempFile)
        {
            // .simhubdash packages are ZIPs containing the folder structure directly.
            // Extract using the archive's own internal root folder.
            string templateName = Path.GetFileNameWithoutExtension(component.Name);
            string destPath = Path.Combine(_dashTemplatesPath, templateName);

            // Created on first install so extraction has a target.
            if (!Directory.Exists(_dashTemplatesPath))
                Directory.CreateDirectory(_dashTemplatesPath);

            // Remove old installation first
            if (Directory.Exists(destPath))
                Directory.Delete(destPath, true);

            // Extract ZIP directly into DashTemplates
            System.IO.Compression.ZipFile.ExtractToDirectory(tempFile, _dashTemplatesPath);

            Current.Info($"[VroomDash] Dashboard extracted: {component.Name} -> {destPath}");
        }
        
        /// <summary>
        /// Copies in 8 KB chunks and, when the length is known, reports whole percentages after
        /// each chunk; for example, 4096 of 16384 bytes gives 4096*100/16384 = 25. Returns the path
        /// of a new temp file, which the caller must delete.
        /// </summary>
        private static async Task<string> DownloadFileToTempFile(IProgress<int> progress, HttpResponseMessage response, long totalBytes)
        {
            string tempFile = Path.GetTempFileName();
            using (var stream = await response.Content.ReadAsStreamAsync())
            using (var fileStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write))
            {
                var buffer = new byte[8192];
                int bytesRead;
                long downloaded = 0;

                while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, bytesRead);
                    downloaded += bytesRead;

                    if (totalBytes > 0)
                        progress?.Report((int)(downloaded * 100 / totalBytes));
                }
            }
            return tempFile;
        }

        /// <summary>
        /// Downloads one bundled file without progress. For a dashboard parent, it replaces the
        /// template folder named after the bundled file and extracts the archive into
        /// DashTemplates, as the main dashboard install does. Failures are logged and return false
        /// but do not set LastError.
        /// </summary>
        private async Task<bool> DownloadBundledFileAsync(BundledFileInfo bundled, string parentType)
        {
            string tempFile = null;
            try
            {
                using (HttpResponseMessage response = await _http
                    .GetAsync(bundled.Url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();

                    tempFile = Path.GetTempFileName();
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var fileStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write))
                    {
                        await stream.CopyToAsync(fileStream);
                    }
                }

                if (parentType == "dashboard")
                {
                    string templateName = Path.GetFileNameWithoutExtension(bundled.Name);
                    string destPath = Path.Combine(_dashTemplatesPath, templateName);

                    if (Directory.Exists(destPath))
                        Directory.Delete(destPath, true);

                    System.IO.Compression.ZipFile.ExtractToDirectory(tempFile, _dashTemplatesPath);
                    Current.Info($"[VroomDash] Bundled dashboard extracted: {bundled.Name}");
                }

                try { File.Delete(tempFile); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { File.Delete(tempFile); } catch { }
                Current.Info($"[VroomDash] Bundled download failed ({bundled.Name}): {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Downloads, one after another, every state of the given type (case-sensitive) whose
        /// HasUpdate is true, and returns how many succeeded.
        /// </summary>
        public async Task<int> DownloadAllByTypeAsync(string type, IProgress<int> progress = null)
        {
            var toUpdate = Components.Where(c => string.Equals(c.Type, type) && c.HasUpdate).ToList();
            int completed = 0;

            for (int i = 0; i < toUpdate.Count; i++)
            {
                int index = i;
                var componentProgress = new Progress<int>(p =>
                {
                    // Each component owns an equal share of 0 to 100. With 3 components, the
                    // second (index 1) at 50% gives (100 + 50) / 3 = 50.
                    int overall = (index * 100 + p) / toUpdate.Count;
                    progress?.Report(overall);
                });

                if (await DownloadComponentAsync(toUpdate[i], componentProgress))
                    completed++;
            }

            return completed;
        }

        /// <summary>
        /// Returns a new list, but its entries are the same state objects held in Components.
        /// </summary>
        public List<ComponentState> GetByType(string type)
        {
            return Components.Where(c => string.Equals(c.Type, type)).ToList();
        }

        /// <summary>
        /// The type match is case-sensitive; HasUpdate decides what counts as an update.
        /// </summary>
        public bool HasUpdatesByType(string type)
        {
            return Components.Any(c => string.Equals(c.Type, type) && c.HasUpdate);
        }
    }
}
