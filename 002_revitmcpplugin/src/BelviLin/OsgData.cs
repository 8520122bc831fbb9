/*
 * Provides the OSG room-name checks: the text of a shared parameter file, a bounded HTTP fetch of
 * the approved room list, and parsing of that list into a case-insensitive map from room name to
 * allowed building-type codes. The check, filter and JSON export are built on that map. Data moves
 * from FetchApprovedRoomsAsync to ParseApprovedRooms, then CheckRooms, FilterResults and
 * CreateExportJson, each taking the previous result. Occupancy text is turned into one of four
 * type codes by a fixed table, and anything else becomes UNKNOWN. Fetching, parsing and checking
 * each enforce size limits, so oversized input fails with an exception instead of being processed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace revit_mcp_plugin.BelviLin
{
    public static class OsgData
    {
        /// <summary>
        /// This text is written into each export as validation_scope.
        /// </summary>
        public const string Scope = "Checks approved room names and building types only. OSG area compliance is not evaluated.";
        /// <summary>
        /// Keys are full occupancy names compared ignoring case. MapOccupancy trims its input
        /// first, so " Gymnasium " maps to GYM.
        /// </summary>
        private static readonly Dictionary<string, string> OccupancyMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["junior learning centre"] = "JLC",
            ["senior learning centre"] = "SLC",
            ["gymnasium"] = "GYM",
            ["administration"] = "ADMIN"
        };

        /// <summary>
        /// Returns the text of a tab-separated shared parameter file with CRLF line ends: a META
        /// version row, one group named OSG Parameters, and three INTEGER parameters in group 1.
        /// The total-students parameter has USERMODIFIABLE set to 0, while the two peak counts have
        /// 1.
        /// </summary>
        public static string SharedParameterFile()
        {
            return "# This is a Revit shared parameter file.\r\n" +
                "*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n" +
                "*GROUP\tID\tNAME\r\nGROUP\t1\tOSG Parameters\r\n" +
                "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\r\n" +
                "PARAM\tA7D16934-0417-40B9-A766-037F1338D29A\tOSG_PeakJuniorStudents\tINTEGER\t\t1\t1\tPeak junior students\t1\r\n" +
                "PARAM\t536CFB82-3615-41B0-A3D5-C9DB8A871A18\tOSG_PeakSeniorStudents\tINTEGER\t\t1\t1\tPeak senior students\t1\r\n" +
                "PARAM\t269A7411-24E8-4E90-9B21-524785D0B80D\tOSG_TotalCampusStudents\tINTEGER\t\t1\t1\tTotal campus students\t0\r\n";
        }

        /// <summary>
        /// Downloads the approved room list and passes the text to ParseApprovedRooms, with
        /// maxBytes as its character limit. A single linked token applies the total timeout across
        /// sending, reading headers and reading the body. The body is read in 8 KB chunks, and the
        /// running total is checked before each write. A caller cancellation surfaces as
        /// OperationCanceledException, and expiry of the deadline as TimeoutException.
        /// </summary>
        public static async Task<IReadOnlyDictionary<string, IReadOnlyList<string>>> FetchApprovedRoomsAsync(
            HttpClient client,
            Uri uri,
            TimeSpan timeout,
            int maxBytes,
            CancellationToken cancellationToken)
        {
            if (client == null) throw new ArgumentNullException(nameof(client));
            if (uri == null) throw new ArgumentNullException(nameof(uri));
            if (timeout <= TimeSpan.Zero || maxBytes < 1)
                throw new ArgumentException("OSG deadline and response limit must be positive.");

            // The linked source is cancelled by either the caller's token or the timeout,
            // whichever comes first.
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                deadline.CancelAfter(timeout);
                HttpResponseMessage response = null;
                Stream stream = null;
                // The registration disposes the stream and response when the token fires, so
                // pending I/O on them is torn down at once. Each disposal is wrapped so a failure
                // cannot escape the callback.
                using (deadline.Token.Register(() =>
                {
                    try { stream?.Dispose(); } catch { }
                    try { response?.Dispose(); } catch { }
                }))
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
                    {
                        request.Headers.UserAgent.ParseAdd("BelviLin-OSGChecker/1.0");
                        // ResponseHeadersRead returns once headers arrive, so the body is streamed
                        // under the size limit instead of being fully buffered by HttpClient
                        // first.
                        response = await client
                            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
                            .ConfigureAwait(false);
                    }
                    response.EnsureSuccessStatusCode();
                    // A declared Content-Length over the limit is rejected before any body byte is
                    // read. A missing length falls through to the counting loop, which still
                    // enforces the limit.
                    if (response.Content.Headers.ContentLength.HasValue &&
                        response.Content.Headers.ContentLength.Value > maxBytes)
                        throw new InvalidOperationException("OSG response exceeds " + maxBytes + " bytes.");

                    stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    using (var memory = new MemoryStream())
                    {
                        var buffer = new byte[8192];
                        while (true)
                        {
                            int read = await stream
                                .ReadAsync(buffer, 0, buffer.Length, deadline.Token)
                                .ConfigureAwait(false);
                            if (read == 0) break;
                            // Example with maxBytes 10000: after 8192 bytes, a second read of 2000
                            // would reach 10192, so it throws before writing.
                            if (memory.Length + read > maxBytes)
                                throw new InvalidOperationException(
                                    "OSG response exceeds " + maxBytes + " bytes.");
                            memory.Write(buffer, 0, read);
                        }
                        // The decoder is created to throw on invalid UTF-8 byte sequences rather
                        // than replacing them.
                        string json = new UTF8Encoding(false, true).GetString(memory.ToArray());
                        // UTF-8 never decodes to more UTF-16 characters than it has bytes, so
                        // reusing maxBytes as the character limit cannot reject a body that passed
                        // the byte check.
                        return ParseApprovedRooms(json, maxBytes);
                    }
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException("OSG data fetch cancelled.", cancellationToken);
                }
                catch (Exception error) when (deadline.IsCancellationRequested)
                {
                    throw new TimeoutException(
                        "OSG data fetch exceeded the total deadline of " +
                        timeout.TotalSeconds.ToString("0.###") + " seconds.", error);
                }
                finally
                {
                    stream?.Dispose();
                    response?.Dispose();
                }
            }
        }

        /// <summary>
        /// Validates the JSON array strictly and throws ArgumentException on the first bad entry,
        /// so a partly valid list yields no map. Room names are trimmed and lowercased to form
        /// keys. Types are trimmed, uppercased, and limited to 32 letters, digits, '-' or '_'.
        /// Entries with the same name merge their types, and duplicates collapse in the set.
        /// Example: [{"name":" Library
        /// ","building_types":["slc"]},{"name":"library","building_types":["JLC","SLC"]}] becomes
        /// library → [JLC, SLC].
        /// </summary>
        public static IReadOnlyDictionary<string, IReadOnlyList<string>> ParseApprovedRooms(
            string json,
            int maxCharacters = 1048576,
            int maxRooms = 5000,
            int maxNameLength = 160,
            int maxTypesPerRoom = 12)
        {
            if (json == null || json.Length > maxCharacters)
                throw new ArgumentException("OSG response exceeds the allowed size.");

            JToken root;
            try { root = JToken.Parse(json); }
            catch (JsonException error) { throw new ArgumentException("OSG response is not valid JSON.", error); }
            var rooms = root as JArray;
            if (rooms == null) throw new ArgumentException("OSG response must be a JSON array.");
            if (rooms.Count > maxRooms) throw new ArgumentException("OSG response contains too many rooms.");

            var result = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in rooms)
            {
                var room = entry as JObject;
                if (room == null) throw new ArgumentException("Every OSG room must be an object.");
                if (!(room["name"] is JValue nameValue) || nameValue.Type != JTokenType.String)
                    throw new ArgumentException("Every OSG room needs a string name.");
                // The length check runs on the trimmed name, so a whitespace-only name is rejected
                // as empty.
                string name = ((string)nameValue ?? "").Trim();
                if (name.Length == 0 || name.Length > maxNameLength)
                    throw new ArgumentException("OSG room names must be between 1 and " + maxNameLength + " characters.");

                var typesToken = room["building_types"];
                // A missing or null building_types yields an empty list. CheckRooms treats an
                // empty list as allowing any type.
                var types = typesToken == null || typesToken.Type == JTokenType.Null
                    ? new JArray()
                    : typesToken as JArray;
                if (types == null) throw new ArgumentException("OSG building_types must be an array.");
                if (types.Count > maxTypesPerRoom)
                    throw new ArgumentException("An OSG room contains too many building types.");
                string key = name.ToLowerInvariant();
                // The entry is created before the type loop, so a room with no types still appears
                // in the map.
                if (!result.TryGetValue(key, out HashSet<string> canonical))
                    result[key] = canonical = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var typeToken in types)
                {
                    if (!(typeToken is JValue typeValue) || typeValue.Type != JTokenType.String)
                        throw new ArgumentException("Every OSG building type must be a string.");
                    string type = ((string)typeValue ?? "").Trim().ToUpperInvariant();
                    if (type.Length == 0 || type.Length > 32 ||
                        type.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_'))
                        throw new ArgumentException("OSG building types contain an invalid value.");
                    canonical.Add(type);
                }
            }
            // Each set is copied to a list sorted ignoring case, and the outer dictionary keeps
            // case-insensitive lookup.
            return result.ToDictionary(
                pair => pair.Key,
                pair => (IReadOnlyList<string>)pair.Value.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Produces one result per room, in input order. Only maxRooms + 1 rooms are enumerated,
        /// which is enough to detect an excess without materialising a longer sequence.
        /// </summary>
        public static IReadOnlyList<OsgResult> CheckRooms(
            IEnumerable<OsgRoom> rooms,
            IReadOnlyDictionary<string, IReadOnlyList<string>> approvedRooms,
            int maxRooms = 100000)
        {
            if (rooms == null) throw new ArgumentNullException(nameof(rooms));
            if (approvedRooms == null) throw new ArgumentNullException(nameof(approvedRooms));
            var sourceRooms = rooms.Take(maxRooms + 1).ToList();
            if (sourceRooms.Count > maxRooms)
                throw new ArgumentException("The model contains too many placed rooms to check in one run.");
            var results = new List<OsgResult>(sourceRooms.Count);
            foreach (var room in sourceRooms)
            {
                var issues = new List<string>();
                string type = MapOccupancy(room.Occupancy);
                // An unmapped occupancy on its own only produces a warning. It also skips the
                // building-type comparison below, because there is no code to compare.
                if (type == "UNKNOWN") issues.Add("Occupancy '" + room.Occupancy + "' does not map to JLC, SLC, GYM, or ADMIN.");
                // Names are looked up trimmed and lowercased, matching how ParseApprovedRooms
                // built its keys.
                if (!approvedRooms.TryGetValue(room.Name.Trim().ToLowerInvariant(), out IReadOnlyList<string> allowed))
                    issues.Add("Room name '" + room.Name + "' is not in the OSG approved room list.");
                else if (type != "UNKNOWN" && allowed.Count > 0 &&
                         !allowed.Contains(type, StringComparer.OrdinalIgnoreCase))
                    issues.Add("Building type " + type + " is not approved for this room; allowed: " + string.Join(", ", allowed) + ".");
                // The status is chosen by the issue text. Example: an approved name with allowed
                // [JLC] and occupancy "Gymnasium" gives GYM, which is not allowed, so Error. An
                // approved name with an unmapped occupancy gives Warning. No issues gives Pass.
                OsgStatus status = issues.Any(x => x.IndexOf("not in the OSG", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                   x.IndexOf("not approved", StringComparison.OrdinalIgnoreCase) >= 0)
                    ? OsgStatus.Error
                    : (issues.Count > 0 ? OsgStatus.Warning : OsgStatus.Pass);
                results.Add(new OsgResult(room, type, status, issues));
            }
            return results;
        }

        /// <summary>
        /// A null status returns all results. Either way, the returned list is a new copy.
        /// </summary>
        public static IReadOnlyList<OsgResult> FilterResults(IEnumerable<OsgResult> results, OsgStatus? status)
        {
            if (results == null) throw new ArgumentNullException(nameof(results));
            return (status.HasValue ? results.Where(x => x.Status == status.Value) : results).ToList();
        }

        /// <summary>
        /// Summary counts cover only the results passed in, so a filtered list gives totals for
        /// that subset. total_campus_students is the sum of the two inputs; for example, 120 and 80
        /// give 200. The timestamp is converted to UTC and written in the round-trip "o" format.
        /// </summary>
        public static string CreateExportJson(string projectName, int juniorStudents, int seniorStudents, IEnumerable<OsgResult> results, DateTime exportedUtc)
        {
            // The results are materialised once because they are enumerated for the room count,
            // the three status counts and the rooms array.
            var filtered = results.ToList();
            var exportPackage = new JObject
            {
                ["project_name"] = projectName ?? "Untitled",
                ["exported_utc"] = exportedUtc.ToUniversalTime().ToString("o"),
                ["validation_scope"] = Scope,
                ["peak_junior_students"] = juniorStudents,
                ["peak_senior_students"] = seniorStudents,
                ["total_campus_students"] = juniorStudents + seniorStudents,
                ["summary"] = new JObject
                {
                    ["total_rooms"] = filtered.Count,
                    ["passed"] = filtered.Count(x => x.Status == OsgStatus.Pass),
                    ["warnings"] = filtered.Count(x => x.Status == OsgStatus.Warning),
                    ["errors"] = filtered.Count(x => x.Status == OsgStatus.Error)
                },
                ["rooms"] = new JArray(filtered.Select(x => new JObject
                {
                    ["room_number"] = x.Room.Number,
                    ["room_name"] = x.Room.Name,
                    ["level"] = x.Room.Level,
                    ["occupancy"] = x.Room.Occupancy,
                    ["building_type"] = x.BuildingType,
                    ["area_m2"] = x.Room.AreaSquareMetres,
                    ["name_type_status"] = x.Status.ToString().ToUpperInvariant(),
                    ["issues"] = new JArray(x.Issues)
                }))
            };
            return exportPackage.ToString(Formatting.Indented);
        }

        private static string MapOccupancy(string value)
        {
            // A null occupancy is treated as empty text and maps to UNKNOWN.
            return OccupancyMap.TryGetValue((value ?? "").Trim(), out string result) ? result : "UNKNOWN";
        }
    }
}
