/*
 * Manages per-family staging folders, each holding a harvest.json metadata record and PNG
 * thumbnail candidates. Root picks the staging location, Reserve creates a uniquely named family
 * folder, and NewMetadata builds its first record. Read, Write, NextManualName and SaveCapture all
 * run the metadata through Validate, so the folder name, candidate list and field types must stay
 * consistent. SaveCapture publishes an image before it rewrites the metadata, and deletes that
 * image if the rewrite fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace revit_mcp_plugin.BelviLin {
  public static class FamilyStaging {
    /// <summary>
    /// Lowercases, turns each run of characters outside a-z0-9 into one hyphen, trims edge hyphens
    /// and caps the length at 72. For example, "Door, Single (900mm)" becomes "door-single-900mm".
    /// Null or all-symbol input becomes "family", and Windows device names such as "nul" become
    /// "family-nul" so they stay usable as folder names.
    /// </summary>
    public static string Slug(string value) {
      string slug = Regex.Replace((value ?? "").ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
      if (slug.Length > 72) slug = slug.Substring(0, 72).TrimEnd('-');
      if (slug.Length == 0) slug = "family";
      if (Regex.IsMatch(slug, "^(con|prn|aux|nul|com[1-9]|lpt[1-9])$")) slug = "family-" + slug;
      return slug;
    }

    /// <summary>
    /// A stagingRoot set in harvester.json takes priority. Without one, the Dropbox info.json under
    /// roaming and then local app data is searched for a "BelviLin Staging" folder. local is true
    /// only when neither source gave a folder. Shared roots get a per-user subfolder named by the
    /// slugged user name.
    /// </summary>
    public static string Root(out bool local) {
      string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
      string cfg = Path.Combine(appData, "BelviLinLib", "harvester.json");
      string configured = null; if (File.Exists(cfg)) {
        var j = LoadJson(cfg); configured = (string)j["stagingRoot"];
        // A stagingRoot that is set but relative or missing throws instead of falling back, so an
        // unreachable shared folder does not quietly turn into local staging.
        if (!string.IsNullOrWhiteSpace(configured) && (!Path.IsPathRooted(configured) || !Directory.Exists(configured))) throw new IOException("The configured staging folder is unavailable. Restore its connection or update " + cfg);
      }
      if (string.IsNullOrWhiteSpace(configured)) {
        foreach (string root in new[]{ appData, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) }) {
          string info = Path.Combine(root, "Dropbox", "info.json"); if (!File.Exists(info)) continue;
          var j = LoadJson(info);
          foreach (var p in j.Properties()) {
            string b = (string)(p.Value as JObject)?["path"]; if (string.IsNullOrWhiteSpace(b) || !Directory.Exists(b)) continue;
            configured = FindShared(b); if (configured != null) break;
          }
          if (configured != null) break;
        }
      }
      local = string.IsNullOrWhiteSpace(configured);
      string slot = local ? Path.Combine(appData, "BelviLinLib", "staging") : Path.Combine(configured, Slug(Environment.UserName));
      Directory.CreateDirectory(slot); return Path.GetFullPath(slot);
    }

    /// <summary>
    /// Breadth-first search from root, which can itself match, for a folder named "BelviLin
    /// Staging" in any case. It goes at most four levels down and caps the queued and visited
    /// folders near 2000. Reparse points are never queued, and folders that cannot be listed are
    /// skipped. Returns null when nothing is found.
    /// </summary>
    private static string FindShared(string root) {
      var q = new Queue<Tuple<string,int>>(); q.Enqueue(Tuple.Create(root,0)); int visited=0;
      while (q.Count>0 && visited<2000) { var e=q.Dequeue(); if (string.Equals(Path.GetFileName(e.Item1), "BelviLin Staging", StringComparison.OrdinalIgnoreCase)) return e.Item1; if (e.Item2>=4) continue; try { foreach (var child in Directory.EnumerateDirectories(e.Item1).Take(2000-visited)) { if (q.Count+visited>=2000) break; if ((File.GetAttributes(child)&FileAttributes.ReparsePoint)==0) q.Enqueue(Tuple.Create(child,e.Item2+1)); } } catch(UnauthorizedAccessException){} catch(IOException){} visited++; }
      return null;
    }

    /// <summary>
    /// The 32-hex-digit GUID suffix lets two harvests of the same family get separate folders.
    /// NewMetadata later takes this folder name as familyKey.
    /// </summary>
    public static string Reserve(string root, string family) { Directory.CreateDirectory(root); string path = Path.Combine(Path.GetFullPath(root), Slug(family)+"-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }
    /// <summary>
    /// familyKey is the folder name, which Validate requires. year must look like "2024", or later
    /// validation rejects the record.
    /// </summary>
    public static JObject NewMetadata(string directory, string family, string category, string year) => new JObject {
      ["familyKey"]=Path.GetFileName(directory),["familyName"]=family,["revitCategory"]=category??"",["manufacturer"]="",["description"]="",["revitVersions"]=new JArray(year),["harvestedUtc"]=DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ",CultureInfo.InvariantCulture),["harvestedBy"]=Environment.UserName,["suggestedTags"]=string.IsNullOrEmpty(category)?new JArray():new JArray(Slug(category)),["candidates"]=new JArray(),["rfa"]=null };

    public static JObject Read(string directory) { var j = LoadJson(Path.Combine(directory, "harvest.json")); Validate(directory, j); return j; }

    /// <summary>
    /// Rejects files over 1 MB, nesting deeper than 16, duplicate keys and trailing content.
    /// DateParseHandling.None keeps harvestedUtc as a string, which the string-type check in
    /// Validate needs. FileShare.Delete lets Write replace the file while it is open here.
    /// </summary>
    public static JObject LoadJson(string path) {
      using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete)) {
        if (fs.Length > 1024 * 1024) throw new InvalidDataException("Staging JSON exceeds 1 MB: " + Path.GetFileName(path));
        using (var reader = new JsonTextReader(new StreamReader(fs, Encoding.UTF8)) { MaxDepth = 16, DateParseHandling = DateParseHandling.None }) {
          var value = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error }); if (reader.Read()) throw new InvalidDataException("Unexpected trailing JSON data."); return value; }
      }
    }

    private static void Validate(string directory, JObject metadata) {
      // familyKey must equal the folder's own name, so a harvest.json copied into another folder
      // fails here.
      if ((string)metadata["familyKey"] != Path.GetFileName(directory) || !(metadata["familyName"]?.Type==JTokenType.String) || string.IsNullOrWhiteSpace((string)metadata["familyName"])) throw new InvalidDataException("Staging metadata does not match this family folder.");
      var candidates = metadata["candidates"] as JArray; var versions = metadata["revitVersions"] as JArray;
      if (candidates == null || candidates.Count > 1000 || versions == null || versions.Count > 100) throw new InvalidDataException("Invalid staging candidate or Revit version list.");
      if (versions.Any(v => v.Type!=JTokenType.String || !Regex.IsMatch((string)v, "^20[0-9]{2}$"))) throw new InvalidDataException("Invalid Revit version.");
      foreach (var c in candidates) if (c.Type!=JTokenType.String || !Regex.IsMatch((string)c, "^thumb_(auto|manual_[0-9]{2,6})\\.png$")) throw new InvalidDataException("Invalid thumbnail filename.");
      // The rfa key must exist. If it is absent, the null-conditional gives null, which is not
      // JTokenType.Null, and the cast also gives null, so the check throws. Otherwise rfa must be
      // JSON null or exactly "family.rfa".
      if (metadata["rfa"]?.Type!=JTokenType.Null && (string)metadata["rfa"] != "family.rfa") throw new InvalidDataException("Invalid family filename.");
      // These optional fields may be absent, but when present they must be strings of at most 4096
      // characters.
      foreach (var key in new[]{"sourceDocument","sourceDocumentKey","sourceFamilyId","harvestedUtc","harvestedBy","revitCategory","manufacturer","description"}) if (metadata[key]!=null && (metadata[key].Type!=JTokenType.String || ((string)metadata[key]).Length>4096)) throw new InvalidDataException("Invalid metadata field: "+key);
    }

    public static void Write(string directory, JObject metadata) {
      Validate(directory, metadata); string text = metadata.ToString(Formatting.Indented); if (Encoding.UTF8.GetByteCount(text)>1024*1024) throw new InvalidDataException("Staging metadata exceeds 1 MB.");
      // The temp file sits in the same folder, so the replace or move swaps in a complete file. If
      // any step fails, finally removes the temp file.
      string file = Path.Combine(directory, "harvest.json"), tmp = Path.Combine(directory, ".harvest-"+Guid.NewGuid().ToString("N")+".tmp");
      try { using (var stream=new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) using (var writer=new StreamWriter(stream,new UTF8Encoding(false))) { writer.Write(text); writer.Flush(); stream.Flush(true); } if (File.Exists(file)) File.Replace(tmp,file,null); else File.Move(tmp,file); }
      finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }

    public static string NextManualName(string directory, JObject metadata) {
      Validate(directory, metadata); int next=1;
      // The next number is one past the highest manual number found in the metadata list or on
      // disk, so an unlisted file already on disk is never overwritten. For example, _03 in the
      // list and _07 on disk give thumb_manual_08.png.
      foreach (string rec in ((JArray)metadata["candidates"]).Select(v=>(string)v).Concat(Directory.EnumerateFiles(directory,"thumb_manual_*.png").Select(Path.GetFileName))) { var m = Regex.Match(rec, "^thumb_manual_([0-9]{2,6})\\.png$"); if (m.Success) next = Math.Max(next, int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)+1); }
      if (next > 999999) throw new InvalidDataException("This family has reached the manual thumbnail limit.");
      // D2 pads to two digits, giving "01", to fit the two-to-six-digit pattern that Validate
      // accepts.
      string name = "thumb_manual_" + next.ToString("D2", CultureInfo.InvariantCulture) + ".png"; return name;
    }

    /// <summary>
    /// Both keys must be non-empty, so a record without source fields never matches.
    /// </summary>
    public static bool MatchesSource(JObject metadata, string documentKey, string familyId) => !string.IsNullOrEmpty(documentKey) && !string.IsNullOrEmpty(familyId) && (string)metadata["sourceDocumentKey"]==documentKey && (string)metadata["sourceFamilyId"]==familyId;

    public static List<Tuple<string,JObject>> FindCandidates(string root, string family, out List<string> issues) {
      issues = new List<string>(); var match = new List<Tuple<string,JObject>>(); int inspected=0;
      // Only direct subfolders are scanned. A family matches only when its name is an exact
      // ordinal match. A folder that cannot be read is added to issues and does not stop the scan.
      foreach (string folder in Directory.EnumerateDirectories(root)) {
        if (++inspected > 10000) { issues.Add("The scan stopped at 10,000 folders; additional candidates may exist."); break; }
        try { if ((File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0 || !File.Exists(Path.Combine(folder,"harvest.json"))) continue; var j=Read(folder); if ((string)j["familyName"]==family) match.Add(Tuple.Create(folder,j)); }
        catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is JsonException) { issues.Add(Path.GetFileName(folder)+" — unavailable: "+ex.Message); }
      }
      return match;
    }

    /// <summary>
    /// encode writes the PNG to a temp path, which is then moved to its final name. A clone of
    /// metadata gets the new name and is written, so the caller's object stays unchanged.
    /// </summary>
    public static string SaveCapture(string directory, JObject metadata, Action<string> encode) {
      Validate(directory, metadata); var cap=(JArray)metadata["candidates"]; if (cap.Count>=1000) throw new InvalidDataException("This candidate has reached its 1,000-thumbnail limit. Create a new harvest.");
      string name = NextManualName(directory, metadata), final = Path.Combine(directory,name), tmp=Path.Combine(directory,".capture-"+Guid.NewGuid().ToString("N")+".png"); bool published=false;
      try { encode(tmp); File.Move(tmp,final); published=true; var c=(JObject)metadata.DeepClone();((JArray)c["candidates"]).Add(name);Write(directory,c);return name; }
      catch { if (published) File.Delete(final); throw; } finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
  }
}
