/*
 * A review item that Newtonsoft.Json writes with snake_case names. Path and FlagCount stay in
 * memory only, and FlagCount feeds the serialised count.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// One thing the plugin could check but is not confident about, handed back to the plugin
    /// maintainers rather than applied silently.
    /// <para>
    /// PROVENANCE. Each fix records which IR items it was recomputed from in <c>ir_refs</c>.
    /// </para>
    /// </summary>
    public sealed class FixItem
    {
        [JsonProperty("code")] public string Code { get; set; }
        [JsonProperty("reason")] public string Reason { get; set; }
        [JsonProperty("location_mm")] public double[] LocationMm { get; set; }
        [JsonProperty("suggested_action")] public string SuggestedAction { get; set; }
        [JsonProperty("system_ref")] public string SystemRef { get; set; }
        /// <summary>
        /// Both lists start empty, so an item built without setting them serialises [] rather than
        /// null.
        /// </summary>
        [JsonProperty("element_ids")] public List<string> ElementIds { get; set; } = new List<string>();
        [JsonProperty("ir_refs")] public List<string> IrRefs { get; set; } = new List<string>();
        /// <summary>
        /// Source defaults to 'plugin'. The read-only count after it comes from FlagCount: a
        /// FlagCount of 1 gives null, which is omitted, and a FlagCount of 3 writes count 3.
        /// </summary>
        [JsonProperty("source")] public string Source { get; set; } = "plugin";
        /// <summary>How many raisings this item stands for, written only when more than one.</summary>
        [JsonProperty("count", NullValueHandling = NullValueHandling.Ignore)]
        public int? Count => FlagCount > 1 ? FlagCount : (int?)null;

        /// <summary>The path of the file the item was recorded at; not serialised.</summary>
        [JsonIgnore] public string Path { get; set; }

        /// <summary>How many raisings this item stands for; not serialised.</summary>
        [JsonIgnore] public int FlagCount { get; set; } = 1;
    }
}
