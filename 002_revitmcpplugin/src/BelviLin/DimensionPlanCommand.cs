/*
 * Adds dimension strings to a plan view for straight walls that run along the view's axes, inside
 * the detail lines drawn in the "dimensionit" line style. Run collects linear dimension types,
 * shows the settings dialog and passes the choices to Create. Create checks its inputs, projects
 * all geometry onto the view's right and up axes and resolves wall face references in a
 * transaction it rolls back. It then groups rooms into bands, picks a cut line for each band and
 * splits the rows between the two sides of the plan. After confirmation it deletes this tool's
 * earlier dimensions for the same scope and writes new ones tagged with an extensible-storage
 * ownership record. The local functions share the captured rooms, wall lists, schema and the
 * created counter.
 */
using Autodesk.Revit.Attributes; using Autodesk.Revit.DB; using Autodesk.Revit.DB.Architecture; using Autodesk.Revit.DB.ExtensibleStorage; using Autodesk.Revit.UI; using System; using System.Collections.Generic; using System.Linq;
namespace revit_mcp_plugin.BelviLin {
 [Transaction(TransactionMode.Manual)] public sealed class DimensionPlanCommand : BelviLinCommand {
  /// <summary>
  /// Coordinates are in view axes. Lo and Hi bound the wall along its own run; MinFace and MaxFace
  /// bound its faces across it. Vertical means the wall runs along the view's up direction.
  /// </summary>
  sealed class WallInfo { internal double Lo, Hi, MinFace, MaxFace; internal bool Vertical; internal List<WallDimensionReferences.Plane> Faces; }
  /// <summary>
  /// At is the cross-axis position where a string cuts the walls; Faces holds the references in
  /// ascending order, which become the string's segments.
  /// </summary>
  sealed class Row { internal double At; internal List<WallDimensionReferences.Plane> Faces; }
  /// <summary>
  /// X and Y are the centre and W and H the size of the projected bounding box. SampleZ is the
  /// box's mid-height, used for point-in-room tests.
  /// </summary>
  sealed class RoomInfo { internal Room Room; internal double X,Y,W,H,SampleZ; }
  /// <summary>
  /// The schema GUID is the key that lets later runs find their earlier dimensions; changing it
  /// would orphan them.
  /// </summary>
  static readonly Guid OwnershipId = new Guid("3f650f1b-244f-4bc0-b9fd-25c2184eaf86");
  /// <summary>
  /// A null result from Create means the user declined the confirmation, so no message is shown.
  /// </summary>
  protected override void Run(UIApplication app) { Document doc=app.ActiveUIDocument?.Document ?? throw new ArgumentException("Open a Revit project before running Dimension Plan."); ViewPlan view=doc.ActiveView as ViewPlan; if(view==null || view.GenLevel==null || view.IsTemplate) throw new ArgumentException("Open a floor, area, ceiling or structural plan with an associated level."); var types=new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>().Where(t=>t.StyleType==DimensionStyleType.Linear).OrderBy(t=>t.FamilyName).ThenBy(t=>t.Name).Select(t=>new KeyValuePair<long,string>(RevitCompat.Id(t.Id), t.FamilyName + " : " + t.Name)).ToList(); var dialog=DimensionPlanDialog.Create(view.Name,types,RevitCompat.Id(doc.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType))); ToolUi.Own(dialog,app); if(dialog.ShowDialog()!=true)return; var s=(DimensionSettings)dialog.Tag!; string result=Create(doc,view,(int)s.Reference,s.OffsetMm,s.SpacingMm,s.ShowRoomNames,summary=>ToolUi.Confirm(app,"Dimension Plan",summary,"Create dimensions"),s.DimensionTypeId); if(result!=null)ToolUi.Info(app,"Dimension Plan",result);}
  /// <summary>
  /// The document must not be modifiable, meaning no transaction is open, because Create opens its
  /// own. A dimensionTypeId of -1 selects the project's default linear type.
  /// </summary>
  public static string Create(Document doc,ViewPlan view,int reference,double offsetMm,double spacingMm,bool showRoomNames,Func<string,bool> confirm,long dimensionTypeId=-1){ if(doc==null||doc.IsFamilyDocument||doc.IsReadOnly||doc.IsModifiable) throw new ArgumentException("Open an editable project outside an active transaction."); if(view==null||!view.Document.Equals(doc)||view.GenLevel==null||view.IsTemplate) throw new ArgumentException("Open a floor, area, ceiling or structural plan with an associated level."); var settings=new DimensionSettings((WallDimensionReference)reference,offsetMm,spacingMm,showRoomNames,dimensionTypeId); ElementId requestedType=dimensionTypeId==-1?doc.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType):SelectedTypeId(dimensionTypeId); DimensionType dimensionType=doc.GetElement(requestedType) as DimensionType; if(dimensionType==null||dimensionType.StyleType!=DimensionStyleType.Linear)throw new ArgumentException("Choose a linear dimension type from this project."); if(confirm==null)throw new ArgumentNullException(nameof(confirm));
   // A tilted view plane would break the 2D projection used throughout, so only horizontal planes
   // are accepted. The z value is the level elevation where world() places the dimension lines.
   XYZ right=view.RightDirection.Normalize(),up=view.UpDirection.Normalize(); if(Math.Abs(right.Z)>1e-8||Math.Abs(up.Z)>1e-8)throw new ArgumentException("The view plane must be horizontal."); double z=view.GenLevel.Elevation; var scopeLines=new FilteredElementCollector(doc,view.Id).OfClass(typeof(CurveElement)).Cast<CurveElement>().Where(c=>c.LineStyle?.Name=="dimensionit").ToList(); if(scopeLines.Cast<CurveElement>().Any(c=>c is not DetailCurve || c.GeometryCurve is not Line))throw new ArgumentException("The 'dimensionit' scope must contain only straight detail lines. Curved or model-line boundaries are unsupported; nothing was changed.");
   // The summary treats a null boundary as covering the whole active view. Rooms are filtered by
   // the view's phase, so a missing phase is an error.
   var boundary=AnnotationMath.Boundary(scopeLines.Select(c=>{var a=project(c.GeometryCurve.GetEndPoint(0));var b=project(c.GeometryCurve.GetEndPoint(1));return new AnnotationMath.Segment(a.X,a.Y,b.X,b.Y);}).ToList());ElementId phaseId=view.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId();Phase phase;if(phaseId==null||(phase=doc.GetElement(phaseId)as Phase)==null)throw new ArgumentException("The view has no usable phase.");
   // Reference resolution runs in a transaction that is always rolled back, so only the collected
   // WallInfo data outlives it.
   var infos=new List<WallInfo>();int unsupported=0;using(Transaction t=AnnotationTransactions.Start(doc,"BelviLin · Check wall references",false)){
   var replacementReferences=new WallDimensionReferences(doc,view);
   foreach(Wall wall in new FilteredElementCollector(doc,view.Id).OfClass(typeof(Wall)).Cast<Wall>().ToList()){
    // A wall counts as inside when the midpoint of its location curve lies within the boundary.
    var curve=wall.Location as LocationCurve; if(curve==null||!inside(curve.Curve.Evaluate(.5,true)))continue;
    // Demolished, temporary and future walls in the view's phase are skipped without being counted
    // as unsupported.
    var status=wall.GetPhaseStatus(phase.Id);if(status!=ElementOnPhaseStatus.New&&status!=ElementOnPhaseStatus.Existing)continue;
    if(!(curve.Curve is Line)||wall.WallType.Kind!=WallKind.Basic){unsupported++;continue;}
    var p1=project(curve.Curve.GetEndPoint(0));var p2=project(curve.Curve.GetEndPoint(1));
    // Walls must be orthogonal in view axes, in feet: one projected extent at most 0.02 and the
    // other at least 0.02. For dx=0.01 and dy=10 the wall is vertical; dx=5 and dy=5 is diagonal
    // and skipped.
    double dx=Math.Abs(p1.X-p2.X),dy=Math.Abs(p1.Y-p2.Y);if(Math.Min(dx,dy)>0.02||Math.Max(dx,dy)<0.02){unsupported++;continue;}
    bool vert=dx<dy;
    try{
    // Faces are measured across the wall, so a vertical wall is resolved along the right axis.
    var faces=replacementReferences.Resolve(wall,vert?right:up,settings.Reference,out double minFace,out double maxFace);
    infos.Add(new WallInfo{Vertical=vert,Lo=vert?Math.Min(p1.Y,p2.Y):Math.Min(p1.X,p2.X),Hi=vert?Math.Max(p1.Y,p2.Y):Math.Max(p1.X,p2.X),Faces=faces,MinFace=minFace,MaxFace=maxFace});
    }catch(Autodesk.Revit.Exceptions.ArgumentException){unsupported++;}catch(ArgumentException){unsupported++;}}
   t.RollBack();}
   var verts=infos.Where(w=>w.Vertical).ToList();var horiz=infos.Where(w=>!w.Vertical).ToList(); if(verts.Count==0||horiz.Count==0)throw new ArgumentException("Need straight walls in both view directions within the boundary and active phase. Curved, diagonal, sloped and unsupported walls cannot form these dimension strings.");
   // The outermost faces become the endpoints of the overall strings and can extend room rows.
   var lx=verts.SelectMany(w=>w.Faces).OrderBy(f=>f.At).First();var rx=verts.SelectMany(w=>w.Faces).OrderByDescending(f=>f.At).First();
   var by=horiz.SelectMany(w=>w.Faces).OrderBy(f=>f.At).First();var ty=horiz.SelectMany(w=>w.Faces).OrderByDescending(f=>f.At).First();
   // These extremes are the edges from which rows are offset outward on each side.
   double left=verts.Min(w=>w.MinFace),right2=verts.Max(w=>w.MaxFace),bottom=horiz.Min(w=>w.MinFace),top=horiz.Max(w=>w.MaxFace);
   // The crop shape is tessellated and projected so room centres can be tested against it in view
   // coordinates.
   var rooms=new List<RoomInfo>(); var crop=view.CropBoxActive?view.GetCropRegionShapeManager().GetCropShape().Select(ring=>ring.SelectMany(curve=>curve.Tessellate()).Select(project).ToList()).ToList():null; foreach(Room room in new FilteredElementCollector(doc).OfClass(typeof(SpatialElement)).OfType<Room>()){
    // Only rooms on the view's level and phase with positive area are kept.
    if(room.LevelId!=view.GenLevel.Id||room.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId()!=phase.Id||room.Area<=0)continue; var bb=room.get_BoundingBox(null); if(bb==null)continue; var pts=new[]{project(new XYZ(bb.Min.X,bb.Min.Y,z)),project(new XYZ(bb.Min.X,bb.Max.Y,z)),project(new XYZ(bb.Max.X,bb.Min.Y,z)),project(new XYZ(bb.Max.X,bb.Max.Y,z))};
    double cx=(pts.Min(p=>p.X)+pts.Max(p=>p.X))/2,cy=(pts.Min(p=>p.Y)+pts.Max(p=>p.Y))/2;var center=new AnnotationMath.Point(cx,cy);
    if(!AnnotationMath.Contains(boundary,center)||(crop!=null&&crop.Count>0&&!crop.Any(ring=>AnnotationMath.Contains(ring,center))))continue;
    rooms.Add(new RoomInfo{Room=room,X=cx,Y=cy,W=pts.Max(p=>p.X)-pts.Min(p=>p.X),H=pts.Max(p=>p.Y)-pts.Min(p=>p.Y),SampleZ=(bb.Min.Z+bb.Max.Z)/2});}
   // rowsX are the strings measured along X at Y bands, split around the midpoint between the
   // lowest and highest horizontal-wall faces.
   var rowsX=Split(bands(true),(by.At+ty.At)/2,ty.At-by.At);var rowsY=Split(bands(false),(lx.At+rx.At)/2,rx.At-lx.At);
   // Owned dimensions are those whose stored record matches the key built from the view and the
   // scope lines.
   string scope=AnnotationMath.OwnershipKey(view.UniqueId,scopeLines.Select(c=>c.UniqueId));var schema=Schema.Lookup(OwnershipId);var owned=new FilteredElementCollector(doc).OfClass(typeof(Dimension)).Cast<Dimension>().Where(d=>schema!=null&&OwnedBy(d,schema,scope)).ToList();
   // This check runs before any change, so a locked dimension leaves the model untouched.
   if(owned.Any(d=>d.Pinned || (doc.IsWorkshared && WorksharingUtils.GetCheckoutStatus(doc, d.Id) == CheckoutStatus.OwnedByOtherUser)))throw new ArgumentException("A previous tool dimension is pinned or owned by another user. Make it editable before replacing these dimensions.");
   string summary=$"Phase: {phase.Name}. Scope: {(boundary==null?"active view":"inside dimensionit boundary (wall and room centers)")}.\n{infos.Count} straight walls; {rooms.Count} placed rooms.\nRoom bands plus four overall strings will replace {owned.Count} dimensions previously created by this tool for this scope. Other dimensions remain.\nRotated plans use the view's axes. Demolished, temporary and future walls are excluded.";
   summary += $"\nReference: {DimensionPlanDialog.ReferenceNames[(int)settings.Reference]}. First offset: {settings.OffsetMm} mm; row spacing: {settings.SpacingMm} mm. Room names: {(settings.ShowRoomNames?"shown":"hidden")}.";
   summary += $"\nDimension type: {dimensionType.FamilyName} : {dimensionType.Name}."; if(unsupported>0)summary+=$"\n\n{unsupported} curved, diagonal, sloped or unsupported walls will be skipped. Dimension those walls manually; the resulting strings only cover supported walls.";
   // A declined confirmation returns null with the model unchanged.
   if(!confirm(summary))return null;
   int created=0;
   using(Transaction t=AnnotationTransactions.Start(doc,"BelviLin · Dimension Plan",false)){
    // The schema is created on first use inside the committing transaction.
    if(schema==null){var b=new SchemaBuilder(OwnershipId);b.SetSchemaName("BelviLinPlanDimension");b.SetReadAccessLevel(AccessLevel.Public);b.SetWriteAccessLevel(AccessLevel.Public);b.AddSimpleField("Scope",typeof(string));schema=b.Finish();}
    // Old owned strings are deleted first, then the bottom, top, left and right sides are built.
    foreach(var d in owned)doc.Delete(d.Id);rowsTo(rowsX.Neg,true,bottom,-1);rowsTo(rowsX.Pos,true,top,1);rowsTo(rowsY.Neg,false,left,-1);rowsTo(rowsY.Pos,false,right2,1);
    AnnotationTransactions.Commit(t);return $"Created {created} dimension strings; replaced {owned.Count} owned strings.\n{unsupported} unsupported walls skipped. Undo restores the prior dimensions.";}
   // project maps a model point to (right, up) coordinates; world maps back at level elevation z.
   AnnotationMath.Point project(XYZ p)=>new AnnotationMath.Point(p.DotProduct(right),p.DotProduct(up));XYZ world(double x,double y)=>right*x+up*y+XYZ.BasisZ*z;bool inside(XYZ p)=>AnnotationMath.Contains(boundary,project(p));
   List<Row> bands(bool horizontal)
   {
    double along(RoomInfo r)=>horizontal?r.Y:r.X;
    var groups=new List<List<RoomInfo>>();
    // Rooms chain into one group while each centre is under 3 feet past the previous one. Centres
    // 0, 2 and 4.5 form a single group.
    foreach(var room in rooms.OrderBy(along)){if(groups.Count>0&&along(room)-along(groups[groups.Count-1].Last())<3)groups.Last().Add(room);else groups.Add(new List<RoomInfo>{room});}
    var result=new List<Row>();
    foreach(var group in groups){
     double mean=group.Average(along);
     // Each room offers its centre and points a quarter of its size either side. A room at Y=10
     // with H=8 gives 8, 10 and 12.
     var candidates=group.SelectMany(r=>new[]{along(r),along(r)-(horizontal?r.H:r.W)/4,along(r)+(horizontal?r.H:r.W)/4}).Select(c=>Math.Round(c,4)).Distinct();
     // The candidate crossing the most faces wins; ties go to the one nearest the group mean, then
     // to the lowest position.
     var row=candidates.Select(c=>new Row{At=c,Faces=FacesAt(horizontal?verts:horiz,c)}).OrderByDescending(r=>r.Faces.Count).ThenBy(r=>Math.Abs(r.At-mean)).ThenBy(r=>r.At).First();
     // A row crossing fewer than two faces cannot form a dimension and is dropped.
     if(row.Faces.Count<2)continue;
     var first=horizontal?lx:by;var last=horizontal?rx:ty;
     double before=row.Faces.First().At-first.At,after=last.At-row.Faces.Last().At;
     // If the row reaches neither outer face, only the nearer one is added. With before=2 and
     // after=5, the first face is prepended.
     if(before>=.01&&after>=.01){if(before<=after)row.Faces.Insert(0,first);else row.Faces.Add(last);}
     result.Add(row);
    }
    return result;
   }
   void create(List<WallDimensionReferences.Plane> faces,double band,bool horizontal,double target,bool label)
   {
    var refs=new ReferenceArray();foreach(var f in faces)refs.Append(f.Reference);
    // The dimension line is drawn first at the band, where it crosses the referenced faces.
    XYZ a=horizontal?world(faces.First().At,band):world(band,faces.First().At),b=horizontal?world(faces.Last().At,band):world(band,faces.Last().At);
    var dimension=doc.Create.NewDimension(view,Line.CreateBound(a,b),refs,dimensionType);
    if(dimension==null)throw new InvalidOperationException("Revit could not create a dimension. All changes were rolled back.");
    // Measurements are checked after regeneration; a mismatch throws, and the open transaction is
    // rolled back when it is disposed.
    doc.Regenerate();ValidateMeasurements(dimension,faces,view);
    // Each segment is labelled with the room under its origin; a string without segments uses its
    // midpoint.
    if(label&&settings.ShowRoomNames){if(dimension.NumberOfSegments>0){foreach(var segment in dimension.Segments.Cast<DimensionSegment>()){string roomName=roomAt(segment.Origin);if(!string.IsNullOrEmpty(roomName))segment.Below=roomName;}}else{string roomName=roomAt((a+b)/2);if(!string.IsNullOrEmpty(roomName))dimension.Below=roomName;}}
    View owner = dimension.Document.GetElement(dimension.OwnerViewId) as View ?? throw new InvalidOperationException("Revit did not assign a verifiable owner view to the dimension.");
    var entity=new Entity(schema);entity.Set("Scope",AnnotationMath.DimensionOwnershipRecord(scope,dimension.UniqueId,owner.UniqueId));dimension.SetEntity(entity);
    // Once tagged, the string is moved perpendicular to itself to its offset position and checked
    // again.
    if(Math.Abs(target-band)>1e-9){ElementTransformUtils.MoveElement(doc,dimension.Id,(horizontal?up:right)*(target-band));doc.Regenerate();ValidateMeasurements(dimension,faces,view);}
    created++;
    }
   void rowsTo(List<Row> rows,bool horizontal,double edge,double sign)
   {
    // Row i goes to edge+sign*RowOffset(i). The overall string follows at RowOffset(rows.Count)
    // and is created in place, so it is not moved.
    for(int i=0;i<rows.Count;i++)create(rows[i].Faces,rows[i].At,horizontal,edge+sign*settings.RowOffset(i),true);
    double outside=edge+sign*settings.RowOffset(rows.Count);create(horizontal?new List<WallDimensionReferences.Plane>{lx,rx}:new List<WallDimensionReferences.Plane>{by,ty},outside,horizontal,outside,false);
   }
   // The first room containing the point at that room's mid-height supplies the name; no match
   // gives null and no label.
   string roomAt(XYZ point){Room room=rooms.FirstOrDefault(r=>r.Room.IsPointInRoom(new XYZ(point.X,point.Y,r.SampleZ)))?.Room;return room?.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString();}
  }
  /// <summary>
  /// A wall qualifies when `at` lies within its extent with a 0.01 tolerance. Faces at the same
  /// position to three decimals keep only the first.
  /// </summary>
  static List<WallDimensionReferences.Plane> FacesAt(List<WallInfo> list,double at)=>list.Where(w=>w.Lo-.01<at&&at<w.Hi+.01).SelectMany(w=>w.Faces).OrderBy(f=>f.At).GroupBy(f=>Math.Round(f.At,3)).Select(g=>g.First()).ToList();
  static (List<Row> Neg,List<Row> Pos) Split(List<Row> rows,double mid,double span){
   // Rows with the same face signature collapse to the first, so identical strings are not
   // repeated.
   var grouped=rows.GroupBy(r=>AnnotationMath.Signature(r.Faces.Select(f=>f.At))).Select(g=>g.First()).ToList();
   var neg=grouped.Where(r=>r.At<mid).ToList();var pos=grouped.Where(r=>r.At>=mid).ToList();
   // While the sides differ by two or more, the heavier side's row nearest the midpoint moves
   // across, unless it is more than 35% of the span away. With 4 and 1 rows, one move gives 3 and
   // 2.
   while(Math.Abs(neg.Count-pos.Count)>=2){var heavy=neg.Count>pos.Count?neg:pos;var light=ReferenceEquals(heavy,neg)?pos:neg;var row=heavy.OrderBy(r=>Math.Abs(r.At-mid)).First();if(Math.Abs(row.At-mid)>.35*span)break;heavy.Remove(row);light.Add(row);}
   // Both lists are ordered outward from the midpoint, so the row nearest the centre takes the
   // first offset.
   return (neg.OrderByDescending(r=>r.At).ToList(),pos.OrderBy(r=>r.At).ToList());
  }
  static ElementId SelectedTypeId(long id) => new(id);
  static void ValidateMeasurements(Dimension dimension, List<WallDimensionReferences.Plane> faces, ViewPlan view) {
   var box=dimension.get_BoundingBox(view);
   var values=dimension.NumberOfSegments>0?dimension.Segments.Cast<DimensionSegment>().Select(s=>s.Value).ToArray():new[]{dimension.Value};
   // Expected values are the gaps between consecutive faces, one per segment; two faces give a
   // single value.
   double[] expected=faces.Skip(1).Select((f,i)=>Math.Abs(f.At-faces[i].At)).ToArray();
   if(!dimension.AreReferencesAvailable || values.Length!=expected.Length || values.Where((value,i)=>!AnnotationMath.MatchesDistance(value,expected[i])).Any()) throw new InvalidOperationException("Revit could not verify a wall reference within 0.1 mm. Check for slightly angled walls. All changes were rolled back; prior dimensions remain.");
  }
  /// <summary>
  /// A dimension counts as owned only if it has a valid entity, a resolvable owner view, and a
  /// record that CanReplaceDimension accepts for this scope.
  /// </summary>
  static bool OwnedBy(Dimension dimension, Schema schema, string scope) { var entity=dimension.GetEntity(schema); return entity.IsValid() && dimension.Document.GetElement(dimension.OwnerViewId) is View owner && AnnotationMath.CanReplaceDimension(entity.Get<string>("Scope"), scope, dimension.UniqueId, owner.UniqueId); } }
}
