/*
 * Recognises and reports the numbered backups Revit leaves beside an IFC's converted Revit file.
 * IsBackupOf tests one name against the target's name, Backups filters and sorts a folder listing
 * with it, and Note turns that list and a byte total into a message. TempPath gives the scratch
 * name a conversion writes to beside the target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace RevitMCPCommandSet.Services.Files
{
    /// <summary>
    /// The .ifc.RVT is Revit's own saved form of an IFC, and Revit can leave earlier conversions
    /// beside it as <c>name.NNNN.ifc.RVT</c> backups. These helpers find and describe them.
    /// </summary>
    internal static class IfcBackups
    {
        /// <summary>the temporary name a conversion writes under, beside the target file.</summary>
        internal static string TempPath(string rvtPath)
        {
            // The marker goes between the name and the last extension, so the scratch file stays
            // in the target's folder and keeps its extension.
            return Path.Combine(Path.GetDirectoryName(rvtPath) ?? "",
                Path.GetFileNameWithoutExtension(rvtPath) + ".gardetec-new" + Path.GetExtension(rvtPath));
        }

        /// <summary>
        /// Whether <paramref name="fileName"/> is a "&lt;name&gt;.NNNN&lt;extension&gt;" backup of
        /// <paramref name="rvtPath"/>, compared case-insensitively.
        /// </summary>
        internal static bool IsBackupOf(string rvtPath, string fileName)
        {
            if (string.IsNullOrEmpty(rvtPath) || string.IsNullOrEmpty(fileName)) return false;
            string stem = Path.GetFileNameWithoutExtension(rvtPath);
            string ext = Path.GetExtension(rvtPath);
            // Example: for Site.ifc.RVT the stem is Site.ifc and the extension .RVT, so
            // Site.ifc.0003.rvt matches, while Site.ifc.03.RVT and Site.ifc.RVT do not. Only the
            // file-name part of fileName is compared.
            return Regex.IsMatch(Path.GetFileName(fileName),
                "^" + Regex.Escape(stem) + @"\.\d{4}" + Regex.Escape(ext) + "$",
                RegexOptions.IgnoreCase);
        }

        /// <summary>the backup names among <paramref name="fileNames"/>, in order.</summary>
        internal static List<string> Backups(string rvtPath, IEnumerable<string> fileNames)
        {
            // Names come back without folders, and four-digit numbers sort in numeric order under
            // the ordinal comparison.
            return fileNames.Select(Path.GetFileName)
                            .Where(n => IsBackupOf(rvtPath, n))
                            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                            .ToList();
        }

        /// <summary>the warning text for leftover backups, or null when there are none.</summary>
        internal static string Note(IList<string> backups, long totalBytes, string where)
        {
            if (backups == null || backups.Count == 0) return null;
            // Bytes are shown as whole units of 1024 × 1024, so 3,145,728 bytes prints as 3 MB.
            double mb = totalBytes / (1024.0 * 1024.0);
            return "Earlier conversions of this IFC are still " + where + " as Revit backups: "
                + string.Join(", ", backups) + " (" + mb.ToString("0", CultureInfo.InvariantCulture)
                + " MB). Gardetec's conversion keeps no backup any more, so these can be deleted; the "
                + "link uses only the .ifc.RVT.";
        }
    }
}
