/*
 * Attaches a capture of the active view to a staged candidate folder for the single selected
 * family. Candidates found under the staging root are ordered so that those whose metadata matches
 * this document and family come first, and the user then picks one. If there are no candidates,
 * the user may instead reserve a new folder with fresh metadata. The capture is written while an
 * exclusive lock file is held in the chosen folder, and the path returned by
 * FamilyStaging.SaveCapture is reported.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace revit_mcp_plugin.BelviLin
{
    [Transaction(TransactionMode.Manual)]
    public sealed class CaptureViewCommand : BelviLinCommand
    {
        protected override void Run(UIApplication app)
        {
            var families = Warehouse.SelectedFamilies(app);
            if (families.Count != 1) throw new InvalidOperationException("Select instances belonging to exactly one editable loadable family.");
            Family family = families[0];
            string root = FamilyStaging.Root(out _);
            string identity = Warehouse.SourceKey(family.Document);
            // Each candidate pairs a folder path (Item1) with its metadata object (Item2).
            // OrderByDescending on the boolean match sorts true before false and is stable, so
            // matching candidates head the list and the rest keep their order.
            var candidates = FamilyStaging.FindCandidates(root, family.Name, out List<string> inspectionErrors)
                .OrderByDescending(item => FamilyStaging.MatchesSource(item.Item2, identity, family.UniqueId)).ToList();
            // Inspection errors do not stop the command, and only the first 20 are shown.
            if (inspectionErrors.Count > 0)
                ToolUi.Info(app, "Staging scan", "Some candidates could not be inspected. Valid candidates are still available.\n\n" + string.Join("\n", inspectionErrors.Take(20)));
            JObject createdMetadata = null;
            string folder;
            if (candidates.Count > 0)
            {
                // The label prefix separates three cases: a source match, metadata without
                // sourceDocumentKey, and any other source. The second line shows the folder name.
                var picked = ToolUi.Pick(app, "Capture View", "Choose the staged candidate that should receive this thumbnail. The active view is captured as it appears.", candidates, item => (FamilyStaging.MatchesSource(item.Item2, identity, family.UniqueId)
                    ? "[This project / family] "
                    : (item.Item2["sourceDocumentKey"] == null ? "[Legacy / unknown source] " : "[Other source] ")) + ((string)item.Item2["sourceDocument"] ?? "Unknown project") + " · " + (string)item.Item2["harvestedUtc"] + "\n" + Path.GetFileName(item.Item1));
                // Cancelling the picker ends the command, and only the first picked entry is used.
                if (picked == null) return;
                folder = picked[0].Item1;
            }
            else
            {
                if (!ToolUi.Confirm(app, "Capture View", "No matching staged candidate was found in the inspected folders for " + family.Name + ". Create a thumbnail-only candidate from the active view?", "Create capture")) return;
                folder = FamilyStaging.Reserve(root, family.Name);
                // createdMetadata is set only on this path, so the locked block below uses it
                // instead of reading from the folder that was just reserved.
                createdMetadata = Warehouse.Metadata(family, folder);
            }
            string saved;
            // FileShare.None makes any second opener of this lock file fail while the capture
            // runs. The stream itself is never written.
            using (new FileStream(Path.Combine(folder, ".capture.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                JObject metadata = createdMetadata ?? FamilyStaging.Read(folder);
                saved = FamilyStaging.SaveCapture(folder, metadata, path => Warehouse.ExportThumbnail(app.ActiveUIDocument.Document, app.ActiveUIDocument.ActiveView, path));
            }
            ToolUi.Info(app, "Capture View", "Saved " + saved + "\n" + folder + "\n\nThe project view was not changed.");
        }
    }
}
