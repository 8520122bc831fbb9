using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitMCPCommandSet.Services
{
    /// <summary>
    /// Loads a family file (.rfa) into the active project and, if requested, activates all of its symbols.
    ///
    /// OVERWRITE GUARD: loading a family that is already in the project reloads it and can
    /// overwrite parameter values on instances already placed. It is therefore refused
    /// unless the caller sends overwriteExisting:true.
    /// </summary>
    public class LoadFamilyEventHandler : IExternalEventHandler, RevitMCPSDK.API.Interfaces.IWaitableExternalEventHandler, ICompletionReset
    {
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public string FamilyPath { get; set; }
        public bool OverwriteExisting { get; set; }

        public bool ActivateAllSymbols { get; set; } = true;
        public object Result { get; private set; }

        public bool TaskCompleted { get; private set; }

        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        public void SetParameters(string path, bool activateAllSymbols, bool overwriteExisting)
        {
            FamilyPath = path;
            ActivateAllSymbols = activateAllSymbols;
            OverwriteExisting = overwriteExisting;
            Result = null;
            TaskCompleted = false;
            _resetEvent.Reset();
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public void Execute(UIApplication app)
        {
            var warnings = new List<string>();
            try
            {
                Document doc = app.ActiveUIDocument.Document;

                if (string.IsNullOrWhiteSpace(FamilyPath))
                    throw new ArgumentException("no path given");
                if (!File.Exists(FamilyPath))
                    throw new FileNotFoundException(
                        "no file at '" + FamilyPath + "'. The path is read on the REVIT machine, not the caller's " +
                        "— a path that exists for the caller may not exist here.");

                string requestedName = Path.GetFileNameWithoutExtension(FamilyPath);

                // Honest "already present" answer, so the agent can choose reuse vs load.
                Family existing = new FilteredElementCollector(doc)
                    .OfClass(typeof(Family))
                    .Cast<Family>()
                    .FirstOrDefault(f => string.Equals(f.Name, requestedName, StringComparison.OrdinalIgnoreCase));

                bool alreadyPresent = existing != null;
                if (alreadyPresent && !OverwriteExisting)
                {
                    // Count placed instances so the caller can see HOW MUCH would be disturbed.
                    int placedInstances = new FilteredElementCollector(doc)
                        .OfClass(typeof(FamilyInstance))
                        .Cast<FamilyInstance>()
                        .Count(fi => fi.Symbol != null && fi.Symbol.Family != null
                                     && fi.Symbol.Family.Id == existing.Id);
                    Result = new {
                        ok = false,
                        reason = "family_already_present",
                        family_name = requestedName,
                        placed_instances = placedInstances,
                        detail = "'" + requestedName + "' is already in this project with " + placedInstances + " placed instance(s). "
                               + "Loading over it can change geometry and parameters on elements the user has ALREADY positioned, "
                               + "so this was refused. Resend with overwriteExisting:true only if that is intended.",
                        symbols = SymbolsOf(doc, existing)
                    };
                    return;
                }

                Family loaded;
                using (Transaction t = new Transaction(doc, "MCP:load_family"))
                {
                    t.Start();

                    // OverwriteExisting is delivered through the IFamilyLoadOptions below.
                    bool ok = doc.LoadFamily(FamilyPath, new LoadOptions(OverwriteExisting), out loaded);

                    if (!ok || loaded == null)
                    {
                        t.RollBack();
                        throw new InvalidOperationException(
                            "Revit refused to load '" + FamilyPath + "'. Common causes: the file is a project (.rvt) or "
                            + "template (.rte) rather than a family, it was authored for a NEWER Revit than this one, "
                            + "or it is corrupt.");
                    }

                    if (ActivateAllSymbols)
                    {
                        foreach (ElementId symbolId in loaded.GetFamilySymbolIds())
                        {
                            FamilySymbol symbol = doc.GetElement(symbolId) as FamilySymbol;
                            if (symbol != null && !symbol.IsActive)
                                symbol.Activate();
                        }
                        doc.Regenerate();
                    }

                    t.Commit();
                }

                var loadedSymbols = SymbolsOf(doc, loaded);
                if (loadedSymbols.Count == 0)
                    warnings.Add("the family loaded but exposes NO FamilySymbols, so nothing can be placed from it. "
                               + "That usually means the .rfa has no types defined.");
                if (alreadyPresent && OverwriteExisting)
                    warnings.Add("'" + requestedName + "' was ALREADY present and has been overwritten. Elements already "
                               + "placed from it may have changed geometry or parameter values.");

                Result = new {
                    ok = true,
                    family_name = loaded.Name,
                    family_id = loaded.Id.ToString(),
                    already_present = alreadyPresent,
                    overwrote_existing = alreadyPresent && OverwriteExisting,
                    symbols = loadedSymbols,
                    warnings = warnings
                };
            }
            catch (Exception ex)
            {
                Result = new { ok = false, message = ex.Message, warnings = warnings };
            }
            finally
            {
                TaskCompleted = true;
                _resetEvent.Set();
            }
        }

        private static List<object> SymbolsOf(Document doc, Family family)
        {
            var symbols = new List<object>();
            if (family == null)
                return symbols;
            foreach (ElementId symbolId in family.GetFamilySymbolIds())
            {
                FamilySymbol symbol = doc.GetElement(symbolId) as FamilySymbol;
                if (symbol != null)
                    symbols.Add(new { symbol_id = symbol.Id.ToString(), symbol_name = symbol.Name, is_active = symbol.IsActive });
            }
            return symbols;
        }

        public string GetName()
        {
            return "Load Family";
        }

        private class LoadOptions : IFamilyLoadOptions
        {
            private readonly bool _overwrite;
            public LoadOptions(bool overwrite) { _overwrite = overwrite; }

            public bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues)
            {
                overwriteParameterValues = _overwrite;
                return _overwrite;
            }

            public bool OnSharedFamilyFound(Family sharedFamily, bool familyInUse,
                                            out FamilySource source, out bool overwriteParameterValues)
            {
                source = FamilySource.Family;
                overwriteParameterValues = _overwrite;
                return _overwrite;
            }
        }
    }
}
