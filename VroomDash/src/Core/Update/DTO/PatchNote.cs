/*
 * Maps the patch-notes JSON: the root's updates array lists entries with a version string, a date
 * parsed into DateTime, and free text. The array defaults to an empty list.
 */
namespace VroomDash.Core.Update.DTO
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;

    public class PatchNote
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("date")]
        public DateTime Date { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }
    }

    public class PatchNotesFile
    {
        [JsonProperty("updates")]
        public List<PatchNote> Updates { get; set; } = new List<PatchNote>();
    }
}
