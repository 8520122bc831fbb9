// Stand-in for Revit's API: annotation (text notes, tags, dimensions, spot elevations, filled and masking regions, reference planes, revisions and clouds, model and detail curves, sketch planes), written from this project's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class TextElement
    {
        /// <summary>
        /// Note text is an estimate here, not a layout. With no width set, Width takes the longest
        /// line's character count times 0.65 of the type's text size (0.75 when bold). For example,
        /// 10 characters at 2.5 mm give 16.25 mm. Revit measures the laid-out glyphs instead.
        /// </summary>
        private string _text = "";
        private XYZ _coord = XYZ.Zero;
        private double _width = -1;
        internal bool BoldInternal;
        internal HorizontalTextAlignment HAlignInternal = HorizontalTextAlignment.Left;
        internal VerticalTextAlignment VAlignInternal = VerticalTextAlignment.Top;

        public string Text
        {
            get => _text;
            set { Document?.CheckModifiable(); Change(() => _text, v => _text = v, value ?? ""); }
        }

        public XYZ Coord
        {
            get => _coord;
            set { Document?.CheckModifiable(); Change(() => _coord, v => _coord = v, value ?? XYZ.Zero); if (Location is LocationPoint lp) lp.Point = value; }
        }

        /// <summary>Text size of the type in feet (the TEXT_SIZE parameter), 2.5 mm when absent.</summary>
        internal double TextSizeInternal => (Document?.GetElement(GetTypeId()) as ElementType)?.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 2.5 / 304.8;

        private double Scale => (Document?.GetElement(OwnerViewId) as View)?.Scale ?? 1;

        /// <summary>The width in paper feet: the one set, or the width the text needs on one line.</summary>
        public double Width
        {
            get
            {
                if (_width > 0) return _width;
                int longest = _text.Split('\n').Max(l => l.Length);
                return Math.Max(longest, 1) * TextSizeInternal * (BoldInternal ? 0.75 : 0.65);
            }
            set
            {
                Document?.CheckModifiable();
                if (Document != null && (value < GetMinimumAllowedWidth(Document, GetTypeId()) || value > GetMaximumAllowedWidth(Document, GetTypeId())))
                    throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The width is outside the allowed range.");
                Change(() => _width, v => _width = v, value);
            }
        }

        /// <summary>The height in paper feet: one line height per line, wrapped at Width.</summary>
        public double Height
        {
            get
            {
                // Height is estimated the same way. Each line wraps at Width divided by the
                // per-character width and counts 1.6 text sizes. Revit measures the rendered text
                // block instead.
                double charW = TextSizeInternal * (BoldInternal ? 0.75 : 0.65);
                int perLine = Math.Max(1, (int)Math.Floor(Width / charW + 1e-9));
                int lines = _text.Split('\n').Sum(l => Math.Max(1, (int)Math.Ceiling(l.Length / (double)perLine)));
                return lines * TextSizeInternal * 1.6;
            }
        }

        /// <summary>
        /// Both limits here are fixed values (1 mm and 1500 mm) that ignore the document and the
        /// type. In Revit these limits are computed for the given text note type.
        /// </summary>
        public static double GetMinimumAllowedWidth(Document document, ElementId typeId) => 1 / 304.8;

        public static double GetMaximumAllowedWidth(Document document, ElementId typeId) => 1500 / 304.8;

        public FormattedText GetFormattedText() => new FormattedText(_text) { BoldInternal = BoldInternal };

        public void SetFormattedText(FormattedText formattedText)
        {
            Document?.CheckModifiable();
            Change(() => _text, v => _text = v, formattedText.GetPlainText());
            Change(() => BoldInternal, v => BoldInternal = v, formattedText.BoldInternal);
        }

        internal override void OnClonedInternal(Element source)
        {
            base.OnClonedInternal(source);
            if (source is TextElement t) { _text = t._text; _coord = t._coord; _width = t._width; BoldInternal = t.BoldInternal; HAlignInternal = t.HAlignInternal; VAlignInternal = t.VAlignInternal; }
        }
    }

    public partial class TextNote
    {
        internal TextNote() { SetCategory(BuiltInCategory.OST_TextNotes); }

        public TextNoteType TextNoteType => Document?.GetElement(GetTypeId()) as TextNoteType;

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId) =>
            Make(document, viewId, position, -1, text, new TextNoteOptions(typeId));

        public static TextNote Create(Document document, ElementId viewId, XYZ position, double width, string text, ElementId typeId) =>
            Make(document, viewId, position, width, text, new TextNoteOptions(typeId));

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options) =>
            Make(document, viewId, position, -1, text, options ?? new TextNoteOptions());

        public static TextNote Create(Document document, ElementId viewId, XYZ position, double width, string text, TextNoteOptions options) =>
            Make(document, viewId, position, width, text, options ?? new TextNoteOptions());

        /// <summary>The note's point is its text box's anchor: the box lies along the options' rotation, placed by their alignment.</summary>
        private static TextNote Make(Document document, ElementId viewId, XYZ position, double width, string text, TextNoteOptions options)
        {
            var typeId = options.TypeId;
            document.CheckModifiable();
            if (!(document.GetElement(viewId) is View view) || view.IsTemplate || view is View3D || view is TableView)
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view that can hold text notes.");
            if (!(document.GetElement(typeId) is TextNoteType)) throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a text note type.");
            if (string.IsNullOrEmpty(text)) throw new Autodesk.Revit.Exceptions.ArgumentException("The text is empty.");
            var n = new TextNote();
            n.TypeIdInternal = typeId;
            n.OwnerViewId = viewId;
            n.Location = new LocationPoint(position ?? XYZ.Zero, options.Rotation);
            n.HAlignInternal = options.HorizontalAlignment;
            n.VAlignInternal = options.VerticalAlignment;
            document.AddElement(n);
            using (document.Unchecked())
            {
                n.Text = text;
                n.Coord = position ?? XYZ.Zero;
                if (width > 0) n.Width = width;
            }
            return n;
        }

        /// <summary>The text box in model units (paper size times the view's scale) around its anchor.</summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var owner = Document?.GetElement(OwnerViewId) as View;
            if (owner == null) return base.get_BoundingBox(view);
            double s = owner is ViewSheet ? 1 : owner.Scale, w = Width * s, h = Height * s;
            double x0 = HAlignInternal == HorizontalTextAlignment.Left ? 0 : HAlignInternal == HorizontalTextAlignment.Center ? -w / 2 : -w;
            double y0 = VAlignInternal == VerticalTextAlignment.Top ? -h : VAlignInternal == VerticalTextAlignment.Middle ? -h / 2 : 0;
            XYZ b = BaseDirection, u = UpDirection;
            return BoundingBoxXYZ.Of(new[] { (x0, y0), (x0 + w, y0), (x0, y0 + h), (x0 + w, y0 + h) }.Select(p => Coord + b * p.Item1 + u * p.Item2));
        }
    }

    public partial class TextNoteType
    {
        public TextNoteType() { SetCategory(BuiltInCategory.OST_TextNotes); }
    }

    public partial class TextNoteOptions
    {
        public TextNoteOptions() { }
        public TextNoteOptions(ElementId typeId) { TypeId = typeId; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public double Rotation { get; set; }
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
        public VerticalTextAlignment VerticalAlignment { get; set; }
        /// <summary>
        /// Make never reads KeepRotatedTextReadable in this stub, so rotated notes keep their
        /// rotation as given. Revit uses this option to keep rotated text readable.
        /// </summary>
        public bool KeepRotatedTextReadable { get; set; } = true;
    }

    public partial class FormattedText
    {
        private string _text;
        internal bool BoldInternal;
        public FormattedText() : this("") { }
        public FormattedText(string text) { _text = text ?? ""; }
        public string GetPlainText() => _text;
        public void SetBoldStatus(bool isBold) { BoldInternal = isBold; }
        /// <summary>
        /// The range is ignored here: the whole text becomes bold or not bold. GetBoldStatus
        /// therefore never returns Mixed. Revit applies bold only to the given range.
        /// </summary>
        public void SetBoldStatus(TextRange textRange, bool isBold) { BoldInternal = isBold; }
        public FormatStatus GetBoldStatus() => BoldInternal ? FormatStatus.All : FormatStatus.None;
    }

    public enum FormatStatus { None, Mixed, All }

    public partial class TextRange
    {
        public TextRange() { }
        public TextRange(int start, int length) { Start = start; Length = length; }
        public int Start { get; set; }
        public int Length { get; set; }
        public int End => Start + Length;
    }

    public partial class Leader
    {
        internal Leader() { }
        public XYZ End { get; set; } = XYZ.Zero;
        public XYZ Elbow { get; set; } = XYZ.Zero;
    }

    public partial class IndependentTag
    {
        private readonly List<ElementId> _tagged = new List<ElementId>();

        internal IndependentTag() { }

        /// <summary>
        /// These setters skip the CheckModifiable call the other setters make. Revit throws when a
        /// tag is changed outside a transaction.
        /// </summary>
        public bool HasLeader { get; set; }
        public TagOrientation TagOrientation { get; set; }
        public XYZ TagHeadPosition { get; set; } = XYZ.Zero;
        public bool IsMaterialTag { get; private set; }
        public bool IsMulticategoryTag { get; private set; }

        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader,
            TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
        {
            var el = document.GetElement(referenceToTag);
            if (el == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The reference does not point at an element.");
            BuiltInCategory tagCat = tagMode == TagMode.TM_ADDBY_MATERIAL ? BuiltInCategory.OST_KeynoteTags
                : tagMode == TagMode.TM_ADDBY_MULTICATEGORY ? BuiltInCategory.OST_MultiCategoryTags : TagCategoryOf(el);
            var type = document.AllElements.OfType<FamilySymbol>().FirstOrDefault(s => s.Category?.BuiltInCategory == tagCat);
            if (type == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("No tag type is loaded for the element's category.");
            var tag = Make(document, type.Id, ownerDBViewId, referenceToTag, addLeader, tagOrientation, pnt);
            tag.IsMaterialTag = tagMode == TagMode.TM_ADDBY_MATERIAL;
            tag.IsMulticategoryTag = tagMode == TagMode.TM_ADDBY_MULTICATEGORY;
            return tag;
        }

        public static IndependentTag Create(Document document, ElementId symbolId, ElementId ownerDBViewId, Reference referenceToTag,
            bool addLeader, TagOrientation tagOrientation, XYZ pnt) =>
            Make(document, symbolId, ownerDBViewId, referenceToTag, addLeader, tagOrientation, pnt);

        private static IndependentTag Make(Document document, ElementId symbolId, ElementId viewId, Reference reference, bool leader, TagOrientation orientation, XYZ pnt)
        {
            document.CheckModifiable();
            if (!(document.GetElement(viewId) is View view) || view.IsTemplate || view is TableView || view is ViewSheet)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot hold tags.");
            var el = document.GetElement(reference) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The reference does not point at an element.");
            if (!(document.GetElement(symbolId) is ElementType type)) throw new Autodesk.Revit.Exceptions.ArgumentException("symbolId is not a tag type.");
            var tag = new IndependentTag { HasLeader = leader, TagOrientation = orientation, TagHeadPosition = pnt ?? XYZ.Zero };
            tag.SetCategory(type.Category?.BuiltInCategory ?? BuiltInCategory.OST_GenericAnnotation);
            tag.TypeIdInternal = symbolId;
            tag.OwnerViewId = viewId;
            tag.Location = new LocationPoint(pnt ?? XYZ.Zero);
            tag._tagged.Add(el.Id);
            tag.DependsOnExtra.Add(el.Id);
            return document.AddElement(tag);
        }

        /// <summary>The tag category of a model category: the category whose enum name is the model one's with "Tags".</summary>
        internal static BuiltInCategory TagCategoryOf(Element el)
        {
            var bic = el.Category?.BuiltInCategory ?? BuiltInCategory.INVALID;
            string n = bic.ToString();
            foreach (var cand in new[] { n + "Tags", n.TrimEnd('s') + "Tags", n.Replace("Curves", "") + "Tags", n.Replace("Fixtures", "Fixture") + "Tags" })
                if (Enum.TryParse<BuiltInCategory>(cand, out var t)) return t;
            return BuiltInCategory.OST_MultiCategoryTags;
        }

        public ICollection<ElementId> GetTaggedLocalElementIds() => _tagged.ToList();

        public ISet<ElementId> GetValidTypes()
        {
            var cat = Category?.BuiltInCategory ?? BuiltInCategory.INVALID;
            return new HashSet<ElementId>(Document.AllElements.OfType<FamilySymbol>().Where(s => s.Category?.BuiltInCategory == cat).Select(s => s.Id));
        }

        internal override void OnClonedInternal(Element source)
        {
            base.OnClonedInternal(source);
            if (source is IndependentTag t) { _tagged.AddRange(t._tagged); HasLeader = t.HasLeader; TagOrientation = t.TagOrientation; TagHeadPosition = t.TagHeadPosition; }
        }
    }

    public partial class FilledRegion
    {
        private List<CurveLoop> _boundaries = new List<CurveLoop>();

        internal FilledRegion() { }

        public bool IsMasking => (Document?.GetElement(GetTypeId()) as FilledRegionType)?.IsMasking ?? false;

        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            document.CheckModifiable();
            if (!(document.GetElement(typeId) is FilledRegionType type)) throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a filled region type.");
            if (!(document.GetElement(viewId) is View view) || view.IsTemplate || view is View3D || view is TableView)
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view that can hold a filled region.");
            if (boundaries == null || boundaries.Count == 0 || boundaries.Any(b => b == null || b.IsOpen()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The boundaries must be closed loops.");
            var r = new FilledRegion { _boundaries = boundaries.ToList() };
            r.SetCategory(type.IsMasking ? BuiltInCategory.OST_MaskingRegion : BuiltInCategory.OST_DetailComponents);
            r.TypeIdInternal = typeId;
            r.OwnerViewId = viewId;
            var pts = boundaries.SelectMany(b => b).SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
            r.BoxInternal = new BoundingBoxXYZ(new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)), new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));
            document.AddElement(r);
            r.SetParam(BuiltInParameter.HOST_AREA_COMPUTED, Area(boundaries));
            return r;
        }

        /// <summary>Creates a masking region with the document's masking filled region type.</summary>
        public static FilledRegion CreateMaskingRegion(Document document, ElementId viewId, IList<CurveLoop> boundaries)
        {
            var type = document.AllElements.OfType<FilledRegionType>().FirstOrDefault(t => t.IsMasking)
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has no masking region type.");
            return Create(document, type.Id, viewId, boundaries);
        }

        private static double Area(IList<CurveLoop> loops)
        {
            double total = 0;
            foreach (var loop in loops)
            {
                var pts = loop.Select(c => c.GetEndPoint(0)).ToList();
                double a = 0;
                // The shoelace sum uses only each curve's start point and only X and Y. Arcs
                // therefore count as their chords, and loops in vertical planes give zero. Every
                // loop's area is added, so an inner loop enlarges the total, while Revit treats
                // inner loops as holes. For example, a square from (0,0) to (2,2) gives 4.
                for (int i = 0; i < pts.Count; i++) { var p = pts[i]; var q = pts[(i + 1) % pts.Count]; a += p.X * q.Y - q.X * p.Y; }
                total += Math.Abs(a) / 2;
            }
            return total;
        }
    }

    public partial class FilledRegionType
    {
        internal bool IsMaskingInternal { get; set; }
        public FilledRegionType() { SetCategory(BuiltInCategory.OST_DetailComponents); }
        public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public bool IsMasking => IsMaskingInternal || Category?.BuiltInCategory == BuiltInCategory.OST_MaskingRegion;
    }

    public partial class ReferencePlane
    {
        internal ReferencePlane() { SetCategory(BuiltInCategory.OST_CLines); }

        public XYZ BubbleEnd { get; internal set; } = XYZ.Zero;
        public XYZ FreeEnd { get; internal set; } = XYZ.BasisX;
        internal XYZ CutVectorInternal { get; set; } = XYZ.BasisZ;

        /// <summary>Normal of the plane: perpendicular to the bubble-free line and the cut vector.</summary>
        public XYZ Normal => (FreeEnd - BubbleEnd).CrossProduct(CutVectorInternal).Normalize();

        public XYZ Direction => (FreeEnd - BubbleEnd).Normalize();

        public Plane GetPlane() => Plane.CreateByNormalAndOrigin(Normal, BubbleEnd);

        public Reference GetReference() => new Reference(this);
    }

    public partial class Revision
    {
        private string _date = "", _description = "", _issuedTo = "", _issuedBy = "";
        private bool _issued;

        internal Revision() { SetCategory(BuiltInCategory.OST_Revisions); }

        public static Revision Create(Document document)
        {
            document.CheckModifiable();
            var r = new Revision();
            int seq = document.AllElements.OfType<Revision>().Select(x => x.SequenceNumber).DefaultIfEmpty(0).Max() + 1;
            r.SequenceNumber = seq;
            r.Name = "Seq. " + seq;
            return document.AddElement(r);
        }

        public int SequenceNumber { get; private set; }
        public string RevisionDate { get => _date; set => SetText(ref _date, value, v => _date = v); }
        public string Description { get => _description; set => SetText(ref _description, value, v => _description = v); }
        public string IssuedTo { get => _issuedTo; set => SetText(ref _issuedTo, value, v => _issuedTo = v); }
        public string IssuedBy { get => _issuedBy; set => SetText(ref _issuedBy, value, v => _issuedBy = v); }

        public bool Issued
        {
            get => _issued;
            set { Document?.CheckModifiable(); Change(() => _issued, v => _issued = v, value); }
        }

        private void SetText(ref string field, string value, Action<string> set)
        {
            Document?.CheckModifiable();
            if (_issued) throw new Autodesk.Revit.Exceptions.InvalidOperationException("An issued revision cannot be changed.");
            var old = field;
            Document?.RecordUndo(() => set(old));
            set(value ?? "");
        }

        public static IList<ElementId> GetAllRevisionIds(Document document) =>
            document.AllElements.OfType<Revision>().OrderBy(r => r.SequenceNumber).Select(r => r.Id).ToList();
    }

    public partial class RevisionCloud
    {
        internal RevisionCloud() { SetCategory(BuiltInCategory.OST_RevisionClouds); }

        public ElementId RevisionId { get; set; } = ElementId.InvalidElementId;
        internal List<Curve> CurvesInternal = new List<Curve>();

        public static RevisionCloud Create(Document document, View view, ElementId revisionId, IList<Curve> curves)
        {
            document.CheckModifiable();
            if (view == null || view.IsTemplate || view is View3D || view is TableView) throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot hold revision clouds.");
            if (!(document.GetElement(revisionId) is Revision rev)) throw new Autodesk.Revit.Exceptions.ArgumentException("revisionId is not a revision.");
            if (rev.Issued) throw new Autodesk.Revit.Exceptions.ArgumentException("The revision is issued; clouds cannot be added to it.");
            if (curves == null || curves.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("curves is empty.");
            var c = new RevisionCloud { RevisionId = revisionId, CurvesInternal = curves.ToList() };
            c.OwnerViewId = view.Id;
            return document.AddElement(c);
        }
    }

    public partial class CurveElement
    {
        public Curve GeometryCurve
        {
            get => (Location as LocationCurve)?.Curve;
            set { Document?.CheckModifiable(); if (Location is LocationCurve lc) lc.Curve = value; else Location = new LocationCurve(value); }
        }

        public SketchPlane SketchPlane => Document?.GetElement(SketchPlaneIdInternal) as SketchPlane;
        internal ElementId SketchPlaneIdInternal { get; set; } = ElementId.InvalidElementId;

        public Element LineStyle
        {
            get => Document?.GetElement(LineStyleIdInternal);
            set { Document?.CheckModifiable(); LineStyleIdInternal = value?.Id ?? ElementId.InvalidElementId; }
        }
        internal ElementId LineStyleIdInternal { get; set; } = ElementId.InvalidElementId;

    }

    public partial class ModelCurveArray : IEnumerable<ModelCurve>
    {
        private readonly List<ModelCurve> _items = new List<ModelCurve>();
        public ModelCurveArray() { }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(ModelCurve item) => _items.Add(item);
        public ModelCurve get_Item(int index) => _items[index];
        public IEnumerator<ModelCurve> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class SketchPlane
    {
        internal SketchPlane() { SetCategory(BuiltInCategory.OST_SketchLines); }

        private Plane _plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero);

        public Plane GetPlane() => _plane;

        public Reference GetPlaneReference() => new Reference(this);

        public static SketchPlane Create(Document document, Plane plane)
        {
            document.CheckModifiable();
            var s = new SketchPlane { _plane = plane ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("plane") };
            s.Name = "Sketch Plane";
            return document.AddElement(s);
        }

        public static SketchPlane Create(Document document, ElementId levelId)
        {
            if (!(document.GetElement(levelId) is Level level)) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            var s = Create(document, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, level.get_Parameter(BuiltInParameter.LEVEL_ELEV)?.AsDouble() ?? 0)));
            s.Name = level.Name;
            s.LevelId = levelId;
            return s;
        }

        public static SketchPlane Create(Document document, Reference planarFaceReference)
        {
            var el = document.GetElement(planarFaceReference);
            if (el is ReferencePlane rp) return Create(document, rp.GetPlane());
            // For any element other than a reference plane, the stub makes a horizontal plane
            // through the reference's point. Revit uses the plane of the referenced planar face.
            return Create(document, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, planarFaceReference?.GlobalPoint ?? XYZ.Zero));
        }
    }

    public partial class Dimension
    {
        internal Dimension() { SetCategory(BuiltInCategory.OST_Dimensions); }

        internal Line LineInternal { get; set; }
        internal List<Reference> RefsInternal = new List<Reference>();

        public Curve Curve => LineInternal;

        public ReferenceArray References
        {
            get { var a = new ReferenceArray(); foreach (var r in RefsInternal) a.Append(r); return a; }
        }

        public int NumberOfSegments => RefsInternal.Count > 2 ? RefsInternal.Count - 1 : 0;

        public DimensionType DimensionType => Document?.GetElement(GetTypeId()) as DimensionType;

        /// <summary>In a family document: the family parameter that labels (drives) this dimension.</summary>
        public FamilyParameter FamilyLabel
        {
            get => _label;
            set { Document?.CheckModifiable(); Change(() => _label, v => _label = v, value); }
        }
        private FamilyParameter _label;

        /// <summary>The distance between the first and last reference along the line (feet).</summary>
        public double? Value => RefsInternal.Count == 2 ? Along(1) - Along(0) : (double?)null;

        /// <summary>
        /// The text is the value rounded to whole millimetres in invariant culture, with no unit
        /// symbol. Revit formats it with the document's unit settings.
        /// </summary>
        public string ValueString => Value.HasValue ? Math.Round(Value.Value * 304.8).ToString(System.Globalization.CultureInfo.InvariantCulture) : null;

        private List<DimensionSegment> _segments;

        /// <summary>One segment between each pair of neighbouring references (kept, so their texts stay set).</summary>
        public DimensionSegmentArray Segments
        {
            get
            {
                if (_segments == null)
                {
                    _segments = new List<DimensionSegment>();
                    if (RefsInternal.Count > 2)
                        for (int i = 0; i + 1 < RefsInternal.Count; i++)
                            _segments.Add(new DimensionSegment(Along(i + 1) - Along(i),
                                LineInternal.GetEndPoint(0) + LineInternal.Direction * ((Along(i) + Along(i + 1)) / 2)));
                }
                var a = new DimensionSegmentArray();
                foreach (var seg in _segments) a.Append(seg);
                return a;
            }
        }

        private double Along(int i)
        {
            var p = PointOf(RefsInternal[i]);
            var o = LineInternal.GetEndPoint(0);
            return Math.Abs((p - o).DotProduct(LineInternal.Direction));
        }

        /// <summary>
        /// Reference positions are approximated from the element's location, the mid-point of its
        /// curve, a reference plane's bubble end, or the centre of its box. Revit resolves the
        /// referenced geometry itself.
        /// </summary>
        private XYZ PointOf(Reference r)
        {
            if (r.GlobalPoint != null) return r.GlobalPoint;
            var e = Document.GetElement(r);
            switch (e?.Location)
            {
                case LocationPoint lp: return lp.Point;
                case LocationCurve lc: return lc.Curve.Evaluate(0.5, true);
            }
            if (e is ReferencePlane rp) return rp.BubbleEnd;
            var b = e?.get_BoundingBox(null);
            return b == null ? XYZ.Zero : (b.Min + b.Max) / 2;
        }
    }

    public partial class SpotDimension : Dimension
    {
        internal SpotDimension() { SetCategory(BuiltInCategory.OST_SpotElevations); }
        public XYZ Origin { get; internal set; } = XYZ.Zero;
    }

    public partial class DimensionType
    {
        public DimensionType() { SetCategory(BuiltInCategory.OST_Dimensions); }
        public DimensionStyleType StyleType { get; internal set; } = DimensionStyleType.Linear;
    }



    public partial class DimensionSegment
    {
        internal DimensionSegment(double value, XYZ origin) { Value = value; Origin = origin; }
        public double? Value { get; }
        public XYZ Origin { get; }
        public string ValueString => Value.HasValue ? Math.Round(Value.Value * 304.8).ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
    }

    public partial class DimensionSegmentArray : IEnumerable<DimensionSegment>
    {
        private readonly List<DimensionSegment> _items = new List<DimensionSegment>();
        public DimensionSegmentArray() { }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(DimensionSegment item) => _items.Add(item);
        public DimensionSegment get_Item(int index) => _items[index];
        public IEnumerator<DimensionSegment> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

