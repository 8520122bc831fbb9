/*
 * Holds what a face-hosted placement needs and the exception used to refuse a placement.
 * MepHostPlan gathers the host element, the face reference, the optional link and the element id
 * inside it, and the face geometry. Describe flattens these into a string-keyed dictionary for
 * reporting, adding link and geometry entries only when they are set. MepFaceChoice carries one
 * candidate face with its point, normal, distance and side. PlacementRefusalException adds a Code
 * to an ArgumentException message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// A placement point that is to be hosted on a face rather than used as an XYZ: either in the current
    /// model, or on an element of a linked model. Resolved once, then used both to place the instance and
    /// to verify the result.
    /// </summary>
    internal sealed class MepHostPlan
    {
        public string Path;
        public bool HostSubstituted;

        public Element HostElement;              // the face's element
        public Reference HostReference;          // the face reference
        public RevitLinkInstance Link;           // null when the face is on an element of the current model
        public ElementId LinkedElementId;        // element id inside the link; null when not a link

        public XYZ PointFeet;                    // internal feet
        public XYZ Normal;                       // the face normal
        public XYZ ReferenceDirection;
        public string ReferenceDirectionFrom;    // how ReferenceDirection was chosen
        public double DistanceMm;
        public string FaceSide;
        public double[] PointMm;

        public string PlaneName;

        /// <summary>
        /// Ids are written as invariant-culture strings of the value GetValue returns, so the
        /// output does not change with the machine's locale.
        /// </summary>
        public Dictionary<string, object> Describe()
        {
            var a = new Dictionary<string, object>
            {
                ["path"] = Path,
                ["hostElementId"] = HostElement?.Id.GetValue().ToString(CultureInfo.InvariantCulture)
            };
            // The three link keys are present only for a linked face, so their absence marks a
            // face in the current model.
            if (Link != null)
            {
                a["linkInstanceId"] = Link.Id.GetValue().ToString(CultureInfo.InvariantCulture);
                a["linkName"] = Link.Name;
                // LinkedElementId may still be null here; the null-conditional then stores a null
                // value under the key rather than omitting it.
                a["linkedElementId"] = LinkedElementId?.GetValue().ToString(CultureInfo.InvariantCulture);
            }
            if (PointMm != null) a["facePointMm"] = PointMm;
            if (Normal != null) a["faceNormal"] = new[] { Normal.X, Normal.Y, Normal.Z };
            if (ReferenceDirection != null)
            {
                a["referenceDirection"] = new[] { ReferenceDirection.X, ReferenceDirection.Y, ReferenceDirection.Z };
                a["referenceDirectionFrom"] = ReferenceDirectionFrom;
            }
            if (FaceSide != null) a["faceSide"] = FaceSide;
            // This is keyed on PointMm, not on DistanceMm, so the distance appears only alongside
            // facePointMm, rounded to three places (12.34567 becomes 12.346).
            if (PointMm != null) a["pointDistanceMm"] = Math.Round(DistanceMm, 3);
            if (PlaneName != null) a["planeName"] = PlaneName;
            return a;
        }
    }

    /// <summary>One usable (in the current model, or inside a linked model) vertical face of an element.</summary>
    internal sealed class MepFaceChoice
    {
        public Reference FaceRef;
        public XYZ Point;
        public XYZ Normal;
        public double DistanceMm;
        public string Side;          // "front" or "back"
        public bool Front;
    }

    /// <summary>What we have to say when a placement is refused.</summary>
    public sealed class PlacementRefusalException : ArgumentException
    {
        /// <summary>
        /// A short refusal code carried alongside the human-readable message passed to
        /// ArgumentException.
        /// </summary>
        public string Code { get; }

        public PlacementRefusalException(string code, string message) : base(message)
        {
            Code = code;
        }
    }
}
