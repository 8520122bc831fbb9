using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Models.Views;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services.Views
{
    /// <summary>
    /// ExternalEventHandler for the create_sheet tool.
    /// Waitable event handler; DryRun reports the normalized inputs without creating anything;
    /// outer Try/Catch -> Result, finally -> _resetEvent.Set.
    /// </summary>
    public class CreateSheetEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        private const string TransactionName = "MCP:create_sheet";

        // Bounds the available-symbol-name candidate list surfaced on a not-found error,
        // so a huge document doesn't produce an unbounded error payload.
        private const int MaxCandidates = 20;

        /// <summary>Resets synchronization state before enqueueing a new task.</summary>
        public void ResetCompletion() => _resetEvent.Reset();

        /// <summary>Input parameters for the current task.</summary>
        public SheetCreationInfo SheetData { get; private set; }

        /// <summary>Execution result object (serialized later to the pending task).</summary>
        public object Result { get; private set; }

        /// <summary>Sets parameters for execution.</summary>
        public void SetParameters(SheetCreationInfo data)
        {
            SheetData = data;
            _resetEvent.Reset();
        }

        /// <summary>
        /// Revit external-event entrypoint.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var stopwatch = Stopwatch.StartNew();
            var warnings = new List<string>();
            bool transactionCommitted = false;

            try
            {
                var data = SheetData ?? throw new ArgumentNullException("SheetData", "No sheet data provided");

                if (string.IsNullOrWhiteSpace(data.SheetNumber))
                {
                    throw new ArgumentException("create_sheet requires sheetNumber.");
                }

                bool hasTitleBlockInput = !string.IsNullOrWhiteSpace(data.TitleBlockId)
                    || !string.IsNullOrWhiteSpace(data.TitleBlockName);
                ElementId titleBlockTypeId = ElementId.InvalidElementId;
                if (hasTitleBlockInput)
                {
                    var titleBlockSymbol = ResolveTitleBlockSymbol(data.TitleBlockId, data.TitleBlockName);
                    titleBlockTypeId = titleBlockSymbol.Id;
                }
                else
                {
                    // Without a title block the sheet is created with ElementId.InvalidElementId;
                    // a Revit rejection surfaces through the outer Try/Catch as an error result.
                    warnings.Add("No titleBlockId/titleBlockName provided; sheet will be created without a " +
                        "title block (ElementId.InvalidElementId) - this specific InvalidElementId " +
                        "acceptance is a ~75% confidence, un-Ring-2-verified claim (m5.1 brief API FACTS).");
                }

                if (data.DryRun == true)
                {
                    // Prediction-only: ViewSheet.Create allocates a new element (next available id)
                    // and SheetNumber/Name mutate the sheet header — all of which would dirty the
                    // document. Compute NOTHING requiring Create; report the normalized inputs and the
                    // warning list we would have emitted.
                    stopwatch.Stop();
                    Result = new
                    {
                        Success = true,
                        DryRun = true,
                        Message = (string)null,
                        ExecutionTime = stopwatch.ElapsedMilliseconds,
                        Warnings = warnings,
                        NormalizedData = new
                        {
                            sheetNumber = data.SheetNumber,
                            name = string.IsNullOrWhiteSpace(data.Name) ? (string)null : data.Name,
                            titleBlockTypeId = hasTitleBlockInput
                                ? ElementIdExtensions.GetValue(titleBlockTypeId).ToString()
                                : (string)null
                        }
                    };
                    return;
                }

                using (var t = new Transaction(_doc, TransactionName))
                {
                    t.Start();
                    transactionCommitted = true;
                    try
                    {
                        ViewSheet sheet = ViewSheet.Create(_doc, titleBlockTypeId);
                        if (sheet == null)
                        {
                            throw new InvalidOperationException("ViewSheet.Create returned null.");
                        }

                        // sheetNumber is REQUIRED — a sheet is identified by it — so a failure here is
                        // fatal: a sheet numbered '' or a duplicate one is unusable. This is the most
                        // common real failure: a sheet numbered data.SheetNumber already exists in this
                        // document (Revit disallows a duplicate sheet number).
                        try
                        {
                            sheet.SheetNumber = data.SheetNumber;
                        }
                        catch (Exception ex)
                        {
                            throw new InvalidOperationException(
                                $"Sheet was created but setting its sheet number to '{data.SheetNumber}' failed - " +
                                $"a sheet numbered '{data.SheetNumber}' likely already exists in this document. " +
                                $"Revit error: {ex.Message}");
                        }

                        // name is OPTIONAL, but when given, a rename failure aborts the whole create.
                        if (!string.IsNullOrWhiteSpace(data.Name))
                        {
                            try
                            {
                                sheet.Name = data.Name;
                            }
                            catch (Exception ex)
                            {
                                throw new InvalidOperationException(
                                    $"Sheet was created and numbered '{data.SheetNumber}' but renaming it to " +
                                    $"'{data.Name}' failed. Revit error: {ex.Message}");
                            }
                        }

                        t.Commit();
                        stopwatch.Stop();
                        Result = new
                        {
                            Success = true,
                            AffectedElementIds = new[] { ElementIdExtensions.GetValue(sheet.Id).ToString() },
                            TransactionName = TransactionName,
                            ExecutionTime = stopwatch.ElapsedMilliseconds,
                            Warnings = warnings
                        };
                    }
                    catch (Exception)
                    {
                        t.RollBack();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                Result = new
                {
                    Success = false,
                    Message = ex.Message,
                    TransactionName = transactionCommitted ? TransactionName : (string)null,
                    ExecutionTime = stopwatch.ElapsedMilliseconds,
                    Warnings = warnings
                };
            }
            finally
            {
                // Always signal completion so upstream threads don't block
                _resetEvent.Set();
            }
        }

        // ---- Resolution helper -------------------------------------------------

        /// <summary>
        /// Resolves a title block FamilySymbol in the OST_TitleBlocks category, by explicit id
        /// first, otherwise by name (case-insensitive). Throws with a bounded candidate list when
        /// nothing matches.
        /// </summary>
        private FamilySymbol ResolveTitleBlockSymbol(string idStr, string nameStr)
        {
            var symbols = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .ToList();

            if (!string.IsNullOrWhiteSpace(idStr))
            {
                if (!int.TryParse(idStr.Trim(), out var idInt))
                {
                    throw new ArgumentException(
                        $"titleBlockId '{idStr}' is not a valid integer element id. {CandidateSymbolNames(symbols)}");
                }

                var byId = symbols.FirstOrDefault(s => s.Id == new ElementId((long)idInt));
                if (byId == null)
                {
                    throw new ArgumentException(
                        $"No title block FamilySymbol (category OST_TitleBlocks) found with id '{idStr}'. " +
                        CandidateSymbolNames(symbols));
                }
                return byId;
            }

            var byName = symbols.FirstOrDefault(
                s => string.Equals(s.Name, nameStr, StringComparison.OrdinalIgnoreCase));
            if (byName == null)
            {
                throw new ArgumentException(
                    $"No title block FamilySymbol named '{nameStr}' (category OST_TitleBlocks). " +
                    CandidateSymbolNames(symbols));
            }
            return byName;
        }

        /// <summary>
        /// Produces a bounded (capped at <see cref="MaxCandidates"/>), distinct list of available
        /// title block symbol names for not-found error messages -- so a caller (or LLM) can
        /// discover valid inputs without a second round-trip.
        /// </summary>
        private static string CandidateSymbolNames(List<FamilySymbol> candidates)
        {
            var names = candidates
                .Select(s => s.Name)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .Take(MaxCandidates)
                .ToList();

            if (names.Count == 0)
            {
                return "No FamilySymbol elements exist under category OST_TitleBlocks in the document.";
            }
            return $"Available title block (OST_TitleBlocks) FamilySymbol names (first {names.Count}): " +
                $"{string.Join(", ", names)}";
        }

        /// <summary>
        /// Waits until the Revit main thread finishes executing this handler.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        /// <summary>Human-readable name used in logs.</summary>
        public string GetName() => "Create Sheet";
    }
}
