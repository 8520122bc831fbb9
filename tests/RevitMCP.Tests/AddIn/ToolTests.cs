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
        static (Document Doc, ViewPlan A, ViewPlan B) Plans()
        {
            var doc = Document.NewFromTemplate();
            ViewFamilyType type;
            using (doc.Unchecked()) type = doc.AddElement(new ViewFamilyType { ViewFamily = ViewFamily.FloorPlan });
            var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).First();
            using var t = new Transaction(doc, "views");
            t.Start();
            var a = ViewPlan.Create(doc, type.Id, level.Id);
            var b = ViewPlan.Create(doc, type.Id, level.Id);
            t.Commit();
            return (doc, a, b);
        }

        [Fact]
        public void ToolWithoutLeaseStopsAtEnsureWithTheClientsMessage()
        {
            var app = new UIApplication(new Application());
            Autodesk.Revit.UI.StandIn.Host.ActivateDocument(app, Plans().Doc);
            var data = (ExternalCommandData)typeof(ExternalCommandData).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)[0].Invoke(new object[] { app });
            string message = null;
            foreach (IExternalCommand tool in new IExternalCommand[] { new CopyFiltersCommand() })
            {
                int shown = TaskDialog.Shown.Count;
                Assert.Equal(Result.Cancelled, tool.Execute(data, ref message, new ElementSet()));
                Assert.Equal(LicenseClient.Shared.Settings.Error, TaskDialog.Shown.Skip(shown).Single().MainInstruction);
            }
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
                source.AddFilter(f2); source.AddFilter(f1);
                source.SetFilterOverrides(f1, new OverrideGraphicSettings().SetProjectionLineWeight(5));
                source.SetFilterVisibility(f2, false);
                target.AddFilter(f1); target.AddFilter(kept);
                t.Commit();
            }
            CopyFiltersCommand.Copy(doc, source, new List<ElementId> { f1, f2 }, new List<View> { target });
            Assert.Equal(new[] { kept, f2, f1 }, target.GetOrderedFilters());
            Assert.False(target.GetFilterVisibility(f2));
            Assert.Equal(5, target.GetFilterOverrides(f1).ProjectionLineWeight);
            Assert.Contains("Choose at least one filter", Assert.Throws<System.InvalidOperationException>(() => CopyFiltersCommand.Copy(doc, source, new List<ElementId>(), new List<View> { target })).Message);
        }

        [Fact]
        public void PrintPreviewStartsAndRestores()
        {
            var (doc, view, _) = Plans();
            int views = new FilteredElementCollector(doc).OfClass(typeof(View)).GetElementCount();
            Assert.True(CleanViewSession.Toggle(doc, view));
            Assert.NotEqual(ElementId.InvalidElementId, view.GetTemporaryViewPropertiesId());
            Assert.False(ThinLinesOptions.AreThinLinesEnabled);
            Assert.False(CleanViewSession.Toggle(doc, view));
            Assert.Equal(ElementId.InvalidElementId, view.GetTemporaryViewPropertiesId());
            Assert.True(ThinLinesOptions.AreThinLinesEnabled);
            Assert.Equal(views, new FilteredElementCollector(doc).OfClass(typeof(View)).GetElementCount());
        }
    }
}
