/*
 * Carries out one link-or-import request on Revit's main thread. A caller first stores the request
 * and the resolved file with SetParameters, then raises the external event, then waits in
 * WaitForCompletion until Execute has stored a result and set the reset event. Execute checks mode
 * and placement and refuses unsupported cases. It then routes to LinkCad for drawing and 3D
 * formats, to LinkRevitModel for rvt, or to LinkIfc, which converts the IFC into a Revit model on
 * disk before linking it. Each route either returns a dry-run plan without a transaction, or opens
 * one named transaction, commits it and reads back what arrived. Every result is a dictionary, and
 * its error texts pass through Scrub.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Files;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Files
{
    /// <summary>
    /// Runs on Revit's main thread and either links or imports a CAD file into the active document
    /// (`Document.Link` / `Document.Import`), links a Revit model, or converts an IFC and links it with
    /// `RevitLinkType.CreateFromIFC`. The Transaction opens here, so a failed command
    /// leaves the model exactly as it was. Dry runs open no Transaction and touch nothing.
    /// </summary>
    public class LinkLocalFileEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Signals the waiting caller. It starts unset and is reset by SetParameters and
        /// ResetCompletion. It is set only in Execute's finally block, so WaitForCompletion is
        /// released whether the request succeeded, was refused or threw.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        // Paths the IFC conversion may write; they are scrubbed from messages like the source path.
        private string[] _convertedPaths = new string[0];

        /// <summary>
        /// Name of every transaction this handler opens. An error result reports it only when a
        /// transaction was actually started, so a caller can tell a failed model change from a
        /// failure before any change.
        /// </summary>
        internal const string TxnName = "MCP:link_local_file";

        /// <summary>
        /// Only display text for the inspect_only refusal. Which extensions are accepted is decided
        /// by CanLink, not by this string.
        /// </summary>
        internal const string LinkableList = "dwg, dxf, dgn, sat, skp, 3dm, obj, ifc, rvt";

        /// <summary>
        /// CAD formats Revit links or imports through `Document.Link` / `Document.Import`.
        /// </summary>
        private static readonly HashSet<string> CadFormats = new HashSet<string>(StringComparer.Ordinal)
        {
            "dwg", "dxf", "dgn", "sat", "skp", "3dm", "obj"
        };

        /// <summary>Drawing formats: the only ones that may go into a 2D-only view; they get no geometry census.</summary>
        private static readonly HashSet<string> DrawingFormats = new HashSet<string>(StringComparer.Ordinal)
        { "dwg", "dxf", "dgn" };

        /// <summary>
        /// Geometry census cap per imported instance; a census that hits it is reported as capped.
        /// </summary>
        private const int ImportedCensusCap = 200000;

        /// <summary>True for a format this handler links or imports.</summary>
        internal static bool CanLink(string ext)
        {
            // Delegates to LocalFileSummaries.IsLinkable. Execute calls it only after the rfa and
            // nwc/nwd checks, so those extensions get their own refusal codes rather than
            // inspect_only.
            return LocalFileSummaries.IsLinkable(ext);
        }

        public LinkLocalFileInfo Request { get; private set; }
        public LocalFile File { get; private set; }
        /// <summary>
        /// Holds the success, dry-run, refusal or error dictionary of the last Execute. It is null
        /// from SetParameters until Execute stores one.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Lets a caller clear the signal before raising the event again, without replacing the
        /// request.
        /// </summary>
        public void ResetCompletion() { _resetEvent.Reset(); }

        /// <summary>
        /// Must be called before the event is raised. It clears the previous Result and the IFC
        /// destinations in _convertedPaths, so one request's converted paths are not scrubbed or
        /// reported for the next file, and it resets the signal.
        /// </summary>
        public void SetParameters(LinkLocalFileInfo request, LocalFile file)
        {
            Request = request;
            File = file;
            Result = null;
            _convertedPaths = new string[0];
            _resetEvent.Reset();
        }

        /// <summary>Scrubs the file's path and the paths derived from it out of a text.</summary>
        public string Scrub(string text)
        {
            // First removes this file's path and any recorded IFC destinations, then applies
            // ScrubKnown to that text. Every error and refusal message goes through here, and
            // Execute builds its ScrubbedWarnings with this method.
            return LocalFileAccess.ScrubKnown(LocalFileAccess.Scrub(text, File, _convertedPaths));
        }

        public void Execute(UIApplication app)
        {
            // The stopwatch runs from here and is stopped by whichever result builder ends the
            // request, so ms covers validation, conversion and the transaction alike.
            var sw = Stopwatch.StartNew();
            var warnings = new ScrubbedWarnings(Scrub);
            // Set through ref by the route methods right after tx.Start. The catch below then
            // reports the transaction name only when the failure came after the document was
            // opened for change. The routes roll back before rethrowing.
            var txnStarted = false;
            try
            {
                // A null Request is treated as an empty one, so mode and placement fall back to
                // link and origin.
                var request = Request ?? new LinkLocalFileInfo();
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) throw new InvalidOperationException("No Revit document is open.");

                var ext = File.Ext;
                // Mode and placement are trimmed and lower-cased before the check, so " Link " is
                // accepted. The error message quotes the caller's own text.
                var mode = (request.Mode ?? "link").Trim().ToLowerInvariant();
                if (mode != "link" && mode != "import")
                    throw new ArgumentException("mode '" + request.Mode + "' is not valid. Valid: link, import.");
                var placement = (request.Placement ?? "origin").Trim().ToLowerInvariant();
                if (placement != "origin" && placement != "center" && placement != "shared")
                    throw new ArgumentException("placement '" + request.Placement + "' is not valid. Valid: origin, center, shared.");

                // Refusals before anything touches the model: a family, a Navisworks file,
                // a format Revit cannot link or import.
                if (ext == "rfa")
                {
                    Result = Refused(sw, warnings, "use_load_family",
                        "'" + File.Name + "' is a Revit family. Families are loaded, not linked: use load_family.");
                    return;
                }
                if (ext == "nwc" || ext == "nwd")
                {
                    Result = Refused(sw, warnings, "not_linkable",
                        "Revit cannot link a Navisworks file (." + ext + ") through its API; Navisworks reads Revit, not the other way round. inspect_local_file still describes it.");
                    return;
                }
                if (!CanLink(ext))
                {
                    // Say so once rather than letting the Link or Import call return false.
                    Result = Refused(sw, warnings, "inspect_only",
                        "Revit has no link or import for ." + (ext.Length > 0 ? ext : "(no extension)") +
                        " files here. Supported: " + LinkableList +
                        ". Use inspect_local_file.");
                    return;
                }

                // rvt and ifc come in as RevitLinkType links, not ImportInstances. They are
                // checked against their own rules here and never reach the CAD path below.
                if (ext == "ifc" || ext == "rvt")
                {
                    if (doc.IsFamilyDocument)
                        throw new InvalidOperationException("Revit and IFC models can be linked only into a project, not a family document.");
                    if (mode == "import")
                    {
                        Result = Refused(sw, warnings, "link_only",
                            ext == "rvt"
                                ? "A Revit model is linked, not imported: use mode \"link\"."
                                : "IFC comes into a project as a link: use mode \"link\". To work on the IFC's elements natively, open the IFC as its own Revit project instead.");
                        return;
                    }
                    // A model links origin-to-origin or by shared coordinates, never centered,
                    // and takes no view or level.
                    if (placement == "center")
                    {
                        Result = Refused(sw, warnings, "placement_not_supported",
                            "Revit places a linked " + ext.ToUpperInvariant() + " model origin-to-origin or by shared coordinates only: use placement \"origin\" or \"shared\".");
                        return;
                    }
                    if (!string.IsNullOrWhiteSpace(request.ViewId) || !string.IsNullOrWhiteSpace(request.LevelId))
                        warnings.Add("viewId and levelId apply to CAD formats only; a " + ext.ToUpperInvariant() + " link is placed in the whole model.");
                    // Both routes return a complete result dictionary, including their own
                    // refusals such as already_linked, so Execute only stores it.
                    Result = ext == "rvt"
                        ? LinkRevitModel(doc, placement, request.DryRun, sw, warnings, ref txnStarted)
                        : LinkIfc(app, doc, placement, request.DryRun, sw, warnings, ref txnStarted);
                    return;
                }

                // In a family document only an import is allowed. A link there throws instead of
                // returning a refusal, so the caller gets ok false with no refused code.
                if (mode == "link" && doc.IsFamilyDocument)
                    throw new InvalidOperationException("Revit links CAD only into a project; in a family document use mode \"import\".");

                // LinkCad resolves the view and level, builds the plan, and for a real run links
                // or imports inside one transaction.
                Result = LinkCad(app.ActiveUIDocument, doc, ext, mode, placement, request, sw, warnings, ref txnStarted);
            }
            catch (Exception ex)
            {
                // Every thrown failure ends here: bad arguments, missing views, conversion and
                // transaction errors. The message is scrubbed because Revit and .NET IO exceptions
                // may quote the full file path.
                sw.Stop();
                Result = new Dictionary<string, object>
                {
                    { "ok", false },
                    { "error", Scrub(ex.Message) },
                    { "txn", txnStarted ? TxnName : null },
                    { "ms", sw.ElapsedMilliseconds },
                    { "warnings", warnings }
                };
            }
            finally
            {
                // Set in finally, so a waiting caller is released even when building the result
                // throws.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Link or import a CAD file into the active document. An import copies the geometry in;
        /// a link references the file and stays reloadable.
        /// </summary>
        private Dictionary<string, object> LinkCad(UIDocument uidoc, Document doc, string ext, string mode,
            string placement, LinkLocalFileInfo request, Stopwatch sw, ScrubbedWarnings warnings, ref bool txnStarted)
        {
            // The view is resolved before the dry-run check, so a dry run also rejects a bad
            // viewId, a bad levelId or an unusable view.
            var view = ResolveView(doc, request, warnings);
            var twoDOnly = IsTwoDOnly(view);
            // Only a drawing file (dwg, dxf, dgn) can go into a 2D-only view, where it is placed
            // view-specific; any other format needs a model view.
            var drawing = DrawingFormats.Contains(ext);
            // A drawing placed through a 2D-only view is view-specific. In a model view the file
            // is placed model-wide, and only then is a level chosen.
            var thisViewOnly = twoDOnly;

            // Refused here, before Revit opens the file.
            if (twoDOnly && !drawing)
            {
                throw new InvalidOperationException("." + ext + " is 3D geometry and view '" + view.Name + "' (" + view.ViewType + ") is 2D-only. Pass a plan, section, elevation or 3D view (viewId) or a level (levelId).");
            }

            var placementMode = ToPlacement(placement);
            // PlacementFor returns null for a view-specific drawing. The plan, ApplyPlacement and
            // the read-back all test for that null.
            var target = PlacementFor(doc, view, thisViewOnly, placement);

            // The plan describes what a real run would do and is the only output of a dry run. Its
            // level entry is null when no target was chosen.
            var plan = new Dictionary<string, object>
            {
                { "action", mode == "link" ? "link" : "import" },
                { "format", ext },
                { "method", "Document." + (mode == "link" ? "Link" : "Import") + "(" + OptionsName(ext) + ")" },
                { "file", Describe(File) },
                { "placement", placement },
                { "view", DescribeView(view) },
                // The level the geometry is placed on; null when no level was chosen.
                { "level", target != null ? target.Level.Name : null },
                { "thisViewOnly", thisViewOnly },
                { "units", "the file's own units (ImportUnit.Default)" }
            };
            // A 3dm declares its units; a dry run reports them.
            if (ext == "3dm" && request.DryRun)
            {
                // The 3dm header is read here only for a dry run; a real import reads it again in
                // ReportImported. A negative UnitSystem means the units could not be read, and
                // UnitsNotRead then carries the reason.
                var rhino = Rhino3dmLayers.Read(File.Path);
                plan["units"] = rhino.UnitSystem >= 0
                    ? "the file's own units (ImportUnit.Default): " + Rhino3dmLayers.UnitName(rhino.UnitSystem) + ", as the Rhino file declares"
                    : "the file's own units (ImportUnit.Default); the Rhino file's units could not be read (" + rhino.UnitsNotRead + ")";
            }
            // Target heights are held in feet, Revit's internal unit, and reported in millimetres.
            // For example, an OffsetFt of 10 is reported as 3048.0.
            if (target != null)
            {
                plan["levelId"] = target.Level.Id;
                plan["levelName"] = target.Level.Name;
                plan["levelOffsetMm"] = Mm(target.OffsetFt);
                plan["originZMm"] = Mm(target.OriginZFt);
                // The level search's reasoning.
                plan["levelReason"] = target.Reason;
            }
            else if (!thisViewOnly)
            {
                // No level was chosen: Revit decides.
                plan["levelReason"] = "Revit places it ('" + placement
                    + "' placement); the result reports the level and offset it used. To host it on a given level, pass that level's "
                    + "levelId (or the viewId of its plan).";
            }
            // An import is allowed but warned about, since it breaks the tie to the source file.
            if (mode == "import")
            {
                warnings.Add("Import copies the geometry into the model with no tie to the file: later changes to " + File.Name + " will not show. Link keeps it reloadable.");
            }
            // Non-drawing files get a census of the geometry Revit made.
            if (!drawing) plan["afterLink"] =
                "The result lists the geometry Revit made (solids or surfaces, faces, meshes, curves, points, per layer) " +
                "and the link's bounding box in mm: Revit's " + ext.ToUpperInvariant() + " import can drop geometry without a warning.";

            // A dry run returns before any transaction. txnStarted stays false and the document is
            // not changed.
            if (request.DryRun)
                return DryRun(sw, warnings, plan);

            ElementId id;
            // Creating the instance and correcting its level share one transaction. ApplyPlacement
            // turns its own failures into warnings, so only a failed creation or commit rolls the
            // file back out.
            using (var tx = new Transaction(doc, TxnName))
            {
                tx.Start();
                txnStarted = true;
                try
                {
                    id = LinkOrImportCad(doc, ext, mode == "link", File.Path, placementMode, thisViewOnly, view);
                    // Drawing formats already throw inside LinkOrImportCad when Revit returns
                    // false. The other formats return an id directly, so this check catches a null
                    // or invalid id from any of them.
                    if (id == null || id == ElementId.InvalidElementId)
                        throw new InvalidOperationException("Revit returned no element for '" + File.Name + "'.");
                    // When target.Apply is false, the chosen level is only reported and nothing is
                    // written to the instance.
                    if (target != null && target.Apply)
                        ApplyPlacement(doc, doc.GetElement(id) as ImportInstance, target, warnings);
                    // A commit that does not end Committed is treated as a failure and rethrown,
                    // even though no exception was raised.
                    if (tx.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit rolled the change back while committing; nothing was added.");
                }
                catch (Exception)
                {
                    // RollBack is attempted only while the transaction is still Started, since a
                    // failed Commit may already have ended it. The bare throw then passes on the
                    // original exception.
                    if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                    throw;
                }
            }

            // Read back after Commit.
            var instance = doc.GetElement(id) as ImportInstance;
            // A CAD link or import yields an ImportInstance. If the cast gives null, the type id
            // stays invalid and only the instance id is reported.
            var typeId = instance != null ? instance.GetTypeId() : ElementId.InvalidElementId;
            // elementIds holds the instance id, then the type id when known, as strings. For
            // example: ["123456", "123457"].
            var counts = new List<string> { id.GetValue().ToString() };
            if (typeId != ElementId.InvalidElementId)
                counts.Add(typeId.GetValue().ToString());

            var imported = (Dictionary<string, object>)null;
            // Only non-drawing formats get the geometry census, as the plan's afterLink entry
            // promises. For drawings, imported stays null.
            if (instance != null && !drawing)
                imported = ReportImported(doc, instance, ext, File.Path, warnings);

            // ms is overwritten after the read-back, so the time includes it. level starts null
            // and is filled in by ReportPlacement for model-wide placement.
            var result = new Dictionary<string, object>
            {
                { "imported", imported },
                { "ok", true },
                { "txn", TxnName },
                { "ms", 0L },
                { "warnings", warnings },
                { "elementIds", counts },
                { "kind", mode == "link" ? "cad_link" : "cad_import" },
                { "instanceId", id.GetValue() },
                { "typeId", typeId != ElementId.InvalidElementId ? (object)typeId.GetValue() : null },
                { "file", Describe(File) },
                { "placement", placement },
                { "view", DescribeView(view) },
                { "level", null },
                { "thisViewOnly", thisViewOnly },
                { "next", "read_cad_layers with elementId " + id.GetValue() + " lists its layers." }
            };
            // A view-specific drawing has no level, so placement is read back only for model-wide
            // instances. target may be null here; ReportPlacement then reports the level without a
            // reason or mismatch warnings.
            if (instance != null && !thisViewOnly) ReportPlacement(doc, instance, target, result, warnings);
            sw.Stop();
            result["ms"] = sw.ElapsedMilliseconds;
            return result;
        }

        /// <summary>
        /// Where the geometry is placed, chosen by <c>CadPlacement</c> from the document's levels and
        /// the target view's own level. Null for a view-specific drawing, where no level applies.
        /// </summary>
        private static CadPlacement.Target PlacementFor(Document doc, View view, bool viewSpecific, string placement)
        {
            if (viewSpecific) return null;
            // Every level is offered with its ProjectElevation in feet. A level whose id, name or
            // elevation cannot be read is skipped rather than failing the request.
            var levels = new List<CadPlacement.LevelInfo>();
            foreach (Level level in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
            {
                try
                {
                    levels.Add(new CadPlacement.LevelInfo
                    {
                        Id = level.Id.GetValue(),
                        Name = level.Name,
                        ElevationFt = level.ProjectElevation
                    });
                }
                catch (Exception) { }
            }
            // The level the target view is generated from is passed as the requested level.
            long? requestedId = null;
            // GenLevel is null for views with no generating level, such as 3D views, sections and
            // elevations. No level is then requested and CadPlacement chooses alone; a read
            // failure is treated the same way.
            try
            {
                var planLevel = view.GenLevel;
                if (planLevel != null) requestedId = planLevel.Id.GetValue();
            }
            catch (Exception) { }
            // The third argument is always false here. The chosen level, its reason and whether to
            // apply it all come from CadPlacement.Choose.
            return CadPlacement.Choose(levels, requestedId, false, placement);
        }

        /// <summary>
        /// Sets the instance's level and offset from <c>CadPlacement.Target</c>, then moves it vertically
        /// when its origin did not land at the target height.
        /// </summary>
        private static void ApplyPlacement(Document doc, ImportInstance instance, CadPlacement.Target target, ScrubbedWarnings warnings)
        {
            // A failed cast in LinkCad passes null, and then nothing is placed.
            if (instance == null) return;
            try
            {
                var levelParam = instance.get_Parameter(BuiltInParameter.IMPORT_BASE_LEVEL);
                var offsetParam = instance.get_Parameter(BuiltInParameter.IMPORT_BASE_OFFSET);
                // Level and offset are written only when both parameters exist and are writable.
                // This way a new level is never paired with an old offset.
                if (levelParam != null && !levelParam.IsReadOnly && offsetParam != null && !offsetParam.IsReadOnly)
                {
                    // Target level ids are held as long values; ElementIdCompat.New turns one back
                    // into an ElementId.
                    levelParam.Set(ElementIdCompat.New(target.Level.Id));
                    offsetParam.Set(target.OffsetFt);
                }
                // Regenerate so GetTotalTransform reflects the new level and offset before the
                // height is checked.
                doc.Regenerate();
                var originZ = instance.GetTotalTransform().Origin.Z;
                // If the origin still misses the target height, the instance is moved by the
                // difference. For example, an origin at 9.5 ft with a target of 10 ft moves it up
                // 0.5 ft.
                if (!CadPlacement.Near(originZ, target.OriginZFt))
                {
                    // A pinned element does not move; unpin for the correction, pin again after.
                    var wasPinned = instance.Pinned;
                    if (wasPinned) instance.Pinned = false;
                    ElementTransformUtils.MoveElement(doc, instance.Id, new XYZ(0, 0, target.OriginZFt - originZ));
                    if (wasPinned) instance.Pinned = true;
                    doc.Regenerate();
                }
            }
            catch (Exception ex)
            {
                // Any failure here only adds a warning. The instance stays in the open transaction
                // and is committed wherever Revit put it.
                warnings.Add("The file was placed, but setting its level to '" + target.Level.Name
                    + "' failed (" + ex.Message + "); it stays where Revit placed it, which the level fields below report.");
            }
        }

        /// <summary>
        /// Where Revit actually put the file, read back rather than predicted.
        /// </summary>
        private static void ReportPlacement(Document doc, ImportInstance instance, CadPlacement.Target target, Dictionary<string, object> result, ScrubbedWarnings warnings)
        {
            try
            {
                // The level comes from the import's base-level parameter first, then from the
                // element's own LevelId. When both are missing, level stays null.
                Level level = null;
                var levelParam = instance.get_Parameter(BuiltInParameter.IMPORT_BASE_LEVEL);
                if (levelParam != null && levelParam.StorageType == StorageType.ElementId)
                    level = doc.GetElement(levelParam.AsElementId()) as Level;
                if (level == null && instance.LevelId != null && instance.LevelId != ElementId.InvalidElementId)
                    level = doc.GetElement(instance.LevelId) as Level;
                var offsetParam = instance.get_Parameter(BuiltInParameter.IMPORT_BASE_OFFSET);
                // The offset is null unless the parameter exists, stores a double and has a value.
                double? offsetFt = offsetParam != null && offsetParam.StorageType == StorageType.Double && offsetParam.HasValue
                    ? offsetParam.AsDouble() : (double?)null;
                var originZ = instance.GetTotalTransform().Origin.Z;

                // level and levelName carry the same name, and levelId carries the id as a long.
                // All three are null when no level was found.
                result["level"] = level != null ? level.Name : null;
                result["levelId"] = level != null ? (object)level.Id.GetValue() : null;
                result["levelName"] = level != null ? level.Name : null;
                result["levelOffsetMm"] = offsetFt.HasValue ? (object)Mm(offsetFt.Value) : null;
                result["originZMm"] = Mm(originZ);
                if (target != null) result["levelReason"] = target.Reason;

                // Mismatch warnings are raised only for targets that were applied. They compare
                // what was read back with what was asked for.
                if (target != null && target.Apply && !CadPlacement.Near(originZ, target.OriginZFt))
                    warnings.Add("The file's origin is at Z = " + Mm(originZ).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                        + " mm, not at project Z = 0 as 'origin' placement intends.");
                if (target != null && target.Apply && level != null && level.Id.GetValue() != target.Level.Id)
                    warnings.Add("Revit kept the file on level '" + level.Name + "', not on '" + target.Level.Name + "'.");
            }
            catch (Exception ex)
            {
                // A read-back failure leaves the level fields as LinkCad set them and adds a
                // warning; the committed link is unaffected.
                warnings.Add("The file was placed, but reading its level back failed (" + ex.Message + "); get_element_details reads it.");
            }
        }

        /// <summary>
        /// Converts feet to millimetres and rounds to one decimal. For example, 1.5 ft becomes
        /// 457.2 mm.
        /// </summary>
        private static double Mm(double feet) { return Math.Round(ParameterUnitHelper.FeetToMillimeters(feet), 1); }

        /// <summary>
        /// What Revit created from a CAD import: element counts as Revit sees them, the per-layer split
        /// (the first 50 layers), for a 3dm the unit check, and the bounding box in mm. A census failure
        /// degrades to a warning.
        /// </summary>
        private static Dictionary<string, object> ReportImported(Document doc, ImportInstance instance, string ext, string path, ScrubbedWarnings warnings)
        {
            CadGeometryCensus census;
            List<Dictionary<string, object>> layers;
            try
            {
                // The census stops at ImportedCensusCap items per instance. If it fails, imported
                // is null and the committed link stays in place.
                census = CadGeometryCensus.Of(doc, instance, ImportedCensusCap);
            }
            catch (Exception ex)
            {
                warnings.Add("The link is in place, but counting the geometry Revit made failed (" + ex.Message + "); run read_cad_layers on the instance to see what arrived.");
                return null;
            }
            // All layers are collected (int.MaxValue), so the comparison and the layer count see
            // the full list. Only the listing below is cut to 50.
            layers = census.Layers(instance.Category, int.MaxValue);

            // For a 3dm, the layers are compared with the Rhino file's own table and its units checked.
            var shared = new List<string> { };
            Rhino3dmLayers.UnitsCheck units = null;
            // When the 3dm layer table was read, NotRead is null. Revit's layers are then compared
            // against the table together with the census's geometry that has no layer. Otherwise
            // only the layers' shared last names are reported. Either way, the returned lines end
            // up as warnings.
            if (ext == "3dm")
            {
                var table = Rhino3dmLayers.Read(path);
                if (table.NotRead == null)
                {
                    shared = CadLayerReport.CompareWithRhino(layers, table, census.NoLayer);
                }
                else
                {
                    shared = CadLayerReport.SharedLastNames(layers);
                }
                string importUnits;
                double? scale;
                // The units check runs even when the layer table could not be read. It gets the
                // table, the import's unit label and the combined scale from ReadImportUnits.
                ReadImportUnits(doc, instance, out importUnits, out scale);
                units = Rhino3dmLayers.CheckUnits(table, importUnits, scale);
            }

            // Only the first 50 layers are listed. layersListed then shows the cut, for example
            // "50 of 73".
            var nameCount = layers.Take(50).ToList();
            // census.Kinds supplies the starting dictionary, so the per-kind counts are the
            // top-level entries of imported and the other keys are added to it.
            var sentence = census.Kinds();
            if (units != null) sentence["units"] = units.Fields;
            sentence["layers"] = nameCount;
            if (layers.Count > nameCount.Count)
                sentence["layersListed"] = nameCount.Count + " of " + layers.Count;
            if (census.HitCap) sentence["countCapped"] = true;

            var bbox = (double[])null;
            try
            {
                // Passing null asks for the model bounding box rather than one seen in a view.
                var box = instance.get_BoundingBox(null);
                if (box != null)
                {
                    var min = ToMm(box.Min);
                    var max = ToMm(box.Max);
                    // Size is max minus min per axis, in mm. For example, min x 1000 and max x
                    // 4500 give size x 3500. bbox stays null when no box was read.
                    bbox = new[] { max[0] - min[0], max[1] - min[1], max[2] - min[2] };
                    sentence["boundingBoxMm"] = new Dictionary<string, object>
                    {
                        { "min", Xyz(min) }, { "max", Xyz(max) }, { "size", Xyz(bbox) }
                    };
                }
            }
            catch (Exception ex)
            {
                warnings.Add("Reading the link's bounding box failed (" + ex.Message + "); get_element_details reads it.");
            }

            // The census counts, the layer count, the box size and the units sentence go to
            // CadSolidAttribution.ImportWarnings. Its lines are added as warnings before the layer
            // comparison lines.
            foreach (var advisory in CadSolidAttribution.ImportWarnings(ext, census.Total, census.HitCap,
                census.SolidsOrSurfaces, census.SolidObjects, census.Faces, census.Meshes, census.Curves,
                census.Points, layers.Count, bbox, census.PlanarFaces, census.MeshTriangles,
                units != null ? units.Sentence : null))
            {
                warnings.Add(advisory);
            }
            foreach (var line in shared)
            {
                warnings.Add(line);
            }
            return sentence;
        }

        /// <summary>
        /// The import's unit label from its type, and its scale (the type's factor times the
        /// instance's); null where they cannot be read.
        /// </summary>
        internal static void ReadImportUnits(Document doc, ImportInstance instance, out string importUnits, out double? scale)
        {
            // Both outputs start null, so any failure below leaves them unknown instead of
            // throwing.
            importUnits = null;
            scale = null;
            try
            {
                var type = doc.GetElement(instance.GetTypeId());
                var imp = type?.get_Parameter(BuiltInParameter.IMPORT_APPLIED_UNIT);
                if (imp != null && imp.HasValue) importUnits = imp.AsValueString();
                var xf = type?.get_Parameter(BuiltInParameter.IMPORT_BASE_AVG_FACTOR);
                var inst = instance.get_Parameter(BuiltInParameter.IMPORT_INSTANCE_TOTAL_SCALE);
                double? x = xf != null && xf.HasValue && xf.StorageType == StorageType.Double ? xf.AsDouble() : (double?)null;
                double? i = inst != null && inst.HasValue && inst.StorageType == StorageType.Double ? inst.AsDouble() : (double?)null;
                // A missing factor counts as 1, so scale is set when at least one value was read.
                // For example, a type factor of 0.001 and no instance scale give 0.001. When
                // neither is read, scale stays null.
                if (x != null || i != null) scale = (x ?? 1.0) * (i ?? 1.0);
            }
            catch (Exception) { }
        }

        private static double[] ToMm(XYZ p)
        {
            return new[] { ParameterUnitHelper.FeetToMillimeters(p.X), ParameterUnitHelper.FeetToMillimeters(p.Y), ParameterUnitHelper.FeetToMillimeters(p.Z) };
        }

        /// <summary>
        /// Rounds each component to one decimal only for the report. ToMm keeps full precision, so
        /// the sizes are subtracted before rounding.
        /// </summary>
        private static Dictionary<string, object> Xyz(double[] mm)
        {
            return new Dictionary<string, object> { { "x", Math.Round(mm[0], 1) }, { "y", Math.Round(mm[1], 1) }, { "z", Math.Round(mm[2], 1) } };
        }

        /// <summary>
        /// The one entry point of `Document.Link` / `Document.Import` for CAD formats, each with its
        /// format's options class.
        /// </summary>
        private static ElementId LinkOrImportCad(Document doc, string ext, bool link, string path,
            ImportPlacement placement, bool thisViewOnly, View view)
        {
            ElementId created;
            // dwg, dxf and dgn use the overloads that return a bool and output the id, so a false
            // return becomes an exception. sat, skp, 3dm and obj use overloads that return the id,
            // which LinkCad checks for null or invalid.
            switch (ext)
            {
                case "dwg":
                case "dxf":
                {
                    // Every format is brought in with the file's own units and with the same
                    // placement and view-specific flag.
                    var opts = new DWGImportOptions { Placement = placement, ThisViewOnly = thisViewOnly, Unit = ImportUnit.Default };
                    if (!(link ? doc.Link(path, opts, view, out created) : doc.Import(path, opts, view, out created)))
                        throw new InvalidOperationException("Revit could not " + (link ? "link" : "import") + " the drawing.");
                    return created;
                }
                case "dgn":
                {
                    var opts = new DGNImportOptions { Placement = placement, ThisViewOnly = thisViewOnly, Unit = ImportUnit.Default };
                    if (!(link ? doc.Link(path, opts, view, out created) : doc.Import(path, opts, view, out created)))
                        throw new InvalidOperationException("Revit could not " + (link ? "link" : "import") + " the DGN file.");
                    return created;
                }
                case "sat":
                {
                    var opts = new SATImportOptions { Placement = placement, ThisViewOnly = thisViewOnly, Unit = ImportUnit.Default };
                    return link ? doc.Link(path, opts, view) : doc.Import(path, opts, view);
                }
                case "skp":
                {
                    var opts = new SKPImportOptions { Placement = placement, ThisViewOnly = thisViewOnly, Unit = ImportUnit.Default };
                    return link ? doc.Link(path, opts, view) : doc.Import(path, opts, view);
                }
                case "3dm":
                {
                    var opts = new ImportOptions3DM { Placement = placement, ThisViewOnly = thisViewOnly, Unit = ImportUnit.Default };
                    return link ? doc.Link(path, opts, view) : doc.Import(path, opts, view);
                }
                case "obj":
                {
                    var opts = new OBJImportOptions { Placement = placement, ThisViewOnly = thisViewOnly, Unit = ImportUnit.Default };
                    return link ? doc.Link(path, opts, view) : doc.Import(path, opts, view);
                }
                default:
                    // Any extension not listed here throws. Inside LinkCad's transaction, that
                    // rolls the change back.
                    throw new ArgumentException("." + ext + " is not a CAD format Revit links.");
            }
        }

        /// <summary>The ImportOptions class a format uses, for the dry-run plan.</summary>
        private static string OptionsName(string ext)
        {
            // For an unlisted format the extension itself is returned, so the plan's method text
            // stays readable.
            switch (ext)
            {
                case "dwg": case "dxf": return "DWGImportOptions";
                case "dgn": return "DGNImportOptions";
                case "sat": return "SATImportOptions";
                case "skp": return "SKPImportOptions";
                case "3dm": return "ImportOptions3DM";
                case "obj": return "OBJImportOptions";
                default: return ext;
            }
        }

        /// <summary>
        /// Link a Revit model. The open document itself and a file this model already links are refused.
        /// </summary>
        private Dictionary<string, object> LinkRevitModel(Document doc, string placement, bool dryRun, Stopwatch sw, ScrubbedWarnings warnings, ref bool txnStarted)
        {
            // SamePath returns false when either path is empty, so a document never saved does not
            // match here.
            if (SamePath(doc.PathName, File.Path))
                throw new InvalidOperationException("'" + File.Name + "' is the open document itself; a model cannot link itself.");

            // Read the file's version first: a newer one cannot be linked, an older one is
            // upgraded on every load.
            try
            {
                // BasicFileInfo reads the file's header. The newer-version refusal is an
                // InvalidOperationException and is rethrown as it is; any other header failure
                // only becomes a warning.
                var info = BasicFileInfo.Extract(File.Path);
                if (info.IsSavedInLaterVersion)
                    throw new InvalidOperationException("'" + File.Name + "' was saved in Revit " + info.Format + ", newer than this Revit; it cannot be linked here.");
                if (!info.IsSavedInCurrentVersion)
                    warnings.Add("'" + File.Name + "' was saved in Revit " + info.Format + "; Revit upgrades it in memory each time the link loads, which is slow for a large model.");
            }
            catch (InvalidOperationException) { throw; }
            // The header read is advisory: a file Revit cannot open is for Revit to reject.
            catch (Exception ex) { warnings.Add("Revit could not read the file's header first (" + ex.Message + "); linking will tell."); }

            // A model already linked is refused rather than linked twice. The check compares the
            // absolute path of each existing link type with this file.
            var existing = FindLinkType(doc, File.Path);
            if (existing != null)
                return Refused(sw, warnings, "already_linked",
                    "'" + File.Name + "' is already linked in this model (link type " + existing.Id.GetValue() + "). manage_links lists and reloads it.");

            // Only origin or shared can arrive here, because center was refused in Execute.
            var placementMode = ToPlacement(placement);
            var plan = new Dictionary<string, object>
            {
                { "action", "link" },
                { "format", "rvt" },
                { "method", "RevitLinkType.Create + RevitLinkInstance.Create" },
                { "file", Describe(File) },
                { "placement", placement }
            };
            if (dryRun) return DryRun(sw, warnings, plan);

            using (var tx = new Transaction(doc, TxnName))
            {
                tx.Start();
                txnStarted = true;
                try
                {
                    // RevitLinkOptions(false) asks for an absolute rather than a relative path,
                    // which is also the form FindLinkType compares.
                    var modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(File.Path);
                    // CheckLoaded throws unless the load succeeded, so an instance is created only
                    // for a loaded type. Type and instance belong to one transaction and roll back
                    // together.
                    var typeId = CheckLoaded(RevitLinkType.Create(doc, modelPath, new RevitLinkOptions(false)));
                    var instanceId = RevitLinkInstance.Create(doc, typeId, placementMode).Id;
                    if (tx.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit rolled the change back while committing; nothing was added.");
                    // No file was written for an rvt link, so wroteFile is left out of the result.
                    return LinkedModel(sw, warnings, "revit_link", typeId, instanceId, placement, null);
                }
                catch (Exception)
                {
                    if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                    throw;
                }
            }
        }

        /// <summary>
        /// Convert an IFC into a Revit model saved beside the source (or in a local cache when that
        /// folder is read-only), then link it with `RevitLinkType.CreateFromIFC`. Earlier backups of the
        /// converted model are reported.
        /// </summary>
        private Dictionary<string, object> LinkIfc(UIApplication app, Document doc, string placement, bool dryRun, Stopwatch sw, ScrubbedWarnings warnings, ref bool txnStarted)
        {
            // Revit's own name for the converted model: `x.ifc` -> `x.ifc.rvt`.
            var rvtPath = File.Path + ".RVT";
            // The cache path is used when the IFC's folder cannot be written. Its folder comes
            // from a hash of the full source path.
            var cachedPath = CachedModelPath(File.Path);
            // Both possible destinations are scrubbed from messages like the source path.
            _convertedPaths = new[] { rvtPath, cachedPath };
            // Both paths are registered before anything is written, so they are known even if the
            // conversion fails later.
            LocalFileAccess.RememberDerived(new[] { rvtPath, cachedPath });
            // Either destination counts as already linked. An IFC converted earlier into the cache
            // is therefore not linked again once its own folder can be written.
            var existing = FindLinkType(doc, rvtPath) ?? FindLinkType(doc, cachedPath);
            if (existing != null)
                return Refused(sw, warnings, "already_linked",
                    "'" + File.Name + "' is already linked in this model (link type " + existing.Id.GetValue() + "). manage_links lists and reloads it.");

            var placementMode = ToPlacement(placement);
            // The conversion route and the importer's report file.
            var rvtName = Path.GetFileName(rvtPath);
            string importerError;
            // IsAvailable picks the conversion route: the importer when it is available, else
            // OpenIFCDocument. importerError holds the reason it is unavailable and is shown only
            // in a warning.
            var usingImporter = IfcReferenceImporter.IsAvailable(out importerError);
            var method = (usingImporter ? "NewProjectDocument + Revit.IFC.Import Importer.CreateImporter + ReferenceIFC (Open, Reference)" : "OpenIFCDocument (Open, Reference)")
                + " + SaveAs + RevitLinkType.CreateFromIFC + RevitLinkInstance.Create";
            var reportFile = File.Name + ".log.html";
            // The report name appends .log.html to the IFC's name. Comparing its write time before
            // and after conversion shows whether the importer wrote it.
            var reportPath = File.Path + ".log.html";
            // A dry run does not probe the folder. It only checks whether a model already exists
            // beside the IFC, so it does not say which destination a real run will use.
            if (dryRun)
            {
                warnings.Add("Revit converts the IFC into a Revit model, " + rvtName + ", saved beside the IFC on this PC (or in Gardetec's cache on this PC when that folder is read-only), and links that model; the IFC itself is not changed. A large IFC takes minutes.");
                if (usingImporter) warnings.Add("Revit's IFC importer also writes its report, " + reportFile + ", beside the IFC on this PC when that folder is writable, as Insert > Link IFC does.");
                if (System.IO.File.Exists(rvtPath))
                    warnings.Add(rvtName + " already exists beside the IFC on this PC and will be replaced by a fresh conversion.");
                return DryRun(sw, warnings, new Dictionary<string, object>
                {
                    { "action", "link" },
                    { "format", "ifc" },
                    { "method", method },
                    { "file", Describe(File) },
                    { "placement", placement },
                    { "writesFile", rvtName + " beside the IFC on this PC, or in Gardetec's cache when that folder is read-only" }
                });
            }

            // CanWrite probes the IFC's folder with a real file. When the probe fails, the cache
            // folder is created, and every later step uses writePath.
            var beside = CanWrite(Path.GetDirectoryName(File.Path));
            var writePath = beside ? rvtPath : cachedPath;
            if (!beside) Directory.CreateDirectory(Path.GetDirectoryName(cachedPath));
            var place = beside ? "beside the IFC on this PC" : "in Gardetec's cache on this PC (the IFC's folder is read-only)";
            if (System.IO.File.Exists(writePath)) warnings.Add(rvtName + " already existed " + place + " and was replaced by a fresh conversion.");
            if (!usingImporter) warnings.Add("Revit's IFC importer API is not available (" + importerError + "); Revit's OpenIFCDocument converts the IFC instead.");
            // Taken before conversion, so WroteSince can tell a fresh report from an old one.
            var reportBefore = LastWriteUtc(reportPath);

            // From here the converted document is open and unsaved. The finally below closes it
            // after SaveAs, whether the save succeeds or not.
            var converted = usingImporter
                ? ConvertIfcWithImporter(app.Application, warnings, reportPath, reportBefore)
                : ConvertIfc(app.Application);
            // An existing model is not overwritten in place: the conversion is saved to a
            // temporary path and then swapped in; if the swap fails, nothing is linked.
            var replacing = System.IO.File.Exists(writePath);
            // An existing model is never the direct SaveAs target. The fresh conversion goes to
            // IfcBackups.TempPath of it and is swapped in with File.Replace. A model held open
            // elsewhere then makes the swap fail and stays untouched.
            var savePath = replacing ? IfcBackups.TempPath(writePath) : writePath;
            try
            {
                // Any file already at the temporary path is removed first, so SaveAs writes a
                // fresh one.
                if (replacing) DeleteQuietly(savePath);
                // MaximumBackups 1 limits Revit to one numbered backup of the saved model.
                // ExistingBackups below reports such backups.
                converted.SaveAs(savePath, new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1 });
            }
            finally
            {
                // The converted document is closed whether or not the save succeeded.
                try { converted.Close(false); }
                catch (Exception ex) { warnings.Add("The converted IFC document did not close cleanly: " + ex.Message); }
            }
            if (replacing)
            {
                try
                {
                    // With no backup path, File.Replace moves the temporary file over the existing
                    // model. On failure the temporary file is deleted and nothing is linked.
                    System.IO.File.Replace(savePath, writePath, null);
                }
                catch (Exception ex)
                {
                    DeleteQuietly(savePath);
                    throw new InvalidOperationException(rvtName + " " + place + " could not be replaced with the fresh conversion (" + ex.Message.Trim().TrimEnd('.')
                        + "). It may be open or linked in another Revit session; close it there and link again. Nothing was linked.");
                }
            }

            // Backups are listed after the save, so the report shows what the save left behind.
            // capBytes is their total size, which IfcBackups.Note may turn into a warning.
            var backups = ExistingBackups(writePath, out var capBytes);
            var capWarning = IfcBackups.Note(backups, capBytes, place);
            if (capWarning != null) warnings.Add(capWarning);
            if (WroteSince(reportPath, reportBefore))
                warnings.Add("Revit's IFC importer wrote its report, " + reportFile + ", beside the IFC on this PC.");

            // The link transaction opens only after conversion and save, so a conversion failure
            // never changes the active document. A failed link leaves the converted model on disk,
            // as the warning says.
            using (var tx = new Transaction(doc, TxnName))
            {
                tx.Start();
                txnStarted = true;
                try
                {
                    // Link the saved conversion against its IFC source.
                    var typeId = CheckLoaded(RevitLinkType.CreateFromIFC(doc, File.Path, writePath, false, new RevitLinkOptions(false)));
                    // Placement is origin or shared here, as for a Revit model link.
                    var instanceId = RevitLinkInstance.Create(doc, typeId, placementMode).Id;
                    if (tx.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit rolled the change back while committing; nothing was added.");
                    var result = LinkedModel(sw, warnings, "ifc_link", typeId, instanceId, placement, rvtName + " " + place);
                    // ifcBackups lists the backup names found beside the written model, or an
                    // empty list.
                    result["ifcBackups"] = backups;
                    return result;
                }
                catch (Exception)
                {
                    if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                    warnings.Add("The link was rolled back; " + rvtName + " stays " + place + ".");
                    throw;
                }
            }
        }

        /// <summary>
        /// Earlier backups of the converted model in its folder and the bytes they take;
        /// an empty list when the folder cannot be listed.
        /// </summary>
        private static List<string> ExistingBackups(string rvtPath, out long totalBytes)
        {
            totalBytes = 0;
            try
            {
                var dir = Path.GetDirectoryName(rvtPath);
                // The pattern is the name without its last extension, a wildcard, then that
                // extension. For example, x.ifc.RVT gives x.ifc.*.RVT, and IfcBackups.Backups
                // picks the backups from the matches.
                var pattern = Path.GetFileNameWithoutExtension(rvtPath) + ".*" + Path.GetExtension(rvtPath);
                var backups = IfcBackups.Backups(rvtPath, Directory.GetFiles(dir, pattern));
                foreach (var backup in backups)
                {
                    // A file that vanishes or cannot be read is left out of the total instead of
                    // failing the listing.
                    try { totalBytes += new FileInfo(Path.Combine(dir, backup)).Length; }
                    catch (Exception) { }
                }
                return backups;
            }
            catch (Exception) { return new List<string>(); }
        }

        private static void DeleteQuietly(string path)
        {
            try
            {
                // Errors are ignored; both callers use this for cleanup where a leftover file does
                // not stop the request.
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Converts through Revit's IFC importer into a new project document started from the default
        /// IFC template, else the default project template, else a bare metric document.
        /// </summary>
        private Document ConvertIfcWithImporter(Autodesk.Revit.ApplicationServices.Application revit, ScrubbedWarnings warnings, string logPath, DateTime? logBefore)
        {
            // UsableTemplate returns a path only when the setting is non-blank and the file
            // exists. A missing IFC template therefore falls back to the project template, then to
            // a bare metric document.
            var templatePath = UsableTemplate(() => revit.DefaultIFCProjectTemplate) ?? UsableTemplate(() => revit.DefaultProjectTemplate);
            var via = templatePath != null ? "'" + Path.GetFileName(templatePath) + "'" : "none (metric, no template)";
            Document converted;
            try
            {
                converted = templatePath != null ? revit.NewProjectDocument(templatePath) : revit.NewProjectDocument(UnitSystem.Metric);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Revit could not start the converted model from template " + via + " (" + ex.Message.Trim().TrimEnd('.')
                    + "). Check the project templates in Options > File Locations.");
            }
            // A null document is an error, since the steps below import into it.
            if (converted == null)
                throw new InvalidOperationException("Revit returned no document for the converted model.");
            try
            {
                // If the importer fails, the half-built document is closed without saving before
                // the error is thrown. The error mentions the report only when it was written
                // during this conversion.
                IfcReferenceImporter.ImportInto(converted, File.Path);
            }
            catch (Exception ex)
            {
                try { converted.Close(false); }
                catch (Exception) { }
                var report = WroteSince(logPath, logBefore) ? "Its report, " + File.Name + ".log.html, beside the IFC says more; " : "";
                throw new InvalidOperationException("Revit's IFC importer could not convert '" + File.Name + "' (" + ex.Message.Trim().TrimEnd('.')
                    + "). Template used: " + via + ". " + report + "inspect_local_file still describes the file, and Insert > Link IFC is the manual route.");
            }
            // On success the caller owns the open document and must save and close it, as LinkIfc
            // does.
            warnings.Add("Converted with template " + via + ".");
            return converted;
        }

        private static DateTime? LastWriteUtc(string path)
        {
            // Null when the file is absent or its time cannot be read.
            try { return System.IO.File.Exists(path) ? System.IO.File.GetLastWriteTimeUtc(path) : (DateTime?)null; }
            catch (Exception) { return (DateTime?)null; }
        }

        private static bool WroteSince(string path, DateTime? before)
        {
            var after = LastWriteUtc(path);
            // True only when the file now exists and its write time differs from before. A report
            // that did not exist before counts as written once it exists.
            return after.HasValue && after != before;
        }

        private static string UsableTemplate(Func<string> read)
        {
            try
            {
                // The setting is read through a delegate, so a throwing property gives null like a
                // blank or missing one.
                var path = read();
                if (string.IsNullOrWhiteSpace(path)) return null;
                path = path.Trim();
                return System.IO.File.Exists(path) ? path : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>The options OpenIFCDocument converts with: open the IFC as a reference model.</summary>
        internal static IFCImportOptions ConversionOptions()
        {
            return new IFCImportOptions { Action = IFCImportAction.Open, Intent = IFCImportIntent.Reference };
        }

        private Document ConvertIfc(Autodesk.Revit.ApplicationServices.Application revit)
        {
            // The template settings are described here only to explain a failure. They do not
            // change how OpenIFCDocument runs.
            var defaultIfc = TemplateState(() => revit.DefaultIFCProjectTemplate);
            var defaultProject = TemplateState(() => revit.DefaultProjectTemplate);
            Document converted;
            try
            {
                // Uses ConversionOptions: the IFC is opened as a reference model.
                converted = revit.OpenIFCDocument(File.Path, ConversionOptions());
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Revit could not convert '" + File.Name + "' into a Revit model (" + ex.Message.Trim().TrimEnd('.')
                    + "). Revit builds the converted model from its default project template (Options > File Locations): IFC template " + defaultIfc
                    + ", project template " + defaultProject + ". inspect_local_file still describes the file, and Insert > Link IFC is the manual route.");
            }
            // A null document is an error, since LinkIfc saves and closes it.
            if (converted == null)
                throw new InvalidOperationException("Revit returned no document converting '" + File.Name + "'.");
            return converted;
        }

        private static string TemplateState(Func<string> read)
        {
            // Returns a short text for messages: unreadable, not set, set but not a usable path,
            // the quoted file name, or that name followed by (missing). For example, a setting
            // pointing at an absent file gives 'x.rte' (missing).
            string raw;
            try { raw = read(); }
            catch (Exception) { return "unreadable"; }
            if (string.IsNullOrWhiteSpace(raw)) return "not set";
            string name;
            try { name = Path.GetFileName(raw.Trim()); }
            catch (Exception) { return "set but not a usable path"; }
            bool exists;
            try { exists = System.IO.File.Exists(raw.Trim()); }
            catch (Exception) { exists = false; }
            return "'" + name + "'" + (exists ? "" : " (missing)");
        }

        private static string CachedModelPath(string ifcPath)
        {
            // A hash of the full source path keeps same-named IFCs from different folders apart;
            // the first 16 hex digits are plenty for a local cache.
            string hash;
            using (var sha = SHA256.Create())
            {
                // The path is made full and lower-cased before hashing, so different spellings of
                // one path share a cache folder. Only the first 8 bytes of the SHA-256 digest are
                // used.
                hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(ifcPath).ToLowerInvariant())), 0, 8)
                    .Replace("-", "").ToLowerInvariant();
            }
            // The cache lies under the user's local application data. Its folder ends in the hash,
            // and the file takes the IFC's name plus .RVT, the same name the beside-the-IFC copy
            // gets.
            var dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "Gardetec", "ifc-links", hash);
            return Path.Combine(dir, Path.GetFileName(ifcPath) + ".RVT");
        }

        /// <summary>Whether a file can be created and removed in the folder (a probe file beats trusting permission bits).</summary>
        private static bool CanWrite(string folder)
        {
            // An empty folder name, as for a path with no directory, counts as not writable.
            if (string.IsNullOrEmpty(folder)) return false;
            // The random name keeps concurrent probes from colliding. CreateNew fails rather than
            // overwriting, and DeleteOnClose removes the probe when the stream is disposed.
            var probe = Path.Combine(folder, ".gardetec-write-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>The loaded link type's id; throws when Revit did not load the link.</summary>
        private static ElementId CheckLoaded(LinkLoadResult loaded)
        {
            if (loaded == null) throw new InvalidOperationException("Revit returned no link result.");
            // A failing load code and a missing element id both throw. The message carries the
            // LoadResult value.
            if (!LinkLoadResult.IsCodeSuccess(loaded.LoadResult) || loaded.ElementId == null || loaded.ElementId == ElementId.InvalidElementId)
                throw new InvalidOperationException("Revit did not load the link: " + loaded.LoadResult + ".");
            return loaded.ElementId;
        }

        /// <summary>
        /// Shared success result for rvt and ifc links. It stops the stopwatch, and elementIds
        /// lists the instance id before the type id.
        /// </summary>
        private Dictionary<string, object> LinkedModel(Stopwatch sw, ScrubbedWarnings warnings, string kind,
            ElementId typeId, ElementId instanceId, string placement, string writtenFile)
        {
            sw.Stop();
            var result = new Dictionary<string, object>
            {
                { "ok", true },
                { "txn", TxnName },
                { "ms", sw.ElapsedMilliseconds },
                { "warnings", warnings },
                { "elementIds", new List<string> { instanceId.GetValue().ToString(), typeId.GetValue().ToString() } },
                { "kind", kind },
                { "instanceId", instanceId.GetValue() },
                { "typeId", typeId.GetValue() },
                { "file", Describe(File) },
                { "placement", placement },
                { "next", "get_linked_elements with linkId " + instanceId.GetValue() + " reads what is inside it." }
            };
            // wroteFile is added only for an IFC link. It names the converted model and where it
            // was saved, without a path.
            if (writtenFile != null) result["wroteFile"] = writtenFile;
            return result;
        }

        /// <summary>The existing link type, if this model already links the file (`RevitLinkType`, IFC conversions included).</summary>
        private static RevitLinkType FindLinkType(Document doc, string path)
        {
            // Each link type's external reference is turned into a user-visible path and compared.
            // A type whose reference cannot be read is skipped.
            foreach (RevitLinkType type in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>())
            {
                try
                {
                    var reference = type.GetExternalFileReference();
                    if (reference == null) continue;
                    // Each link type's absolute path is compared with the given one.
                    if (SamePath(ModelPathUtils.ConvertModelPathToUserVisiblePath(reference.GetAbsolutePath()), path)) return type;
                }
                catch (Exception) { }
            }
            // Null when no link type refers to the path.
            return null;
        }

        /// <summary>Case-insensitive path equality on normalized full paths.</summary>
        private static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try
            {
                // GetFullPath resolves relative segments such as .. before comparing. If either
                // path is malformed, the raw strings are compared instead.
                return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static ImportPlacement ToPlacement(string placement)
        {
            // Anything other than center or shared maps to Origin. Execute has already limited
            // placement to origin, center and shared.
            switch (placement)
            {
                case "center": return ImportPlacement.Centered;
                case "shared": return ImportPlacement.Shared;
                default: return ImportPlacement.Origin;
            }
        }

        // ------------------------------------------------------------------
        // Target view and level
        // ------------------------------------------------------------------

        /// <summary>
        /// Resolve the view the file is placed through: `viewId` (wins, and the level is the view's),
        /// else `levelId` -> that level's plan, else the active view. Views that cannot take a link or
        /// import are refused.
        /// </summary>
        private static View ResolveView(Document doc, LinkLocalFileInfo request, ScrubbedWarnings warnings)
        {
            View view;
            if (!string.IsNullOrWhiteSpace(request.ViewId))
            {
                // ParseId throws for a non-numeric id. An id that is a number but not a View is
                // refused separately.
                view = doc.GetElement(ElementIdCompat.New(ParseId(request.ViewId, "viewId"))) as View;
                if (view == null) throw new ArgumentException("viewId " + request.ViewId + " is not a view in this document.");
                if (!string.IsNullOrWhiteSpace(request.LevelId))
                    warnings.Add("viewId was given, so levelId is not used; the view sets the level.");
            }
            else if (!string.IsNullOrWhiteSpace(request.LevelId))
            {
                var level = doc.GetElement(ElementIdCompat.New(ParseId(request.LevelId, "levelId"))) as Level;
                if (level == null) throw new ArgumentException("levelId " + request.LevelId + " is not a level in this document.");
                // PlanOfLevel picks the plan view through which the file is placed. The level
                // itself is later chosen from that view's GenLevel.
                view = PlanOfLevel(doc, level);
                if (view == null)
                    throw new ArgumentException("Level '" + level.Name + "' has no plan view to place the file through; create one (create_view) or pass viewId.");
            }
            else
            {
                view = doc.ActiveView;
                if (view == null) throw new InvalidOperationException("There is no active view; pass viewId or levelId.");
            }

            // Every resolved view is checked, the active one included. The message names the view
            // and its type.
            var unusable = WhyNotUsable(view);
            if (unusable != null)
                throw new ArgumentException(unusable + " Pass viewId or levelId of a plan, section, elevation or 3D view.");
            return view;
        }

        /// <summary>
        /// Plan of the level: the active view when it is one of them, else a floor plan, then a ceiling
        /// plan, then a structural plan, else any printable plan of that level.
        /// </summary>
        private static View PlanOfLevel(Document doc, Level level)
        {
            // Only non-template, printable plans generated from this level qualify, matching the
            // printability WhyNotUsable requires.
            var plans = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(v => !v.IsTemplate && v.GenLevel != null && v.GenLevel.Id == level.Id && v.CanBePrinted)
                .ToList();
            var active = doc.ActiveView as ViewPlan;
            // The active view wins when it qualifies, so someone already in that level's plan
            // keeps it.
            if (active != null && plans.Any(p => p.Id == active.Id)) return active;
            // EngineeringPlan is the structural plan type. The last fallback takes any remaining
            // plan of the level.
            return plans.FirstOrDefault(p => p.ViewType == ViewType.FloorPlan)
                ?? plans.FirstOrDefault(p => p.ViewType == ViewType.CeilingPlan)
                ?? plans.FirstOrDefault(p => p.ViewType == ViewType.EngineeringPlan)
                ?? plans.FirstOrDefault();
        }

        /// <summary>Why a view cannot take a link or import, or null when it can.</summary>
        private static string WhyNotUsable(View view)
        {
            // Templates are refused first; then view types with no model or sheet space; then
            // schedules; then anything not printable.
            if (view.IsTemplate) return "View '" + view.Name + "' is a view template.";
            switch (view.ViewType)
            {
                case ViewType.Undefined:
                case ViewType.Schedule:
                case ViewType.ProjectBrowser:
                case ViewType.Report:
                case ViewType.SystemBrowser:
                case ViewType.CostReport:
                case ViewType.LoadsReport:
                case ViewType.ColumnSchedule:
                case ViewType.PanelSchedule:
                case ViewType.Walkthrough:
                case ViewType.Rendering:
                case ViewType.Internal:
                    return "View '" + view.Name + "' (" + view.ViewType + ") cannot take a linked or imported file.";
            }
            if (view is ViewSchedule) return "View '" + view.Name + "' is a schedule.";
            // Revit requires a printable view for an import; only a view that passes every check
            // returns null.
            if (!view.CanBePrinted) return "View '" + view.Name + "' is not printable, which Revit requires for an import.";
            return null;
        }

        /// <summary>Drafting views, sheets and legends: views that show no model geometry.</summary>
        private static bool IsTwoDOnly(View view)
        {
            // True means only a dwg, dxf or dgn may be placed, and it is placed view-specific.
            return view is ViewDrafting || view is ViewSheet || view.ViewType == ViewType.Legend;
        }

        private static long ParseId(string text, string name)
        {
            long parsed;
            // Null is read as empty and fails to parse. Surrounding spaces are allowed, so " 312 "
            // parses to 312.
            if (!long.TryParse((text ?? "").Trim(), out parsed))
                throw new ArgumentException(name + " '" + text + "' is not a number.");
            return parsed;
        }

        // ------------------------------------------------------------------
        // Results and the file's own identity
        // ------------------------------------------------------------------

        private static Dictionary<string, object> DescribeView(View view)
        {
            // Identifies the view by id, name and type, for both the plan and the result.
            return new Dictionary<string, object>
            {
                { "id", view.Id.GetValue() },
                { "name", view.Name },
                { "viewType", view.ViewType.ToString() }
            };
        }

        private static Dictionary<string, object> Describe(LocalFile file)
        {
            // The file is described by reference id, name, extension and size; there is no path
            // field.
            return new Dictionary<string, object>
            {
                { "fileRefId", file.FileRefId },
                { "name", file.Name },
                { "ext", file.Ext },
                { "bytes", file.Bytes }
            };
        }

        /// <summary>
        /// txn is null and dryRun is true, so a caller can tell a plan from a change.
        /// </summary>
        private static Dictionary<string, object> DryRun(Stopwatch sw, ScrubbedWarnings warnings, Dictionary<string, object> plan)
        {
            sw.Stop();
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "dryRun", true },
                { "txn", null },
                { "ms", sw.ElapsedMilliseconds },
                { "warnings", warnings },
                { "plan", plan }
            };
        }

        /// <summary>
        /// ok false with a refused code marks a deliberate refusal. A thrown error has no refused
        /// key. The message is scrubbed like an error.
        /// </summary>
        private Dictionary<string, object> Refused(Stopwatch sw, ScrubbedWarnings warnings, string code, string message)
        {
            sw.Stop();
            return new Dictionary<string, object>
            {
                { "ok", false },
                { "refused", code },
                { "error", Scrub(message) },
                { "txn", null },
                { "ms", sw.ElapsedMilliseconds },
                { "warnings", warnings }
            };
        }

        /// <summary>
        /// Returns false on timeout, which defaults to 10 seconds. Execute may still be running and
        /// will store Result later.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000) { return _resetEvent.WaitOne(timeoutMilliseconds); }

        public string GetName() { return "Link Local File"; }
    }
}
