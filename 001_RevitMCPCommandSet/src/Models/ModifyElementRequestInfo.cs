/*
 * Request of modify_element: action, elements, and the millimetre/degree inputs the action needs.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models
{
    /// <summary>
    /// Request of modify_element (move, rotate, mirror, copy, pin, unpin, change_type).
    /// </summary>
    public class ModifyElementRequestInfo
    {
        [JsonProperty("action")] public string Action { get; set; }

        [JsonProperty("elementIds")] public List<string> ElementIds { get; set; } = new List<string>();

        /// <summary>[x, y, z] in millimetres for move and copy.</summary>
        [JsonProperty("translationMm")] public List<double> TranslationMm { get; set; }

        [JsonProperty("rotationDegrees")] public double? RotationDegrees { get; set; }

        /// <summary>[x, y, z] in millimetres; the elements' centre when omitted.</summary>
        [JsonProperty("centerMm")] public List<double> CenterMm { get; set; }

        /// <summary>"x" or "y" for mirror.</summary>
        [JsonProperty("mirrorAxis")] public string MirrorAxis { get; set; }

        [JsonProperty("dryRun")] public bool DryRun { get; set; }
    }
}
