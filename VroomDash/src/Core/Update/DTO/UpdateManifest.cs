/*
 * Root of the update manifest JSON: a format version number and the component entries, with the
 * entries defaulting to an empty list.
 */
namespace VroomDash.Core.Update.DTO
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    public class UpdateManifest
    {
        [JsonProperty("manifestVersion")]
        public int ManifestVersion { get; set; }

        [JsonProperty("components")]
        public List<ComponentInfo> Components { get; set; } = new List<ComponentInfo>();
    }
}
