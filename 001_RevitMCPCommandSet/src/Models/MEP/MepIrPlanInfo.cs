/*
 * Models the whole replay plan. It has an ordered list of steps, each naming a tool with its
 * arguments held as a raw JObject. It also has groups that bind step numbers to drawing pages and
 * systems, and flow labels for terminals and runs. These parts link only by integers and strings:
 * MepIrGroupInfo.Steps holds MepIrStepInfo.Step values, and irRef strings tie flows and step items
 * back to graph entries. No list is initialized, so each is null when its key is absent.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.MEP
{
    /// <summary>
    /// Compiled Phase 2 MEP IR execution plan. This is the only MEP IR file the Revit
    /// add-in consumes in replay mode; graph, manifest, and drawing-source JSON stay outside.
    /// </summary>
    public class MepIrPlanInfo
    {
        /// <summary>
        /// Hash of the IR kept as text; its format is not validated by this model.
        /// </summary>
        [JsonProperty("irSha256")]
        public string IrSha256 { get; set; }

        [JsonProperty("steps")]
        public List<MepIrStepInfo> Steps { get; set; }

        /// <summary>
        /// A missing dryRun key reads as false.
        /// </summary>
        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }

        /// <summary>
        /// Plan-execution atomicity. "per_step" (default) keeps the legacy page-by-page Revit
        /// transactions -- a validator rejection midway rolls back only the CURRENT step, earlier
        /// steps stay. "whole_plan" runs the IR in ONE typed Transaction ([Transaction(TransactionMode.Manual)]
        /// in the official Revit API) so a downstream dependent failure rolls back EVERYTHING,
        /// including a sealed network already merged. Opt-in via plan.atomicity:"whole_plan". The
        /// per-command Transaction that runs inside KEEPS its own boundary (its calling context
        /// provides the atomicity).
        /// </summary>
        [JsonProperty("atomicity")]
        public string Atomicity { get; set; }
        [JsonProperty("groups")]
        public List<MepIrGroupInfo> Groups { get; set; }

        [JsonProperty("terminalFlows")]
        public List<MepIrTerminalFlow> TerminalFlows { get; set; }

        [JsonProperty("runFlowLabels")]
        public List<MepIrRunFlowLabel> RunFlowLabels { get; set; }
    }


    /// <summary>
    /// Flow value for one terminal, keyed by a step number and an irRef; Value is nullable so a
    /// missing number is not read as zero flow.
    /// </summary>
    public class MepIrTerminalFlow
    {
        /// <summary>
        /// Not nullable, so a missing key gives 0.
        /// </summary>
        [JsonProperty("step")]
        public int Step { get; set; }

        [JsonProperty("irRef")]
        public string IrRef { get; set; }

        [JsonProperty("value")]
        public double? Value { get; set; }

        [JsonProperty("unit")]
        public string Unit { get; set; }

        /// <summary>"as_printed" or "used"; accepted so graph edges can be sent directly.</summary>
        [JsonProperty("provenance")]
        public string Provenance { get; set; }

        [JsonProperty("sourceRef")]
        public string SourceRef { get; set; }
    }

    /// <summary>
    /// Like MepIrTerminalFlow but without a step number or provenance, for a run identified only by
    /// IrRef.
    /// </summary>
    public class MepIrRunFlowLabel
    {
        [JsonProperty("irRef")]
        public string IrRef { get; set; }

        [JsonProperty("value")]
        public double? Value { get; set; }

        [JsonProperty("unit")]
        public string Unit { get; set; }

        [JsonProperty("sourceRef")]
        public string SourceRef { get; set; }
    }

    /// <summary>
    /// A named page or group with the system names and step numbers it covers.
    /// </summary>
    public class MepIrGroupInfo
    {
        [JsonProperty("group")]
        public string Group { get; set; }

        [JsonProperty("systems")]
        public List<string> Systems { get; set; }

        /// <summary>
        /// Plan step numbers (Step.Step values) that belong to this logical drawing page/group.
        /// Budget checks use this instead of assuming one contiguous block per group.
        /// </summary>
        [JsonProperty("steps")]
        public List<int> Steps { get; set; }
    }

    /// <summary>
    /// Params stays an untyped JObject, so any argument shape deserializes here and is interpreted
    /// later by the named tool.
    /// </summary>
    public class MepIrStepInfo
    {
        /// <summary>
        /// Not nullable, so a missing key gives 0; nothing here enforces uniqueness or order across
        /// steps.
        /// </summary>
        [JsonProperty("step")]
        public int Step { get; set; }

        [JsonProperty("tool")]
        public string Tool { get; set; }

        [JsonProperty("params")]
        public JObject Params { get; set; }

        /// <summary>
        /// A flat list of ref strings; Items and ItemRefs below hold path-to-ref pairs instead.
        /// </summary>
        [JsonProperty("irRefs")]
        public List<string> IrRefs { get; set; }

        /// <summary>
        /// Optional targeted hierarchical refs. Existing plans can still use <see cref="IrRefs"/>
        /// as a flat compatibility list. New plans can map Revit JSON paths to graph edge refs.
        /// </summary>
        [JsonProperty("items")]
        public List<MepIrStepItem> Items { get; set; }

        /// <summary>
        /// Preferred targeted mapping for run vs accessory vs fitting parameters.
        /// Example path "ducts.*" with irRef "run:graph:...".
        /// </summary>
        [JsonProperty("itemRefs")]
        public List<MepIrStepItem> ItemRefs { get; set; }
    }

    /// <summary>
    /// Pairs a path pattern such as "ducts.*" with one irRef string.
    /// </summary>
    public class MepIrStepItem
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("irRef")]
        public string IrRef { get; set; }
    }
}
