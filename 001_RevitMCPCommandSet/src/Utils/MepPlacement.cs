/*
 * Places point families at a requested height or on a host and reads the result back, either
 * throwing so a caller can roll back or recording rows and findings in a FidelityLedger. Unhosted
 * requests run through PlaceCore, which chooses a level offset, an offset from the level's plane,
 * or a named horizontal reference plane above the level. Hosted requests are first settled by
 * PlanHost into a MepHostPlan, then created by PlaceOnHost. Rotation, mirroring and neck size
 * follow creation, and the Verify methods compare what Revit made with the request. Named
 * reference planes are reused only while they still fit.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitMCPCommandSet.Models.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Placement of point families (terminals, devices, equipment) at a requested height above a
    /// level or on a host, with read-back of what Revit made.
    ///
    /// A level-based family takes its height from its offset parameters. A work-plane-based family
    /// is hosted on its level's plane, or above it on a named reference plane, and takes its height
    /// from Offset from Host. A hosted placement goes on a host's face, a work plane, a linked face
    /// or a reference plane copying a linked face.
    ///
    /// Nothing is moved to make a request fit: a point that is not on a face is refused, and the
    /// message names the distance and gives the nearest point on the face.
    /// </summary>
    public static class MepPlacement
    {
        /// <summary>How close a placed instance's height may read back to its request.</summary>
        public const double HeightToleranceMm = 1.0;

        /// <summary>
        /// The reason this tool may not place this family, or null when it can.
        ///
        /// Only point families (OneLevelBased, OneLevelBasedHosted, WorkPlaneBased) are placed at a
        /// requested height; other placement types are refused.
        /// </summary>
        public static string Refusal(FamilySymbol symbol)
        {
            // Only the family's placement type decides, and that belongs to the Family, so every
            // type of one family gets the same answer; the symbol's own parameters are never
            // looked at here.
            FamilyPlacementType type = symbol.Family.FamilyPlacementType;
            if (type == FamilyPlacementType.OneLevelBased
                || type == FamilyPlacementType.OneLevelBasedHosted
                || type == FamilyPlacementType.WorkPlaneBased)
            {
                return null;
            }
            // The message quotes "Family: Type" and the placement type's enum name and says
            // nothing was placed, so it can be handed on unchanged as the refusal text.
            return "\"" + Describe(symbol) + "\" is a " + type + " family. This tool places point families "
                + "(OneLevelBased, OneLevelBasedHosted, WorkPlaneBased) at a requested height and cannot place this placement type correctly, so nothing was placed.";
        }

        /// <summary>
        /// Delegates to PlacementHeightRules with the placement type's name and the requested z in
        /// millimetres; a null point is treated as z 0. MovedRaisedPlaneRefusal compares the answer
        /// with "raised_reference_plane" to decide whether a named plane above the level is
        /// involved at all.
        /// </summary>
        public static string HostFor(FamilySymbol symbol, JZPoint atMm)
        {
            return PlacementHeightRules.HostFor(symbol.Family.FamilyPlacementType.ToString(), atMm == null ? 0 : atMm.Z);
        }

        /// <summary>Create the instance and set its height. Warnings are appended to warnings.</summary>
        public static FamilyInstance Place(
            Document doc,
            FamilySymbol symbol,
            Level level,
            JZPoint xyzMm,
            List<string> warnings,
            bool regenerate = true)
        {
            // Lenient mode: with no ledger and no write set, a work-plane family whose Offset from
            // Host cannot be written throws, a level-based family tries each offset parameter in
            // turn, and notes go to warnings.
            return PlaceCore(doc, symbol, level, xyzMm, warnings, regenerate, null, null);
        }

        /// <summary>
        /// Strict mode: both the ledger and the write set are required, and height writes are
        /// queued as pending lengths or raised as ledger findings instead of being thrown or passed
        /// over.
        /// </summary>
        internal static FamilyInstance Place(
            Document doc,
            FamilySymbol symbol,
            Level level,
            JZPoint xyzMm,
            List<string> warnings,
            FidelityLedger ledger,
            StrictWriteSet writes,
            bool regenerate = true)
        {
            if (ledger == null) throw new ArgumentNullException("ledger");
            if (writes == null) throw new ArgumentNullException("writes");
            return PlaceCore(doc, symbol, level, xyzMm, warnings, regenerate, ledger, writes);
        }

        /// <summary>
        /// Three branches in this order: a work-plane family that the height rules send above its
        /// level is hosted on a named horizontal reference plane at the absolute height; any other
        /// work-plane family is hosted on the level's own plane and lifted by Offset from Host;
        /// every other family is created on the level and lifted by its offset parameter. Each
        /// branch regenerates when asked and then scans for family parameters that may move the
        /// geometry further.
        /// </summary>
        private static FamilyInstance PlaceCore(
            Document doc,
            FamilySymbol symbol,
            Level level,
            JZPoint xyzMm,
            List<string> warnings,
            bool regenerate,
            FidelityLedger ledger,
            StrictWriteSet writes)
        {
            // The datum check runs before anything is created, so the warning is given even when
            // placement later throws.
            WarnDatumMismatch(level, warnings);

            // feet carries x, y and z converted from millimetres; its z is the offset above the
            // level, not an absolute height. The first two branches rebuild the point from the
            // level's project elevation, and the level-based branch passes it as it is and then
            // sets the height by parameter.
            XYZ feet = JZPoint.ToXYZ(xyzMm);
            // The offset in feet, e.g. 2400 mm gives 2400 / 304.8 = 7.874 ft; the same value lifts
            // the raised plane's point, fills Offset from Host and fills the level offset
            // parameter, depending on the branch.
            double offsetFeet = ParameterUnitHelper.MillimetersToFeet(xyzMm.Z);
            FamilyInstance instance;

            // PlacementHeightRules decides from the placement type name and z whether this request
            // needs a plane above the level; in this branch the instance is hosted at the height
            // itself, so no offset parameter is written.
            if (PlacementHeightRules.WorkPlaneAboveLevel(symbol.Family.FamilyPlacementType.ToString(), xyzMm.Z))
            {
                string planeName;
                // Finds or makes the named horizontal plane; a null reference comes back with
                // planeProblem set, for instance when a plane of the expected name now lies at
                // another height or faces down.
                Reference plane = RaisedWorkPlane(doc, level, feet, xyzMm.Z, out planeName, out string planeProblem);
                if (plane == null)
                {
                    string refusal = PlacementHeightRules.RefusalMessage(
                        Describe(symbol), symbol.Family.FamilyPlacementType.ToString(), xyzMm.Z, level.Name, planeProblem);
                    // In strict mode the refusal is also raised as a finding with severity
                    // "refuse" before the throw, so the ledger records why nothing was placed.
                    if (ledger != null) ledger.Raise("READBACK_MISMATCH", refusal, null, "xyzPoint.z", "location.z", xyzMm.Z, null, "mm", 0.01).Severity = "refuse";
                    throw new System.InvalidOperationException(refusal);
                }
                // The point is rebuilt at the absolute height, level project elevation plus
                // offset, so it lies on the raised plane; e.g. a level at 3000 mm with z 2700 mm
                // gives 5700 mm.
                XYZ raisedPoint = new XYZ(feet.X, feet.Y, level.ProjectElevation + offsetFeet);
                instance = doc.Create.NewFamilyInstance(plane, raisedPoint, XYZ.BasisX, symbol);
                if (instance == null) throw new System.InvalidOperationException("doc.Create.NewFamilyInstance returned null.");
                // A plane-hosted instance is given the level as its Schedule Level here, when it
                // does not already read it; VerifyHeight and VerifyLevel later check that the
                // level reads back.
                ScheduleOnLevel(instance, level, ledger, warnings);
                // The warning states the plane's name and height so the substitution of a raised
                // plane for a level offset is visible in the result.
                warnings.Add("\"" + Describe(symbol) + "\" (" + symbol.Family.FamilyPlacementType + ") is hosted on reference plane '" + planeName + "', "
                    + WriteFidelity.Invariant(xyzMm.Z) + " mm above level '" + level.Name + "' (a work-plane family takes no offset from its level).");
                if (regenerate) doc.Regenerate();
                // Runs after regeneration when regenerate is true, so parameter values read are
                // those of the regenerated instance.
                WarnHeightDrivers(instance, warnings);
                return instance;
            }

            // Work-plane families not sent to a raised plane stay on the level's own plane at its
            // project elevation; their height comes only from Offset from Host.
            if (symbol.Family.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased)
            {
                XYZ planePoint = new XYZ(feet.X, feet.Y, level.ProjectElevation);
                try
                {
                    instance = doc.Create.NewFamilyInstance(level.GetPlaneReference(), planePoint, XYZ.BasisX, symbol);
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException)
                {
                    // Revit refuses a Level's own plane Reference as a host ("not all data
                    // required to host the family instance were properly provided"). A
                    // SketchPlane made on the level is the same flat reference plane and is
                    // accepted; the instance is still hosted on the level.
                    SketchPlane sketch = SketchPlane.Create(doc, level.Id);
                    instance = doc.Create.NewFamilyInstance(sketch.GetPlaneReference(), planePoint, XYZ.BasisX, symbol);
                    warnings.Add("hosted on a new sketch plane made from level '" + level.Name + "' (the level's own "
                        + "plane reference was refused as a host).");
                }
                if (instance == null)
                    throw new System.InvalidOperationException("doc.Create.NewFamilyInstance returned null.");

                // Lenient mode throws when Offset from Host cannot be written, because a
                // work-plane family on the level plane has no other parameter tried here to lift
                // it; strict mode hands the write to StrictParameterWrite, which records it for
                // read-back.
                if (ledger == null)
                {
                    Parameter work = instance.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM);
                    if (work == null || work.IsReadOnly || !work.Set(offsetFeet))
                        throw new System.InvalidOperationException("\"" + Describe(symbol) + "\" was hosted on level '" + level.Name + "', but its Offset from Host could not be set, so it cannot be placed at the requested height. Nothing was placed.");
                }
                else StrictParameterWrite.SetLengthMm(writes, ledger, instance, BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM, "xyzPoint.z", xyzMm.Z);
                if (regenerate) doc.Regenerate();
                WarnHeightDrivers(instance, warnings);
                return instance;
            }

            // Level-based families use the overload that takes a level; the offset parameters
            // below then set the height above it.
            instance = doc.Create.NewFamilyInstance(feet, symbol, level, StructuralType.NonStructural);
            if (instance == null)
                throw new System.InvalidOperationException("doc.Create.NewFamilyInstance returned null.");

            if (ledger == null)
            {
                // Tries Offset from Host first, then Elevation, and stops at the first that
                // accepts the value; a Revit exception on one candidate moves on to the next
                // instead of aborting the placement.
                foreach (BuiltInParameter candidate in LevelOffsetParameters)
                {
                    Parameter offset = instance.get_Parameter(candidate);
                    if (offset == null || offset.IsReadOnly) continue;
                    try
                    {
                        if (offset.Set(offsetFeet)) break;
                    }
                    catch (Autodesk.Revit.Exceptions.ApplicationException) { }
                }
            }
            else SetLevelOffset(writes, ledger, instance, xyzMm.Z);
            // The height actually reached is checked later by VerifyHeight or VerifyPlacement,
            // which read the location point rather than these parameters.
            if (regenerate) doc.Regenerate();
            WarnHeightDrivers(instance, warnings);
            return instance;
        }

        /// <summary>
        /// Order matters: the first writable candidate that takes the value wins, so Offset from
        /// Host is preferred over Elevation when a family exposes both.
        /// </summary>
        private static readonly BuiltInParameter[] LevelOffsetParameters =
        {
            BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM,
            BuiltInParameter.INSTANCE_ELEVATION_PARAM,
        };

        /// <summary>
        /// Strict version of the offset search: each candidate that is missing, read-only, not a
        /// number, throws, or returns false from Set adds a note with its reason, and the first
        /// that accepts the value is queued in writes as a pending length and the method returns.
        /// </summary>
        private static void SetLevelOffset(
            StrictWriteSet writes, FidelityLedger ledger, FamilyInstance instance, double offsetMm)
        {
            List<string> notes = new List<string>();
            foreach (BuiltInParameter candidate in LevelOffsetParameters)
            {
                Parameter offset = instance.get_Parameter(candidate);
                if (offset == null) { notes.Add(candidate + " (missing)"); continue; }
                if (offset.IsReadOnly) { notes.Add(candidate + " (read-only)"); continue; }
                // A non-double parameter cannot hold a length, so it is noted with its storage
                // type instead of being written.
                if (offset.StorageType != StorageType.Double) { notes.Add(candidate + " (" + offset.StorageType + ")"); continue; }
                bool set;
                try { set = offset.Set(ParameterUnitHelper.MillimetersToFeet(offsetMm)); }
                catch (Autodesk.Revit.Exceptions.ApplicationException e)
                { notes.Add(candidate + " (threw: " + e.Message + ")"); continue; }
                if (!set) { notes.Add(candidate + " (Set returned false)"); continue; }
                // The write is queued against the request reference xyzPoint.z with the requested
                // millimetres; nothing in this method reads the value back.
                writes.Lengths.Add(new PendingLength
                {
                    Element = instance,
                    Parameter = candidate,
                    Reference = "xyzPoint.z",
                    RequestedMm = offsetMm
                });
                return;
            }
            // Reached only when no candidate took the value: a failed row and a
            // PLACEMENT_LEVEL_UNSET finding list every candidate's reason, e.g.
            // "INSTANCE_ELEVATION_PARAM (read-only)", and the instance is left at the family's
            // default height.
            string id = StrictParameterWrite.IdOf(instance);
            ledger.AddRow(id, "INSTANCE_FREE_HOST_OFFSET_PARAM", offsetMm, null, "mm", null, false);
            ledger.Raise("PLACEMENT_LEVEL_UNSET", "\"" + Describe(instance.Symbol) + "\" is a level-based family and none of its offset "
                + "parameters took " + WriteFidelity.Invariant(offsetMm) + " mm above the level (" + string.Join("; ", notes.ToArray())
                + "), so its height is the family's default, not the requested one.", id, "xyzPoint.z",
                "INSTANCE_FREE_HOST_OFFSET_PARAM", offsetMm, null, "mm");
        }

        /// <summary>Apply rotationDeg about the up axis at the placement point; a failure is added to warnings.</summary>
        public static void Rotate(
            Document doc, FamilyInstance instance, double? rotationDeg, XYZ placementFeet, List<string> warnings)
        {
            // A missing or zero rotation does nothing; a failure message becomes a warning and the
            // instance stays unrotated, so the placement itself is kept.
            string error = TryRotate(doc, instance, rotationDeg, placementFeet);
            if (error != null)
            {
                // rotationDeg.Value is read only after an error, and TryRotate returns an error
                // only for a non-null, non-zero rotation, so the value is present here.
                warnings.Add($"Failed to apply rotationDeg {rotationDeg.Value}: {error}. Placed at the " +
                             "requested location with its default (unrotated) orientation.");
            }
        }

        /// <summary>
        /// Strict counterpart: a failed rotation becomes a failed rotationDeg row plus a
        /// READBACK_MISMATCH finding instead of a warning. VerifyRotation later skips an element
        /// that already has this row, so the failure is recorded once.
        /// </summary>
        internal static void Rotate(Document doc, FamilyInstance instance, double? rotationDeg,
            XYZ placementFeet, FidelityLedger ledger)
        {
            if (ledger == null) throw new ArgumentNullException("ledger");
            string error = TryRotate(doc, instance, rotationDeg, placementFeet);
            if (error == null) return;
            string id = StrictParameterWrite.IdOf(instance);
            ledger.AddRow(id, "rotationDeg", rotationDeg.Value, null, "deg", null, false);
            ledger.Raise("READBACK_MISMATCH", $"rotationDeg {WriteFidelity.Invariant(rotationDeg.Value)} was not applied ({error}); the instance keeps its default orientation.",
                id, "rotationDeg", "rotationDeg", rotationDeg.Value, null, "deg");
        }

        /// <summary>
        /// Rotate and mirror the instance as the IR states for a point family.
        ///
        /// Rotation runs first; the hand direction read before it is turned by the rotation and
        /// the instance is mirrored in the vertical plane across that direction.
        ///
        /// An instance without a mirrored value is only rotated, exactly as Rotate does.
        /// </summary>
        internal static void Orient(Document doc, FamilyInstance instance, double? rotationDeg,
            bool? mirrored, XYZ aboutFeet, FidelityLedger ledger)
        {
            if (ledger == null) throw new ArgumentNullException("ledger");
            // Without a mirror request this is the strict Rotate, so its row is named rotationDeg,
            // not orientation.rotationDeg.
            if (!mirrored.HasValue) { Rotate(doc, instance, rotationDeg, aboutFeet, ledger); return; }
            string field;
            // field names the step that failed, so the ledger row and finding point at the
            // rotation or at the mirror.
            string error = TryOrient(doc, instance, rotationDeg, mirrored, aboutFeet, out field);
            if (error == null) return;
            string id = StrictParameterWrite.IdOf(instance);
            // For a mirror failure the row carries the requested boolean and no unit; for a
            // rotation failure it carries the degrees and "deg".
            ledger.AddRow(id, field, field == "orientation.mirrored" ? (object)mirrored.Value : rotationDeg,
                null, field == "orientation.mirrored" ? null : "deg", null, false);
            ledger.Raise("READBACK_MISMATCH", "\"" + Describe(instance.Symbol) + "\": the IR's orientation (rotationDeg "
                + (rotationDeg.HasValue ? WriteFidelity.Invariant(rotationDeg.Value) : "none") + ", mirrored " + (mirrored.Value ? "true" : "false")
                + ") was not applied (" + error + "); the instance keeps the family's default orientation.",
                id, field == "orientation.mirrored" ? "mirrored" : "rotationDeg", field,
                field == "orientation.mirrored" ? (object)mirrored.Value : rotationDeg);
        }

        /// <summary>
        /// Lenient version: returns the failure reason, or null on success, and leaves reporting to
        /// the caller.
        /// </summary>
        internal static string Orient(Document doc, FamilyInstance instance, double? rotationDeg,
            bool? mirrored, XYZ aboutFeet)
        {
            string field;
            return TryOrient(doc, instance, rotationDeg, mirrored, aboutFeet, out field);
        }

        private static string TryOrient(Document doc, FamilyInstance instance, double? rotationDeg,
            bool? mirrored, XYZ aboutFeet, out string field)
        {
            // field starts on the rotation and is only switched once the rotation has succeeded
            // and a mirror is asked.
            field = "orientation.rotationDeg";
            // The hand direction is read only when a mirror is asked; when it is not, the method
            // returns before handBefore is used.
            XYZ handBefore = mirrored == true ? instance.HandOrientation : null;
            string error = TryRotate(doc, instance, rotationDeg, aboutFeet);
            // A failed rotation stops before mirroring, and the caller is told the rotation field
            // failed.
            if (error != null || mirrored != true) return error;

            field = "orientation.mirrored";
            // The turn is in radians, e.g. 90 deg gives about 1.5708; with no rotation the hand
            // direction is used as it was read.
            double turn = rotationDeg.HasValue ? UnitUtils.ConvertToInternalUnits(rotationDeg.Value, UnitTypeId.Degrees) : 0.0;
            // OrientationRules turns the horizontal part of the earlier hand direction by the same
            // angle the instance was rotated, giving the direction to mirror across.
            OrientationRules.ApplyToFamilyPoint(handBefore.X, handBefore.Y, turn, false, out double x, out double y);
            // MirrorNormal returns null when the turned hand direction has no horizontal part, and
            // TryMirror then reports that as the reason.
            return TryMirror(doc, instance, OrientationRules.MirrorNormal(x, y), aboutFeet);
        }

        /// <summary>
        /// Mirror the instance in the plane through the placement point with the given normal.
        /// Returns null on success, else the reason.
        /// </summary>
        private static string TryMirror(Document doc, FamilyInstance instance, double[] normal,
            XYZ aboutFeet)
        {
            // A null normal means no vertical mirror plane can be built, so nothing is attempted.
            if (normal == null) return "its hand direction has no horizontal part, so no vertical plane mirrors it";
            try
            {
                // Checked first so a known refusal gets a readable reason instead of an exception
                // message.
                if (!ElementTransformUtils.CanMirrorElement(doc, instance.Id))
                    return "Revit says the instance cannot be mirrored (ElementTransformUtils.CanMirrorElement is false)";
                Plane plane = Plane.CreateByNormalAndOrigin(
                    new XYZ(normal[0], normal[1], normal[2]), aboutFeet);
                // The last argument false mirrors the instance itself rather than a copy, so the
                // same element id is mirrored in place.
                ElementTransformUtils.MirrorElements(doc,
                    new List<ElementId> { instance.Id }, plane, false);
                // After mirroring, the handle is checked so later read-back is not run on an
                // element that no longer exists.
                if (!instance.IsValidObject) return "the instance was replaced while it was mirrored";
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>Read back what orientation actually did to the instance, and report any difference.</summary>
        internal static void VerifyOrientation(FidelityLedger ledger, FamilyInstance instance,
            double? rotationDeg, bool? mirrored, string reference)
        {
            // Nothing is read or recorded when neither rotation nor mirroring was asked.
            if (!OrientationRules.Asked(rotationDeg, mirrored)) return;
            string id = StrictParameterWrite.IdOf(instance);
            XYZ facing = instance.FacingOrientation;
            // FacingTurnRad turns the facing vector into an angle in radians; a null facing leaves
            // original, turnedDeg and the read-back null.
            double? original = facing == null ? (double?)null : OrientationRules.FacingTurnRad(facing.X, facing.Y);
            double? turnedDeg = original == null ? (double?)null : UnitUtils.ConvertFromInternalUnits(original.Value, UnitTypeId.Degrees);
            double? askedRad = rotationDeg == null ? (double?)null
                : UnitUtils.ConvertToInternalUnits(rotationDeg.Value, UnitTypeId.Degrees);
            bool mirroredNow = instance.Mirrored;

            if (rotationDeg != null)
            {
                bool turnMatches = OrientationRules.TurnMatches(original, askedRad.Value);
                // The read-back is the requested angle plus the difference DeltaRad finds between
                // the read and asked angles, so it is shown as an angle near the request rather
                // than as the raw facing angle.
                double? readBack = original == null ? (double?)null
                    : rotationDeg.Value + UnitUtils.ConvertFromInternalUnits(
                        OrientationRules.DeltaRad(original.Value, askedRad.Value), UnitTypeId.Degrees);
                ledger.AddRow(id, "orientation.rotationDeg", rotationDeg.Value, readBack, "deg", original, turnMatches);
            }
            // The mirror row compares the requested state with Mirrored as Revit reports it after
            // all transforms.
            if (mirrored != null) ledger.AddRow(id, "orientation.mirrored", mirrored.Value, mirroredNow, null, null, mirroredNow == mirrored.Value);

            string problem = OrientationRules.Problem(original, askedRad, mirroredNow, mirrored, turnedDeg, rotationDeg);
            if (problem == null) return;
            // Chooses which field the finding names: the mirror field when the mirror state is
            // wrong and the rotation was either not asked or matches; otherwise the rotation
            // field, carrying turnedDeg, the raw facing angle in degrees.
            bool rotationAsked = mirrored != null && mirroredNow != mirrored.Value
                && (rotationDeg == null || OrientationRules.TurnMatches(original, askedRad.Value));
            ledger.Raise("READBACK_MISMATCH", reference + ": \"" + Describe(instance.Symbol) + "\" is not oriented as the IR states: " + problem + ".", id,
                reference, rotationAsked ? "orientation.mirrored" : "orientation.rotationDeg",
                rotationAsked ? (object)mirrored.Value : rotationDeg,
                rotationAsked ? (object)mirroredNow : turnedDeg);
        }

        /// <summary>
        /// Host a point family at a duct or pipe end on a vertical reference plane through that
        /// end whose normal runs along the run.
        ///
        /// A plane of the same name that is still through the end and along the run is reused; one
        /// that is not is left as it is and a new plane takes the next free name. Returns null with
        /// a problem when no plane can be made.
        /// </summary>
        internal static FamilyInstance PlaceOnRunEnd(
            Document doc, FamilySymbol symbol, Level level, XYZ pointFeet, XYZ normal,
            List<string> warnings, out ElementId planeId, out string problem)
        {
            // Same as the overload below, with planeMadeNow discarded.
            return PlaceOnRunEnd(doc, symbol, level, pointFeet, normal, warnings, out planeId, out _, out problem);
        }

        internal static FamilyInstance PlaceOnRunEnd(
            Document doc, FamilySymbol symbol, Level level, XYZ pointFeet, XYZ normal,
            List<string> warnings, out ElementId planeId, out bool planeMadeNow, out string problem)
        {
            // planeId stays null on every failure path, so only a successful placement returns a
            // plane.
            planeId = null;
            // A null plane comes back with problem set, e.g. for a run that points straight up or
            // down.
            ReferencePlane plane = RunEndPlane(doc, pointFeet, normal, warnings, out planeMadeNow, out problem);
            if (plane == null) return null;
            // The family is hosted on the vertical plane at the run end with the world up
            // direction as its reference direction in that plane.
            FamilyInstance instance = doc.Create.NewFamilyInstance(plane.GetReference(), pointFeet, XYZ.BasisZ, symbol);
            if (instance == null)
            {
                // Only a plane made by this call is deleted on failure; a reused plane was already
                // in the model and stays.
                if (planeMadeNow) doc.Delete(plane.Id);
                problem = "doc.Create.NewFamilyInstance returned null on the run-end plane.";
                return null;
            }
            planeId = plane.Id;
            // No ledger is passed, so a Schedule Level that will not take becomes a warning;
            // VerifyRunEndLevel is the check that throws.
            ScheduleOnLevel(instance, level, null, warnings);
            return instance;
        }

        private static ReferencePlane RunEndPlane(
            Document doc, XYZ pointFeet, XYZ normal, List<string> warnings,
            out bool madeNow, out string problem)
        {
            problem = null;
            madeNow = false;
            // across is horizontal and perpendicular to the run: up cross n. For a run along +X,
            // (0,0,1) x (1,0,0) = (0,1,0). A run pointing straight up or down gives a zero cross
            // product and is refused, since no vertical plane has that normal.
            XYZ n = normal.Normalize();
            XYZ across = XYZ.BasisZ.CrossProduct(n);
            if (across.GetLength() < 0.001)
            {
                problem = "the duct end is not horizontal, so no vertical plane can face it";
                return null;
            }
            across = across.Normalize();

            // The plane name is built from the end point in millimetres and the run direction, so
            // a later request at the same end and direction looks up the same name.
            double px = ParameterUnitHelper.FeetToMillimeters(pointFeet.X);
            double py = ParameterUnitHelper.FeetToMillimeters(pointFeet.Y);
            double pz = ParameterUnitHelper.FeetToMillimeters(pointFeet.Z);
            string name = RunEndRules.PlaneName(px, py, pz, n.X, n.Y, n.Z);

            // Reuse an existing plane when it is still through this end and along the run.
            bool stale = false;
            // Every plane with this name or one of its numbered names (ordinal, case-sensitive)
            // is considered.
            foreach (ReferencePlane existing in new FilteredElementCollector(doc)
                .OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>())
            {
                if (!IsNameOrNumbered(existing.Name, name)) continue;
                XYZ bubble = existing.BubbleEnd;
                XYZ en = existing.Normal;
                // Reused only while its bubble end and normal still fit the end point and run
                // direction, as judged by RunEndRules in millimetres.
                if (RunEndRules.PlaneReusable(
                    ParameterUnitHelper.FeetToMillimeters(bubble.X),
                    ParameterUnitHelper.FeetToMillimeters(bubble.Y),
                    ParameterUnitHelper.FeetToMillimeters(bubble.Z),
                    en.X, en.Y, en.Z, px, py, pz, n.X, n.Y, n.Z))
                    return ReuseGardetecPlane(existing, out madeNow);
                stale = true;
            }
            if (stale)
            {
                // A plane that no longer fits is neither moved nor deleted; the warning names it
                // and a new plane takes the next free name.
                warnings?.Add("R111: reference plane '" + name + "' exists but is no longer through the duct end facing along it (it was moved or turned after Gardetec made it); it is left as it is and a new plane takes the next free name.");
            }

            // madeNow is set before the plane exists, but every path below either returns a new
            // plane or null, and PlaceOnRunEnd only acts on it when a plane came back.
            madeNow = true;
            string planeName = UnusedPlaneName(doc, name);
            // The second point is 1000 mm straight above the end, so the plane contains the
            // vertical line through the end.
            XYZ cut = pointFeet + XYZ.BasisZ * ParameterUnitHelper.MillimetersToFeet(1000.0);
            // Revit resolves the normal from the bubble and free ends; try the natural way round
            // and the other, and keep whichever names the run's direction.
            foreach (XYZ oriented in new XYZ[] { across, across.Negate() })
            {
                // Each try creates a plane through the end and the point above it, cut along
                // across or its reverse; a normal within about 2.6 degrees of the run (dot 0.999)
                // is named and kept, the other is deleted so no stray plane is left.
                ReferencePlane rp = doc.Create.NewReferencePlane(pointFeet, cut, oriented, null);
                if (rp == null) continue;
                if (rp.Normal.DotProduct(n) >= 0.999)
                {
                    rp.Name = planeName;
                    return rp;
                }
                doc.Delete(rp.Id);
            }
            // Both tries failed; the caller gets null and this reason.
            problem = "Revit made no reference plane through the duct end facing along it";
            return null;
        }

        // An existing plane that still fits is reused as it is.
        private static ReferencePlane ReuseGardetecPlane(ReferencePlane plane, out bool madeNow)
        {
            // madeNow false keeps PlaceOnRunEnd from deleting a plane it did not create.
            madeNow = false;
            return plane;
        }

        private static bool IsNameOrNumbered(string candidate, string baseName)
        {
            // True for baseName itself or baseName followed by " (n)" with n of 2 or more.
            if (string.Equals(candidate, baseName, StringComparison.Ordinal)) return true;
            if (candidate == null || candidate.Length <= baseName.Length + 3
                || !candidate.StartsWith(baseName + " (", StringComparison.Ordinal)
                || !candidate.EndsWith(")", StringComparison.Ordinal)) return false;
            string digits = candidate.Substring(baseName.Length + 2, candidate.Length - baseName.Length - 3);
            return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out int number) && number >= 2;
        }

        private static string UnusedPlaneName(Document doc, string baseName)
        {
            // Collects every reference plane name in the document; names are compared exactly.
            HashSet<string> taken = new HashSet<string>(StringComparer.Ordinal);
            foreach (ReferencePlane rp in new FilteredElementCollector(doc).OfClass(typeof(ReferencePlane)))
                taken.Add(rp.Name ?? "");
            if (!taken.Contains(baseName)) return baseName;
            // Suffixes start at 2: with "P" and "P (2)" taken, the result is "P (3)". The loop
            // ends because the taken set is finite.
            for (int i = 2; ; i++)
            {
                string candidate = baseName + " (" + i.ToString(CultureInfo.InvariantCulture) + ")";
                if (!taken.Contains(candidate)) return candidate;
            }
        }

        /// <summary>The run-end host kept the level the instance was created on. Rolled back otherwise.</summary>
        public static void VerifyRunEndLevel(FamilyInstance instance, Level level)
        {
            // Passes when FamilyInstance.LevelId, or failing that Schedule Level, is the requested
            // level; any other level, or none, throws.
            if (LevelOf(instance) == level.Id) return;
            throw new System.InvalidOperationException("\"" + Describe(instance.Symbol) + "\" was hosted on a Gardetec plane at a duct end on level '" + level.Name + "' but does not read that level (FamilyInstance.LevelId, else Schedule Level). Rolled back rather than left on another level.");
        }

        internal static string Turn(Document doc, FamilyInstance instance, double turnDeg, XYZ aboutFeet)
        {
            // Returns null on success or when turnDeg is 0, else Revit's message.
            return TryRotate(doc, instance, (double?)turnDeg, aboutFeet);
        }

        /// <summary>Turn an element about the axis from fromFeet to toFeet, by the given number of degrees.</summary>
        internal static void TurnAbout(Document doc, ElementId elementId, XYZ fromFeet, XYZ toFeet, double turnDeg)
        {
            // Degrees to radians, e.g. 90 gives about 1.5708; the axis is the bound line from
            // fromFeet to toFeet, so its direction sets the sense of the turn.
            double radians = UnitUtils.ConvertToInternalUnits(turnDeg, UnitTypeId.Degrees);
            ElementTransformUtils.RotateElement(doc, elementId, Line.CreateBound(fromFeet, toFeet), radians);
        }

        /// <summary>
        /// Rotate about a vertical axis through the placement point, using
        /// Line.CreateBound(XYZ,XYZ) and ConvertToInternalUnits(double, UnitTypeId).
        /// Returns null on success, else the reason.
        /// </summary>
        private static string TryRotate(
            Document doc, FamilyInstance instance, double? rotationDeg, XYZ placementFeet)
        {
            // Zero is treated like no rotation, so nothing is touched and nothing can fail.
            if (rotationDeg == null || rotationDeg.Value == 0.0) return null;
            try
            {
                // A 1 ft vertical axis through the placement point; only its position and
                // direction matter.
                Line axis = Line.CreateBound(placementFeet, placementFeet + XYZ.BasisZ);
                // Degrees are converted to radians, e.g. 45 gives about 0.7854, since
                // RotateElement takes radians.
                double radians = UnitUtils.ConvertToInternalUnits(rotationDeg.Value, UnitTypeId.Degrees);
                ElementTransformUtils.RotateElement(doc, instance.Id, axis, radians);
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// The Gardetec reference plane facing up at height zMm above the level.
        ///
        /// The plane's name names the level and the height. A plane of that name is reused when it
        /// still lies at that height facing up; one that has been changed is refused rather than
        /// adjusted. Otherwise a new horizontal plane is made, named and left in the model.
        /// </summary>
        private static Reference RaisedWorkPlane(Document doc, Level level, XYZ atFeet,
            double zMm, out string planeName, out string problem)
        {
            // The name is derived from the level id and the height, so the same level and height
            // always lead to the same plane name.
            planeName = PlacementHeightRules.RaisedPlaneName(level.Id.GetValue(), zMm);
            string name = planeName;
            // Absolute height of the plane in feet, e.g. project elevation 3000 mm plus zMm 2700
            // gives 5700 mm.
            double zAbsoluteFeet = level.ProjectElevation + ParameterUnitHelper.MillimetersToFeet(zMm);
            // Reused when present and unchanged. A present plane that has been moved or turned
            // since Gardetec made it is never adjusted; the placement is refused instead.
            problem = ExistingRaisedPlane(doc, level, zMm, out ReferencePlane existing);
            if (problem != null) return null;
            if (existing != null)
            {
                Reference reuse = existing.GetReference();
                return reuse;
            }
            // The plane runs 10 ft along X at that height; with a cut direction of plus or minus Y
            // it lies flat, so its normal is up or down.
            XYZ point = new XYZ(atFeet.X, atFeet.Y, zAbsoluteFeet);
            XYZ cut = new XYZ(atFeet.X + 10.0, atFeet.Y, zAbsoluteFeet);
            // Revit resolves the plane normal from the free end relative to the bubble end, so
            // both orientations are tried and the plane that reads back facing up at the height
            // is the one kept.
            foreach (XYZ orientation in new XYZ[] { XYZ.BasisY.Negate(), XYZ.BasisY })
            {
                ReferencePlane candidate = doc.Create.NewReferencePlane(point, cut, orientation, null);
                if (candidate == null) continue;
                if (PlacementHeightRules.PlaneMatches(PlaneZMm(candidate, level), zMm, candidate.Normal.Z))
                {
                    candidate.Name = name;
                    return candidate.GetReference();
                }
                // A plane that reads back facing down or at another height is deleted, so only the
                // kept plane stays in the model.
                doc.Delete(candidate.Id);
            }
            // Both tries failed; the caller turns this reason into a refusal.
            problem = "Revit made no reference plane at that height facing up";
            return null;
        }

        /// <summary>
        /// Why the named raised plane may not be reused, or null when no plane of that name
        /// exists or it reads back facing up at the height.
        /// </summary>
        internal static string RaisedPlaneProblem(Document doc, Level level, double zMm)
        {
            // Read-only check: it looks up the plane but never makes or changes one.
            return ExistingRaisedPlane(doc, level, zMm, out _);
        }

        /// <summary>
        /// The refusal for a raised-plane placement whose named plane has been changed since it
        /// was made, or null when there is none.
        /// </summary>
        internal static string MovedRaisedPlaneRefusal(Document doc, FamilySymbol symbol, Level level, JZPoint atMm)
        {
            // Only requests that the height rules send to a raised plane can meet a changed plane,
            // so all others get null straight away.
            if (HostFor(symbol, atMm) != "raised_reference_plane") return null;
            string problem = RaisedPlaneProblem(doc, level, atMm.Z);
            return problem == null ? null : PlacementHeightRules.RefusalMessage(
                Describe(symbol), symbol.Family.FamilyPlacementType.ToString(), atMm.Z, level.Name, problem);
        }

        private static string ExistingRaisedPlane(Document doc, Level level, double zMm, out ReferencePlane existing)
        {
            // Rebuilds the same name RaisedWorkPlane uses, so both look up the same plane.
            string name = PlacementHeightRules.RaisedPlaneName(level.Id.GetValue(), zMm);
            existing = null;
            foreach (ReferencePlane candidate in new FilteredElementCollector(doc)
                .OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>())
            {
                // Only the first plane with exactly this name is examined.
                if (!string.Equals(candidate.Name, name, StringComparison.Ordinal)) continue;
                existing = candidate;
                break;
            }
            // No plane of that name means nothing to refuse; RaisedWorkPlane will make one.
            if (existing == null) return null;
            if (PlacementHeightRules.PlaneMatches(PlaneZMm(existing, level), zMm, existing.Normal.Z))
                return null;
            // The message gives the plane's current height above the level and its normal z so the
            // change can be seen.
            return "reference plane '" + name + "' exists but lies "
                + WriteFidelity.Invariant(PlaneZMm(existing, level))
                + " mm above the level with normal z " + WriteFidelity.Invariant(existing.Normal.Z)
                + "; it was changed after Gardetec made it";
        }

        internal static ElementId LevelOf(FamilyInstance instance)
        {
            // LevelId is preferred; when it is null or invalid, the Schedule Level parameter is
            // read, and InvalidElementId comes back when neither gives a level.
            ElementId scheduled = instance.LevelId;
            if (scheduled != null && scheduled != ElementId.InvalidElementId) return scheduled;
            Parameter schedule = instance.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM);
            ElementId read = schedule != null && schedule.StorageType == StorageType.ElementId
                ? schedule.AsElementId() : null;
            return read ?? ElementId.InvalidElementId;
        }

        private static void ScheduleOnLevel(FamilyInstance instance, Level level, FidelityLedger ledger, List<string> warnings)
        {
            // Nothing is written when the level already reads back.
            if (LevelOf(instance) == level.Id) return;
            // Strict mode writes through StrictParameterWrite, which records the outcome in the
            // ledger, and no local warning is added.
            if (ledger != null) { StrictParameterWrite.SetElementId(ledger, instance, BuiltInParameter.SCHEDULE_LEVEL_PARAM, "levelId", level.Id); return; }
            Parameter schedule = instance.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM);
            bool accepted = false;
            if (schedule != null && !schedule.IsReadOnly && schedule.StorageType == StorageType.ElementId)
            {
                try { accepted = schedule.Set(level.Id); }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { accepted = false; }
            }
            // A refused write does not stop placement; the later level read-back decides whether
            // the instance is kept.
            if (!accepted)
                warnings.Add("\"" + Describe(instance.Symbol) + "\" on its Gardetec plane could not be given level '" + level.Name
                    + "' as its Schedule Level; the level read-back decides.");
        }

        internal static void VerifyLevel(FidelityLedger ledger, FamilyInstance instance, Level level, JZPoint xyzMm)
        {
            // Only placements that the height rules send to a raised plane get this row.
            if (!PlacementHeightRules.WorkPlaneAboveLevel(instance.Symbol?.Family?.FamilyPlacementType.ToString(), xyzMm.Z)) return;
            string id = StrictParameterWrite.IdOf(instance);
            ElementId placedLevelId = LevelOf(instance);
            string want = level.Id.GetValue().ToString(CultureInfo.InvariantCulture);
            string got = placedLevelId == ElementId.InvalidElementId ? null : placedLevelId.GetValue().ToString(CultureInfo.InvariantCulture);
            // want and got are compared as element ids; got is null when no level reads back, and
            // the message then says "none".
            bool match = placedLevelId == level.Id;
            ledger.AddRow(id, "level", want, got, null, null, match);
            if (!match) ledger.Raise("READBACK_MISMATCH", "\"" + Describe(instance.Symbol) + "\" is hosted on a Gardetec plane above level '" + level.Name + "' but reads level " + (got ?? "none") + " (FamilyInstance.LevelId, else Schedule Level).", id, "levelId", "level", want, got);
        }

        private static double PlaneZMm(ReferencePlane rp, Level level)
        {
            // Height of the plane above the level, taken from its bubble end; for a horizontal
            // plane every point has the same z.
            return ParameterUnitHelper.FeetToMillimeters(rp.BubbleEnd.Z - level.ProjectElevation);
        }

        /// <summary>
        /// A work-plane-based instance must read back facing up; one hosted with its work plane's
        /// normal pointing elsewhere is reported.
        /// </summary>
        internal static void VerifyUpright(FidelityLedger ledger, FamilyInstance instance)
        {
            // Only work-plane families are checked; any other placement type returns without a
            // row.
            if (instance == null || instance.Symbol?.Family?.FamilyPlacementType != FamilyPlacementType.WorkPlaneBased) return;
            string id = StrictParameterWrite.IdOf(instance);
            // z component of the instance's local up axis: 1 when it faces straight up, -1 when
            // upside down.
            double zComponent = instance.GetTransform().BasisZ.Z;
            bool upright = PlacementHeightRules.IsUpright(zComponent);
            ledger.AddRow(id, "orientation.z", 1.0, zComponent, null, null, upright);
            if (!upright)
                ledger.Raise("READBACK_MISMATCH", "\"" + Describe(instance.Symbol)
                    + "\" is hosted with its work plane's normal at z " + WriteFidelity.Invariant(zComponent)
                    + ", not facing up as on its level's own plane.", id, "xyzPoint", "orientation.z", 1.0, zComponent);
        }

        private static void WarnDatumMismatch(Level level, List<string> warnings)
        {
            // Difference between the level's Elevation and ProjectElevation, e.g. 0.5 ft gives
            // 152.4 mm, above the 1 mm tolerance, so a warning is added.
            double datumOffsetMm = ParameterUnitHelper.FeetToMillimeters(level.Elevation - level.ProjectElevation);
            if (System.Math.Abs(datumOffsetMm) > HeightToleranceMm)
            {
                warnings.Add($"level '{level.Name}': Elevation and ProjectElevation differ by {System.Math.Round(datumOffsetMm, 1)} mm " +
                             "(the Elevation Base point is moved). z is measured from ProjectElevation, as " +
                             "Revit's own offset parameters are; a height read against the level's Elevation " +
                             "(get_project_context elevationMm) is off by that much: use projectElevationMm.");
            }
        }

        /// <summary>
        /// A family whose own length parameter carries its height (mounting height, offset) is
        /// driving the geometry by an amount the offset cannot see.
        /// </summary>
        private static readonly Regex HeightName = new Regex(
            "mount|elev|height|offset", RegexOptions.IgnoreCase);

        private static void WarnHeightDrivers(FamilyInstance instance, List<string> warnings)
        {
            // Each parameter is checked on its own, and an exception while reading one is
            // swallowed so the rest are still scanned.
            foreach (Parameter p in instance.Parameters)
            {
                try
                {
                    // Only the family's own parameters; built-in parameters are skipped.
                    if (p.StorageType != StorageType.Double || p.Definition == null) continue;
                    var internalDef = p.Definition as InternalDefinition;
                    // A BuiltInParameter of -1 marks a parameter that is not built in, such as a
                    // family or shared parameter; anything else is skipped.
                    if (internalDef != null && (long)internalDef.BuiltInParameter != -1L) continue;
                    // Only length specs are kept, so angles and plain numbers with height-like
                    // names are ignored.
                    if (p.Definition.GetDataType() != SpecTypeId.Length) continue;
                    // The pattern matches anywhere in the name and ignores case, so "Mounting
                    // Height" and "Offset" both match.
                    if (!HeightName.IsMatch(p.Definition.Name)) continue;
                    double mm = ParameterUnitHelper.FeetToMillimeters(p.AsDouble());
                    // Values under 1 mm are ignored, so a zero mounting height raises nothing.
                    if (System.Math.Abs(mm) < HeightToleranceMm) continue;
                    warnings.Add($"the family's own parameter \"{p.Definition.Name}\" is {System.Math.Round(mm, 1)} mm. If it " +
                                 "drives the geometry, the connectors sit that far from the requested offset; run " +
                                 "inspect_family (heightDrivers) or read the connectors back before connecting.");
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Confirms the placed height matches the request, to within the stated tolerance.
        ///
        /// Reads the height relative to the level's ProjectElevation, the same datum the offset
        /// parameters use, so this compares what was set rather than re-reading the same parameter.
        /// The caller rolls back (aborts the transaction) on a mismatch, so a failing placement
        /// guarantees nothing at an incorrect height is left in the model.
        /// </summary>
        public static void VerifyHeight(FamilyInstance instance, Level level, JZPoint xyzMm)
        {
            // An instance without a location point cannot be measured, so it is refused outright.
            if (!(instance.Location is LocationPoint point))
                throw new System.InvalidOperationException("the placed instance has no location point, so its height cannot be checked. Nothing was placed.");

            // An upside-down work-plane instance is refused before its height is compared, since
            // its height would be measured on a plane facing down.
            if (instance.Symbol?.Family?.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased
                && !PlacementHeightRules.IsUpright(instance.GetTransform().BasisZ.Z))
                throw new System.InvalidOperationException("\"" + Describe(instance.Symbol)
                    + "\" was hosted with its work plane facing down (BasisZ z "
                    + WriteFidelity.Invariant(instance.GetTransform().BasisZ.Z)
                    + "). Rolled back rather than left upside down.");

            // Raised-plane placements must also read the requested level, because the height below
            // is measured from that level.
            if (PlacementHeightRules.WorkPlaneAboveLevel(instance.Symbol?.Family?.FamilyPlacementType.ToString(), xyzMm.Z)
                && LevelOf(instance) != level.Id)
                throw new System.InvalidOperationException("\"" + Describe(instance.Symbol)
                    + "\" was hosted on a Gardetec plane above level '" + level.Name
                    + "' but does not read that level (FamilyInstance.LevelId, else Schedule Level). Rolled back rather than left on another level.");

            // Height measured from ProjectElevation, e.g. point z 5700 mm with the level at 3000
            // mm gives 2700 mm, compared with the requested z under the HostOffset tolerance; any
            // nonzero result from Compare throws.
            double levelBaseMm = ParameterUnitHelper.FeetToMillimeters(level.ProjectElevation);
            double actualMm = ParameterUnitHelper.FeetToMillimeters(point.Point.Z) - levelBaseMm;

            if (WriteFidelity.Compare(FidelityQuantity.HostOffset, xyzMm.Z, actualMm) != 0)
            {
                throw new System.InvalidOperationException(
                    $"\"{Describe(instance.Symbol)}\" ({instance.Symbol?.Family?.FamilyPlacementType}) landed " +
                    $"{System.Math.Round(actualMm, 1)} mm above level '{level.Name}' instead of the requested {xyzMm.Z} mm. " +
                    "Rolled back rather than left at the wrong height.");
            }
        }

        /// <summary>
        /// Read back the placed position of a point family into the ledger, together with whether
        /// a work-plane family faces up and whether a raised placement reads its level.
        /// </summary>
        internal static void VerifyPlacement(
            FidelityLedger ledger, FamilyInstance instance, Level level, JZPoint xyzMm)
        {
            string id = StrictParameterWrite.IdOf(instance);
            if (!(instance.Location is LocationPoint point))
            {
                // A location-less instance gets one failed row and a finding, and no position
                // rows.
                ledger.AddRow(id, "location", "point", null, null, null, false);
                ledger.Raise("READBACK_MISMATCH", "the placed instance has no location point, so its position cannot be read back.",
                    id, null, "location");
                return;
            }
            // X and Y are compared as absolute model coordinates; only z is measured from the
            // level.
            Row(ledger, id, "location.x", "xyzPoint.x", xyzMm.X, point.Point.X, FidelityQuantity.Length);
            Row(ledger, id, "location.y", "xyzPoint.y", xyzMm.Y, point.Point.Y, FidelityQuantity.Length);
            HeightRow(ledger, id, xyzMm.Z, point.Point.Z - level.ProjectElevation);
            // Upright and level checks add their own rows and return without a row when they do
            // not apply.
            VerifyUpright(ledger, instance);
            VerifyLevel(ledger, instance, level, xyzMm);
        }

        /// <summary>Read back the rotation actually applied, in degrees, compared modulo 360.</summary>
        internal static void VerifyRotation(
            FidelityLedger ledger, FamilyInstance instance, double? rotationDeg)
        {
            // No rotation asked means nothing to check.
            if (rotationDeg == null || rotationDeg.Value == 0.0) return;
            string id = StrictParameterWrite.IdOf(instance);
            // If Rotate already recorded a rotationDeg row for this element, no second row is
            // added.
            foreach (FidelityRow existing in ledger.Rows)
                if (existing.ElementId == id && existing.Field == "rotationDeg") return;
            if (!(instance.Location is LocationPoint point))
            {
                ledger.AddRow(id, "rotationDeg", rotationDeg.Value, null, "deg", null, false);
                ledger.Raise("READBACK_MISMATCH", "the placed instance has no location point, so its rotation cannot be read back.",
                    id, "rotationDeg", "rotationDeg", rotationDeg.Value, null, "deg");
                return;
            }
            double actualRad = point.Rotation;
            double actualDeg = UnitUtils.ConvertFromInternalUnits(actualRad, UnitTypeId.Degrees);
            // The difference is wrapped into (-180, 180]: asked 350, read -10 gives -360 % 360 =
            // 0; asked -5, read 350 gives 355, wrapped to -5, so the reported value is -10, the
            // same direction as 350.
            double delta = (actualDeg - rotationDeg.Value) % 360.0;
            if (delta > 180) delta -= 360;
            else if (delta <= -180) delta += 360;
            // The read-back is passed as request plus wrapped difference, so angles a full turn
            // apart compare equal; the raw radians are passed too.
            ledger.CheckNumber(id, "rotationDeg", rotationDeg.Value, rotationDeg.Value + delta,
                actualRad, "deg", FidelityQuantity.Other, null, "rotationDeg");
        }

        private static void Row(
            FidelityLedger ledger, string id, string field, string reference, double requestedMm, double actualFeet,
            FidelityQuantity quantity)
        {
            // actualFeet is converted to millimetres for the comparison and also passed unchanged.
            ledger.CheckNumber(id, field, requestedMm, ParameterUnitHelper.FeetToMillimeters(actualFeet), actualFeet, "mm", quantity, null, reference);
        }

        private static void HeightRow(FidelityLedger ledger, string id, double requestedMm, double actualFeet)
        {
            // Height rows use the HostOffset quantity, the same tolerance VerifyHeight uses.
            Row(ledger, id, "location.z", "xyzPoint.z", requestedMm, actualFeet, FidelityQuantity.HostOffset);
        }

        private static string Describe(FamilySymbol s)
        {
            // Gives "Family: Type" for messages, or "?" when the symbol is null.
            return s == null ? "?" : s.FamilyName + ": " + s.Name;
        }

        // ---------------------------------------------------------------
        // place_mep_equipment: terminal neck size
        // ---------------------------------------------------------------

        /// <summary>
        /// The single HVAC end, curve or physical connector that carries the family's port size,
        /// or null when there is not exactly one such connector, in which case the IR's neck size
        /// has no connector to be written to and is refused rather than guessed.
        /// </summary>
        internal static Connector NeckConnector(FamilyInstance instance)
        {
            // An instance without an MEP model or connector manager has no neck.
            ConnectorManager cm = instance?.MEPModel?.ConnectorManager;
            if (cm == null) return null;
            List<Connector> sized = new List<Connector>();
            foreach (Connector c in cm.Connectors)
            {
                try
                {
                    // A connector that throws while its domain or type is read is skipped rather
                    // than counted.
                    if (c.Domain != Domain.DomainHvac) continue;
                    if (c.ConnectorType != ConnectorType.End && c.ConnectorType != ConnectorType.Curve
                        && c.ConnectorType != ConnectorType.Physical) continue;
                    sized.Add(c);
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
            }
            // Exactly one: a family with two HVAC end connectors gets null, so the neck size is
            // refused rather than written to one of them.
            return sized.Count == 1 ? sized[0] : null;
        }

        private static string ShapeOf(Connector c)
        {
            // Other profile shapes give null, which ShapeProblem compares with the requested
            // shape.
            switch (c.Shape)
            {
                case ConnectorProfileType.Round: return "round";
                case ConnectorProfileType.Rectangular: return "rect";
                case ConnectorProfileType.Oval: return "oval";
                default: return null;
            }
        }

        /// <summary>
        /// Write the IR's neck size (width and height, or diameter for a round neck) onto the
        /// family's single HVAC connector.
        ///
        /// A connector without a single neck, with another shape, or whose size Revit does not
        /// take per instance is recorded in the ledger and false is returned.
        /// </summary>
        internal static bool ApplyNeckSize(
            FidelityLedger ledger, FamilyInstance instance, double? widthMm, double? heightMm, double? diameterMm, string reference)
        {
            if (ledger == null) throw new ArgumentNullException("ledger");
            // Nothing asked, nothing written: false comes back without a ledger row.
            if (!TerminalNeckRules.Given(widthMm, heightMm, diameterMm)) return false;

            string id = StrictParameterWrite.IdOf(instance);
            // The requested shape follows from which sizes were given: a diameter means round,
            // width and height mean a flat neck.
            string shape = TerminalNeckRules.Shape(widthMm, heightMm, diameterMm);
            Connector neck = NeckConnector(instance);
            if (neck == null)
            {
                ledger.AddRow(id, "neck", shape, null, null, null, false);
                ledger.Raise("PARAM_MISSING", "\""
                    + Describe(instance?.Symbol) + "\" has no single HVAC connector, so the IR's neck size cannot be written.", id, reference, "neck");
                return false;
            }
            string have = ShapeOf(neck);
            string shapeProblem = TerminalNeckRules.ShapeProblem(shape, have);
            if (shapeProblem != null)
            {
                ledger.AddRow(id, "neck.shape", shape, have, null, null, false);
                ledger.Raise("READBACK_MISMATCH", "\"" + Describe(instance.Symbol) + "\": " + shapeProblem,
                    id, reference, "neck.shape", shape, have);
                return false;
            }
            try
            {
                // A round neck is written as a radius: 200 mm diameter is 200 / 304.8 = 0.6562 ft,
                // halved to 0.3281 ft.
                if (shape == "round")
                    neck.Radius = ParameterUnitHelper.MillimetersToFeet(diameterMm.Value) / 2.0;
                else
                {
                    neck.Width = ParameterUnitHelper.MillimetersToFeet(widthMm.Value);
                    neck.Height = ParameterUnitHelper.MillimetersToFeet(heightMm.Value);
                }
                return true;
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.InvalidOperationException || ex is Autodesk.Revit.Exceptions.ArgumentException)
            {
                // Revit refusing the size is recorded as PARAM_READ_ONLY, with Revit's message
                // inside the finding.
                ledger.AddRow(id, "neck", shape, null, null, null, false);
                ledger.Raise("PARAM_READ_ONLY", "\"" + Describe(instance.Symbol)
                    + "\" does not take a neck size per instance (" + ex.Message + "): its connector size is not mapped to a writable instance parameter, so the terminal would keep its family's default neck. Choose a family type whose neck is the IR's size.",
                    id, reference, "neck");
                return false;
            }
        }

        /// <summary>
        /// Read the neck connector back against the IR after Regenerate. A family whose connector
        /// keeps its type size reads that size here, and the row is the finding.
        /// </summary>
        internal static void VerifyNeckSize(
            FidelityLedger ledger, FamilyInstance instance, double? widthMm, double? heightMm, double? diameterMm, string reference)
        {
            if (ledger == null) throw new ArgumentNullException("ledger");
            string id = StrictParameterWrite.IdOf(instance);
            Connector neck = NeckConnector(instance);
            if (neck == null)
            {
                // The failed row carries the requested shape so the finding shows what was
                // expected.
                ledger.AddRow(id, "neck", TerminalNeckRules.Shape(widthMm, heightMm, diameterMm), null, null, null, false);
                ledger.Raise("READBACK_MISMATCH", "the terminal's neck could not be read back after Regenerate.",
                    id, reference, "neck");
                return;
            }
            // A diameter in the request means the neck is compared as round; otherwise width and
            // height are compared.
            if (diameterMm != null)
            {
                // The radius is doubled back to a diameter before conversion, e.g. 0.3281 ft gives
                // 0.6562 ft, 200 mm.
                double diameter = neck.Radius * 2.0;
                ledger.CheckNumber(id, "neck.diameter", diameterMm.Value,
                    ParameterUnitHelper.FeetToMillimeters(diameter), diameter, "mm", FidelityQuantity.Length, null, reference);
                return;
            }
            ledger.CheckNumber(id, "neck.width", widthMm.Value,
                ParameterUnitHelper.FeetToMillimeters(neck.Width), neck.Width, "mm", FidelityQuantity.Length, null, reference);
            ledger.CheckNumber(id, "neck.height", heightMm.Value,
                ParameterUnitHelper.FeetToMillimeters(neck.Height), neck.Height, "mm", FidelityQuantity.Length, null, reference);
        }

        // ---------------------------------------------------------------
        // place_mep_equipment: family selection by "Family: Type"
        // ---------------------------------------------------------------

        /// <summary>
        /// Resolve the FamilySymbol to place, by id or by name ("Family: Type", type name or
        /// family name), among the loaded types of the category. A name that matches nothing, or
        /// more than one type, is refused rather than placing a default type.
        /// </summary>
        internal static FamilySymbol ResolvePointSymbol(Document doc, string idStr, string nameStr, string categoryWord)
        {
            // The category word maps to BuiltInCategory names; an unknown word is refused with the
            // supported words listed.
            string[] build = PlacementPathRules.CategoryBuiltIns(categoryWord);
            if (build == null) throw new System.ArgumentException("category '" + categoryWord + "' is not recognised. Supported: " + string.Join(", ", PlacementPathRules.AllCategoryWords()) + ".");
            List<BuiltInCategory> categories = new List<BuiltInCategory>();
            foreach (string name in build)
            {
                var builtIn = default(BuiltInCategory);
                // A name this Revit's enum lacks is refused rather than skipped, so the search
                // never runs over fewer categories than the word names.
                if (!Enum.TryParse(name, false, out builtIn)) throw new System.ArgumentException("category '" + categoryWord + "': this Revit has no BuiltInCategory." + name + ", so its family types cannot be listed. Nothing was placed.");
                categories.Add(builtIn);
            }
            string label = string.Join(", ", build);
            // All loaded types in any of the listed categories, in one collector pass.
            var symbols = new FilteredElementCollector(doc).WherePasses(
                new ElementMulticategoryFilter((ICollection<BuiltInCategory>)categories))
                .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
            List<string> loaded = new List<string>();
            foreach (FamilySymbol t in symbols)
            {
                string entry = t.FamilyName + ": " + t.Name;
                // Up to 20 distinct "Family: Type" entries, kept for the error messages below.
                if (loaded.Count < 20 && !loaded.Contains(entry)) loaded.Add(entry);
            }
            string catalogue = symbols.Count > 0
                ? "Available (" + label + ") family types (first " + loaded.Count + "): " + string.Join(", ", loaded)
                : "No family type of " + label + " is loaded in this model." + (PlacementPathRules.NormalizeCategory(categoryWord) == "fire_equipment" ? " Older content puts fire equipment under Mechanical Equipment: try category 'mechanical'." : "");
            // An id wins over a name when both are given.
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                long? value = PlacementPathRules.ParseId(idStr);
                if (value == null)
                    throw new System.ArgumentException("familyTypeId '" + idStr + "' is not a valid element id. " + catalogue);
                FamilySymbol byId = null;
                foreach (FamilySymbol t in symbols)
                    if (t.Id.GetValue() == value.Value) { byId = t; break; }
                if (byId == null)
                    throw new System.ArgumentException("No family type of " + label + " has id '" + idStr + "'. " + catalogue);
                return byId;
            }
            if (string.IsNullOrWhiteSpace(nameStr))
            {
                throw new System.ArgumentException("place_mep_equipment requires familyTypeId or familyTypeName - there is no default family type. " + catalogue);
            }
            // Matching order: exact "Family: Type", then type name, then family name, all ignoring
            // case; e.g. a type name found in two families is refused, while "Family: Type" with
            // both parts picks one.
            string want = nameStr.Trim();
            List<FamilySymbol> byFamilyAndType = new List<FamilySymbol>();
            List<FamilySymbol> byType = new List<FamilySymbol>();
            List<FamilySymbol> byFamily = new List<FamilySymbol>();
            foreach (FamilySymbol t in symbols)
            {
                if (string.Equals(t.FamilyName + ": " + t.Name, want, StringComparison.OrdinalIgnoreCase))
                    byFamilyAndType.Add(t);
                if (string.Equals(t.Name, want, StringComparison.OrdinalIgnoreCase)) byType.Add(t);
                if (string.Equals(t.FamilyName, want, StringComparison.OrdinalIgnoreCase)) byFamily.Add(t);
            }
            // A unique full match returns first; a type-name ambiguity is refused before family
            // names are tried.
            if (byFamilyAndType.Count == 1) return byFamilyAndType[0];
            if (byType.Count == 1) return byType[0];
            if (byType.Count > 1)
                throw new System.ArgumentException("familyTypeName '" + want + "' is a type name in " + byType.Count + " families of " + label + ", so it is ambiguous and this tool will not pick one. "
                    + "Pass \"Family: Type\": " + Names(byType, true, 20));
            // A bare family name is accepted only when that family has a single loaded type.
            if (byFamily.Count == 1) return byFamily[0];
            if (byFamily.Count > 1)
                throw new System.ArgumentException("familyTypeName '" + want + "' is a FAMILY name with " + byFamily.Count + " loaded types, so it is ambiguous. "
                    + "Pass \"" + want + ": <type>\" with one of: " + Names(byFamily, false, 20));
            throw new System.ArgumentException("No family type matches '" + want + "' by \"Family: Type\", by type name, or by family name (" + label + "). " + catalogue);
        }

        private static string Names(List<FamilySymbol> symbols, bool withFamily, int max)
        {
            // Stops at max entries, in collector order.
            List<string> shown = new List<string>();
            foreach (FamilySymbol s in symbols)
            {
                if (shown.Count >= max) break;
                shown.Add(withFamily ? s.FamilyName + ": " + s.Name : s.Name);
            }
            return string.Join(", ", shown);
        }

        // ---------------------------------------------------------------
        // place_mep_equipment: host placement
        // ---------------------------------------------------------------

        /// <summary>
        /// Where a hosted placement will go, settled before anything is created.
        ///
        /// Everything about the request that can be refused is settled here, from a point and a
        /// host, so the create that follows cannot fail for a reason the model could have known.
        /// </summary>
        internal static MepHostPlan PlanHost(
            Document doc, FamilySymbol symbol, Level level, JZPoint xyzMm, double? rotationDeg, string path,
            string hostKind, string elementId, string linkInstanceId, string faceRef)
        {
            string fam = Describe(symbol);
            string type = symbol.Family.FamilyPlacementType.ToString();
            XYZ p = JZPoint.ToXYZ(xyzMm);
            // world is the absolute point: x and y as asked, z lifted by the level's project
            // elevation.
            XYZ world = new XYZ(p.X, p.Y, level.ProjectElevation + p.Z);
            // HostSubstituted follows from the path alone: the plane-substitution path always
            // reports a substituted host.
            MepHostPlan plan = new MepHostPlan
            {
                Path = path,
                HostSubstituted = path == "gardetec_plane"
            };

            string referenceDirectionFrom;
            if (path == "work_plane")
            {
                // The work-plane host must be a reference plane or a level; any other element is
                // refused.
                Element flat = HostById(doc, elementId);
                XYZ origin;
                XYZ normal;
                if (flat is ReferencePlane plane)
                {
                    plan.HostReference = plane.GetReference();
                    // For a reference plane, its bubble end is a point on it; for a level, any
                    // point at its project elevation with an up normal.
                    origin = plane.BubbleEnd;
                    normal = plane.Normal;
                }
                else if (flat is Level lvl)
                {
                    plan.HostReference = lvl.GetPlaneReference();
                    origin = new XYZ(0, 0, lvl.ProjectElevation);
                    normal = XYZ.BasisZ;
                }
                else
                    throw Refuse(fam, type, hostKind, "host_not_found", "host.element_id '" + elementId + "' is not a reference plane or a level in this model.");
                // Signed distance of the point from the plane along its normal; the point is
                // projected onto the plane by removing it, e.g. a point 3 mm above a level lands
                // on it with DistanceMm 3.
                double along = normal.DotProduct(world - origin);
                plan.HostElement = flat;
                plan.PointFeet = world - normal.Multiply(along);
                plan.Normal = normal.Normalize();
                plan.DistanceMm = System.Math.Abs(ParameterUnitHelper.FeetToMillimeters(along));
                plan.FaceSide = flat is Level ? "level plane" : "reference plane";
                plan.PointMm = PointMmOf(plan.PointFeet, level);
                // The plane path is refused beyond the on-face limit, and the refusal gives the
                // projected point to send instead.
                string onFlat = PlacementPathRules.PointOnFaceProblem(plan.DistanceMm, true);
                if (onFlat != null)
                    throw Refuse(fam, type, hostKind, "point_not_on_face", OffFaceDetail(xyzMm, plan, level, flat.Name));
            }
            else if (path == "face" || path == "host_element")
            {
                // face_ref: a stable reference string of a face, as a previous placement's
                // "hostFaceRef" carried. Revit must resolve it against this document to an
                // element (the host, when host.element_id is given too) and to a face; an
                // unreadable one is refused with its reason.
                Reference faceReference = null;
                Element host;
                if (!string.IsNullOrWhiteSpace(faceRef))
                {
                    // A stable representation that Revit cannot parse in this document is refused
                    // with Revit's message.
                    try { faceReference = Reference.ParseFromStableRepresentation(doc, faceRef); }
                    catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ArgumentException || ex is Autodesk.Revit.Exceptions.InvalidOperationException)
                    {
                        throw Refuse(fam, type, hostKind, "face_ref_invalid",
                            "host.face_ref did not parse in this model (" + ex.Message + ").");
                    }
                    host = faceReference == null ? null : doc.GetElement(faceReference);
                    if (host == null)
                        throw Refuse(fam, type, hostKind, "face_ref_invalid", "host.face_ref names no element of this model.");
                    if (!string.IsNullOrWhiteSpace(elementId))
                    {
                        // When both face_ref and element_id are given they must name the same
                        // element; an unparsable element_id gives null, which never equals the
                        // host id, so it is refused too.
                        long? expected = PlacementPathRules.ParseId(elementId);
                        if (expected != host.Id.GetValue())
                            throw Refuse(fam, type, hostKind, "face_ref_invalid",
                                "host.face_ref is a face of element " + host.Id.GetValue() + ", not of host.element_id '" + elementId + "'.");
                    }
                    GeometryObject probe;
                    // Confirms the reference resolves to a readable face before any placement
                    // depends on it.
                    try { probe = host.GetGeometryObjectFromReference(faceReference); }
                    catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                    {
                        throw Refuse(fam, type, hostKind, "face_ref_invalid", "host.face_ref names no readable face (" + ex.Message + ").");
                    }
                    if (!(probe is Face)) throw Refuse(fam, type, hostKind, "face_ref_invalid", "host.face_ref is not a face.");
                }
                else
                    host = HostById(doc, elementId);
                // Only walls, ceilings, floors and roofs (HostObject) have the side, top and
                // bottom faces ChooseFace reads.
                if (!(host is HostObject)) throw Refuse(fam, type, hostKind, "host_not_found", "element " + host.Id.GetValue() + " ('" + host.Name + "') is not a wall, ceiling, floor or roof.");
                plan.HostElement = host;
                if (path == "host_element")
                {
                    // No face reference: the instance is placed on the host itself and Revit
                    // picks the face by the point. The face chosen here gives the normal and
                    // the distance; the face actually used is read back on the instance.
                    MepFaceChoice chosen = ChooseFace(host, world, null, level, xyzMm, fam, type, hostKind, null, false);
                    plan.Normal = chosen.Normal;
                    plan.DistanceMm = chosen.DistanceMm;
                    plan.FaceSide = chosen.Side;
                    plan.PointFeet = world;                       // the host overload is given the point as asked
                    plan.PointMm = PointMmOf(world, level);
                    return plan;
                }
                else
                {
                    // On the face path the chosen face's reference, projected point and normal
                    // become the plan, so the create call hosts on that face exactly.
                    MepFaceChoice chosen = ChooseFace(host, world, faceReference, level, xyzMm, fam, type, hostKind, null, true);
                    plan.HostReference = chosen.FaceRef;
                    plan.PointFeet = chosen.Point;
                    plan.Normal = chosen.Normal;
                    plan.DistanceMm = chosen.DistanceMm;
                    plan.FaceSide = chosen.Side;
                    plan.PointMm = PointMmOf(chosen.Point, level);
                }
            }
            else if (path == "linked_face" || path == "gardetec_plane")
            {
                long? linkValue = PlacementPathRules.ParseId(linkInstanceId);
                // The link instance id must parse and name a RevitLinkInstance in this document.
                RevitLinkInstance link = linkValue == null ? null : doc.GetElement(new ElementId(linkValue.Value)) as RevitLinkInstance;
                if (link == null)
                    throw Refuse(fam, type, hostKind, "host_unreachable", PlacementPathRules.NotALinkInstanceDetail(linkInstanceId));
                Document linkDoc = link.GetLinkDocument();
                // An unloaded link has no document to read faces from.
                if (linkDoc == null)
                    throw Refuse(fam, type, hostKind, "host_unreachable", "link '" + link.Name + "' (id " + link.Id.GetValue()
                        + ") is not loaded (link_not_loaded), so its faces cannot be read. Reload it (Manage Links) and place again.");
                long? hostValue = PlacementPathRules.ParseId(elementId);
                Element inLink = hostValue == null ? null : linkDoc.GetElement(new ElementId(hostValue.Value));
                if (inLink == null)
                    throw Refuse(fam, type, hostKind, "host_not_found", "link '" + link.Name + "' has no element '" + elementId + "'.");
                // A link inside a link is refused, since a link reference reaches one level only.
                if (inLink is RevitLinkInstance)
                    throw Refuse(fam, type, hostKind, "host_unreachable", "element " + hostValue + " is a link nested inside link '" + link.Name
                        + "': a link reference reaches one level only (nested_link).");
                if (!(inLink is HostObject))
                    throw Refuse(fam, type, hostKind, "host_not_found", "element " + hostValue + " ('" + inLink.Name + "') in link '" + link.Name + "' is not a wall, ceiling, floor or roof.");
                Transform toLink = link.GetTotalTransform();
                // Faces are read in the link's own coordinates: the point goes in through the
                // inverse transform, and the chosen point and normal come back out through the
                // transform.
                XYZ pointInLink = toLink.Inverse.OfPoint(world);
                MepFaceChoice chosen = ChooseFace(inLink, pointInLink, null, level, xyzMm, fam, type, hostKind, toLink, true);
                plan.Link = link;
                plan.LinkedElementId = inLink.Id;
                // On the substitution path nothing is hosted on the link; HostElement is filled
                // later with the plane PlaceOnHost finds or makes.
                plan.HostElement = path == "linked_face" ? (Element)link : null;
                // The linked face reference is wrapped as a link reference so this document can
                // host on it.
                plan.HostReference = path == "linked_face" ? chosen.FaceRef.CreateLinkReference(link) : null;
                plan.PointFeet = toLink.OfPoint(chosen.Point);
                plan.Normal = toLink.OfVector(chosen.Normal).Normalize();
                plan.DistanceMm = chosen.DistanceMm;
                plan.FaceSide = chosen.Side;
                plan.PointMm = PointMmOf(plan.PointFeet, level);
                if (path == "gardetec_plane")
                {
                    plan.PlaneName = SubstitutePlaneNameFor(level, plan);
                    // An upward face is copied by the raised plane at the point's height, so a
                    // changed raised plane is refused here before anything is created.
                    if (PlacementPathRules.FaceOrientation(plan.Normal.Z) == "up")
                    {
                        string bare = RaisedPlaneProblem(doc, level, plan.PointMm[2]);
                        if (bare != null)
                            throw Refuse(fam, type, hostKind, "host_refused", bare + ".");
                    }
                }
            }
            else
                throw new System.InvalidOperationException("PlanHost was called for path '" + path + "', which is not a hosted path.");

            // The in-face direction is worked out for every path from the final normal and
            // rotation, with a note of where it came from for messages.
            plan.ReferenceDirection = ReferenceDirectionIn(plan.Normal, rotationDeg, out referenceDirectionFrom);
            plan.ReferenceDirectionFrom = referenceDirectionFrom;
            return plan;
        }

        private static PlacementRefusalException Refuse(string fam, string type, string hostKind, string code, string detail)
        {
            // Every refusal carries its code and a message built by PlacementPathRules from
            // family, placement type, host kind and detail.
            return new PlacementRefusalException(code, PlacementPathRules.RefusalMessage(code, fam, type, hostKind, detail));
        }

        private static Element HostById(Document doc, string elementId)
        {
            // An unparsable id and an unknown id both end in host_not_found.
            long? value = PlacementPathRules.ParseId(elementId);
            Element host = value == null ? null : doc.GetElement(new ElementId(value.Value));
            if (host == null)
                throw new PlacementRefusalException(
                    "host_not_found",
                    "host_not_found: host.element_id '" + elementId + "' names no element of this model. Nothing was placed.");
            return host;
        }

        private static double[] PointMmOf(XYZ pointFeet, Level level)
        {
            // Rounded to 0.001 mm; z is relative to the level, x and y absolute.
            return new[]
            {
                System.Math.Round(ParameterUnitHelper.FeetToMillimeters(pointFeet.X), 3),
                System.Math.Round(ParameterUnitHelper.FeetToMillimeters(pointFeet.Y), 3),
                System.Math.Round(ParameterUnitHelper.FeetToMillimeters(pointFeet.Z - level.ProjectElevation), 3),
            };
        }

        private static string OffFaceDetail(JZPoint xyzMm, MepHostPlan plan, Level level, string hostName)
        {
            // The refusal names the distance, the face side and the nearest point on it, and says
            // the point was not moved there.
            return "the point [" + WriteFidelity.Invariant(xyzMm.X) + ", " + WriteFidelity.Invariant(xyzMm.Y) + ", "
                + WriteFidelity.Invariant(xyzMm.Z) + "] mm is " + WriteFidelity.Invariant(System.Math.Round(plan.DistanceMm, 2))
                + " mm from the " + plan.FaceSide + " of '" + hostName + "' (at most "
                + WriteFidelity.Invariant(5.0) + " mm). The nearest point on it is ["
                + WriteFidelity.Invariant(plan.PointMm[0]) + ", " + WriteFidelity.Invariant(plan.PointMm[1]) + ", "
                + WriteFidelity.Invariant(plan.PointMm[2]) + "] mm (z above level '" + level.Name + "'): send that point to place on it. It was not moved there for you.";
        }

        /// <summary>
        /// The face the point is on, of the given face or of the host's side, top and bottom faces.
        ///
        /// Of the faces the point projects within and lies on, a face the point is in front of is
        /// preferred, then the nearer one. A point on no face is refused with the nearest point.
        /// A horizontal face whose top and bottom read back as one face facing the same way is
        /// refused when refuseNoThickness is set, since which side the device hangs on cannot be told.
        /// </summary>
        private static MepFaceChoice ChooseFace(
            Element host, XYZ p, Reference given, Level level, JZPoint xyzMm, string fam, string type, string hostKind,
            Transform toHost = null, bool refuseNoThickness = true)
        {
            List<KeyValuePair<string, Reference>> faces = new List<KeyValuePair<string, Reference>>();
            // A given face reference is the only candidate; otherwise all side, top and bottom
            // faces of the HostObject are gathered, each tagged with its side.
            if (given != null) faces.Add(new KeyValuePair<string, Reference>("given face", given));
            else if (host is HostObject flat)
            {
                AddFaces(faces, "exterior side", flat, 0);
                AddFaces(faces, "interior side", flat, 1);
                AddFaces(faces, "top", flat, 2);
                AddFaces(faces, "bottom", flat, 3);
            }
            // No faces at all is refused as host_has_no_faces before any projection is tried.
            if (faces.Count == 0)
                throw new PlacementRefusalException("host_has_no_faces",
                    PlacementPathRules.RefusalMessage("host_has_no_faces", fam, type, hostKind,
                        "Revit returned no side, top or bottom face for '" + host.Name + "' (id " + host.Id.GetValue()
                        + "), so there is nothing to host on (a curtain wall or an in-place element has none)."));

            // onFace tracks the nearest projection over all faces, even those the point projects
            // outside of; it only decides which refusal text is used.
            MepFaceChoice onFace = null;       // nearest projection of all faces
            List<MepFaceChoice> within = new List<MepFaceChoice>();
            foreach (KeyValuePair<string, Reference> f in faces)
            {
                Face face;
                // A face that cannot be read, or that cannot be projected onto, is skipped.
                try { face = host.GetGeometryObjectFromReference(f.Value) as Face; }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { continue; }
                if (face == null) continue;
                IntersectionResult foot;
                try { foot = face.Project(p); }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { foot = null; }
                if (foot == null) continue;
                // Normal at the projected point, so a curved face gets its local normal.
                XYZ normal = face.ComputeNormal(foot.UVPoint).Normalize();
                MepFaceChoice choice = new MepFaceChoice
                {
                    FaceRef = f.Value,
                    Point = foot.XYZPoint,
                    Normal = normal,
                    DistanceMm = ParameterUnitHelper.FeetToMillimeters(foot.Distance),
                    Side = f.Key
                };
                if (onFace == null || choice.DistanceMm < onFace.DistanceMm) onFace = choice;
                bool lies;
                try { lies = face.IsInside(foot.UVPoint); }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { lies = false; }
                // A projection outside the face's boundary does not count as on the face.
                if (!lies) continue;
                // Whether the point is on the outward side of the face.
                choice.Front = normal.DotProduct(p - foot.XYZPoint) >= -1e-9;
                within.Add(choice);
            }

            MepFaceChoice chosenFace = null;
            foreach (MepFaceChoice c in within)
            {
                // Faces beyond the on-face limit are dropped; among the rest a face the point is
                // in front of beats one it is behind, then the nearer wins. E.g. a point 1 mm in
                // front of one face and 0.5 mm behind another picks the first.
                if (PlacementPathRules.PointOnFaceProblem(c.DistanceMm, true) != null) continue;
                if (chosenFace == null || (c.Front && !chosenFace.Front)
                    || (c.Front == chosenFace.Front && c.DistanceMm < chosenFace.DistanceMm)) chosenFace = c;
            }
            if (chosenFace == null)
            {
                // No usable face: the nearest face the point projects inside is named with its
                // nearest point, mapped out of link coordinates when toHost is given; with none,
                // BeyondEveryFaceDetail is told whether any projection existed at all.
                MepFaceChoice nearest = null;
                foreach (MepFaceChoice c in within) if (nearest == null || c.DistanceMm < nearest.DistanceMm) nearest = c;
                string detail = nearest == null
                    ? PlacementPathRules.BeyondEveryFaceDetail(host.Name, host.Id.GetValue().ToString(CultureInfo.InvariantCulture), onFace != null)
                    : OffFaceDetail(xyzMm, new MepHostPlan
                    {
                        DistanceMm = nearest.DistanceMm,
                        FaceSide = nearest.Side + " face",
                        PointMm = PointMmOf(toHost == null ? nearest.Point : toHost.OfPoint(nearest.Point), level)
                    }, level, host.Name);
                throw new PlacementRefusalException("point_not_on_face",
                    PlacementPathRules.RefusalMessage("point_not_on_face", fam, type, hostKind, detail));
            }
            // Only for faces within about 25 degrees of horizontal, where |normal z| exceeds 0.9.
            if (refuseNoThickness && System.Math.Abs(chosenFace.Normal.Z) > 0.9)
            {
                foreach (MepFaceChoice c in within)
                {
                    // Looks for a different top or bottom face facing the same way (dot above
                    // 0.99) within 1 mm of the chosen one; such a pair means the host reports top
                    // and bottom as one surface.
                    if (c == chosenFace || c.Side == chosenFace.Side) continue;
                    if ((c.Side != "top" && c.Side != "bottom") || (chosenFace.Side != "top" && chosenFace.Side != "bottom")) continue;
                    if (c.Normal.DotProduct(chosenFace.Normal) <= 0.99 || System.Math.Abs(c.DistanceMm - chosenFace.DistanceMm) >= 1.0)
                        continue;
                    throw new PlacementRefusalException("host_has_no_thickness",
                        PlacementPathRules.RefusalMessage("host_has_no_thickness", fam, type, hostKind,
                            "'" + host.Name + "' (id " + host.Id.GetValue()
                            + ") reports its top and its bottom as one face facing the same way, so which side the device hangs on cannot be told. Use a host with a thickness (a compound ceiling or a floor)."));
                }
            }
            return chosenFace;
        }

        private static void AddFaces(List<KeyValuePair<string, Reference>> into, string side, HostObject host, int which)
        {
            IList<Reference> refs;
            try
            {
                // which selects the faces: 0 exterior side, 1 interior side, 2 top, 3 bottom; a
                // host Revit cannot give these faces for adds nothing.
                refs = which == 2 ? HostObjectUtils.GetTopFaces(host)
                    : which == 1 ? HostObjectUtils.GetSideFaces(host, ShellLayerType.Interior)
                    : which == 0 ? HostObjectUtils.GetSideFaces(host, ShellLayerType.Exterior)
                    : HostObjectUtils.GetBottomFaces(host);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { return; }
            if (refs == null) return;
            foreach (Reference r in refs) into.Add(new KeyValuePair<string, Reference>(side, r));
        }

        /// <summary>
        /// The direction a hosted family is given along its face: rotation_deg measured in plan,
        /// projected into the face. Where that projection vanishes, a direction in the face
        /// across its normal is used instead.
        /// </summary>
        private static XYZ ReferenceDirectionIn(XYZ normal, double? rotationDeg, out string from)
        {
            // Example: rotation 0 on a face with normal (0,-1,0) gives plan (1,0,0), already in
            // the face. On a wall facing +X the same plan direction runs along the normal, its
            // projection vanishes, and normal x Z = (0,-1,0) is used.
            double turn = rotationDeg == null ? 0.0 : UnitUtils.ConvertToInternalUnits(rotationDeg.Value, UnitTypeId.Degrees);
            XYZ plan = new XYZ(System.Math.Cos(turn), System.Math.Sin(turn), 0);
            // Removes the part of the plan direction along the normal; on a ceiling with normal
            // (0,0,-1) the plan direction is kept whole.
            XYZ direction = plan - normal.Multiply(plan.DotProduct(normal));
            from = "rotation_deg " + WriteFidelity.Invariant(rotationDeg.GetValueOrDefault()) + " (the plan direction) projected into the face";
            if (direction.GetLength() < 1e-6)
            {
                // The plan direction points along the face normal, which says nothing about the
                // in-face direction, so normal x Z (else normal x X) is used.
                direction = normal.CrossProduct(XYZ.BasisZ);
                if (direction.GetLength() < 1e-6) direction = normal.CrossProduct(XYZ.BasisX);
                from = "the face itself (normal x Z): rotation_deg " + WriteFidelity.Invariant(rotationDeg.GetValueOrDefault())
                    + " points along the face normal, which says nothing about the in-face direction";
            }
            return direction.Normalize();
        }

        private static string SubstitutePlaneNameFor(Level level, MepHostPlan plan)
        {
            // Upward faces share the raised-plane name by level and height; other faces are named
            // by their point and normal in millimetres.
            return PlacementPathRules.FaceOrientation(plan.Normal.Z) == "up"
                ? PlacementHeightRules.RaisedPlaneName(level.Id.GetValue(), plan.PointMm[2])
                : PlacementPathRules.SubstitutePlaneName(
                    ParameterUnitHelper.FeetToMillimeters(plan.PointFeet.X),
                    ParameterUnitHelper.FeetToMillimeters(plan.PointFeet.Y),
                    ParameterUnitHelper.FeetToMillimeters(plan.PointFeet.Z),
                    plan.Normal.X, plan.Normal.Y, plan.Normal.Z);
        }

        /// <summary>
        /// Create the instance on its planned host and schedule it on the level.
        ///
        /// A host Revit will not take is refused with Revit's message. A substituted host is
        /// reported in warnings.
        /// </summary>
        internal static FamilyInstance PlaceOnHost(Document doc, FamilySymbol symbol, Level level, JZPoint xyzMm, MepHostPlan plan, List<string> warnings, FidelityLedger ledger, StrictWriteSet writes)
        {
            WarnDatumMismatch(level, warnings);
            string fam = Describe(symbol);
            var placementFamilyKind = symbol.Family.FamilyPlacementType;
            string type = placementFamilyKind.ToString();
            // A refused create on a linked face is reported as host_unreachable, on any other path
            // as host_refused.
            string creation = plan.Path == "linked_face" ? "host_unreachable" : "host_refused";
            FamilyInstance instance;
            try
            {
                if (plan.Path == "host_element")
                {
                    // The host overload lets Revit pick the face; its height is then written
                    // through the strict offset search, which uses ledger and writes directly.
                    instance = doc.Create.NewFamilyInstance(plan.PointFeet, symbol, plan.HostElement, level, StructuralType.NonStructural);
                    if (instance != null) SetLevelOffset(writes, ledger, instance, xyzMm.Z);
                }
                else
                {
                    Reference hostFace = plan.HostReference;
                    if (plan.Path == "gardetec_plane")
                    {
                        ReferencePlane createdPlane;
                        string bare;
                        // The plane copying the linked face is found or made only now, and becomes
                        // the host element that the host read-back compares.
                        hostFace = SubstitutePlane(doc, level, plan, warnings, out createdPlane, out bare);
                        if (hostFace == null)
                            throw new PlacementRefusalException("host_refused",
                                PlacementPathRules.RefusalMessage("host_refused", fam, type, "linked_face",
                                    "no Gardetec plane copying the linked face could be made (" + bare + ")."));
                        plan.HostElement = createdPlane;
                    }
                    // Face and plane paths pass the planned point and in-face direction.
                    instance = doc.Create.NewFamilyInstance(hostFace, plan.PointFeet, plan.ReferenceDirection, symbol);
                }
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException)
            {
                throw new PlacementRefusalException(creation,
                    PlacementPathRules.RefusalMessage(creation, fam, type, plan.Path,
                        "Revit refused to place it on the " + plan.Path.Replace('_', ' ') + " host: \"" + ex.Message + "\"."));
            }
            if (instance == null)
                throw new PlacementRefusalException(
                    creation, PlacementPathRules.RefusalMessage(creation, fam, type, plan.Path, "doc.Create.NewFamilyInstance returned null."));
            // In strict mode the Schedule Level write goes through the ledger; otherwise a refused
            // write becomes a warning.
            ScheduleOnLevel(instance, level, ledger, warnings);
            // A substituted host is always named in warnings, with the plane's name, the linked
            // element and the link.
            if (plan.HostSubstituted)
                warnings.Add("host_substituted: \"" + fam + "\" is on Gardetec reference plane '" + plan.PlaneName
                    + "', a copy of the face of element " + plan.LinkedElementId?.GetValue() + " in link '"
                    + plan.Link?.Name + "', not on the linked face itself (the person allowed substitution).");
            return instance;
        }

        /// <summary>
        /// A reference plane that copies the linked face. A face facing up or down takes the
        /// raised plane at its height; any other face takes a plane named by its point and normal.
        /// A plane of that name is reused while it still lies on the face; one that has been moved
        /// is left as it is and a new one takes the next free name.
        /// </summary>
        private static Reference SubstitutePlane(
            Document doc, Level level, MepHostPlan plan, List<string> warnings, out ReferencePlane madePlane, out string problem)
        {
            problem = null;
            madePlane = null;
            XYZ normal = plan.Normal;
            // An upward face goes through RaisedWorkPlane, which also reuses the plane by name or
            // refuses a changed one.
            if (PlacementPathRules.FaceOrientation(normal.Z) == "up")
            {
                // Up or down: the face is copied by the raised plane at the point's height.
                Reference atHeight = RaisedWorkPlane(doc, level, plan.PointFeet, plan.PointMm[2], out string raisedName, out problem);
                plan.PlaneName = raisedName;
                if (atHeight != null)
                {
                    // The reference is resolved back to its element so PlaceOnHost can record the
                    // plane as the host.
                    Element made = doc.GetElement(atHeight);
                    madePlane = made as ReferencePlane;
                }
                return atHeight;
            }
            problem = null;
            // A name set by PlanHost is used; otherwise it is derived here the same way.
            string instead = plan.PlaneName ?? SubstitutePlaneNameFor(level, plan);
            bool moved = false;
            foreach (ReferencePlane rp in new FilteredElementCollector(doc)
                .OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>())
            {
                if (!IsNameOrNumbered(rp.Name, instead)) continue;
                XYZ n = rp.Normal;
                // Distance of the face point from the existing plane along its normal; the plane
                // is reused only when it faces the same way and lies within 0.01 mm.
                double offset = System.Math.Abs(ParameterUnitHelper.FeetToMillimeters(n.DotProduct(plan.PointFeet - rp.BubbleEnd)));
                if (PlacementPathRules.SameDirection(n.X, n.Y, n.Z, normal.X, normal.Y, normal.Z) && offset <= 0.01)
                {
                    plan.PlaneName = rp.Name;
                    madePlane = rp;
                    return rp.GetReference();
                }
                // Every plane of that name or one of its numbered names is examined.
                moved = true;
            }
            if (moved && warnings != null) warnings.Add("reference plane '" + instead + "' exists but no longer lies on the linked face (it was moved or turned after Gardetec made it); it is left as it is and a new plane takes the next free name.");

            // The plane runs from the point to a bubble end 1000 mm away in the face; both cut
            // directions are tried and the one whose normal matches the face is kept.
            string planeName = UnusedPlaneName(doc, instead);
            // A helper direction not parallel to the normal: up for steep faces, X for nearly flat
            // ones.
            XYZ cross = System.Math.Abs(normal.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
            // across is the helper with its normal part removed, so it lies in the face; along is
            // in the face and perpendicular to across.
            XYZ across = (cross - normal.Multiply(normal.DotProduct(cross))).Normalize();
            XYZ along = normal.CrossProduct(across).Normalize();
            // The plane runs from the face point to a bubble 1000 mm along across and is cut along
            // along, so its normal is the face normal or its reverse.
            XYZ bubble = plan.PointFeet + across.Multiply(ParameterUnitHelper.MillimetersToFeet(1000.0));
            foreach (XYZ orientation in new XYZ[] { along, along.Negate() })
            {
                ReferencePlane made = doc.Create.NewReferencePlane(plan.PointFeet, bubble, orientation, null);
                if (made == null) continue;
                XYZ n = made.Normal;
                if (PlacementPathRules.SameDirection(n.X, n.Y, n.Z, normal.X, normal.Y, normal.Z))
                {
                    made.Name = planeName;
                    plan.PlaneName = planeName;
                    madePlane = made;
                    return made.GetReference();
                }
                // The try facing the wrong way is deleted so no stray plane is left.
                doc.Delete(made.Id);
            }
            problem = "Revit made no reference plane through the face point facing along the face";
            return null;
        }

        /// <summary>
        /// Read the host and the finished position back into the ledger and the report.
        ///
        /// On a face, the position is compared with the face point, the normal with the face
        /// normal and the in-face direction with the one asked. On a host element the movement
        /// along the host is compared and the movement through it reported.
        /// </summary>
        internal static Dictionary<string, object> VerifyHosted(
            Document doc, FidelityLedger ledger, FamilyInstance instance, Level level, JZPoint xyzMm,
            MepHostPlan plan, List<string> warnings)
        {
            string id = StrictParameterWrite.IdOf(instance);
            // The report starts from the plan's own description and gains the placed point and
            // host read-backs.
            Dictionary<string, object> report = plan.Describe();
            if (!(instance.Location is LocationPoint at))
            {
                ledger.AddRow(id, "location", "point", null, null, null, false);
                ledger.Raise("READBACK_MISMATCH", "the placed instance has no location point, so its position cannot be read back.",
                    id, null, "location");
                return report;
            }
            // atX and atY are absolute millimetres, compared with the request on the host-element
            // path.
            double atX = ParameterUnitHelper.FeetToMillimeters(at.Point.X);
            double atY = ParameterUnitHelper.FeetToMillimeters(at.Point.Y);
            report["placedAtMm"] = new[]
            {
                System.Math.Round(atX, 3),
                System.Math.Round(ParameterUnitHelper.FeetToMillimeters(at.Point.Y), 3),
                System.Math.Round(ParameterUnitHelper.FeetToMillimeters(at.Point.Z - level.ProjectElevation), 3)
            };
            if (plan.Path == "host_element")
            {
                // Revit places the family on the host's face, so it may land away from the
                // requested point through the host. Movement along the host is compared;
                // movement through it is reported, not compared.
                double awayX = atX - xyzMm.X, awayY = atY - xyzMm.Y;
                // The planned face normal gives the host's horizontal direction; with no normal,
                // zeros are passed to the rules.
                double hostX = plan.Normal?.X ?? 0, hostY = plan.Normal?.Y ?? 0;
                double along = PlacementPathRules.AlongHostMm(awayX, awayY, hostX, hostY);
                double through = PlacementPathRules.ThroughHostMm(awayX, awayY, hostX, hostY);
                string alongProblem = PlacementPathRules.AlongHostProblem(awayX, awayY, hostX, hostY);
                // Along-host movement is expected to be zero; a NaN from the rules becomes a null
                // read-back.
                ledger.AddRow(id, "location.alongHost", 0.0, double.IsNaN(along) ? (double?)null : System.Math.Round(along, 3), "mm", null, alongProblem == null);
                if (alongProblem != null)
                    ledger.Raise("READBACK_MISMATCH", alongProblem, id, "xyzPoint", "location.alongHost", 0.0, double.IsNaN(along) ? (double?)null : along, "mm", 5.0);
                report["throughHostMm"] = System.Math.Round(through, 3);
                warnings.Add("host_element: Revit placed the hosted family at x " + WriteFidelity.Invariant(System.Math.Round(atX, 2))
                    + " mm, y " + WriteFidelity.Invariant(System.Math.Round(atY, 2)) + " mm (asked x "
                    + WriteFidelity.Invariant(xyzMm.X) + ", y " + WriteFidelity.Invariant(xyzMm.Y) + "): " + WriteFidelity.Invariant(System.Math.Round(along, 2))
                    + " mm along the host (compared, at most " + WriteFidelity.Invariant(5.0) + " mm) and "
                    + WriteFidelity.Invariant(System.Math.Round(through, 2)) + " mm through it (reported, not compared).");
                // Height is still compared with the requested z on this path.
                double heightMm = at.Point.Z - level.ProjectElevation;
                HeightRow(ledger, id, xyzMm.Z, heightMm);
            }
            else
            {
                // Position is compared with the planned face point, not the raw request, since the
                // face and plane paths may have projected it.
                Row(ledger, id, "location.x", "host.facePoint.x", plan.PointMm[0], at.Point.X, FidelityQuantity.Length);
                Row(ledger, id, "location.y", "host.facePoint.y", plan.PointMm[1], at.Point.Y, FidelityQuantity.Length);
                Row(ledger, id, "location.z", "host.facePoint.z", plan.PointMm[2],
                    at.Point.Z - level.ProjectElevation, FidelityQuantity.HostOffset);
                // The instance's local Z should follow the face normal and its local X the planned
                // reference direction.
                Transform placed = instance.GetTransform();
                XYZ normal = placed.BasisZ;
                XYZ direction = placed.BasisX;
                XYZ normalOut = plan.Normal;
                XYZ directionOut = plan.ReferenceDirection;
                bool normalParallel = PlacementPathRules.SameDirection(normal.X, normal.Y, normal.Z, normalOut.X, normalOut.Y, normalOut.Z);
                ledger.AddRow(id, "orientation.basisZ",
                    new[] { normalOut.X, normalOut.Y, normalOut.Z }, new[] { normal.X, normal.Y, normal.Z }, null, null, normalParallel);
                if (!normalParallel)
                    ledger.Raise("READBACK_MISMATCH", "\"" + Describe(instance.Symbol) + "\" faces (" + WriteFidelity.Invariant(normal.X) + ", "
                        + WriteFidelity.Invariant(normal.Y) + ", " + WriteFidelity.Invariant(normal.Z) + "), not along the " + plan.FaceSide + " normal ("
                        + WriteFidelity.Invariant(normalOut.X) + ", " + WriteFidelity.Invariant(normalOut.Y) + ", " + WriteFidelity.Invariant(normalOut.Z) + ").", id, "host", "orientation.basisZ");
                double anglePlaced = PlacementPathRules.AngleRad(direction.X, direction.Y, direction.Z,
                    directionOut.X, directionOut.Y, directionOut.Z);
                double angleDeg = double.IsNaN(anglePlaced) ? double.NaN : UnitUtils.ConvertFromInternalUnits(anglePlaced, UnitTypeId.Degrees);
                // ReferenceDirectionMatches decides the tolerance; the message states 0.5 deg.
                bool directionMatches = PlacementPathRules.ReferenceDirectionMatches(angleDeg);
                ledger.AddRow(id, "orientation.referenceDirection", 0.0, double.IsNaN(angleDeg) ? (double?)null : angleDeg,
                    "deg", double.IsNaN(anglePlaced) ? (double?)null : anglePlaced, directionMatches);
                if (!directionMatches)
                    ledger.Raise("READBACK_MISMATCH", "\"" + Describe(instance.Symbol) + "\": its in-face direction (BasisX) is "
                        + WriteFidelity.Invariant(System.Math.Round(angleDeg, 3)) + " deg from the one asked ("
                        + plan.ReferenceDirectionFrom + "); at most " + WriteFidelity.Invariant(0.5) + " deg.",
                        id, "rotationDeg", "orientation.referenceDirection", 0.0, angleDeg, "deg");
                // On a face the instance sits on it, so Offset from Host should read 0 and
                // Elevation should equal the face point's height above the level.
                ZeroOffsetRow(ledger, instance, id);
                ElevationRow(ledger, instance, id, plan.PointMm[2]);
            }
            VerifyHostRows(doc, ledger, instance, id, plan, report, warnings);
            VerifyHostedLevel(ledger, instance, level, id);
            return report;
        }

        private static void VerifyHostRows(
            Document doc, FidelityLedger ledger, FamilyInstance instance, string id, MepHostPlan plan,
            Dictionary<string, object> report, List<string> warnings)
        {
            // want is the planned host's id, null on the plane path until PlaceOnHost fills it;
            // got is the instance's Host.
            string wanted = plan.HostElement?.Id.GetValue().ToString(CultureInfo.InvariantCulture);
            string got = instance.Host?.Id.GetValue().ToString(CultureInfo.InvariantCulture);
            report["hostReadId"] = got;
            if ((plan.Path == "work_plane" || plan.Path == "gardetec_plane") && got == null)
            {
                // A point family on a work plane or Gardetec plane may read Host none; its
                // position and orientation rows are then the read-back.
                warnings.Add("\"" + Describe(instance.Symbol) + "\" on a " + (plan.Path == "work_plane" ? "work plane" : "Gardetec plane")
                    + " reads Host none; its position and orientation rows are the read-back.");
            }
            else HostRow(ledger, id, "host", wanted, got);
            Reference taken = null;
            // Reading HostFace can throw; that only leaves no face reference.
            try { taken = instance.HostFace; }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { taken = null; }
            // The stable face reference goes into the report, in the form host.face_ref takes as
            // input.
            if (taken != null)
                try { report["hostFaceRef"] = taken.ConvertToStableRepresentation(doc); }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            // Face path: the face used must belong to the planned host. Linked path: the face's
            // linked element must be the planned one inside the link.
            if (plan.Path == "face")
                HostRow(ledger, id, "hostFace.elementId", wanted,
                    taken?.ElementId?.GetValue().ToString(CultureInfo.InvariantCulture));
            else if (plan.Path == "linked_face")
                HostRow(ledger, id, "hostFace.linkedElementId", plan.LinkedElementId?.GetValue().ToString(CultureInfo.InvariantCulture),
                    taken == null || taken.LinkedElementId == ElementId.InvalidElementId ? null : taken.LinkedElementId.GetValue().ToString(CultureInfo.InvariantCulture));
        }

        private static void HostRow(FidelityLedger ledger, string id, string field, string want, string got)
        {
            // The ledger row passes exactly when HostReadbackProblem finds nothing.
            string problem = PlacementPathRules.HostReadbackProblem(want, got, field);
            ledger.AddRow(id, field, want, got, null, null, problem == null);
            if (problem != null)
                ledger.Raise("READBACK_MISMATCH", problem, id, "host", field, want, got);
        }

        private static void VerifyHostedLevel(FidelityLedger ledger, FamilyInstance instance, Level level, string id)
        {
            // Every hosted placement must read the requested level through LevelId or Schedule
            // Level.
            ElementId placedLevelId = LevelOf(instance);
            string want = level.Id.GetValue().ToString(CultureInfo.InvariantCulture);
            string got = placedLevelId == ElementId.InvalidElementId ? null : placedLevelId.GetValue().ToString(CultureInfo.InvariantCulture);
            bool match = placedLevelId == level.Id;
            ledger.AddRow(id, "level", want, got, null, null, match);
            if (!match) ledger.Raise("READBACK_MISMATCH", "\"" + Describe(instance.Symbol) + "\" reads level " + (got ?? "none")
                + ", not '" + level.Name + "' (FamilyInstance.LevelId, else Schedule Level).", id, "levelId", "level", want, got);
        }

        private static void ZeroOffsetRow(FidelityLedger ledger, FamilyInstance instance, string id)
        {
            // Skipped when the family has no numeric Offset from Host.
            Parameter offset = instance.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM);
            if (offset == null || offset.StorageType != StorageType.Double) return;
            double mm = ParameterUnitHelper.FeetToMillimeters(offset.AsDouble());
            ledger.CheckNumber(id, "INSTANCE_FREE_HOST_OFFSET_PARAM", 0, mm, offset.AsDouble(), "mm", FidelityQuantity.Length, null, "host");
        }

        private static void ElevationRow(FidelityLedger ledger, FamilyInstance instance, string id, double faceZMm)
        {
            Parameter parameter = instance.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM);
            // Skipped when Elevation is missing, non-numeric or has no value.
            if (parameter == null || parameter.StorageType != StorageType.Double || !parameter.HasValue) return;
            double atMm = ParameterUnitHelper.FeetToMillimeters(parameter.AsDouble());
            ledger.CheckNumber(id, "INSTANCE_ELEVATION_PARAM", faceZMm, atMm, parameter.AsDouble(), "mm", FidelityQuantity.Length, null, "host.facePoint.z");
        }
    }
}
