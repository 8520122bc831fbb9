/*
 * Decides how a point family is placed from its placement type and the requested host kind, and
 * supplies the checks and wording around that choice. Decide walks a fixed, ordered table where
 * the first matching row wins, and returns either a refusal code or a path name; rows marked by
 * height are handed to PlacementHeightRules. RequestProblem and ParseId read the host block's
 * strings, and RefusalMessage and the detail builders turn a code into text for the caller. The
 * geometric helpers compare distances, normals and angles against the shared tolerance constants,
 * so changing a tolerance changes every check that uses it. Nothing keeps state: every member is
 * static, and the arrays and lists are built once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Pure rules of the host-aware placement tool and its dry-run twin: the placement-path table, the host-request
    /// parsing and validation, the refusal wording and the geometric checks. No Revit-API call here: every
    /// rule is a plain function of its inputs (category words map to BuiltIn category names, which the driver resolves).
    /// </summary>
    public static class PlacementPathRules
    {
        // Host kinds (host.kind).
        public const string KindLevel = "level";
        public const string KindWorkPlane = "work_plane";
        public const string KindFace = "face";
        public const string KindLinkedFace = "linked_face";
        /// <summary>
        /// Decide also reads a blank host kind as none.
        /// </summary>
        public const string KindNone = "none";

        /// <summary>
        /// Decide and RequestProblem both test membership with an exact, case-sensitive match, so
        /// 'Face' or ' face' is rejected. The order here is the order RequestProblem prints in its
        /// messages.
        /// </summary>
        public static readonly string[] HostKinds = new[] { KindLevel, KindWorkPlane, KindFace, KindLinkedFace, KindNone };

        // Refusal codes.
        public const string HostRequiredForFamily = "host_required_for_family";
        public const string HostKindUnsupportedForFamily = "host_kind_unsupported_for_family";
        public const string HostUnreachable = "host_unreachable";
        public const string HostNotFound = "host_not_found";
        public const string HostHasNoFaces = "host_has_no_faces";
        public const string HostHasNoThickness = "host_has_no_thickness";

        // Point and request checks.
        public const string PointNotOnFace = "point_not_on_face";
        public const string FaceRefInvalid = "face_ref_invalid";
        public const string HostRefused = "host_refused";
        public const string HostRequestInvalid = "host_request_invalid";
        /// <summary>
        /// Returned for every placement type that TypeKey maps to other, whatever the host kind,
        /// because that row is first in the table.
        /// </summary>
        public const string PlacementTypeUnsupported = "placement_type_unsupported";

        /// <summary>
        /// Gathers the eleven codes above in one array, so a code added above must be added here
        /// too to appear in it.
        /// </summary>
        public static readonly string[] RefusalCodes = new[]
        {
            HostRequiredForFamily, HostKindUnsupportedForFamily, HostUnreachable, HostNotFound, HostHasNoFaces,
            HostHasNoThickness, PointNotOnFace, FaceRefInvalid, HostRefused, HostRequestInvalid, PlacementTypeUnsupported
        };

        /// <summary>The verdict on placing on a linked face.</summary>
        public const string LinkedFaceVerdict = "no";
        /// <summary>Substitution is off unless the request allows it (allow_host_substitution).</summary>
        public const bool AllowHostSubstitutionDefault = false;
        /// <summary>How far off the host face a point may lie, in mm.</summary>
        public const double PointOnFaceToleranceMm = 5.0;
        /// <summary>Unit-normal tolerance: a dot product at least 1 - NormalTolerance reads as "the same direction".</summary>
        public const double NormalTolerance = 1e-6;
        /// <summary>Angle tolerance, in degrees, for matching a reference direction.</summary>
        public const double ReferenceDirectionToleranceDeg = 0.5;

        // The point-family placement types the table distinguishes; everything else is "other".
        public const string OneLevelBased = "OneLevelBased";
        public const string OneLevelBasedHosted = "OneLevelBasedHosted";
        public const string WorkPlaneBased = "WorkPlaneBased";
        /// <summary>
        /// The shared cell for any placement type string that is not exactly one of the three
        /// above, compared case-sensitively.
        /// </summary>
        public const string OtherType = "other";

        /// <summary>Verdict vocabulary: a row with a verdict applies only when the given verdict matches.</summary>
        public const string VerdictYes = "yes";
        public const string VerdictNo = "no";
        /// <summary>
        /// Any also serves as a wildcard for HostKind in PathRow, where only the other-type row
        /// uses it.
        /// </summary>
        public const string Any = "any";

        /// <summary>A placement type is its own cell or the shared "other" one.</summary>
        public static string TypeKey(string placementType)
        {
            // For example, 'WorkPlaneBased' keeps its own cell, while 'workplanebased', null or
            // 'CurveBased' all become 'other'.
            if (placementType == OneLevelBased || placementType == OneLevelBasedHosted || placementType == WorkPlaneBased)
                return placementType;
            return OtherType;
        }

        /// <summary>The placement-path table. Each row is one cell of (placement type, host kind), optionally narrowed by verdict and substitution (null = applies either way). Path names a branch the driver executes; Refusal a reason code.</summary>
        public static readonly IReadOnlyList<PathRow> Table = new List<PathRow>
        {
            R(OtherType, Any, null, PlacementTypeUnsupported),
            // No host.
            R(OneLevelBased, KindNone, PathByHeight),
            R(OneLevelBasedHosted, KindNone, null, HostRequiredForFamily),
            R(WorkPlaneBased, KindNone, PathByHeight),
            // A level.
            R(OneLevelBased, KindLevel, PathByHeight),
            R(OneLevelBasedHosted, KindLevel, null, HostRequiredForFamily),
            R(WorkPlaneBased, KindLevel, PathByHeight),
            // A work plane.
            R(OneLevelBased, KindWorkPlane, null, HostKindUnsupportedForFamily),
            R(OneLevelBasedHosted, KindWorkPlane, null, HostKindUnsupportedForFamily),
            R(WorkPlaneBased, KindWorkPlane, PathWorkPlane),
            // A face in this model.
            R(OneLevelBased, KindFace, null, HostKindUnsupportedForFamily),
            R(OneLevelBasedHosted, KindFace, PathHostElement),
            R(WorkPlaneBased, KindFace, PathFace),
            // A linked face: only work-plane-based families, directly or through a substitute plane.
            R(OneLevelBased, KindLinkedFace, null, HostKindUnsupportedForFamily),
            R(OneLevelBasedHosted, KindLinkedFace, null, HostKindUnsupportedForFamily),
            R(WorkPlaneBased, KindLinkedFace, PathLinkedFace, null, VerdictYes),
            R(WorkPlaneBased, KindLinkedFace, PathGardetecPlane, null, VerdictNo, true),
            R(WorkPlaneBased, KindLinkedFace, null, HostUnreachable, VerdictNo, false)
        };

        /// <summary>
        /// Builds a row with verdict defaulting to Any and substitution to null, so most rows match
        /// every verdict and either substitution setting. Each row in the table sets a path or a
        /// refusal, never both.
        /// </summary>
        private static PathRow R(string type, string kind, string path = null, string refusal = null,
                                 string verdict = Any, bool? substitution = null)
        {
            return new PathRow { PlacementType = type, HostKind = kind, Path = path, Refusal = refusal,
                                 Verdict = verdict, Substitution = substitution };
        }

        /// <summary>One row of <see cref="Table"/>.</summary>
        public sealed class PathRow
        {
            public string PlacementType;
            public string HostKind;
            /// <summary>
            /// Any means the row ignores Decide's verdict argument; any other value needs an exact,
            /// case-sensitive match.
            /// </summary>
            public string Verdict = Any;
            /// <summary>
            /// Null ignores allowSubstitution; true or false must equal it.
            /// </summary>
            public bool? Substitution;
            /// <summary>
            /// PathByHeight here is not passed on, because Decide swaps it for the height rule's
            /// answer. Other values become the decision's Path unchanged.
            /// </summary>
            public string Path;
            /// <summary>
            /// A non-null value makes the row a refusal, and Decide checks it before Path.
            /// </summary>
            public string Refusal;
        }

        /// <summary>Read the matching row: a refusal (path null) or a Path the driver executes, with HostSubstituted marking placements on a reference-plane substitute.</summary>
        public static PathDecision Decide(string placementType, string hostKind, double zMm,
                                          string verdict, bool allowSubstitution)
        {
            // A null or blank host kind counts as no host, so an omitted host follows the KindNone
            // rows.
            string kind = string.IsNullOrWhiteSpace(hostKind) ? KindNone : hostKind;
            string type = TypeKey(placementType);
            // Checked before the table, so an unknown kind is refused as an invalid request even
            // for a placement type the table would refuse anyway.
            if (!HostKinds.Contains(kind))
                return new PathDecision { Refusal = HostRequestInvalid };
            // Rows are scanned in order and the first match wins; the three linked-face rows
            // depend on this.
            foreach (PathRow row in Table)
            {
                if (row.PlacementType != type) continue;
                if (row.HostKind != Any && row.HostKind != kind) continue;
                // Example: WorkPlaneBased on a linked_face with verdict 'no' and allowSubstitution
                // true skips the 'yes' row here and matches the next row, giving the substitute
                // path with HostSubstituted true. With false it reaches the HostUnreachable row
                // instead.
                if (row.Verdict != Any && row.Verdict != verdict) continue;
                if (row.Substitution != null && row.Substitution.Value != allowSubstitution) continue;
                if (row.Refusal != null)
                    return new PathDecision { Refusal = row.Refusal, Row = row };
                // The raw placement type, not the type key, goes to PlacementHeightRules.HostFor
                // together with z in mm, and its answer becomes the Path.
                string path = row.Path == PathByHeight
                    ? PlacementHeightRules.HostFor(placementType, zMm)
                    : row.Path;
                // HostSubstituted is true only when the chosen path is the substitute-plane one.
                return new PathDecision { Path = path, HostSubstituted = path == PathGardetecPlane, Row = row };
            }
            // Reached when no row matches, for example a work-plane-based family on a linked face
            // with a verdict other than 'yes' or 'no', such as null. Row stays null here and in
            // the invalid-kind case.
            return new PathDecision { Refusal = HostRequestInvalid };
        }

        /// <summary>One evaluation of the table: the driver carries out the Path or reports the Refusal.</summary>
        public sealed class PathDecision
        {
            /// <summary>
            /// Null exactly when Refusal is set.
            /// </summary>
            public string Path;
            public string Refusal;
            public bool HostSubstituted;
            /// <summary>
            /// The matching row, kept for reporting; null when no row decided.
            /// </summary>
            public PathRow Row;
        }

        // The placement paths, driver-side names.
        public const string PathByHeight = "by_height";
        /// <summary>
        /// Several path names equal host kind strings ('work_plane', 'face', 'linked_face'), so a
        /// path and a kind can compare equal as strings.
        /// </summary>
        public const string PathWorkPlane = "work_plane";
        public const string PathFace = "face";
        public const string PathHostElement = "host_element";
        public const string PathLinkedFace = "linked_face";
        public const string PathGardetecPlane = "gardetec_plane";

        /// <summary>
        /// Names the driver's paths. The by-height marker is not in the list, and 'level' is
        /// written through KindLevel, the same string IsByHeight tests.
        /// </summary>
        public static readonly string[] Paths = new[]
        {
            KindLevel, "level_plane", "raised_reference_plane", PathWorkPlane, PathFace, PathHostElement, PathLinkedFace, PathGardetecPlane
        };

        /// <summary>True for the paths that place by height above a level: level, level_plane, raised_reference_plane.</summary>
        public static bool IsByHeight(string path)
        {
            // Matches these three strings exactly; every other path, including PathByHeight
            // itself, returns false.
            return path == KindLevel || path == "level_plane" || path == "raised_reference_plane";
        }

        // ---- Request validation: the host block as the new tool reads it. ----

        /// <summary>The category words handled by the legacy rules.</summary>
        public static readonly string[] LegacyCategories = new[] { "mechanical", "electrical" };

        /// <summary>The category words the new tool accepts, each with the BuiltIn category names it places into.</summary>
        public static readonly IReadOnlyList<KeyValuePair<string, string[]>> Categories =
            new List<KeyValuePair<string, string[]>>
            {
                new KeyValuePair<string, string[]>("plumbing_fixture",   new[] { "OST_PlumbingFixtures" }),
                new KeyValuePair<string, string[]>("plumbing_equipment", new[] { "OST_PlumbingEquipment" }),
                new KeyValuePair<string, string[]>("lighting_fixture",   new[] { "OST_LightingFixtures" }),
                new KeyValuePair<string, string[]>("electrical_fixture", new[] { "OST_ElectricalFixtures" }),
                new KeyValuePair<string, string[]>("electrical_device",  new[] { "OST_LightingDevices", "OST_DataDevices", "OST_CommunicationDevices", "OST_FireAlarmDevices", "OST_SecurityDevices", "OST_NurseCallDevices", "OST_TelephoneDevices" }),
                new KeyValuePair<string, string[]>("sprinkler",          new[] { "OST_Sprinklers" }),
                new KeyValuePair<string, string[]>("fire_equipment",     new[] { "OST_FireProtection" })
            };

        /// <summary>True when the word is one of the legacy categories, or when no category is given.</summary>
        public static bool IsLegacyCategory(string word)
        {
            // A null result from normalizing means no category was sent, which counts as legacy.
            string key = NormalizeCategory(word);
            return key == null || LegacyCategories.Contains(key);
        }

        /// <summary>The BuiltIn names a category word places into, or null when the word is not in the map.</summary>
        public static string[] CategoryBuiltIns(string word)
        {
            // Words are trimmed and lower-cased first, so ' Sprinkler ' finds 'sprinkler'. Legacy
            // words and unknown words both return null.
            string key = NormalizeCategory(word);
            if (key == null) return null;
            foreach (KeyValuePair<string, string[]> kv in Categories)
                if (kv.Key == key) return kv.Value;
            return null;
        }

        /// <summary>Every category word the tool accepts: the legacy ones and the map's names.</summary>
        public static IEnumerable<string> AllCategoryWords()
        {
            // Legacy words come first, then the map's keys in their listed order.
            return LegacyCategories.Concat(Categories.Select(kv => kv.Key));
        }

        /// <summary>
        /// Trims and lower-cases with the invariant culture; null, empty or whitespace becomes
        /// null, which the category helpers read as no category.
        /// </summary>
        public static string NormalizeCategory(string word)
        {
            return string.IsNullOrWhiteSpace(word) ? null : word.Trim().ToLowerInvariant();
        }

        /// <summary>An explicit host block or a category word outside the legacy ones makes the request the new tool's work; otherwise it answers by the legacy rules.</summary>
        public static bool IsNewRequest(string category, bool hostPresent)
        {
            // Example: category 'mechanical' with no host stays legacy, while 'sprinkler' or an
            // unknown word such as 'pump' is new even without a host. Any host block makes the
            // request new.
            return hostPresent || !IsLegacyCategory(category);
        }

        /// <summary>Why a host block cannot be read, or null when it can.</summary>
        public static string RequestProblem(string kind, string elementId, string linkInstanceId,
                                            string faceRef, bool allowSubstitution, bool mirroredGiven)
        {
            // Unlike Decide, a blank kind is an error here rather than none. The kind is compared
            // as sent, untrimmed and case-sensitive.
            string k = string.IsNullOrWhiteSpace(kind) ? null : kind;
            if (k == null)
                return "host.kind is required (one of " + string.Join(", ", HostKinds) + ").";
            if (!HostKinds.Contains(k))
                return "host.kind '" + kind + "' is not one of " + string.Join(", ", HostKinds) + ".";
            // Each id counts as given only when it has non-whitespace text.
            bool elementGiven = !string.IsNullOrWhiteSpace(elementId);
            bool linkGiven = !string.IsNullOrWhiteSpace(linkInstanceId);
            bool faceRefGiven = !string.IsNullOrWhiteSpace(faceRef);
            // Checks run in this order and the first failure is returned, so a request with
            // several faults reports only the earliest. Example: kind 'face' with element_id,
            // link_instance_id and allow_host_substitution gets the face message, never the
            // substitution one.
            if ((k == KindLevel || k == KindNone) && (elementGiven || linkGiven || faceRefGiven))
                return "host.kind '" + k + "' takes no element_id, link_instance_id or face_ref: the level is level_id / level_name.";
            if (k == KindWorkPlane && (!elementGiven || linkGiven || faceRefGiven))
                return "host.kind 'work_plane' needs element_id (a reference plane or a level) and nothing else.";
            // A face takes element_id, face_ref or both, but never a link.
            if (k == KindFace && ((!elementGiven && !faceRefGiven) || linkGiven))
                return "host.kind 'face' needs element_id (a wall, ceiling, floor or roof in this model) or face_ref, and no link_instance_id.";
            // A linked face needs both ids; face_ref is rejected separately just below.
            if (k == KindLinkedFace && (!elementGiven || !linkGiven))
                return "host.kind 'linked_face' needs element_id (the element's id inside the link) and link_instance_id (the link instance), as get_linked_elements returns them.";
            if (k == KindLinkedFace && faceRefGiven)
                return "host.face_ref is not accepted for a linked face yet (a link reference's stable string is unproven); send element_id and link_instance_id.";
            if (allowSubstitution && k != KindLinkedFace)
                return "allow_host_substitution applies only to host.kind 'linked_face' (the face the person agreed to substitute is a linked one).";
            // A mirrored flag is allowed only with kind level or none.
            if (mirroredGiven && k != KindLevel && k != KindNone)
                return "mirrored is not supported on a hosted placement (the face decides the orientation; rotation_deg sets the in-face direction).";
            return null;
        }

        /// <summary>Reads a decimal Revit element id. Null when it is not a valid decimal id.</summary>
        public static long? ParseId(string id)
        {
            long value;
            // Null input becomes an empty string and fails to parse. NumberStyles.Integer lets a
            // sign through, so '-1' gives -1, while '4.2' or '12a' give null.
            return long.TryParse((id ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                ? (long?)value : null;
        }

        /// <summary>A refusal sentence: names the family and its type, the placement type, and the reason; detail adds one more sentence when there is one.</summary>
        public static string RefusalMessage(string code, string familyAndType, string placementType,
                                            string hostKind, string detail = null)
        {
            // The family text is quoted and the placement type put in parentheses, e.g. 'Sink:
            // 600' (OneLevelBasedHosted).
            string placement = "'" + familyAndType + "' (" + placementType + ")";
            // The detail is trimmed and prefixed with a space, or left out when blank.
            string add = string.IsNullOrWhiteSpace(detail) ? "" : " " + detail.Trim();
            switch (code)
            {
                case HostRequiredForFamily:
                    return code + ": " + placement + " is a host-based family (a wall-, ceiling- or floor-hosted template): it needs a host element. Send host {kind: 'face', element_id: <the wall or ceiling in this model>} or choose a level-based family. Nothing was placed." + add;
                case HostKindUnsupportedForFamily:
                    // Three wordings: a hosted family on a linked face, a level-based family, and
                    // otherwise a generic sentence naming the host kind.
                    if (placementType == OneLevelBasedHosted && hostKind == KindLinkedFace)
                        return code + ": " + placement + " is a legacy host-based family: Revit hosts it only on an element of THIS model, and a linked wall or ceiling is in another document. Choose a face-based (work-plane) family of the same kind, or host it on an element in this model. It was not dropped to the level. Nothing was placed." + add;
                    return placementType == OneLevelBased
                        ? code + ": " + placement + " is a level-based family: Revit places it on a level only (a face or work-plane reference accepts only work-plane-based families). Send host {kind: 'level'} (or no host) with z as the height above the level, or choose a face-based family. Nothing was placed." + add
                        : code + ": " + placement + " cannot be hosted on a " + hostKind + ". Nothing was placed." + add;
                case HostUnreachable:
                    // Here and in the default case the detail comes before 'Nothing was placed.';
                    // in the other cases it is appended after it.
                    return code + ": " + placement + ": the host cannot be reached." + add + " Nothing was placed.";
                case PlacementTypeUnsupported:
                    return code + ": " + placement + " is not a point family this tool places (OneLevelBased, OneLevelBasedHosted, WorkPlaneBased). Nothing was placed." + add;
                default:
                    // Every other code, including HostNotFound and PointNotOnFace, gets the bare
                    // code, the family and the detail.
                    return code + ": " + placement + "." + add + " Nothing was placed.";
            }
        }

        /// <summary>The read-back check of a hosted placement: the instance must be hosted on exactly the expected host. Null when it is.</summary>
        public static string HostReadbackProblem(string expectedId, string actualId, string what)
        {
            // A missing expected id is itself reported as a problem, so null is returned only for
            // a real match.
            if (string.IsNullOrEmpty(expectedId)) return what + ": no host id was expected, so the read-back has nothing to compare.";
            if (string.IsNullOrEmpty(actualId)) return what + " reads none, not " + expectedId + ": the instance is not hosted on what was asked.";
            // The comparison is ordinal, so '00123' and '123' do not match.
            return string.Equals(expectedId, actualId, StringComparison.Ordinal) ? null
                : what + " reads " + actualId + ", not " + expectedId + ".";
        }

        /// <summary>The detail naming a host.link_instance_id that is no link instance in the model.</summary>
        public static string NotALinkInstanceDetail(string linkInstanceId)
        {
            return "host.link_instance_id '" + linkInstanceId + "' is not a link instance in this model (get_linked_elements lists them).";
        }

        /// <summary>The detail naming a linked-face refusal: the link's name and id, the verdict, and how to allow a substitute plane.</summary>
        public static string LinkedFaceNotEnabledDetail(string linkName, string linkId, string verdict)
        {
            // Only the link name, id and verdict vary; the rest of the sentence is fixed and tells
            // the caller to ask the person before sending allow_host_substitution true.
            return "link '" + linkName + "' (id " + linkId + "): placing on a linked face is not enabled in this build (linked-face verdict '" + verdict + "' until seat line EL4 proves Revit hosts on it) and allow_host_substitution is false. Ask the person whether a Gardetec reference plane copying the linked face may stand in; only then send allow_host_substitution: true.";
        }

        /// <summary>Component of the vector (dx, dy) along the host's line (perpendicular to the normal n); the full length when n has no horizontal length.</summary>
        public static double AlongHostMm(double dxMm, double dyMm, double nx, double ny)
        {
            // Only the horizontal part of the normal is used. Example: d=(3, 4) and n=(1, 0) give
            // len 1 and along = |3*0 - 4*1| / 1 = 4. A vertical normal (0, 0, 1) gives len 0, so
            // along is the full length 5.
            double len = Math.Sqrt(nx * nx + ny * ny);
            // The test is written as !(len > tolerance) so a NaN length also falls back to the
            // full length. The cross product is divided by len, so n need not be a unit vector.
            return !(len > NormalTolerance) ? Math.Sqrt(dxMm * dxMm + dyMm * dyMm) : Math.Abs(dxMm * ny - dyMm * nx) / len;
        }

        /// <summary>Component of (dx, dy) along the host's normal; 0 when the normal has no horizontal length.</summary>
        public static double ThroughHostMm(double dxMm, double dyMm, double nx, double ny)
        {
            double len = Math.Sqrt(nx * nx + ny * ny);
            // The result is signed and positive when d points the way n does. With d=(3, 4), n=(1,
            // 0) gives 3 and n=(-1, 0) gives -3; a vertical normal gives 0.
            return !(len > NormalTolerance) ? 0.0 : (dxMm * nx + dyMm * ny) / len;
        }

        /// <summary>The point postcondition along the host: null when within tolerance; otherwise a sentence for diagnostics.</summary>
        public static string AlongHostProblem(double dxMm, double dyMm, double nx, double ny)
        {
            double along = AlongHostMm(dxMm, dyMm, nx, ny);
            // Exactly 5 mm passes and 5.01 mm fails; an infinite value also fails. NaN gets its
            // own wording because it cannot be printed as a distance.
            if (double.IsNaN(along) || double.IsInfinity(along) || along > PointOnFaceToleranceMm)
                return "location.alongHost: Revit placed the hosted family " + (double.IsNaN(along) ? "at an unreadable point" : Math.Round(along, 2).ToString("0.##", CultureInfo.InvariantCulture) + " mm") + " along its host from the point asked (at most " + PointOnFaceToleranceMm.ToString("0.##", CultureInfo.InvariantCulture) + " mm).";
            return null;
        }

        /// <summary>The point guard: <see cref="PointNotOnFace"/> when the point is outside the face, unreadable or farther than the tolerance from it; null otherwise.</summary>
        public static string PointOnFaceProblem(double distanceMm, bool inside)
        {
            // A point outside the face is refused whatever its distance. Only an inside point
            // within 5 mm passes, with exactly 5 mm accepted.
            if (!inside || double.IsNaN(distanceMm) || double.IsInfinity(distanceMm))
                return PointNotOnFace;
            if (distanceMm > PointOnFaceToleranceMm)
                return PointNotOnFace;
            return null;
        }

        /// <summary>The detail for a point that projects beyond the edge of every face of the host.</summary>
        public static string BeyondEveryFaceDetail(string hostName, string hostId, bool projectedOutside)
        {
            // projectedOutside true keeps the sentence short; false adds that Revit found no
            // nearest point on any face.
            return "the point projects beyond the edge of every face of '" + hostName + "' (id " + hostId + ")" +
                (projectedOutside ? "" : ": Revit finds no point of any of its faces nearest to it") +
                ", so there is no point on a face to name. Send a point within the host's length and height (get_element_details reads its extent).";
        }

        /// <summary>Same-direction check within <see cref="NormalTolerance"/>; a zero vector fails the check.</summary>
        public static bool SameDirection(double ax, double ay, double az, double bx, double by, double bz)
        {
            // Compares the cosine of the angle, so the lengths need not be 1. The threshold 1 -
            // 1e-6 allows an angle of about 0.08 degrees. A zero or NaN length fails because the >
            // 0 tests are then false.
            double la = Math.Sqrt(ax * ax + ay * ay + az * az), lb = Math.Sqrt(bx * bx + by * by + bz * bz);
            return la > 0 && lb > 0 && (ax * bx + ay * by + az * bz) / (la * lb) >= 1.0 - NormalTolerance;
        }

        /// <summary>Angle between two directions in radians (acos of the cosine, clamped); NaN if a vector has no length.</summary>
        public static double AngleRad(double ax, double ay, double az, double bx, double by, double bz)
        {
            double la = Math.Sqrt(ax * ax + ay * ay + az * az), lb = Math.Sqrt(bx * bx + by * by + bz * bz);
            // Zero-length vectors return NaN, which ReferenceDirectionMatches rejects.
            if (la <= 0 || lb <= 0) return double.NaN;
            double cos = (ax * bx + ay * by + az * bz) / (la * lb);
            // Clamping keeps rounding from pushing the cosine of parallel vectors just past ±1,
            // where Math.Acos would return NaN.
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, cos)));
        }

        /// <summary>A reference direction matches when its angle is within <see cref="ReferenceDirectionToleranceDeg"/>.</summary>
        public static bool ReferenceDirectionMatches(double angleDeg)
        {
            // Takes degrees while AngleRad returns radians, so the caller converts between them.
            // 0.5 passes, 0.51 fails, and NaN fails.
            return !double.IsNaN(angleDeg) && angleDeg <= ReferenceDirectionToleranceDeg;
        }

        /// <summary>The host's orientation from the face normal's z component: up, down, vertical, else sloped.</summary>
        public static string FaceOrientation(double nz)
        {
            // Example: nz 1 gives up, -1 gives down, 0 gives vertical and 0.5 gives sloped; a NaN
            // normal is reported as sloped.
            if (double.IsNaN(nz)) return "sloped";
            if (nz >= 1.0 - NormalTolerance) return "up";
            if (nz <= -(1.0 - NormalTolerance)) return "down";
            return Math.Abs(nz) <= NormalTolerance ? "vertical" : "sloped";
        }

        /// <summary>The name given to a reference plane created as a stand-in for a linked face: the point and the normal it copies.</summary>
        public static string SubstitutePlaneName(double xMm, double yMm, double zMm, double nx, double ny, double nz)
        {
            // Example: point (1234.5678, 0.0002, 3000) with normal (0, -1, 0) prints coordinates
            // 1234.568, 0, 3000 and facing (0, -1, 0).
            return "Gardetec work plane substitute (" + Mm(xMm) + ", " + Mm(yMm) + ", " + Mm(zMm) +
                   ") facing (" + N(nx) + ", " + N(ny) + ", " + N(nz) + ")";
        }

        /// <summary>
        /// Values smaller than 0.0005 in size become exact 0, so anything that rounds to zero at
        /// three decimals prints as 0. The invariant culture keeps the decimal mark a point.
        /// </summary>
        private static string Mm(double v) => (Math.Abs(v) < 0.0005 ? 0.0 : v).ToString("0.###", CultureInfo.InvariantCulture);
        /// <summary>
        /// Same rounding and format as Mm, kept separate for normal components.
        /// </summary>
        private static string N(double v) => (Math.Abs(v) < 0.0005 ? 0.0 : v).ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A parsed <c>host</c> block of a placement request.
    /// </summary>
    public sealed class PlacementHostRequest
    {
        /// <summary>
        /// The four strings are kept as sent, unparsed, and match the kind, element id, link
        /// instance id and face ref that RequestProblem checks.
        /// </summary>
        public string Kind;
        public string ElementId;
        public string LinkInstanceId;
        public string FaceRef;
    }
}
