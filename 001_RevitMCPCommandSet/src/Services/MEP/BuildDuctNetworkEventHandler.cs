/*
 * Holds the state of an external event handler that builds a duct network from a
 * DuctNetworkCreationInfo. SetParameters stores the request and resets the completion event before
 * the handler runs, and Result receives the outcome. Length tolerances are written in millimetres
 * and converted to feet, the model's length unit, and MmOf converts back. Failures are gathered by
 * two collectors, one for the build and one for the system-base step, and AllCaptured merges them.
 * Segment elevations come from the segment's own Z values when present, otherwise from the network
 * Z.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System.Collections.Generic;
using System.Linq;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// external event handler: builds a whole duct network from a
    /// DuctNetworkCreationInfo, rather than one duct/fitting per call.
    /// </summary>
    public partial class BuildDuctNetworkEventHandler
        : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        private UIApplication _uiApp;
        public void ResetCompletion() => _resetEvent.Reset();
        /// <summary>
        /// UIDocument and Document are resolved from _uiApp on every read, so they follow whichever
        /// document is active at that moment; _uiApp must be set before either is used.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// The setter is private, so only SetParameters replaces the request.
        /// </summary>
        public DuctNetworkCreationInfo NetworkData { get; private set; }
        public object Result { get; private set; }

        private FidelityLedger _ledger;
        private ProvenanceWriter _provenance;
        private LabelWriter _labels;
        private StrictWriteSet _writes;
        private FidelityFailureCollector _collector;

        private const string GroupName = "MCP:build_duct_network";

        private const string RolledBackTxnName = "MCP:build_duct_network (rolled back)";

        // cap on candidate-connector ids echoed back in each unconnected_summary group.
        private const int MaxCandidates = 20;

        private bool RequireTakeoffProvenance { get; set; } = false;

        public void SetParameters(DuctNetworkCreationInfo data)
        {
            NetworkData = data;
            // Resetting here, as ResetCompletion also does, clears any earlier completion signal
            // so a waiter blocks until this new request finishes.
            _resetEvent.Reset();
        }

        /// <summary>
        /// Each tolerance is recomputed through the helper on every read; since 1 ft is 304.8 mm,
        /// 50 mm is about 0.164 ft and 500 mm about 1.64 ft.
        /// </summary>
        private static double MinBranchLengthFeet =>
            ParameterUnitHelper.MillimetersToFeet(50d);

        private static double NodeMatchToleranceFeet =>
            ParameterUnitHelper.MillimetersToFeet(1d);

        private static double CoincidenceToleranceFeet =>
            ParameterUnitHelper.MillimetersToFeet(1d);

        private static double SnapMaxFeet =>
            ParameterUnitHelper.MillimetersToFeet(500d);

        private const string RuleFamilyNeck = "template:family-neck";

        private List<string> _ductTypeNames;

        /// <summary>duct segments may carry zStart_mm/zEnd_mm per endpoint; falls back
        /// to the constant network Z for segments that don't carry per-endpoint Z.</summary>
        private static double SegmentOwnZ(SegmentSpec seg, double x, double y, double networkZMm)
        {
            // A null segment, or one missing either ZStartMm or ZEndMm, gets the constant
            // network Z.
            if (seg == null || !seg.ZStartMm.HasValue || !seg.ZEndMm.HasValue)
                return networkZMm;
            // Both endpoints with their elevations, plus the query point (x, y), go to
            // SegmentZRules.NearestEndZ, which supplies the returned Z.
            return SegmentZRules.NearestEndZ(new ZEnds(seg.FromX, seg.FromY,
                    seg.ZStartMm.Value, seg.ToX, seg.ToY,
                    seg.ZEndMm.Value), x, y);
        }

        /// <summary>Revit stores all lengths in feet.</summary>
        private static double MmOf(double feet) => ParameterUnitHelper.FeetToMillimeters(feet);

        /// <summary>
        /// Separate transaction names mark the build, Revit-computed, system-base and label phases.
        /// </summary>
        private const string BuildTransactionName = "MCP:build_duct_network:build";

        private const string RevitComputedTransactionName =
            "MCP:build_duct_network:revit_computed";

        private const string BaseTransactionName = "MCP:build_duct_network:system_base";

        /// <summary>
        /// Records whether the system-base transaction ran; _baseCollector keeps its failures apart
        /// from _collector.
        /// </summary>
        private bool _baseTransactionRan;
        private FidelityFailureCollector _baseCollector;

        private const string LabelTransactionName = "MCP:build_duct_network:system_label";

        private string _networkClassification;

        /// <summary>failures captured by both the build collector and the base collector.</summary>
        private IEnumerable<CapturedFailure> AllCaptured() =>
            (_collector?.All ?? new List<CapturedFailure>())
                .Concat(_baseCollector?.All ?? new List<CapturedFailure>());
    }
}
