using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace revit_mcp_plugin.BelviLin
{
    /// <summary>
    /// Revit side of the family staging library: which families the selection names, the
    /// harvest of one family (RFA, thumbnail, harvest.json) and thumbnail export.
    /// </summary>
    public static class Warehouse
    {
        /// <summary>Family documents a harvest opened but could not close yet.</summary>
        private static readonly List<Document> pending = new List<Document>();

        /// <summary>Closes family documents left open by an earlier harvest, without saving.</summary>
        public static void ClosePending()
        {
            foreach (Document doc in pending.ToList())
                try { if (!doc.IsValidObject || doc.Close(false)) pending.Remove(doc); } catch (Exception) { }
        }

        /// <summary>Distinct editable, loadable (not in-place) families of the selected instances, by name.</summary>
        public static List<Family> SelectedFamilies(UIApplication app)
        {
            Document doc = app.ActiveUIDocument.Document;
            return app.ActiveUIDocument.Selection.GetElementIds().Select(doc.GetElement).OfType<FamilyInstance>()
                .Select(instance => instance.Symbol?.Family).Where(family => family != null && family.IsEditable && !family.IsInPlace)
                .GroupBy(family => family.Id).Select(group => group.First()).OrderBy(family => family.Name).ToList();
        }

        /// <summary>
        /// Reserves a new candidate folder, saves the family there as family.rfa, exports
        /// thumb_auto.png from the chosen view of the family and writes harvest.json. A failed
        /// harvest removes its folder.
        /// </summary>
        public static string Harvest(Family family, string root, string captureView)
        {
            string folder = FamilyStaging.Reserve(root, family.Name);
            Document familyDoc = null;
            try
            {
                JObject metadata = Metadata(family, folder);
                familyDoc = family.Document.EditFamily(family);
                familyDoc.SaveAs(Path.Combine(folder, "family.rfa"), new SaveAsOptions { OverwriteExistingFile = false });
                View view = ThumbnailView(familyDoc, captureView);
                ExportThumbnail(familyDoc, view, Path.Combine(folder, "thumb_auto.png"));
                metadata["rfa"] = "family.rfa";
                ((JArray)metadata["candidates"]).Add("thumb_auto.png");
                FamilyStaging.Write(folder, metadata);
                return family.Name + " — harvested to " + Path.GetFileName(folder) + " (" + view.Name + ")";
            }
            catch
            {
                try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                throw;
            }
            finally
            {
                if (familyDoc != null)
                    try { if (!familyDoc.Close(false)) pending.Add(familyDoc); } catch (Exception) { pending.Add(familyDoc); }
            }
        }

        /// <summary>A key for the project that survives renames and moves: its project information element.</summary>
        public static string SourceKey(Document doc) => "project:" + doc.ProjectInformation.UniqueId;

        /// <summary>harvest.json content for a family staged in folder, naming the project it came from.</summary>
        public static JObject Metadata(Family family, string folder)
        {
            Document doc = family.Document;
            JObject metadata = FamilyStaging.NewMetadata(folder, family.Name, family.FamilyCategory?.Name, doc.Application.VersionNumber);
            metadata["sourceDocument"] = doc.Title;
            metadata["sourceDocumentKey"] = SourceKey(doc);
            metadata["sourceFamilyId"] = family.UniqueId;
            return metadata;
        }

        /// <summary>Exports the view as a PNG to exactly pngPath.</summary>
        public static void ExportThumbnail(Document doc, View view, string pngPath)
        {
            // Revit names exported images after the views, so the export goes to a private folder
            // and its one image is moved to the requested path.
            string folder = Path.Combine(Path.GetTempPath(), "BelviLin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var options = new ImageExportOptions
                {
                    FilePath = Path.Combine(folder, "thumb"),
                    ExportRange = ExportRange.SetOfViews,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                    ImageResolution = ImageResolution.DPI_150,
                    ZoomType = ZoomFitType.FitToPage,
                    PixelSize = 512
                };
                options.SetViewsAndSheets(new List<ElementId> { view.Id });
                doc.ExportImage(options);
                string[] images = Directory.GetFiles(folder, "*.png");
                if (images.Length != 1) throw new IOException("Revit did not export a thumbnail of " + view.Name + ".");
                File.Move(images[0], pngPath);
            }
            finally { try { Directory.Delete(folder, true); } catch (IOException) { } }
        }

        /// <summary>The family view named by the harvest window: "3D", "Plan" or an elevation name.</summary>
        private static View ThumbnailView(Document familyDoc, string captureView)
        {
            var views = new FilteredElementCollector(familyDoc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate && v.CanBePrinted).ToList();
            View view = captureView == "3D" ? views.FirstOrDefault(v => v.ViewType == ViewType.ThreeD)
                : captureView == "Plan" ? views.FirstOrDefault(v => v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.CeilingPlan)
                : views.FirstOrDefault(v => v.ViewType == ViewType.Elevation && string.Equals(v.Name, captureView, StringComparison.OrdinalIgnoreCase));
            return view ?? throw new InvalidOperationException("The family has no " + captureView + " view to capture.");
        }
    }
}
