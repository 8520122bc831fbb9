/*
 * Collects Revit's failure messages during a transaction so they can be reported as text instead
 * of dialogs. PreprocessFailures reads every failure and formats up to ten distinct lines, each
 * with the ids of the elements involved and the failure definition guid. It then deletes all
 * warnings and asks for a rollback when any failure is not a warning. DescribeElements and Join
 * build the element-id suffix of each line. The lines build up in one list across every call on
 * the same instance and are read back through Messages.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Utils
{
    public class CapturingFailurePreprocessor : IFailuresPreprocessor
    {
        /// <summary>
        /// The cap counts stored lines, not failures: once ten lines are held, later failures still
        /// count towards the rollback decision but add no text.
        /// </summary>
        private const int MaxCaptured = 10;

        private readonly System.Collections.Generic.List<string> _messages =
            new System.Collections.Generic.List<string>();

        /// <summary>
        /// Returns the instance's own list rather than a snapshot, so a reader sees lines added by
        /// any later failure processing on the same instance.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string> Messages
        {
            get { return _messages; }
        }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            System.Collections.Generic.IList<FailureMessageAccessor> failures =
                failuresAccessor.GetFailureMessages();
            if (failures == null || failures.Count == 0)
            {
                return FailureProcessingResult.Continue;
            }

            bool hasError = false;
            foreach (FailureMessageAccessor failure in failures)
            {
                // Any severity other than Warning counts as an error. This is checked before the
                // cap, so an error found after the tenth stored line still forces the rollback.
                bool isWarning = failure.GetSeverity() == FailureSeverity.Warning;
                if (!isWarning)
                {
                    hasError = true;
                }
                if (_messages.Count >= MaxCaptured)
                {
                    continue;
                }
                string text = failure.GetDescriptionText();
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }
                string line = isWarning
                    ? "Revit warning (dialog suppressed; model issue NOT repaired): " + text.Trim()
                    : "Revit ERROR (transaction rolled back headlessly, no dialog shown): " + text.Trim();
                line += DescribeElements(failure);
                line += " [failureId: " + failure.GetFailureDefinitionId().Guid.ToString() + "]";
                // A line with the same text, element ids and failure id is stored once, however
                // often Revit reports it.
                if (!_messages.Contains(line))
                {
                    _messages.Add(line);
                }
            }

            // Warnings are deleted whether or not their text was captured; failures of other
            // severities are left to be handled by the rollback below.
            failuresAccessor.DeleteAllWarnings();

            if (hasError)
            {
                FailureHandlingOptions options = failuresAccessor.GetFailureHandlingOptions();
                // Tells Revit to clear the failures once the rollback is done rather than keep
                // them.
                options.SetClearAfterRollback(true);
                failuresAccessor.SetFailureHandlingOptions(options);
                return FailureProcessingResult.ProceedWithRollBack;
            }
            return FailureProcessingResult.Continue;
        }

        private static string DescribeElements(FailureMessageAccessor failure)
        {
            try
            {
                string failing = Join(failure.GetFailingElementIds());
                string related = Join(failure.GetAdditionalElementIds());
                string suffix = string.Empty;
                if (failing.Length > 0)
                {
                    suffix += " [failing: " + failing + "]";
                }
                if (related.Length > 0)
                {
                    suffix += " [also: " + related + "]";
                }
                return suffix;
            }
            catch (System.Exception)
            {
                // If reading the element ids throws, the line is still recorded, just without its
                // element suffix.
                return string.Empty;
            }
        }

        private static string Join(System.Collections.Generic.ICollection<ElementId> ids)
        {
            if (ids == null || ids.Count == 0)
            {
                return string.Empty;
            }
            // Only the first eight ids are written out. For example, 11 ids give eight values
            // followed by ", +3 more".
            const int limit = 8;
            System.Collections.Generic.List<string> shown = new System.Collections.Generic.List<string>();
            int i = 0;
            foreach (ElementId id in ids)
            {
                if (i >= limit)
                {
                    break;
                }
                shown.Add(id.GetValue().ToString());
                i++;
            }
            string text = string.Join(", ", shown);
            if (ids.Count > i)
            {
                text += ", +" + (ids.Count - i).ToString() + " more";
            }
            return text;
        }
    }
}
