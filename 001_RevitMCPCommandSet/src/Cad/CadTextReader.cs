/*
 * Parses a DWG or DXF with ACadSharp and flattens TEXT, MTEXT and attribute text from model space
 * into CadTextItems in drawing coordinates. Read checks extension, size and reader errors, and
 * turns every failure into InvalidDataException. Walker recurses through block inserts, carrying a
 * Placement that accumulates rotation, uniform scale and offset, plus the layers of enclosing
 * inserts. Unconvertible entities are skipped with a warning, and their layer is recorded as
 * mixed. Limits on nesting, entity count, text count and characters throw and stop runaway
 * expansion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using CSMath;

namespace RevitMCPCommandSet.Cad
{
    public static class CadTextReader
    {
        public static CadTextDocument Read(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidDataException("A CAD file is required.");
            // The extension alone picks the parser; anything other than .dwg or .dxf is rejected
            // before the file is opened.
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension != ".dwg" && extension != ".dxf") throw new InvalidDataException("Only DWG and DXF files are supported.");
            CadTextDocument doc = new CadTextDocument();
            try
            {
                using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (input.Length == 0 || input.Length > 52428800) throw new InvalidDataException("CAD file must be between 1 byte and 50 MB.");
                    bool failed = false;
                    // The callback flags the read as failed on any error notification or attached
                    // exception. It adds a warning for each notification while fewer than 100
                    // warnings exist.
                    NotificationEventHandler notify = delegate(object sender, NotificationEventArgs args)
                    {
                        if (args.NotificationType == NotificationType.Error || args.Exception != null) failed = true;
                        if (args.NotificationType != NotificationType.None && doc.Warnings.Count < 100)
                            doc.Warnings.Add("CAD reader reported " + args.NotificationType + "; automatic layer hiding is disabled.");
                    };
                    CadDocument acad = extension == ".dwg" ? DwgReader.Read(input, notify) : (CadDocument)DxfReader.Read(input, notify);
                    // A reported error fails the whole read even when the reader returned a
                    // document.
                    if (failed || acad == null) throw new InvalidDataException("CAD reader reported an error; no text was imported.");
                    // The header InsUnits code becomes feet per drawing unit; 0 means unknown and
                    // makes the caller skip its unit comparison.
                    doc.UnitToFeet = Units((int)acad.Header.InsUnits);
                    Walker walker = new Walker(doc);
                    // Traversal starts in model space with identity placement, inherited layer
                    // "0", depth 0, no handle prefix and no container layers.
                    walker.Visit(acad.ModelSpace.Entities, new Placement { Scale = 1, ScaleZ = 1 }, "0", 0, "", new List<string>());
                }
                return doc;
            }
            catch (InvalidDataException) { throw; }
            catch (Exception ex) { throw new InvalidDataException("Unable to safely read CAD text.", ex); }
        }

        /// <summary>
        /// A 2D similarity transform: rotate by Angle, scale by Scale, then translate, with Z
        /// scaled by ScaleZ. Example: Angle 90°, Scale 2 and origin (10,0) map (1,0) to (10,2).
        /// </summary>
        private struct Placement
        {
            public double X, Y, Z, Angle, Scale, ScaleZ;
            public XYZ Point(XYZ p) { return new XYZ(X + Scale * (Math.Cos(Angle) * p.X - Math.Sin(Angle) * p.Y), Y + Scale * (Math.Sin(Angle) * p.X + Math.Cos(Angle) * p.Y), Z + ScaleZ * p.Z); }
        }

        private sealed class Walker
        {
            private readonly CadTextDocument output;
            /// <summary>
            /// The counters span the whole recursion, so limits apply to the expanded total.
            /// nonText lets an insert see whether its contents included anything that is not text.
            /// </summary>
            private int entities, characters, nonText;
            public Walker(CadTextDocument output) { this.output = output; }

            public void Visit(IEnumerable<Entity> source, Placement placement, string inheritedLayer, int depth, string prefix, List<string> containerLayers)
            {
                // Depth over 16 aborts the read, bounding recursive block expansion.
                if (depth > 16) throw new InvalidDataException("CAD nesting exceeds 16 levels.");
                foreach (Entity entity in source)
                {
                    // The count comes before any filtering, so a block inserted many times counts
                    // its contents each time.
                    if (++entities > 100000) throw new InvalidDataException("CAD expansion exceeds 100000 entities.");
                    // Entities on layer "0" take the layer of the enclosing insert; at the top
                    // level that is "0" itself.
                    string layer = entity.Layer != null && entity.Layer.Name != "0" ? entity.Layer.Name : inheritedLayer;
                    // Handles are hex, prefixed with the insert chain, as in "1A3/2F", so texts
                    // inside repeated inserts stay distinct.
                    string handle = prefix + entity.Handle.ToString("X");
                    if (entity.IsInvisible) { MarkMixed(layer); continue; }
                    Insert insert = entity as Insert;
                    if (insert != null)
                    {
                        // Only plain, single, non-XREF, non-dynamic, unclipped inserts in the XY
                        // plane are expanded, with equal positive X/Y scale and positive Z scale.
                        if (insert.Block == null || !string.IsNullOrEmpty(insert.Block.BlockEntity.XRefPath) || insert.Block.IsDynamic || insert.IsMultiple || insert.SpatialFilter != null || !Planar(insert.Normal) || insert.XScale <= 0 || Math.Abs(insert.XScale - insert.YScale) > 1e-8 || insert.ZScale <= 0)
                        {
                            Unsupported(layer, "Skipped unsupported block/XREF/array/scale"); continue;
                        }
                        XYZ baseOffset = insert.Block.BlockEntity.BasePoint;
                        double angle = placement.Angle + insert.Rotation, scale = placement.Scale * insert.XScale;
                        XYZ inserted = placement.Point(insert.InsertPoint);
                        // Ordinary INSERT coordinates already account for the
                        // block base point; subtract it before nested expansion.
                        Placement child = new Placement
                        {
                            Angle = angle,
                            Scale = scale,
                            ScaleZ = placement.ScaleZ * insert.ZScale,
                            X = inserted.X - scale * (Math.Cos(angle) * baseOffset.X - Math.Sin(angle) * baseOffset.Y),
                            Y = inserted.Y - scale * (Math.Sin(angle) * baseOffset.X + Math.Cos(angle) * baseOffset.Y),
                            Z = inserted.Z - placement.ScaleZ * insert.ZScale * baseOffset.Z
                        };
                        // The insert's layer joins the container chain, so the conversion can
                        // require every enclosing layer to be visible.
                        List<string> childLayers = new List<string>(containerLayers) { layer };
                        int nonTextBefore = nonText;
                        Visit(insert.Block.Entities, child, layer, depth + 1, handle + "/", childLayers);
                        // Attribute entities are placed with the parent placement, not the
                        // block's, so their stored positions are read in the insert's containing
                        // space.
                        Visit(insert.Attributes, placement, layer, depth + 1, handle + "/", childLayers);
                        // If either pass hit non-text content, the insert's own layer is marked
                        // mixed.
                        if (nonText != nonTextBefore) MarkMixed(layer);
                        continue;
                    }
                    AttributeDefinition definition = entity as AttributeDefinition;
                    if (definition != null)
                    {
                        // Constant definitions add a warning; other definitions only mark the
                        // layer mixed.
                        if ((definition.Flags & AttributeFlags.Constant) != 0) Unsupported(layer, "Skipped constant attribute definition"); else MarkMixed(layer);
                        continue;
                    }
                    AttributeEntity attr = entity as AttributeEntity;
                    if (attr != null && ((attr.Flags & AttributeFlags.Hidden) != 0 || attr.MText != null)) { Unsupported(layer, "Skipped invisible or multiline attribute"); continue; }
                    string text;
                    XYZ point;
                    double rotation, height, width = 0;
                    int horizontal, vertical;
                    TextEntity te = entity as TextEntity;
                    if (te != null)
                    {
                        // Horizontal alignment codes above 2 are rejected, so only left, center
                        // and right reach the notes; mirrored, oblique and tilted text is skipped
                        // too.
                        if (!Planar(te.Normal) || te.Mirror != TextMirrorFlag.None || Math.Abs(te.ObliqueAngle) > 1e-8 || (int)te.HorizontalAlignment > 2) { Unsupported(layer, "Skipped unsupported TEXT alignment/plane/mirroring"); continue; }
                        text = te.Value;
                        horizontal = (int)te.HorizontalAlignment;
                        // Top becomes 0, middle 1, and baseline or bottom 2.
                        vertical = te.VerticalAlignment == TextVerticalAlignmentType.Top ? 0 : te.VerticalAlignment == TextVerticalAlignmentType.Middle ? 1 : 2;
                        // Left-baseline text uses the insertion point; every other alignment uses
                        // the alignment point.
                        point = horizontal == 0 && te.VerticalAlignment == TextVerticalAlignmentType.Baseline ? te.InsertPoint : te.AlignmentPoint;
                        rotation = te.Rotation;
                        height = te.Height;
                    }
                    else
                    {
                        MText mtext = entity as MText;
                        if (mtext != null)
                        {
                            if (!Planar(mtext.Normal) || mtext.HasColumns || mtext.DrawingDirection > DrawingDirectionType.LeftToRight || mtext.IsAnnotative) { Unsupported(layer, "Skipped unsupported MTEXT columns/direction/plane"); continue; }
                            // The raw value is bounded before PlainText strips the formatting.
                            if (mtext.Value != null && mtext.Value.Length > 32768) throw new InvalidDataException("CAD text character limit exceeded.");
                            text = mtext.PlainText; point = mtext.InsertPoint; rotation = mtext.Rotation; height = mtext.Height; width = mtext.RectangleWidth;
                            // Attachment points 1 to 9 run row by row from top-left. Example: 5
                            // becomes index 4, so horizontal 4 % 3 = 1 and vertical 4 / 3 = 1.
                            int attachment = (int)mtext.AttachmentPoint - 1; horizontal = attachment % 3; vertical = attachment / 3;
                        }
                        else { MarkMixed(layer); string name = entity.ObjectName ?? "";
                            // Every other entity marks its layer mixed; object names suggesting
                            // embedded text also add a warning.
                            if (name.IndexOf("DIMENSION", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("LEADER", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("TABLE", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("PROXY", StringComparison.OrdinalIgnoreCase) >= 0) Unsupported(layer, "Skipped CAD object that may contain text"); continue; }
                    }
                    // Null text aborts the read, as does a single text over 32768 characters or a
                    // running total over 1,000,000.
                    if (text == null || text.Length > 32768 || characters + text.Length > 1000000) throw new InvalidDataException("CAD text character limit exceeded.");
                    if (string.IsNullOrWhiteSpace(text)) { MarkMixed(layer); continue; }
                    // Text containing "%<" is skipped, not imported with its raw field code.
                    if (text.IndexOf("%<", StringComparison.Ordinal) >= 0) { Unsupported(layer, "Skipped unevaluated CAD field"); continue; }
                    // The accumulated placement moves the position, height, width and rotation
                    // into model-space drawing units.
                    XYZ p = placement.Point(point); height *= placement.Scale; width *= placement.Scale; rotation += placement.Angle;
                    if (!Finite(p.X) || !Finite(p.Y) || !Finite(p.Z) || !Finite(height) || !Finite(width) || !Finite(rotation) || height <= 0 || width < 0 || horizontal < 0 || horizontal > 2 || vertical < 0 || vertical > 2) throw new InvalidDataException("CAD text has invalid position, size or alignment.");
                    // At most 5000 texts are accepted; the next one aborts the whole read.
                    if (output.Texts.Count >= 5000) throw new InvalidDataException("CAD contains more than 5000 text entities.");
                    characters += text.Length;
                    output.Texts.Add(new CadTextItem { Text = text, Layer = layer, Handle = handle, ContainerLayers = new List<string>(containerLayers), X = p.X, Y = p.Y, Z = p.Z, Rotation = rotation, Height = height, Width = width, HorizontalAlignment = horizontal, VerticalAlignment = vertical });
                }
            }
            /// <summary>
            /// Records the layer and increments nonText, which the insert branch compares before
            /// and after.
            /// </summary>
            private void MarkMixed(string layer) { output.MixedLayers.Add(layer); nonText++; }
            /// <summary>
            /// Warnings, shared with the reader callback, stop being added at 100.
            /// </summary>
            private void Unsupported(string layer, string reason) { MarkMixed(layer); if (output.Warnings.Count < 100) output.Warnings.Add(reason + "; automatic layer hiding is disabled."); }
        }

        /// <summary>
        /// Maps the InsUnits code, used as the array index, to metres per unit and divides by
        /// 0.3048 for feet. Example: code 4 gives 0.001/0.3048, about 0.0032808. Code 0 and
        /// out-of-range codes return 0.
        /// </summary>
        private static double Units(int value) { double[] meters = {0,0.0254,0.3048,1609.344,0.001,0.01,1,1000,2.54e-8,2.54e-5,0.9144,1e-10,1e-9,1e-6,0.1,10,100,1e9,1.495978707e11,9.4607304725808e15,3.085677581491367e16,0.3048006096012192,0.0254000508001016,0.9144018288036576,1609.3472186944373}; return value > 0 && value < meters.Length ? meters[value] / 0.3048 : 0; }
        private static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
        /// <summary>
        /// Accepts only a +Z normal within 1e-8 per component, meaning entities in the plain XY
        /// plane.
        /// </summary>
        private static bool Planar(XYZ n) { return Math.Abs(n.X) < 1e-8 && Math.Abs(n.Y) < 1e-8 && Math.Abs(n.Z - 1) < 1e-8; }
    }
}
