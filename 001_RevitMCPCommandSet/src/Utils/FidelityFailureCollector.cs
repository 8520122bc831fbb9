/*
 * Captures the failures Revit raises while a transaction commits, as plain CapturedFailure data
 * the fidelity envelope can absorb after the transaction is gone. Install puts a collector on the
 * transaction's failure handling options. Warnings are recorded and deleted; any error is recorded
 * and the transaction is rolled back, without a dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// The failure preprocessor of the write-fidelity layer: every failure becomes a
    /// <see cref="CapturedFailure"/> in <see cref="All"/>.
    /// </summary>
    public sealed class FidelityFailureCollector : IFailuresPreprocessor
    {
        /// <summary>Every failure captured so far, in the order Revit reported them.</summary>
        public List<CapturedFailure> All { get; } = new List<CapturedFailure>();

        /// <summary>Creates a collector and installs it on the transaction.</summary>
        public static FidelityFailureCollector Install(Transaction transaction)
        {
            var collector = new FidelityFailureCollector();
            FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(collector);
            options.SetClearAfterRollback(true);
            transaction.SetFailureHandlingOptions(options);
            return collector;
        }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            IList<FailureMessageAccessor> failures = failuresAccessor.GetFailureMessages();
            if (failures == null || failures.Count == 0) return FailureProcessingResult.Continue;
            bool hasError = false;
            foreach (FailureMessageAccessor failure in failures)
            {
                FailureSeverity severity = failure.GetSeverity();
                if (severity != FailureSeverity.Warning) hasError = true;
                string text = failure.GetDescriptionText() ?? string.Empty;
                All.Add(new CapturedFailure
                {
                    Severity = severity == FailureSeverity.Warning ? "warning" : "error",
                    Description = text,
                    DefinitionId = failure.GetFailureDefinitionId()?.Guid.ToString(),
                    ElementIds = (failure.GetFailingElementIds() ?? new List<ElementId>()).Select(i => i.GetValue().ToString()).ToList(),
                    AdditionalElementIds = (failure.GetAdditionalElementIds() ?? new List<ElementId>()).Select(i => i.GetValue().ToString()).ToList(),
                    IsDuplicateMark = text.IndexOf("Mark", StringComparison.OrdinalIgnoreCase) >= 0
                        && (text.IndexOf("same", StringComparison.OrdinalIgnoreCase) >= 0
                            || text.IndexOf("duplicate", StringComparison.OrdinalIgnoreCase) >= 0)
                });
            }
            failuresAccessor.DeleteAllWarnings();
            return hasError ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
        }
    }
}
