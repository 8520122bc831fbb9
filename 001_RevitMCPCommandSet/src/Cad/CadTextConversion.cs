/*
 * Converts the text in the DWG/DXF file behind a Revit CAD import into Revit text notes, in two
 * calls. Preview parses the source file with CadTextReader and keeps only texts on layers visible
 * in the plan view. It stores the result in one static pending slot under a random token. Convert
 * must get that token within ten minutes. It consumes the slot and checks the view, source path,
 * SHA-256 hash, transform, layer visibility and units again. Then, in one transaction, it creates
 * a text type for each distinct paper height and a note for each text, and groups the notes.
 */
using System; using System.IO; using System.Linq; using System.Collections.Generic; using System.Security.Cryptography; using Autodesk.Revit.DB; using RevitMCPCommandSet.Utils;
namespace RevitMCPCommandSet.Cad{
public static class CadTextConversion{
/// <summary>
/// Holds all that Convert needs to check the preview again and replay it: token and expiry,
/// document, view id and scale, the import's UniqueId, source path and hash, the snapshot string,
/// the parsed document, the filtered texts and the feet-per-CAD-unit factor.
/// </summary>
sealed class PreviewState{public Guid Token;public DateTime Expires;public Document Document;public ElementId ViewId;public int ViewScale;public string ImportId,Path,Hash,Snapshot;public CadTextDocument Cad;public System.Collections.Generic.List<CadTextItem> Texts;public double Units;}
/// <summary>
/// Only one preview can be pending at a time. Preview clears the slot first and Convert clears it
/// before its other checks, so a token works at most once.
/// </summary>
static PreviewState pending;
public static object Preview(Document doc,int importId,Func<bool> cancelled,ViewPlan targetView=null){
// The slot is cleared before validation, so a preview that fails or is cancelled also invalidates
// any earlier token.
Check(cancelled); pending=null; ViewPlan view=Plan(doc,targetView);
var import=doc.GetElement(new ElementId(importId)) as ImportInstance; ValidateImport(import,view);
// Hash is taken before parsing and again after it, so a file that changes during the read is
// rejected. Hash also enforces the 50 MB limit.
string path=Source(doc,import); var hash=Hash(path);
// The reader reports its failures as InvalidDataException; here they become CadTextException, so
// callers deal with one exception type.
CadTextDocument cad;try{cad=CadTextReader.Read(path);}catch(InvalidDataException){throw new CadTextException("CAD text could not be read safely: malformed, unsupported or over-limit file. No text was imported.");} Check(cancelled); if(Hash(path)!=hash)throw new CadTextException("CAD source changed while reading. Preview again.");
// units is feet per CAD unit as Revit applies it. A mismatch of more than one part in a million
// with the header factor only adds a warning. Example: a millimetre header (about 0.00328 ft)
// against a metre import (about 3.28 ft) gives a ratio of 1000.
double units=ImportUnits(import); if(cad.UnitToFeet>0 && Math.Abs(units/cad.UnitToFeet-1)>1e-6)cad.Warnings.Add("Revit import units/scale override the CAD header units; Revit placement is used.");
var layers=Layers(import,view);
// Each text's own layer and every layer of an enclosing insert must exist as an import
// subcategory, or visibility cannot be judged and the whole preview fails.
if(cad.Texts.Any(x=>!layers.ContainsKey(x.Layer)||x.ContainerLayers.Any(parent=>!layers.ContainsKey(parent))))throw new CadTextException("A CAD text layer could not be matched to Revit. Reload the CAD source and preview again.");
// A text is kept only when its layer and all container layers are visible in the view; the crop
// region is not considered.
var texts=cad.Texts.Where(x=>!view.GetCategoryHidden(layers[x.Layer].Id)&&x.ContainerLayers.All(parent=>!view.GetCategoryHidden(layers[parent].Id))).ToList(); if(texts.Count==0)throw new CadTextException("No supported text exists on visible CAD layers.");
// Each distinct rounded paper height becomes its own duplicated text type in Convert, so this caps
// type creation at 128. PaperHeight also throws for any out-of-range size.
if(texts.Select(x=>PaperHeight(x,units,import.GetTotalTransform().Scale,view.Scale)).Distinct().Count()>128)throw new CadTextException("CAD text requires more than 128 text sizes; simplify text styles first.");
cad.Warnings.Add("Original CAD layers remain visible because the loaded link cannot be verified against its source file.");
// The snapshot captures the transform and the hidden state of each layer, so one string comparison
// in Convert detects any change.
var state=new PreviewState{Token=Guid.NewGuid(),Expires=DateTime.UtcNow.AddMinutes(10),Document=doc,ViewId=view.Id,ViewScale=view.Scale,ImportId=import.UniqueId,Path=path,Hash=hash,Snapshot=Snapshot(import,view,layers),Cad=cad,Texts=texts,Units=units};pending=state;
// Up to five sample texts are returned, each cut to 120 characters.
return new{success=true,token=state.Token.ToString("D"),expiresUtc=state.Expires,textCount=texts.Count,layerCount=texts.Select(x=>x.Layer).Distinct().Count(),deletedLayers=new string[0],warnings=cad.Warnings,fontPolicy="All supported text on visible CAD layers, including outside the view crop. Fonts, formatting and baseline alignment are approximate; the default Revit text font is used.",samples=texts.Take(5).Select(x=>new{layer=x.Layer,preview=x.Text.Substring(0,Math.Min(120,x.Text.Length))}).ToArray()};
}
public static object Convert(Document doc,Guid token,bool hideOriginal,Func<bool> cancelled,ViewPlan targetView=null){
// The token is checked and the slot cleared before anything else, so a second Convert with the
// same token fails even if the first one threw.
var state=pending; if(state==null||state.Token!=token)throw new CadTextException("Preview token is invalid or already consumed. Preview again."); pending=null;
Check(cancelled); var view=Plan(doc,targetView);
// Document, view and scale must match the preview, because paper heights and widths depend on the
// view scale.
if(DateTime.UtcNow>state.Expires||!doc.Equals(state.Document)||!view.Id.Equals(state.ViewId)||view.Scale!=state.ViewScale)throw new CadTextException("Preview expired or document/view changed. Preview again.");
// The import is looked up again by UniqueId and revalidated, since it may have been deleted,
// hidden or reassigned since the preview.
var import=doc.GetElement(state.ImportId) as ImportInstance; ValidateImport(import,view);
var layers=Layers(import,view);
// Any drift aborts before the transaction starts: a different path, changed file bytes, a changed
// transform or layer visibility, or units off by more than one part in a billion.
if(Source(doc,import)!=state.Path||Hash(state.Path)!=state.Hash||Snapshot(import,view,layers)!=state.Snapshot||Math.Abs(ImportUnits(import)/state.Units-1)>1e-9)
throw new CadTextException("CAD source, transform, units or visibility changed. Preview again.");
// sizes maps each paper height to the type created for it in this run, so notes of equal height
// share one type.
var t=import.GetTotalTransform(); var ids=new List<ElementId>(); var sizes=new Dictionary<double,ElementId>();
var baseType=doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType; if(baseType==null)throw new CadTextException("No default Revit text type is available.");
// FailClosed turns any failure message raised during the transaction into a rollback, so the
// conversion lands either completely or not at all.
using(Transaction tx=new Transaction(doc,"Luma: convert CAD text to grouped Revit notes")){tx.Start();var fo=tx.GetFailureHandlingOptions().SetFailuresPreprocessor(new FailClosed()).SetClearAfterRollback(true);tx.SetFailureHandlingOptions(fo);try{
// Cancellation is checked for each text; the throw reaches the catch and rolls back everything
// created so far. Each new type gets a random name so it cannot clash with an existing one.
foreach(var item in state.Texts){Check(cancelled);double h=PaperHeight(item,state.Units,t.Scale,view.Scale);ElementId type;if(!sizes.TryGetValue(h,out type)){var tt=(TextNoteType)baseType.Duplicate("Luma CAD "+Guid.NewGuid().ToString("N"));if(!tt.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(h))throw new CadTextException("Revit rejected the CAD text size.");type=tt.Id;sizes.Add(h,type);}
// CAD coordinates times units give feet; the import transform places them in the model, and Z is
// replaced by the level elevation. The CAD angle becomes a direction vector and goes through the
// transform, so the import's rotation is added to it.
var origin=t.OfPoint(new XYZ(item.X*state.Units,item.Y*state.Units,item.Z*state.Units));origin=new XYZ(origin.X,origin.Y,view.GenLevel.Elevation);var right=t.OfVector(new XYZ(Math.Cos(item.Rotation),Math.Sin(item.Rotation),0));
// The reader's alignment codes 0 to 2 are cast straight to Revit's alignment enums.
// KeepRotatedTextReadable is off, so the CAD angle is kept even when the text reads upside down.
var options=new TextNoteOptions(type){Rotation=Math.Atan2(right.Y,right.X),HorizontalAlignment=(HorizontalTextAlignment)item.HorizontalAlignment,VerticalAlignment=(VerticalTextAlignment)item.VerticalAlignment,KeepRotatedTextReadable=false};
// Width is converted like height. Example: 2000 mm at 0.0032808 ft/mm, scale 1, 1:100 gives
// 6.5617/100, about 0.0656 ft. Single-line TEXT has width 0.
TextNote note;double w=item.Width*state.Units*t.Scale/view.Scale;
// A positive width is clamped to the range Revit allows for the type and gives a wrapping note;
// width 0 gives an unwrapped note.
if(w>0){w=Math.Max(TextElement.GetMinimumAllowedWidth(doc,type),Math.Min(TextElement.GetMaximumAllowedWidth(doc,type),w));note=TextNote.Create(doc,view.Id,origin,w,item.Text,options);}else note=TextNote.Create(doc,view.Id,origin,item.Text,options);ids.Add(note.Id);}
// The notes are grouped into a single element. A commit that does not report Committed throws, and
// the caller gets no result object.
Check(cancelled);var group=doc.Create.NewGroup(ids).Id;Check(cancelled);if(tx.Commit()!=TransactionStatus.Committed)throw new CadTextException("Revit did not commit the conversion.");return new{success=true,groupId=group.GetValue(),textCount=ids.Count,deletedLayers=new string[0],warnings=state.Cad.Warnings,fontPolicy="Default Revit text font; formatting and baseline alignment are approximate. Undo once to revert."};
}catch{if(tx.GetStatus()==TransactionStatus.Started)tx.RollBack();throw;}}
}
/// <summary>
/// Any failure message, warning or error alike, gives ProceedWithRollBack.
/// </summary>
sealed class FailClosed:IFailuresPreprocessor{public FailureProcessingResult PreprocessFailures(FailuresAccessor failures){return failures.GetFailureMessages().Count>0?FailureProcessingResult.ProceedWithRollBack:FailureProcessingResult.Continue;}}
/// <summary>
/// A null cancellation callback counts as cancelled, so callers must always supply one.
/// </summary>
static void Check(Func<bool> cancelled){if(cancelled==null||cancelled())throw new OperationCanceledException("CAD conversion cancelled.");}
/// <summary>
/// Takes the given view or the active view. It must be a non-template plan of this document with a
/// level and a positive scale, since note elevation and paper sizing depend on them.
/// </summary>
static ViewPlan Plan(Document doc,ViewPlan targetView){var v=targetView??doc.ActiveView as ViewPlan; if(v==null||!v.Document.Equals(doc)||v.IsTemplate||v.GenLevel==null||v.Scale<=0)throw new CadTextException("Open a floor or ceiling plan before converting CAD text.");
if(v.IsTemporaryHideIsolateActive())throw new CadTextException("Reset temporary hide/isolate before previewing CAD text.");return v;}
/// <summary>
/// The import must be visible both as an element and through its category, and a view-specific
/// import must belong to this view.
/// </summary>
static void ValidateImport(ImportInstance import,View view){if(import==null||!import.IsValidObject||import.Category==null||import.IsHidden(view)||view.GetCategoryHidden(import.Category.Id))
throw new CadTextException("Choose a visible CAD import in the active view.");if(import.ViewSpecific&&!import.OwnerViewId.Equals(view.Id))throw new CadTextException("CAD import belongs to another view.");
// Only rotation about vertical Z with positive uniform scale is accepted, so CAD text maps by
// rotation, scale and translation alone.
var t=import.GetTotalTransform();if(!t.IsConformal||t.HasReflection||Math.Abs(t.BasisZ.Normalize().Z-1)>1e-8||!Finite(t.Scale)||t.Scale<=0)throw new CadTextException("Tilted, mirrored or nonuniform CAD imports are not supported.");}
/// <summary>
/// Resolves the link type's external file reference to a local absolute path; only the file Revit
/// itself references is read, never a supplied path.
/// </summary>
static string Source(Document doc,ImportInstance import){var type=doc.GetElement(import.GetTypeId()) as CADLinkType;ExternalFileReference r;
try{r=type==null?null:ExternalFileUtils.GetExternalFileReference(doc,type.Id);}catch(Autodesk.Revit.Exceptions.ArgumentException){throw new CadTextException("Original CAD source is unavailable. Relink the original DWG/DXF in Revit and preview again.");}
string user=r==null?null:ModelPathUtils.ConvertModelPathToUserVisiblePath(r.GetAbsolutePath());
if(string.IsNullOrWhiteSpace(user)||!File.Exists(user))throw new CadTextException("Original CAD source is unavailable. Restore or relink the original DWG/DXF in Revit, then preview again. AI-supplied file paths are not accepted.");
return Path.GetFullPath(user);}
/// <summary>
/// Keys are subcategory names compared without regard to case; Add throws if two names differ only
/// by case.
/// </summary>
static Dictionary<string,Category> Layers(ImportInstance import,View view){var d=new Dictionary<string,Category>(StringComparer.OrdinalIgnoreCase);foreach(Category c in import.Category.SubCategories)d.Add(c.Name,c);return d;}
/// <summary>
/// Joins the twelve transform components, round-trip formatted in invariant culture, with
/// name:hidden pairs sorted ordinally. The string is therefore stable, and any change to the
/// transform or layer visibility alters it.
/// </summary>
static string Snapshot(ImportInstance import,View view,Dictionary<string,Category> layers){var t=import.GetTotalTransform();return string.Join("|",new[]{t.Origin.X,t.Origin.Y,t.Origin.Z,t.BasisX.X,t.BasisX.Y,t.BasisX.Z,t.BasisY.X,t.BasisY.Y,t.BasisY.Z,t.BasisZ.X,t.BasisZ.Y,t.BasisZ.Z}.Select(x=>x.ToString("R",System.Globalization.CultureInfo.InvariantCulture)))+string.Join("|",layers.OrderBy(x=>x.Key,StringComparer.Ordinal).Select(x=>x.Key+":"+view.GetCategoryHidden(x.Value.Id).ToString()));}
/// <summary>
/// Model height in feet divided by view scale gives the printed height, rounded to 8 places so
/// near-equal sizes share a type. Example: 250 mm, 0.0032808 ft/mm, scale 1, 1:50 gives 0.8202/50 =
/// 0.016404 ft. The valid range is 1e-5 to 1 ft.
/// </summary>
static double PaperHeight(CadTextItem text,double units,double scale,int viewScale){double h=Math.Round(text.Height*units*scale/viewScale,8);if(!Finite(h)||h<1e-5||h>1)throw new CadTextException("CAD text size is outside supported Revit paper sizes.");return h;}
static bool Finite(double x){return !double.IsNaN(x)&&!double.IsInfinity(x);}
/// <summary>
/// Returns the hex SHA-256 of the whole file, read-only with read sharing. Files over 52,428,800
/// bytes are refused before hashing.
/// </summary>
static string Hash(string path){using(var f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){if(f.Length>52428800L)throw new CadTextException("CAD source exceeds 50 MB.");using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(f));}}
/// <summary>
/// Feet per CAD unit is the import base factor times one of six standard units, with parameters
/// read from the type when present and otherwise from the instance. The unit's display string is
/// lower-cased for matching.
/// </summary>
static double ImportUnits(ImportInstance import){var type=import.Document.GetElement(import.GetTypeId());var unit=type?.get_Parameter(BuiltInParameter.LINEAR_UNIT)??import.get_Parameter(BuiltInParameter.LINEAR_UNIT);var scale=type?.get_Parameter(BuiltInParameter.IMPORT_BASE_FACTOR)??import.get_Parameter(BuiltInParameter.IMPORT_BASE_FACTOR);double factor=scale==null?double.NaN:scale.AsDouble();if(!Finite(factor)||factor<=0)throw new CadTextException("CAD import scale cannot be resolved safely.");string label=unit?.AsValueString()?.Trim().ToLowerInvariant();
// A match is by English unit name or by Revit's label. Example: "millimeters" with factor 1 gives
// about 0.0032808. A null or unrecognised label throws rather than guessing.
var units=new[]{UnitTypeId.Meters,UnitTypeId.Millimeters,UnitTypeId.Centimeters,UnitTypeId.Decimeters,UnitTypeId.Feet,UnitTypeId.Inches};var names=new[]{new[]{"meter","meters","metre","metres"},new[]{"millimeter","millimeters","millimetre","millimetres"},new[]{"centimeter","centimeters","centimetre","centimetres"},new[]{"decimeter","decimeters","decimetre","decimetres"},new[]{"foot","feet"},new[]{"inch","inches"}};for(int i=0;i<units.Length;i++){if(names[i].Contains(label)||string.Equals(LabelUtils.GetLabelForUnit(units[i]),label,StringComparison.OrdinalIgnoreCase))return UnitUtils.ConvertToInternalUnits(1,units[i])*factor;}throw new CadTextException("Revit import units could not be resolved safely. Set explicit standard import units and preview again.");}
}
}
