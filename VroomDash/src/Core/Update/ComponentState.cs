/*
 * Holds one component's local and remote versions, its URLs and bundled files, and works out
 * whether an update is pending.
 */
using System.Collections.Generic;
using VroomDash.Core.Update.DTO;

namespace VroomDash.Core.Update
{
    public class ComponentState
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string LocalVersion { get; set; }
        public string RemoteVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string InstallerUrl { get; set; }
        public string ManualUrl { get; set; }
        public List<BundledFileInfo> BundledFiles { get; set; }

        /// <summary>
        /// True only when a remote version is known and differs as a string, so "1.0" and "1.0.0"
        /// count as different.
        /// </summary>
        public bool HasUpdate => !string.IsNullOrEmpty(RemoteVersion) && RemoteVersion != LocalVersion;
    }
}
