/*
 * Lists the layers of a linked or imported CAD file for the element id in Request and reports each
 * layer's geometry count and visibility in the active view. A caller sets the request with
 * SetParameters, raises the external event, then blocks in WaitForCompletion until Execute signals
 * the shared ManualResetEvent. Execute resolves the id to either a Revit link, which gets an early
 * pointer to another command, or an import instance, whose layers are the subcategories of its
 * import category. Geometry is counted once by CadGeometryCensus and looked up per layer. A linked
 * 3dm file is also checked against its own layer table and units. Every outcome, success or
 * failure, lands in Result as a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Files;
using RevitMCPCommandSet.Services.Files;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Files
{
    /// <summary>
    /// Reads a linked or imported CAD file's own layer names and counts the
    /// geometry on each.
    /// </summary>
    public class ReadCadLayersEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Starts unsignaled and stays set after Execute finishes until SetParameters or
        /// ResetCompletion resets it, so a second wait without a reset returns at once.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public ReadCadLayersInfo Request { get; private set; }
        /// <summary>
        /// Holds the response dictionary after Execute and is null between SetParameters and
        /// completion.
        /// </summary>
        public object Result { get; private set; } = null;

        /// <summary>
        /// Resets the ManualResetEvent to allow proper waiting for the next operation.
        /// </summary>
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        /// <summary>
        /// Sets the parameters for the operation before execution.
        /// </summary>
        public void SetParameters(ReadCadLayersInfo request)
        {
            Request = request;
            Result = null;
            // Resetting here as well means a wait that follows SetParameters cannot return on the
            // previous run's signal.
            _resetEvent.Reset();
        }

        // Past this many geometry objects the count is cut and said so.
        private const int MaxObjects = 500000;

        // The cap is a ceiling, not a working set, and what it cuts is named.
        private const int MaxLayers = 1000;

        /// <summary>
        /// Executes the command to read the linked or imported file's layers.
        /// </summary>
        public void Execute(UIApplication app)
        {
            // The stopwatch is stopped before each Result is built, so "ms" covers the work but
            // not the building of the response.
            var stopwatch = Stopwatch.StartNew();
            var warnings = new List<string>();

            try
            {
                UIDocument uidoc = app.ActiveUIDocument;
                if (uidoc == null)
                    throw new InvalidOperationException("No Revit document is open.");
                Document doc = uidoc.Document;

                // link_local_file returns a CAD link's instanceId.
                string idText = Request?.ElementId ?? "";
                // A null Request or ElementId becomes an empty string and fails to parse, giving
                // the error. For example " 123 " parses to 123, while "abc" throws.
                if (!long.TryParse(idText.Trim(), out long rawId))
                    throw new ArgumentException(
                        $"elementId '{idText}' is not a number. link_local_file returns it as instanceId.");

                Element element = doc.GetElement(ElementIdCompat.New(rawId));
                if (element == null)
                    throw new ArgumentException($"No element {rawId} in this document.");

                // A Revit link is answered as a success rather than an error: ok is true, layers
                // is empty and next names the command to use instead.
                if (element is RevitLinkInstance revitLink)
                {
                    stopwatch.Stop();
                    Result = new Dictionary<string, object>
                    {
                        { "ok", true },
                        { "kind", "revit_link" },
                        { "elementId", rawId },
                        {
                            "name",
                            SafeName(revitLink)
                        },
                        { "layers", new List<object>() },
                        { "next", $"This is a Revit link, which has categories rather than CAD layers: use get_linked_elements with linkId {rawId}." },
                        { "ms", stopwatch.ElapsedMilliseconds },
                        {
                            "warnings",
                            warnings
                        }
                    };
                    return;
                }

                // Any other element type throws. The message names its category, or its CLR type
                // name when the element has no category.
                if (!(element is ImportInstance instance))
                {
                    string what = element.Category != null ? element.Category.Name : element.GetType().Name;
                    throw new ArgumentException(
                        $"Element {rawId} is a {what}, not a linked or imported CAD file. Find CAD links with get_current_view_elements or link_local_file's instanceId.");
                }

                View view = doc.ActiveView;
                // The layers are this category's subcategories, so without it there is nothing to
                // enumerate.
                Category parent = instance.Category;
                if (parent == null)
                    throw new InvalidOperationException($"Element {rawId} has no import category to read layers from.");

                // The census walks the instance's geometry once and stops at MaxObjects; HitCap
                // marks that the counts are minimums.
                CadGeometryCensus census = CadGeometryCensus.Of(doc, instance, MaxObjects);
                if (census.HitCap)
                    warnings.Add("Stopped counting after " + MaxObjects + " geometry objects; counts are a lower bound.");

                var shown = new List<Dictionary<string, object>>();
                int empty = 0;
                foreach (Category sub in parent.SubCategories)
                {
                    // Every subcategory is listed even when the census found nothing for it. Such
                    // a row, with neither objects nor faces, is what empty counts.
                    CadLayerReport.Row row = census.RowOf(sub.Id.GetValue(), sub.Name);
                    if (row.Objects == 0L && row.Faces == 0L) empty++;

                    // CanCategoryBeHidden is false for identities the view cannot
                    // hide: those read as visible.
                    Dictionary<string, object> record = CadLayerReport.ToDictionary(row);
                    record["visibleInActiveView"] = Visible(view, sub.Id);
                    shown.Add(record);
                }

                // Geometry on no layer keeps a row of its own.
                if (census.NoLayer > 0L || census.NoLayerFaces > 0L)
                {
                    Dictionary<string, object> record = CadLayerReport.ToDictionary(census.NoLayerRow());
                    // This row belongs to no subcategory, so it has no id, and its visibility is
                    // read from the parent import category instead.
                    record["id"] = null;
                    record["visibleInActiveView"] = Visible(view, parent.Id);
                    shown.Add(record);
                }

                // The layer rows are compared with the 3dm table only when the table was read,
                // that is when NotRead is null. Otherwise a category name ending in .3dm falls
                // back to SharedLastNames over the rows alone.
                Rhino3dmLayers.Table rhino = LinkedRhinoTable(doc, instance);
                if (rhino != null && rhino.NotRead == null)
                {
                    foreach (string line in CadLayerReport.CompareWithRhino(shown, rhino, census.NoLayer))
                        warnings.Add(line);
                }
                else if ((parent.Name ?? "").EndsWith(".3dm", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (string line in CadLayerReport.SharedLastNames(shown))
                        warnings.Add(line);
                }

                // A linked 3dm file's units are checked against the import's own
                // units and scale.
                Rhino3dmLayers.UnitsCheck units = null;
                // This runs whenever a table object came back, even one whose NotRead is set, and
                // its Sentence is always added as a warning.
                if (rhino != null)
                {
                    LinkLocalFileEventHandler.ReadImportUnits(doc, instance, out string importType, out double? importScale);
                    units = Rhino3dmLayers.CheckUnits(rhino, importType, importScale);
                    warnings.Add(units.Sentence);
                }

                // The two warnings exclude each other. The empty-layer note applies only when some
                // geometry was counted and some of it carries no layer.
                if (census.Total == 0L)
                {
                    warnings.Add("Revit built no geometry objects from this file in the view the count reads (fine detail, or the owner view for a view-specific import). If the file holds geometry, Revit did not import it.");
                }
                else if (empty > 0 && (census.NoLayer > 0L || census.NoLayerFaces > 0L))
                {
                    warnings.Add($"{empty} layer(s) show no geometry while {census.NoLayer} object(s) and {census.NoLayerFaces} face(s) carry no layer of their own. A layer reading 0 here does not show its geometry was dropped: Revit may draw it with the import's own style. Hiding the layer in Visibility/Graphics > Imported Categories shows what it holds.");
                }

                // Most-populated first: it is the summary of what the import holds.
                shown = shown
                    .OrderByDescending(l => (long)l["objects"])
                    .ThenByDescending(l => (long)l["faces"])
                    .ThenBy(l => (string)l["name"], StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // The total is taken after sorting and before truncation. With 1200 rows,
                // layerCount reports 1200, the 1000 with the most geometry are listed, and a
                // warning says so.
                int total = shown.Count;
                if (total > MaxLayers)
                {
                    warnings.Add($"{total} layers; the {MaxLayers} with the most geometry are listed.");
                    shown = shown.Take(MaxLayers).ToList();
                }

                // The import itself may be hidden in the view, or its whole
                // import category; null when there is no view to read.
                bool? visible = null;
                if (view != null)
                {
                    try
                    {
                        // This is true only when the instance is not hidden and its category is
                        // not reported hidden. An unknown (null) category result counts as
                        // visible, and an exception leaves the value null.
                        visible = !instance.IsHidden(view) && Visible(view, parent.Id) != false;
                    }
                    catch (Exception) { }
                }

                stopwatch.Stop();

                // kind separates a linked file from an imported one. ownerViewId is filled only
                // for view-specific imports and is otherwise null.
                Result = new Dictionary<string, object>
                {
                    { "ok", true },
                    { "kind", (instance.IsLinked ? "cad_link" : "cad_import") },
                    { "elementId", rawId },
                    {
                        "name",
                        parent.Name
                    },
                    { "viewSpecific", instance.ViewSpecific },
                    { "ownerViewId",
                        instance.ViewSpecific
                            ? (object)instance.OwnerViewId.GetValue()
                            : null
                    },
                    {
                        "activeView",
                        view == null ? null : new Dictionary<string, object>
                        {
                            { "id", view.Id.GetValue() },
                            {   "name",
                                view.Name
                            }
                        }
                    },
                    { "visibleInActiveView", visible },
                    { "layerCount", total },
                    {
                        "layers",
                        shown
                    },
                    {
                        "geometry",
                        census.Kinds()
                    },
                    {
                        "ms",
                        stopwatch.ElapsedMilliseconds
                    },
                    {
                        "warnings",
                        warnings
                    }
                };
                // The units block is added after the dictionary is built and only when a 3dm table
                // was obtained.
                if (units != null)
                {
                    ((Dictionary<string, object>)Result)["units"] = units.Fields;
                }
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                // The failure response keeps any warnings gathered before the exception, such as
                // the counting-cap warning.
                Result = new Dictionary<string, object>
                {
                    { "ok", false },
                    {
                        "error",
                        ex.Message
                    },
                    { "ms", stopwatch.ElapsedMilliseconds },
                    {
                        "warnings",
                        warnings
                    }
                };
            }
            finally
            {
                // Setting in finally wakes WaitForCompletion on both success and failure.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// The linked file's object table, if it is a 3dm and reads: its source
        /// layer names, and which layers carry geometry.
        /// </summary>
        private static Rhino3dmLayers.Table LinkedRhinoTable(Document doc, ImportInstance instance)
        {
            try
            {
                // Only a linked instance is followed to an external file, so imports never get the
                // 3dm comparison.
                if (!instance.IsLinked) return null;

                Element type = doc.GetElement(instance.GetTypeId());
                if (!(type != null && type.IsExternalFileReference())) return null;

                ExternalFileReference reference = type.GetExternalFileReference();
                if (reference == null) return null;

                // The reference's absolute path is turned into a plain path string. It must end in
                // .3dm and exist on disk, or the table is skipped.
                string path = ModelPathUtils.ConvertModelPathToUserVisiblePath(reference.GetAbsolutePath());
                if (string.IsNullOrEmpty(path) || !path.EndsWith(".3dm", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
                    return null;

                return Rhino3dmLayers.Read(path);
            }
            catch (Exception)
            {
                // Any failure while following the reference or reading the file yields null, so
                // the layer listing still completes without the 3dm checks.
                return null;
            }
        }

        // Whether a category shows in the view: one the view cannot hide is
        // always shown. Null when there is no view or the API cannot tell.
        private static bool? Visible(View view, ElementId categoryId)
        {
            if (view == null) return null;
            try
            {
                // A category the view cannot hide reads true. Otherwise the result is the inverse
                // of GetCategoryHidden, so a hidden layer reads false.
                return view.CanCategoryBeHidden(categoryId)
                    ? !view.GetCategoryHidden(categoryId) : true;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Element.Name can throw; a missing name reads as null.
        private static string SafeName(Element element)
        {
            try { return element.Name; }
            catch (Exception) { return null; }
        }
        /// <summary>
        /// Waits for the event to complete.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            // Returns false when the timeout, 10 seconds by default, passes first; Result may then
            // still be null.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Read CAD Layers";
        }
    }
}
