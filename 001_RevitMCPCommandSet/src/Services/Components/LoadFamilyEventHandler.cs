/*
 * Loads a family file into the active document inside its own transaction and then lists the types
 * it brought in. The path comes from familyFilePath, or from path when the first is absent. The
 * transaction commits only when LoadFamily reports success and otherwise rolls back, so a failed
 * load leaves no change. Each loaded type is returned with its symbol ID, type name and family
 * name.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Components
{
    /// <summary>
    /// Loads a family from an RFA file into the current document.
    /// Parameters: familyFilePath (required) – full path to .rfa file.
    /// </summary>
    public class LoadFamilyEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Load Family";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            // Accept both `familyFilePath` and `path` so either spelling works.
            string familyFilePath = _parameters["familyFilePath"]?.Value<string>()
                                    ?? _parameters["path"]?.Value<string>();
            // An empty string is rejected like a missing key. Because ?? only skips null, an empty
            // familyFilePath wins over path and ends the run here.
            if (string.IsNullOrEmpty(familyFilePath))
            {
                SetError("familyFilePath (or path) is required (full path to .rfa file)");
                return;
            }

            Family loadedFamily = null;
            bool loaded;
            using (var tx = new Transaction(doc, "Load Family"))
            {
                tx.Start();
                // The boolean from LoadFamily alone decides between Commit and RollBack.
                loaded = doc.LoadFamily(familyFilePath, out loadedFamily);
                if (loaded) tx.Commit(); else tx.RollBack();
            }
            // Both a false return and a null family count as failure.
            if (!loaded || loadedFamily == null)
            {
                SetError("Failed to load family from " + familyFilePath);
                return;
            }

            var symbolIds = loadedFamily.GetFamilySymbolIds();
            var typeList = new List<object>();
            // IDs that don't resolve to a FamilySymbol are left out of types, while the success
            // message counts every ID from GetFamilySymbolIds.
            foreach (ElementId eid in symbolIds)
            {
                var sym = doc.GetElement(eid) as FamilySymbol;
                if (sym != null)
                {
                    typeList.Add(new
                    {
                        familySymbolId = GetElementIdValue(sym),
                        typeName = sym.Name,
                        familyName = sym.FamilyName
                    });
                }
            }

            var result = new
            {
                familyId = GetElementIdValue(loadedFamily),
                familyName = loadedFamily.Name,
                types = typeList
            };
            SetSuccess($"Loaded family '{loadedFamily.Name}' with {symbolIds.Count} type(s)", result);
        }
    }
}
