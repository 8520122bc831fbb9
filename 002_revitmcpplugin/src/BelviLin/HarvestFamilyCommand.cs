/*
 * Harvests every selected family into the staging root in one dialog run, making one
 * Warehouse.Harvest call per family with the chosen thumbnail view. Three flags shared by the
 * closures drive the dialog. While running is set, closing is refused and Cancel becomes a stop
 * request; cancel is checked before each family; and once finished is set, the start button acts
 * as Close. The loop runs on the UI thread, so a background-priority dispatcher call lets the
 * window repaint and take clicks between families. A failure in one family is recorded as a
 * message and the run continues.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace revit_mcp_plugin.BelviLin
{
    [Transaction(TransactionMode.Manual)]
    public sealed class HarvestFamilyCommand : BelviLinCommand
    {
        protected override void Run(UIApplication app)
        {
            Warehouse.ClosePending();
            List<Family> families = Warehouse.SelectedFamilies(app);
            if (families.Count == 0)
                throw new InvalidOperationException("Select instances of editable loadable families before harvesting.");
            string root = FamilyStaging.Root(out bool local);
            var window = new ToolWindow("Harvest Family", families.Count + " families selected. Each harvest creates a separate candidate.", 620, 460);
            ToolUi.Own(window, app);
            var view = window.Field("_Thumbnail view", new ComboBox
            {
                ItemsSource = new[] { "3D", "Front", "Back", "Left", "Right", "Plan" },
                SelectedIndex = 0
            });
            window.Body.Children.Add(new TextBlock { Text = (local ? "Local staging · " : "Shared staging · ") + root, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 12) });
            // Maximum equals the family count, and each processed family adds 1, so the final
            // value is the number processed.
            var progress = new ProgressBar { Height = 5, Maximum = families.Count };
            window.Body.Children.Add(progress);
            bool running = false, cancel = false, finished = false;
            // While a harvest is running, a close request is refused and turned into a cancel
            // request, which the loop honours only between families.
            window.Closing += (_, args) =>
            {
                if (!running) return;
                cancel = true;
                args.Cancel = true;
                window.Status.Text = "Stopping after the current family…";
            };
            var stop = window.Action("Cancel", () =>
            {
                if (running)
                {
                    cancel = true;
                    window.Status.Text = "Stopping after the current family…";
                    return;
                }
                window.Close();
            }, false);
            Button start = null;
            // start is declared before assignment so the handler can refer to its own button.
            start = window.Action("Harvest families", () =>
            {
                if (finished) { window.Close(); return; }
                running = true;
                start.IsEnabled = false;
                view.IsEnabled = false;
                var messages = new List<string>();
                string captureView = (string)view.SelectedItem;
                try
                {
                    foreach (var family in families)
                    {
                        window.Status.Text = "Harvesting " + family.Name + "…";
                        // Invoking an empty action at Background priority first lets pending
                        // higher-priority work run, such as rendering and input. This shows the
                        // new status and lets a Cancel click set the flag before it is checked.
                        window.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() => { }));
                        // The check follows the status update, so after a cancel the status
                        // briefly names a family that is then skipped.
                        if (cancel) break;
                        try { messages.Add(Warehouse.Harvest(family, root, captureView)); }
                        catch (Exception error) { messages.Add(family.Name + " — failed: " + error.Message); }
                        // Failed families also advance the progress, because the increment comes
                        // after the try/catch.
                        progress.Value += 1;
                    }
                }
                finally
                {
                    // Running in finally, these steps restore the buttons even if an exception
                    // escapes the loop, and mark the run finished so the next click on start
                    // closes the window.
                    running = false;
                    finished = true;
                    start.IsEnabled = true;
                    start.Content = "Close";
                    stop.Visibility = System.Windows.Visibility.Collapsed;
                }
                // Example: cancelling after two of five families gives "Stopped. 2 of 5 families
                // processed."
                window.Status.Text = (cancel ? "Stopped. " : "Finished. ") + (int)progress.Value + " of " + families.Count + " families processed.";
                window.Body.Children.Add(new TextBox { Text = string.Join(Environment.NewLine, messages), IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
            }, true);
            window.ShowDialog();
        }
    }
}
