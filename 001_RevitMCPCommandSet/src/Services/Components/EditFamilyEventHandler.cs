/*
 * Looks up a family by ID in the active document, refuses it unless it is editable, and opens it
 * as a separate family document through doc.EditFamily. No transaction is started. The returned
 * document is neither closed nor saved here, so later operations can work on it. The result pairs
 * the family's ID and name with the opened document's path and title.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Components
{
    /// <summary>
    /// Opens an existing (editable) family for editing by ID. Returns document info; document remains open for further operations.
    /// Parameters: familyId (required).
    /// </summary>
    public class EditFamilyEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Edit Family";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            // A missing familyId and 0 both read as 0 and are rejected.
            long fid = _parameters["familyId"]?.Value<long>() ?? 0;
            if (fid == 0)
            {
                SetError("familyId is required");
                return;
            }

            // An ID that resolves to an element other than a Family, such as a family symbol, also
            // yields null and reports "Family not found".
            var family = doc.GetElement(CreateElementId(fid)) as Family;
            if (family == null)
            {
                SetError("Family not found");
                return;
            }
            if (!family.IsEditable)
            {
                SetError("Family is not editable (e.g. in-place or system family)");
                return;
            }

            // Called with no transaction open on doc.
            var familyDoc = doc.EditFamily(family);
            if (familyDoc == null)
            {
                SetError("Failed to open family for editing");
                return;
            }

            var result = new
            {
                familyId = GetElementIdValue(family),
                familyName = family.Name,
                documentPath = familyDoc.PathName,
                documentTitle = familyDoc.Title,
                note = "Family opened for editing in separate document"
            };
            SetSuccess($"Opened family '{family.Name}' for editing", result);
        }
    }
}
