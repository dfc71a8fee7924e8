/*
 * Newtonsoft.Json mappings for one component entry in the update manifest: its name, version,
 * download and manual links, a type string, and an optional list of bundled files, each given by a
 * name and a URL.
 */
namespace VroomDash.Core.Update.DTO
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    public class ComponentInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("manualUrl")]
        public string ManualUrl { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Null when the JSON omits it; UpdateManager fetches these after the main file.
        /// </summary>
        [JsonProperty("bundled")]
        public List<BundledFileInfo> Bundled { get; set; }
    }

    public class BundledFileInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }
    }
}
