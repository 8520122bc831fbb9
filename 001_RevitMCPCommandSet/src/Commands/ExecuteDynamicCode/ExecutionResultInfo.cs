/*
 * Defines the JSON shape of a script run's answer: success, result text, diagnostics, the Revit
 * failures and dialogs seen, and compile timing and cache state.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Commands.ExecuteDynamicCode
{
    public class ExecutionResultInfo
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("result")]
        public string Result { get; set; }

        [JsonProperty("omittedDiagnostics")]
        public int OmittedDiagnostics { get; set; }

        /// <summary>
        /// The string and list members default to empty rather than null, so they serialize as ""
        /// or [] when unset; Result has no default and serializes as null.
        /// </summary>
        [JsonProperty("errorMessage")]
        public string ErrorMessage { get; set; } = string.Empty;

        [JsonProperty("warnings")]
        public List<string> Warnings { get; set; } = new List<string>();

        /// <summary>
        /// One entry per Revit failure posted during this call.
        /// </summary>
        [JsonProperty("failures")]
        public List<object> Failures { get; set; } = new List<object>();

        /// <summary>
        /// The dialogs that were shown during this call.
        /// </summary>
        [JsonProperty("dialogs")]
        public List<object> Dialogs { get; set; } = new List<object>();

        /// <summary>Milliseconds spent compiling.</summary>
        [JsonProperty("compileMs")]
        public long CompileMs { get; set; }

        [JsonProperty("compileCache")]
        public string CompileCache { get; set; } = string.Empty;
    }

}
