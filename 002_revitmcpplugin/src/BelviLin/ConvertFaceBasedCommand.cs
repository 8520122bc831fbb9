/*
 * Lists the loaded families that Revit reports as convertible to face-based hosting, sorted by
 * name, and lets the user pick some of them. Each picked family is converted in its own
 * transaction, and one transaction group wraps all of them so the whole run becomes a single undo
 * step. When a family has placed instances, a deletion that is always rolled back first measures
 * everything Revit would remove, and the user must confirm before the real deletion runs. Each
 * family's outcome is collected into one summary, which is shown at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace revit_mcp_plugin.BelviLin
{
    [Transaction(TransactionMode.Manual)] public sealed class ConvertFaceBasedCommand : BelviLinCommand
    {
        protected override void Run(UIApplication app)
        {
            Document doc=app.ActiveUIDocument.Document;
            List<Family> families=new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Where(f=>FamilyUtils.FamilyCanConvertToFaceHostBased(doc,f.Id)).OrderBy(f=>f.Name).ToList();
            if(families.Count==0)throw new InvalidOperationException("No loaded families can be converted to face-based hosting in this project.");
            List<Family> selected=ToolUi.Pick<Family>(app, "Convert Face Based", "Convert hosted families in place. Placed instances must be removed; their deletion impact is reviewed separately for each family.", families, f=>f.Name, true);
            // A null pick ends the command before the transaction group opens, so the document is
            // left untouched.
            if(selected==null)return;
            List<string> lines=new List<string>();
            using(TransactionGroup group=new TransactionGroup(doc, "BelviLin · Convert families to face-based"))
            {
                group.Start();
                foreach(Family family in selected)
                {
                    string name=family.Name; ElementId id=family.Id;
                    // Any exception for one family is caught and recorded with its message, and
                    // the loop carries on with the next family.
                    try
                    {
                        // Instances are gathered for each family type and then passed through
                        // Distinct, so each placement is counted and deleted once.
                        List<ElementId> instances = family.GetFamilySymbolIds().SelectMany(sid => new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).WherePasses(new FamilyInstanceFilter(doc, sid)).ToElementIds()).Distinct().ToList();
                        if (instances.Count > 0)
                        {
                            ICollection<ElementId> preview;
                            // Deleting inside a transaction that is always rolled back returns the
                            // full set of ids Revit would remove, including dependents, without
                            // changing the model; the finally block rolls back even if Delete
                            // throws.
                            using (Transaction t = new Transaction(doc, "Preview deletion")) { t.Start(); try { preview = doc.Delete(instances).ToList(); } finally { t.RollBack(); } }
                            IEnumerable<string> classes = preview.Select(id2 => doc.GetElement(id2)?.Category?.Name ?? "Other elements").GroupBy(n => n).Select(g => g.Key + ": " + g.Count());
                            // Only the first 40 ids are listed, and a trailing ellipsis shows that
                            // more exist.
                            string warning = name + "\n\nConversion requires deleting " + instances.Count + " placed instances. Revit will remove " + preview.Count + " elements in total, including dependent elements.\n\n" + string.Join("\n", classes) + "\n\nElement IDs: " + string.Join(", ", preview.Take(40).Select(RevitCompat.Id)) + (preview.Count > 40 ? " …" : "") + "\n\nThis changes every placement of this family in the project. Undo is available after conversion.";
                            // Declining records the family as skipped before any conversion
                            // transaction has been opened.
                            if (!ToolUi.Confirm(app, "Delete placements and convert", warning, "Delete and convert")) { lines.Add(name + " — skipped"); continue; }
                        }
                        using(Transaction t=new Transaction(doc, "Convert "+name+" to face-based"))
                        {
                            t.Start();
                            if(instances.Count>0) doc.Delete(instances);
                            FamilyUtils.ConvertFamilyToFaceHostBased(doc, id);
                            // A commit that Revit turns into a rollback is raised as an exception,
                            // so the family is reported as not converted.
                            if(t.Commit()!=TransactionStatus.Committed) throw new InvalidOperationException("Revit rolled back the conversion.");
                        }
                        lines.Add(name+" — converted");
                    }
                    catch(Exception ex) { lines.Add(name+" — not converted: "+ex.Message); }
                }
                // Assimilate merges the committed per-family transactions into one undo entry.
                group.Assimilate();
            }
            ToolUi.Info(app, "Convert Face Based", string.Join("\n", lines)+"\n\nTo save a converted family as an RFA, use Edit Family → Save As.");
        }
    }
}
