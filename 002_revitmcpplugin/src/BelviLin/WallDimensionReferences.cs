/*
 * Finds dimension references for a straight wall in a plan view, with each position measured along
 * a given axis. Side reads the exterior and interior faces. For other modes, target positions from
 * AnnotationMath are matched to references by numeric index. Confirm tests each candidate with
 * throwaway dimensions to two reference planes placed outside the wall. Verified index lists are
 * cached per wall type and mode for the instance's lifetime, and one stopwatch caps all checking
 * at 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace revit_mcp_plugin.BelviLin;

/// <summary>
/// Resolves dimension references for wall faces and compound layer
/// interfaces, confirming each candidate with a trial dimension inside a
/// subtransaction that is rolled back.
/// </summary>
internal sealed class WallDimensionReferences
{
    /// <summary>
    /// A reference with its position, the dot product of a point on it with the dimension axis.
    /// </summary>
    internal sealed class Plane
    {
        internal double At;
        internal Reference Reference;
        internal Plane(double at, Reference reference) { At = at; Reference = reference; }
    }

    private readonly Document doc;
    private readonly ViewPlan view;
    private readonly Stopwatch clock = Stopwatch.StartNew();

    // The layer-by-layer index is the expensive part. Once it verifies for
    // this exact wall type/mode, reuse it after a cheap confirmation.
    private readonly Dictionary<string, int[]> verifiedIndices = new();

    internal WallDimensionReferences(Document doc, ViewPlan view) { this.doc = doc; this.view = view; }

    /// <summary>
    /// minFace and maxFace are the lesser and greater face positions, whichever side is exterior.
    /// </summary>
    internal List<Plane> Resolve(Wall wall, XYZ axis, WallDimensionReference mode, out double minFace, out double maxFace)
    {
        var exterior = Side(wall, axis, ShellLayerType.Exterior);
        var interior = Side(wall, axis, ShellLayerType.Interior);
        minFace = Math.Min(exterior.At, interior.At);
        maxFace = Math.Max(exterior.At, interior.At);
        if (mode == WallDimensionReference.WallFaces)
            return new List<Plane> { exterior, interior };

        var structure = wall.WallType.GetCompoundStructure();
        if ((mode == WallDimensionReference.CoreCenter || mode == WallDimensionReference.CoreFaces) &&
            (structure == null || !structure.IsVerticallyHomogeneous()))
            throw new ArgumentException("A uniform compound wall core is required.");

        var targets = AnnotationMath.WallReferencePositions(
            exterior.At, interior.At,
            structure?.GetLayers().Select(l => l.Width).ToList(),
            structure?.GetFirstCoreLayerIndex() ?? -1,
            structure?.GetLastCoreLayerIndex() ?? -1,
            mode);

        // The cast to Line throws for a curved wall. The trial dimension line runs 100 feet each
        // way along the axis from the wall midpoint.
        var curve = (wall.Location as LocationCurve).Curve;
        var center = curve.Evaluate(0.5, true);
        var line = Line.CreateBound(center - axis * 100.0, center + axis * 100.0);
        var direction = ((Line)curve).Direction;
        var anchors = new List<Plane>();
        // Anchors sit 10 feet beyond the outer faces; faces at 2.0 and 2.5 put anchors at -8.0 and
        // 12.5.
        foreach (var atAxis in new[] { minFace - 10.0, maxFace + 10.0 })
        {
            // Shifts the wall centre along the axis so its axis coordinate equals atAxis.
            var origin = center + axis * (atAxis - center.DotProduct(axis));
            var anchor = doc.Create.NewReferencePlane(origin, origin + direction, XYZ.BasisZ, view);
            anchors.Add(new Plane(atAxis, anchor.GetReference()));
        }
        doc.Regenerate();

        // A stored index for this wall type and mode is reused only when
        // every index confirms again.
        var structureKey = wall.WallType.UniqueId + ":" + mode.ToString();
        // All stops at the first failed index, and any failure falls through to a full search that
        // overwrites the cache entry.
        if (verifiedIndices.TryGetValue(structureKey, out var cached) &&
            cached.Select((index, i) => Confirm(index, targets[i])).All(ok => ok))
            return targets.Select((at, i) => new Plane(at, ResolveIndex(cached[i]))).ToList();

        var indices = new List<int>();
        foreach (var target in targets)
        {
            // In CoreFaces a target lying on a wall face reuses that face's reference, with 0 for
            // exterior and -1 for interior.
            if (mode == WallDimensionReference.CoreFaces &&
                Math.Abs(target - exterior.At) < 1e-6)
            {
                indices.Add(0);
                continue;
            }
            if (mode == WallDimensionReference.CoreFaces &&
                Math.Abs(target - interior.At) < 1e-6)
            {
                indices.Add(-1);
                continue;
            }

            // Candidates are index 1 for CoreFaces and 2 to 96 otherwise. Take(2) stops at a
            // second hit, because two confirmed indices, say 5 and 7, already make the match
            // ambiguous and throw below.
            var positives = Enumerable.Range(
                mode == WallDimensionReference.CoreFaces ? 1 : 2,
                mode == WallDimensionReference.CoreFaces ? 1 : 95)
                .Where(index => Confirm(index, target)).Take(2).ToList();
            if (positives.Count != 1)
                throw new InvalidOperationException(
                    "The selected wall reference could not be verified unambiguously. Use Wall faces or dimension this wall manually. No dimensions were changed.");
            indices.Add(positives[0]);
        }
        verifiedIndices[structureKey] = indices.ToArray();
        return targets.Select((at, i) => new Plane(at, ResolveIndex(indices[i]))).ToList();

        // Indices 0 and -1 map to the face references. Others are parsed from a stable
        // representation built from the wall's UniqueId and the index.
        Reference ResolveIndex(int index) =>
            index == 0 ? exterior.Reference :
            index == -1 ? interior.Reference :
            Reference.ParseFromStableRepresentation(doc, wall.UniqueId + ":-9999:" + index.ToString(CultureInfo.InvariantCulture));

        bool Confirm(int index, double target)
        {
            // The stopwatch starts with the instance, so this limit spans every Confirm across all
            // Resolve calls.
            if (clock.Elapsed > TimeSpan.FromSeconds(30))
                throw new InvalidOperationException(
                    "Wall reference checking took too long. Use a smaller dimensionit boundary and try again. No dimensions were changed.");
            // Trial dimensions live in a subtransaction that the finally block rolls back, so none
            // stays in the model.
            using var transaction = new SubTransaction(doc);
            transaction.Start();
            try
            {
                var dimensionReference = ResolveIndex(index);
                foreach (var anchor in anchors)
                {
                    var references = new ReferenceArray();
                    references.Append(anchor.Reference);
                    references.Append(dimensionReference);
                    var dimension = doc.Create.NewDimension(view, line, references);
                    doc.Regenerate();
                    // Revit can report AreReferencesAvailable for an unusable
                    // expression-layer reference. Touch the bounding box and
                    // require a real driven distance before accepting the path.
                    var box = dimension?.get_BoundingBox(view);
                    // A candidate passes only if the dimension exists, its references are
                    // available and it measures the expected distance to each anchor. With the
                    // anchor at -8.0, a target at 2.25 must read 10.25 within 1e-6.
                    if (dimension == null || !dimension.AreReferencesAvailable ||
                        !AnnotationMath.MatchesDistance(dimension.Value, Math.Abs(target - anchor.At), 0.000001))
                        return false;
                }
                return true;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { return false; }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { return false; }
            finally
            {
                if (transaction.GetStatus() == TransactionStatus.Started)
                    transaction.RollBack();
            }
        }
    }

    /// <summary>
    /// Returns the side's first face only when every face is planar, has a normal parallel to the
    /// axis (absolute dot product at least 0.999999) and shares one axis position within 1e-6.
    /// </summary>
    private Plane Side(Wall wall, XYZ axis, ShellLayerType shell)
    {
        var faces = HostObjectUtils.GetSideFaces(wall, shell)
            .Select(reference => new
            {
                reference,
                face = wall.GetGeometryObjectFromReference(reference) as PlanarFace
            }).ToList();
        if (faces.Count == 0 || faces.Any(f => f.face == null || Math.Abs(f.face.FaceNormal.DotProduct(axis)) < 0.999999))
            throw new ArgumentException("Unsupported wall face.");
        var planes = faces.Select(f => new Plane(f.face.Origin.DotProduct(axis), f.reference)).ToList();
        if (planes.Any(p => Math.Abs(p.At - planes[0].At) > 1e-6))
            throw new ArgumentException("Wall side faces are not coplanar.");
        return planes[0];
    }
}
