/*
 * Builds the two dialogs of the template workflow: an options dialog whose checkboxes and pressed
 * button are read back through Options and CreateCopy, and a static Review window that summarizes
 * a TemplatePlan. Analyze only and Review clean copy both set DialogResult to true and differ only
 * in CreateCopy, so a caller must check both values. Review shows a confirming button only when a
 * copy is being created.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace revit_mcp_plugin.BelviLin;

internal sealed class CreateTemplateDialog
{
    private readonly CheckBox templates, lines, text, merge, archive;
    public ToolWindow Window { get; }
    /// <summary>
    /// False until a button sets it: Analyze only sets false, Review clean copy sets true, and
    /// Cancel leaves it unchanged.
    /// </summary>
    public bool CreateCopy { get; private set; }
    /// <summary>
    /// Builds a fresh TemplateOptions from the checkboxes on every read; IsChecked is a nullable
    /// bool, so an indeterminate box counts as false.
    /// </summary>
    public TemplateOptions Options => new()
    { Templates = templates.IsChecked == true, Lines = lines.IsChecked == true, Text = text.IsChecked == true, Merge = merge.IsChecked == true, ArchiveInPlace = archive.IsChecked == true };
    public CreateTemplateDialog()
    {
        Window = new("Create Template", "Prepare a clean project template from a separate copy. The source project is preserved.", 650, 610);
        templates = new() { Content = "Standardize view template names", IsChecked = true };
        this.lines = new() { Content = "Standardize line style names" };
        text = new() { Content = "Standardize text type names" };
        merge = new() { Content = "Remove equivalent family types (same family, exact parameters)" };
        archive = new() { Content = "Create Source Library RVT archive for in-place families" };
        Window.Body.Children.Add(Note("The copy keeps project units, loaded families, types, materials, patterns, filters and view templates."));
        Window.Body.Children.Add(Note("It removes placed content, project views, old levels and project information, then creates 2 levels, 3 starter views and one fresh sheet per used title block type."));
        // Only the first checkbox is passed to Field with the Options label; the other four are
        // added straight to the body below it.
        Window.Field("_Options", templates);
        Window.Body.Children.Add(lines); Window.Body.Children.Add(text); Window.Body.Children.Add(merge); Window.Body.Children.Add(archive);
        Window.Body.Children.Add(Note("In-place families cannot be preserved as independent RFA files. The archive keeps the complete original project. No Purge Unused is run."));
        Window.Action("Cancel", () => Window.DialogResult = false, false, true);
        Window.Action("Analyze only", () => { CreateCopy = false; Window.DialogResult = true; });
        Window.Action("Review clean copy", () => { CreateCopy = true; Window.DialogResult = true; }, true);
    }
    private static TextBlock Note(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12), LineHeight = 20 };
    public static ToolWindow Review(TemplatePlan plan, bool create)
    {
        var window = new ToolWindow(create ? "Review template copy" : "Template analysis", create ? "Changes below apply to a new working RVT. Save As Template follows after verification." : "Analysis only. No model changes or output files were created.", 660, 610);
        window.Body.Children.Add(Note(plan.Document));
        // The 2 levels and 3 starter views are fixed figures written into the text, not counts
        // taken from the plan.
        window.Body.Children.Add(Note($"Remove {plan.Views.Count} project views/sheets and {plan.Levels.Count} source levels.\nKeep {plan.Templates.Count} view templates and {plan.Protected.Count} library definitions before optional equivalent-type removal.\nCreate 2 levels, 3 starter views and {plan.TitleTypes.Count} title block sheets.\nRename {plan.Renames.Count} definitions; skip {plan.Conflicts.Count} name conflicts.\nRemove {plan.Duplicates.Count} equivalent family types; {plan.SkippedComparisons.Count} comparisons skipped."));
        // This line appears only when the plan lists in-place families, and its wording depends on
        // whether the archive option was chosen.
        if (plan.InPlace.Count > 0) window.Body.Children.Add(Note($"{plan.InPlace.Count} in-place families: " + (plan.Options.ArchiveInPlace ? "preserve in a Source Library RVT archive; remove their placed content from the template." : "creating a copy is blocked until archive is enabled or families are converted.")));
        // Lists every rename as "Kind: Current → Proposed", then conflicts, then skipped
        // comparison texts, then in-place names, one per line; a rename of kind "Line style" from
        // "Thin" to "Fine" reads "Line style: Thin → Fine".
        var changes = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinHeight = 120, MaxHeight = 230, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            Text = string.Join("\n", plan.Renames.Select(r => r.Kind + ": " + r.Current + " → " + r.Proposed).Concat(plan.Conflicts.Select(r => "Skipped conflict: " + r.Current + " → " + r.Proposed)).Concat(plan.SkippedComparisons).Concat(plan.InPlace.Select(n => "In-place: " + n))) };
        window.Body.Children.Add(new System.Windows.Controls.Expander { Header = "Names, conflicts and in-place families", Content = changes });
        window.Body.Children.Add(Note("Units and surviving library definitions are verified before the working RVT is saved. You choose and save the final RTE in Revit's native dialog."));
        window.Action(create ? "Cancel" : "Close", () => window.DialogResult = false, false, true);
        // Without create, the window has only a Close button, so an analysis cannot lead on to
        // choosing a working file.
        if (create) window.Action("Choose working RVT", () => window.DialogResult = true, true);
        return window;
    }
}
