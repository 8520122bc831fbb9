/*
 * Duplicates an existing view by id inside one transaction and reports the new view's id and name;
 * SetParameters must store the request before ExecuteCore runs.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.Views
{
    /// <summary>
    /// Duplicate a view.
    /// </summary>
    public class DuplicateViewEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Duplicate View";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }
            // A missing viewId reads as 0 and is rejected, since 0 is treated as "no id".
            var viewId = _parameters["viewId"]?.Value<long>() ?? 0;
            if (viewId == 0) { SetError("viewId is required"); return; }

            var dupOption = _parameters["duplicateOption"]?.Value<string>() ?? "Duplicate";
            // Matching is exact and case-sensitive. "AsDependent" and "WithDetailing" pick those
            // options, and any other text, including "asdependent", falls back to a plain
            // Duplicate.
            ViewDuplicateOption option = dupOption == "AsDependent" ? ViewDuplicateOption.AsDependent
                : dupOption == "WithDetailing" ? ViewDuplicateOption.WithDetailing : ViewDuplicateOption.Duplicate;

            var view = doc.GetElement(CreateElementId(viewId)) as View;
            if (view == null) { SetError("View not found"); return; }

            // Checked before the transaction starts, so a refused duplication opens no
            // transaction.
            if (!view.CanViewBeDuplicated(option))
            {
                SetError("View cannot be duplicated");
                return;
            }

            using (var t = new Transaction(doc, "Duplicate View"))
            {
                t.Start();
                try
                {
                    ElementId newViewId = view.Duplicate(option);
                    // newView?.Name lets the response still be built if the new id does not
                    // resolve to a View.
                    var newView = doc.GetElement(newViewId) as View;
                    t.Commit();
                    SetSuccess("View duplicated", new { viewId = GetElementIdValue(newView), name = newView?.Name });
                }
                catch (System.Exception ex)
                {
                    t.RollBack();
                    SetError(HandlerName + " failed: " + ex.Message);
                }
            }
        }
    }
}
