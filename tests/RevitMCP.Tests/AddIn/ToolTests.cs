/*
 * Tests the add-in's Revit tools on in-memory documents. Each test builds a model through Plans or
 * by hand, calls a tool's static entry point and reads the outcome back through the Revit API. One
 * test goes through IExternalCommand.Execute to see the licence refusal, and the last starts the
 * add-in application. LicenseClient.Shared and TaskDialog.Shown are process-wide and read across
 * calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using revit_mcp_plugin.BelviLin;
using revit_mcp_plugin.Licensing;
using Xunit;

namespace RevitMCP.Tests.AddIn
{
    public class ToolTests
    {
        /// <summary>
        /// A new document with two floor plans on its first level, both set to one phase. The view
        /// type, the phase and the phase parameter are set inside doc.Unchecked() blocks, while the
        /// plans are created in a transaction.
        /// </summary>
        static (Document Doc, ViewPlan A, ViewPlan B) Plans()
        {
            var doc = Document.NewFromTemplate();
            ViewFamilyType type;
            Phase phase;
            using (doc.Unchecked()) { type = doc.AddElement(new ViewFamilyType { ViewFamily = ViewFamily.FloorPlan }); phase = doc.AddElement(new Phase()); }
            var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).First();
            using var t = new Transaction(doc, "views");
            t.Start();
            var a = ViewPlan.Create(doc, type.Id, level.Id);
            var b = ViewPlan.Create(doc, type.Id, level.Id);
            t.Commit();
            using (doc.Unchecked()) { a.SetParam(BuiltInParameter.VIEW_PHASE, phase.Id); b.SetParam(BuiltInParameter.VIEW_PHASE, phase.Id); }
            return (doc, a, b);
        }

        [Fact]
        public void ToolWithoutLeaseStopsAtEnsureWithTheClientsMessage()
        {
            var app = new UIApplication(new Application());
            Autodesk.Revit.UI.StandIn.Host.ActivateDocument(app, Plans().Doc);
            // ExternalCommandData is built through its first non-public instance constructor,
            // passing the application whose active document is the new model.
            var data = (ExternalCommandData)typeof(ExternalCommandData).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)[0].Invoke(new object[] { app });
            string message = null;
            // Each tool must return Cancelled and open a dialog whose title ends with "Account &
            // License" and whose main instruction is the client's Settings.Error. Counting Shown
            // first limits the search to dialogs this tool opened.
            foreach (IExternalCommand tool in new IExternalCommand[] { new Grids2DCommand(), new CopyFiltersCommand(), new CleanViewCommand() })
            {
                int shown = TaskDialog.Shown.Count;
                Assert.Equal(Result.Cancelled, tool.Execute(data, ref message, new ElementSet()));
                Assert.Contains(TaskDialog.Shown.Skip(shown), d => d.Title.EndsWith("Account & License") && d.MainInstruction == LicenseClient.Shared.Settings.Error);
            }
            // The command set's guarded commands take the same refusal through their licence hook.
            Assert.Equal(LicenseClient.Shared.Settings.Error, Assert.Throws<System.UnauthorizedAccessException>(() => LicenseAccess.Require(app)).Message);
        }

        [Fact]
        public void CopyFiltersLeavesTheTargetWithTheSourceFiltersInOrder()
        {
            var (doc, source, target) = Plans();
            var walls = new List<ElementId> { Category.GetCategory(doc, BuiltInCategory.OST_Walls).Id };
            ElementId f1, f2, kept;
            using (var t = new Transaction(doc, "filters"))
            {
                t.Start();
                f1 = ParameterFilterElement.Create(doc, "F1", walls).Id;
                f2 = ParameterFilterElement.Create(doc, "F2", walls).Id;
                kept = ParameterFilterElement.Create(doc, "Kept", walls).Id;
                // The source holds F2 then F1, with F1's line weight and F2's visibility changed;
                // the target starts as F1, Kept.
                source.AddFilter(f2); source.AddFilter(f1);
                source.SetFilterOverrides(f1, new OverrideGraphicSettings().SetProjectionLineWeight(5));
                source.SetFilterVisibility(f2, false);
                target.AddFilter(f1); target.AddFilter(kept);
                t.Commit();
            }
            // The target ends as Kept, F2, F1. Kept, not among the copied ids, stays first, and
            // F1, already there, moves behind F2 as on the source; visibility and overrides come
            // across.
            CopyFiltersCommand.Copy(doc, source, new List<ElementId> { f1, f2 }, new List<View> { target });
            Assert.Equal(new[] { kept, f2, f1 }, target.GetOrderedFilters());
            Assert.False(target.GetFilterVisibility(f2));
            Assert.Equal(5, target.GetFilterOverrides(f1).ProjectionLineWeight);
            // An empty filter list is refused with InvalidOperationException.
            Assert.Contains("Choose at least one filter", Assert.Throws<System.InvalidOperationException>(() => CopyFiltersCommand.Copy(doc, source, new List<ElementId>(), new List<View> { target })).Message);
        }

        [Fact]
        public void PrintPreviewStartsAndRestores()
        {
            var (doc, view, _) = Plans();
            // Counted first so the last assertion shows that toggling on and off leaves the number
            // of views unchanged.
            int views = new FilteredElementCollector(doc).OfClass(typeof(View)).GetElementCount();
            // The first Toggle returns true, applies temporary view properties and turns thin
            // lines off; the second returns false and undoes both.
            Assert.True(CleanViewSession.Toggle(doc, view));
            Assert.NotEqual(ElementId.InvalidElementId, view.GetTemporaryViewPropertiesId());
            Assert.False(ThinLinesOptions.AreThinLinesEnabled);
            Assert.False(CleanViewSession.Toggle(doc, view));
            Assert.Equal(ElementId.InvalidElementId, view.GetTemporaryViewPropertiesId());
            Assert.True(ThinLinesOptions.AreThinLinesEnabled);
            Assert.Equal(views, new FilteredElementCollector(doc).OfClass(typeof(View)).GetElementCount());
        }
    
        [Fact]
        public void Grids2DSwitchesBothEndsOfTheSelectedGridsAndGrids3DRestoresThem()
        {
            var (doc, view, _) = Plans();
            Grid a, b;
            using (var t = new Transaction(doc, "grids"))
            {
                t.Start();
                a = Grid.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(0, 30, 0)));
                b = Grid.Create(doc, Line.CreateBound(new XYZ(20, 0, 0), new XYZ(20, 30, 0)));
                t.Commit();
            }
            // Only grid a is selected, so only a's two ends turn view-specific while b keeps model
            // extents.
            var uidoc = new UIDocument(doc) { ActiveView = view };
            uidoc.Selection.SetElementIds(new List<ElementId> { a.Id });
            Grids2DCommand.Switch(uidoc, DatumExtentType.ViewSpecific);
            foreach (DatumEnds end in new[] { DatumEnds.End0, DatumEnds.End1 })
            {
                Assert.Equal(DatumExtentType.ViewSpecific, a.GetDatumExtentTypeInView(end, view));
                Assert.Equal(DatumExtentType.Model, b.GetDatumExtentTypeInView(end, view));
            }
            // With nothing selected, Switch still finds a grid, reports one grid switched, and a
            // is back to model extents.
            uidoc.Selection.SetElementIds(new List<ElementId>());
            Assert.StartsWith("1 grid(s) switched to 3D (model) extents", Grids2DCommand.Switch(uidoc, DatumExtentType.Model));
            Assert.Equal(DatumExtentType.Model, a.GetDatumExtentTypeInView(DatumEnds.End1, view));
        }

        [Fact]
        public void ToolsWithNothingToWorkOnEndWithTheirOwnMessage()
        {
            var (doc, view, _) = Plans();
            var uidoc = new UIDocument(doc) { ActiveView = view };
            // With no grids the grid tool throws InvalidOperationException. A DimensionType is
            // added first, so the dimension tool's ArgumentException is about the missing walls.
            Assert.StartsWith("No grids are selected or visible", Assert.Throws<System.InvalidOperationException>(() => Grids2DCommand.Switch(uidoc, DatumExtentType.ViewSpecific)).Message);
            using (doc.Unchecked()) doc.AddElement(new DimensionType());
            Assert.StartsWith("Need straight walls in both view directions", Assert.Throws<System.ArgumentException>(() => DimensionPlanCommand.Create(doc, view, 3, 1000, 1300, true, _ => true)).Message);
        }
    
        [Fact]
        public void DimensionPlanAddsDimensionStringsAlongTheWalls()
        {
            var (doc, view, _) = Plans();
            using (doc.Unchecked()) doc.AddElement(new DimensionType());
            var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).First();
            var corners = new[] { XYZ.Zero, new XYZ(40, 0, 0), new XYZ(40, 30, 0), new XYZ(0, 30, 0) };
            using (var t = new Transaction(doc, "walls"))
            {
                t.Start();
                // Four walls close a 40 by 30 rectangle; (i + 1) % 4 makes the last wall run from
                // (0,30,0) back to the origin.
                for (int i = 0; i < 4; i++) Wall.Create(doc, Line.CreateBound(corners[i], corners[(i + 1) % 4]), level.Id, false);
                t.Commit();
            }
            string result = DimensionPlanCommand.Create(doc, view, 3, 1000, 1300, true, _ => true);
            Assert.StartsWith("Created 4 dimension strings", result);
            var strings = new FilteredElementCollector(doc).OfClass(typeof(Dimension)).Cast<Dimension>().ToList();
            Assert.Equal(4, strings.Count);
            // Each string's value lies between 30 and 41, which holds both the 30 and the 40
            // sides.
            Assert.All(strings, d => Assert.InRange(d.Value.Value, 30, 41));
        }
    
        [Fact]
        public void CreateTemplateAnalysisFindsEquivalentFamilyTypes()
        {
            // A document holding project info, a title block family and a family "Chair" with
            // types A and B of Width 2.0 and C of Width 3.0.
            var doc = new Document(new Application());
            var symbols = new List<FamilySymbol>();
            using (doc.Unchecked())
            {
                doc.AddElement(new ProjectInfo());
                var family = doc.AddElement(new Family());
                family.Name = "Chair";
                doc.AddElement(new Family()).SetCategory(BuiltInCategory.OST_TitleBlocks);
                foreach (var (name, width) in new[] { ("A", 2.0), ("B", 2.0), ("C", 3.0) })
                {
                    var symbol = doc.AddElement(new FamilySymbol { FamilyIdInternal = family.Id });
                    symbol.Name = name;
                    symbol.AddParam("Width", StorageType.Double, width);
                    symbols.Add(symbol);
                }
            }
            var plan = TemplateBuilder.Analyze(doc, new TemplateOptions { Merge = true }, (_, _, _, _, _) => { });
            // Only B's id is a duplicate: it matches A, which is not listed, and C's width
            // differs.
            Assert.Equal(new[] { symbols[1].Id.Value }, plan.Duplicates);
            Assert.Empty(plan.SkippedComparisons);
            Assert.Empty(plan.TitleTypes);   // a title block family is no placed title block
        }
    
        [Fact]
        public void StartRegistersTheAssistantPaneAndHooksIdling()
        {
            var revit = new Application();
            var ui = new UIApplication(revit);
            var start = Autodesk.Revit.UI.StandIn.Host.CreateControlledApplication(ui);
            // OnStartup on a controlled application from the host must succeed and leave the pane
            // with ChatPane.Id registered.
            Assert.Equal(Result.Succeeded, new revit_mcp_plugin.Core.Application().OnStartup(start));
            Assert.True(DockablePane.PaneIsRegistered(revit_mcp_plugin.Chat.ChatPane.Id));
        }
    }
}
