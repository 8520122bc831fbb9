/*
 * Finds a family template file and opens a new family document from it through the application. It
 * returns that document's path, title and family flag. The template comes from templatePath when
 * one is given. Otherwise each configured library folder is searched for Templates/Generic
 * Model.rft, with a fixed folder under the common application data directory as the last choice.
 * No transaction is opened, since the work creates a separate document rather than changing doc.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Components
{
    /// <summary>
    /// Creates a new family document (in-memory) from a template. Save it to a path to persist.
    /// Parameters: templatePath (optional – defaults to Revit templates folder / Generic Model.rft).
    /// </summary>
    public class CreateFamilyEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Create Family";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            string templatePath = _parameters["templatePath"]?.Value<string>();

            if (string.IsNullOrEmpty(templatePath))
            {
                // Library folders are tried in dictionary order and the first one holding an
                // existing template wins; empty entries are skipped.
                var libs = uiApp.Application.GetLibraryPaths();
                if (libs != null)
                {
                    foreach (var path in libs.Values)
                    {
                        if (string.IsNullOrEmpty(path)) continue;
                        var candidate = System.IO.Path.Combine(path, "Templates", "Generic Model.rft");
                        if (File.Exists(candidate)) { templatePath = candidate; break; }
                    }
                }
                if (string.IsNullOrEmpty(templatePath))
                    templatePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "RVT 2025", "Templates", "Generic Model.rft");
            }

            // An explicit templatePath also goes through this check, so a wrong path fails before
            // NewFamilyDocument is called.
            if (!File.Exists(templatePath))
            {
                SetError("Template file not found: " + templatePath + ". Specify templatePath (e.g. Generic Model.rft, Furniture.rft)");
                return;
            }

            var newFamilyDoc = uiApp.Application.NewFamilyDocument(templatePath);
            if (newFamilyDoc == null)
            {
                SetError("Failed to create new family document");
                return;
            }

            // The new document is not saved here, so the caller must save it to a path to keep it.
            var result = new
            {
                documentPath = newFamilyDoc.PathName,
                title = newFamilyDoc.Title,
                isFamilyDocument = newFamilyDoc.IsFamilyDocument,
                note = "New family document created and opened. Save with desired path to persist."
            };
            SetSuccess("New family document created", result);
        }
    }
}
