using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using revit_mcp_plugin.Chat;

namespace revit_mcp_plugin.BelviLin;

/// <summary>
/// About &amp; Updates: the installed version, UpdateCenter's state and message, and the
/// check, download and Open Setup steps. No licence is needed to see or install updates.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class UpdateCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, Autodesk.Revit.DB.ElementSet elements)
    {
        try
        {
            var window = new ToolWindow("About & Updates", "BelviLin " + ReleaseUpdate.CurrentVersion + " · Revit tools and BelviLin Assistant, developed by BelviLin.", 600, 420);
            ToolUi.Own(window, data.Application);
            var status = new TextBlock { TextWrapping = TextWrapping.Wrap, LineHeight = 21, Margin = new Thickness(0, 8, 0, 0) };
            AutomationProperties.SetName(status, "Update status");
            window.Body.Children.Add(status);
            window.Action("Close", () => window.Close(), false, true);
            // UpdateCenter's tasks report their own failures through State and Message.
            var check = window.Action("Check again", () => _ = UpdateCenter.CheckAsync(true));
            var download = window.Action("Download update", () => _ = UpdateCenter.DownloadAsync());
            var setup = window.Action("Open Setup", () =>
            {
                // The same guards as the assistant panel: only a verified download, and only while
                // no assistant session could hold files the installer replaces.
                if (UpdateCenter.State != "ready") throw new InvalidOperationException("Download the update first.");
                if (ChatPane.View.IsAssistantBusy) throw new InvalidOperationException("Stop the GPT conversation and close the Claude session before updating.");
                _ = UpdateCenter.InstallAsync();
            }, true);
            // UpdateCenter may raise Changed on another thread; the window is updated on its own.
            void Refresh()
            {
                string state = UpdateCenter.State;
                status.Text = UpdateCenter.Message + (state == "ready" ? "\nSave your work, stop assistant sessions, then select Open Setup." : "");
                check.IsEnabled = state != "checking" && state != "downloading" && state != "installing";
                download.IsEnabled = state == "available";
                setup.IsEnabled = state == "ready";
            }
            Action changed = () => window.Dispatcher.BeginInvoke(new Action(Refresh));
            UpdateCenter.Changed += changed;
            window.Closed += (_, _) => UpdateCenter.Changed -= changed;
            Refresh();
            window.ShowDialog();
            return Result.Succeeded;
        }
        catch (Exception ex) { message = ex.Message; return Result.Failed; }
    }
}
