/*
 * Lists, creates, updates, issues or deletes Revision elements, depending on the request's
 * "action" value. SetParameters stores the request. ExecuteCore compares the action
 * case-insensitively and defaults to List. List reads the document without a transaction. Each
 * writing action resolves its target before opening its own transaction, then commits and reports
 * success, or rolls back and reports the exception message with an action-specific prefix.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.AnnotationComponents
{
    public class ManageRevisionsEventHandler : BaseEventHandler<object>
    {
        public override string HandlerName => "Manage Revisions";
        private JObject _parameters;

        /// <summary>
        /// Must be called before each run, because ExecuteCore reads only this stored object.
        /// </summary>
        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            // A missing action means List, so a request with only unrelated keys just lists
            // revisions.
            var action = _parameters["action"]?.Value<string>() ?? "List";

            if (action.Equals("List", StringComparison.OrdinalIgnoreCase))
            {
                // Collects every Revision in the document and projects each to a plain object of
                // its id, sequence number, date, description, issued-to, issued-by and issued
                // flag.
                var revisions = new FilteredElementCollector(doc)
                    .OfClass(typeof(Revision))
                    .Cast<Revision>()
                    .Select(r => new
                    {
                        id = GetElementIdValue(r),
                        sequenceNumber = r.SequenceNumber,
                        date = r.RevisionDate,
                        description = r.Description,
                        issuedTo = r.IssuedTo,
                        issuedBy = r.IssuedBy,
                        issued = r.Issued
                    }).ToList();
                // No revisions still counts as success, with "Found 0 revision(s)" and an empty
                // list.
                SetSuccess($"Found {revisions.Count} revision(s)", revisions);
            }
            else if (action.Equals("Create", StringComparison.OrdinalIgnoreCase))
            {
                using (var trans = new Transaction(doc, "Create Revision"))
                {
                    trans.Start();
                    try
                    {
                        // The revision is created before any field is read, so an exception in the
                        // steps below rolls back the new revision as well.
                        var rev = Revision.Create(doc);

                        var revisionDate = _parameters["revisionDate"]?.Value<string>();
                        var description = _parameters["description"]?.Value<string>();
                        var issuedTo = _parameters["issuedTo"]?.Value<string>();
                        var issuedBy = _parameters["issuedBy"]?.Value<string>();
                        var numberType = _parameters["numberType"]?.Value<string>();

                        // Create skips both null and empty strings, so "" leaves the new
                        // revision's defaults in place.
                        if (!string.IsNullOrEmpty(revisionDate))
                            rev.RevisionDate = revisionDate;
                        if (!string.IsNullOrEmpty(description))
                            rev.Description = description;
                        if (!string.IsNullOrEmpty(issuedTo))
                            rev.IssuedTo = issuedTo;
                        if (!string.IsNullOrEmpty(issuedBy))
                            rev.IssuedBy = issuedBy;

                        trans.Commit();
                        SetSuccess("Revision created", new
                        {
                            revisionId = GetElementIdValue(rev),
                            sequenceNumber = rev.SequenceNumber
                        });
                    }
                    catch (Exception ex)
                    {
                        trans.RollBack();
                        SetError("Create revision failed: " + ex.Message);
                    }
                }
            }
            else if (action.Equals("Update", StringComparison.OrdinalIgnoreCase))
            {
                // The lookup happens before the transaction opens, so a missing or non-Revision id
                // fails without touching the document.
                var revisionId = _parameters["revisionId"]?.Value<long?>();
                if (!revisionId.HasValue) { SetError("revisionId is required for Update"); return; }

                var revision = doc.GetElement(CreateElementId(revisionId.Value)) as Revision;
                if (revision == null) { SetError("Revision not found"); return; }

                using (var trans = new Transaction(doc, "Update Revision"))
                {
                    trans.Start();
                    try
                    {
                        var revisionDate = _parameters["revisionDate"]?.Value<string>();
                        var description = _parameters["description"]?.Value<string>();
                        var issuedTo = _parameters["issuedTo"]?.Value<string>();
                        var issuedBy = _parameters["issuedBy"]?.Value<string>();

                        // Unlike Create, only null is skipped here. An empty string is written, so
                        // description "" clears the description, while an absent key leaves it
                        // unchanged.
                        if (revisionDate != null)
                            revision.RevisionDate = revisionDate;
                        if (description != null)
                            revision.Description = description;
                        if (issuedTo != null)
                            revision.IssuedTo = issuedTo;
                        if (issuedBy != null)
                            revision.IssuedBy = issuedBy;

                        trans.Commit();
                        // The response echoes the requested id rather than reading values back
                        // from the revision.
                        SetSuccess("Revision updated", new { revisionId = revisionId.Value });
                    }
                    catch (Exception ex)
                    {
                        trans.RollBack();
                        SetError("Update revision failed: " + ex.Message);
                    }
                }
            }
            else if (action.Equals("Issue", StringComparison.OrdinalIgnoreCase))
            {
                var revisionId = _parameters["revisionId"]?.Value<long?>();
                if (!revisionId.HasValue) { SetError("revisionId is required for Issue"); return; }

                var revision = doc.GetElement(CreateElementId(revisionId.Value)) as Revision;
                if (revision == null) { SetError("Revision not found"); return; }

                using (var trans = new Transaction(doc, "Issue Revision"))
                {
                    trans.Start();
                    try
                    {
                        // Only ever sets the flag to true; issuing an already issued revision
                        // still runs and commits a transaction.
                        revision.Issued = true;
                        trans.Commit();
                        SetSuccess("Revision issued", new { revisionId = revisionId.Value, issued = true });
                    }
                    catch (Exception ex)
                    {
                        trans.RollBack();
                        SetError("Issue revision failed: " + ex.Message);
                    }
                }
            }
            else if (action.Equals("Delete", StringComparison.OrdinalIgnoreCase))
            {
                var revisionId = _parameters["revisionId"]?.Value<long?>();
                if (!revisionId.HasValue) { SetError("revisionId is required for Delete"); return; }

                // The type check ensures Delete removes only Revision elements, even if the id
                // belongs to some other element.
                if (!(doc.GetElement(CreateElementId(revisionId.Value)) is Revision)) { SetError("Revision not found"); return; }

                using (var trans = new Transaction(doc, "Delete Revision"))
                {
                    trans.Start();
                    try
                    {
                        doc.Delete(CreateElementId(revisionId.Value));
                        trans.Commit();
                        SetSuccess("Revision deleted", new { revisionId = revisionId.Value });
                    }
                    catch (Exception ex)
                    {
                        // A refusal from Revit during deletion is rolled back, and its message is
                        // returned with the "Delete revision failed" prefix.
                        trans.RollBack();
                        SetError("Delete revision failed: " + ex.Message);
                    }
                }
            }
            else
            {
                // Any other action text, including an empty string, ends here and the message
                // names the accepted actions.
                SetError($"Unknown action: {action}. Use Create, Update, List, Issue, or Delete.");
            }
        }
    }
}
