/*
 * Builds the account and license window around a LicenseClient for one subject. Each button sends
 * its client call through a shared Run wrapper, which sets a busy flag, refreshes the controls
 * through Update, and shows success, cancellation or the error message in the window's status
 * line. A single CancellationTokenSource is passed to the sign-in and refresh calls and is
 * cancelled when the window closes. Update reads client.Current and client.Settings again each
 * time, so the window follows the client's state after every call.
 */
namespace revit_mcp_plugin.Licensing
{
    using revit_mcp_plugin.BelviLin;
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    internal static class LicenseDialog
    {
        internal static ToolWindow Create(LicenseClient client, string subject)
        {
            var window = new ToolWindow("Account & License", "Use the Autodesk account currently signed in to Revit.", 650, 580);
            var status = new TextBlock { TextWrapping = TextWrapping.Wrap, LineHeight = 21, Margin = new Thickness(0, 8, 0, 16) };
            window.Body.Children.Add(status);
            window.Body.Children.Add(new TextBlock { Text = "Verified belvilin.studio accounts have free access. Other accounts need a valid license. This edition is always named BelviLin.", TextWrapping = TextWrapping.Wrap, LineHeight = 21 });
            var code = window.Field("_Activation code", new TextBox { MaxLength = 256 }, "Optional: redeem a code from the publisher after signing in.");
            var cancel = new CancellationTokenSource(); var busy = false;
            // Buttons start with empty handlers and get their Click handlers below, once Run
            // exists; while busy, Close shows "Cancel" but still closes the window, and closing
            // cancels the pending call.
            var close = window.Action("Close", () => window.Close(), false, true); var login = window.Action("Sign in to Autodesk", () => { }, true, false); var refresh = window.Action("Check license", () => { }, false, false); var redeem = window.Action("Redeem code", () => { }, false, false); var signout = window.Action("Sign out", () => { }, false, false);
            // Sign-in also needs a non-empty subject, while the other account buttons need only
            // Ready settings; an empty subject overrides the status text last.
            void Update()
            {
                var lease = client.Current(subject);
                status.Text = lease == null ? client.Message : client.Message + "\nProduct: BelviLin";
                AutomationProperties.SetName(status, "License status");
                login.IsEnabled = !busy && client.Settings.Ready && !string.IsNullOrEmpty(subject);
                refresh.IsEnabled = redeem.IsEnabled = signout.IsEnabled = !busy && client.Settings.Ready; code.IsEnabled = !busy; close.Content = busy ? "Cancel" : "Close";
                if (string.IsNullOrEmpty(subject)) status.Text = "Sign in to Autodesk in Revit first, then reopen Account & License.";
            }
            // A second click while busy is ignored; busy is cleared in finally, and Update is
            // skipped if the window has already closed.
            async Task Run(Func<Task> action) { if (busy) return; busy = true; window.Status.Text = "Checking your Autodesk account…"; Update(); try { await action(); window.Status.Text = ""; } catch (OperationCanceledException) { window.Status.Text = "Sign-in cancelled."; } catch (Exception error) { window.Status.Text = error.Message; } finally { busy = false; if (window.IsVisible) Update(); } }
            login.Click += async (_, __) => await Run(() => client.SignInAsync(subject, cancel.Token));
            refresh.Click += async (_, __) => await Run(() => client.RefreshAsync(subject, null, cancel.Token));
            // A blank code only prompts and never calls the client; the field is cleared after Run
            // returns, including on failure, because Run catches errors.
            redeem.Click += async (_, __) => { if (string.IsNullOrWhiteSpace(code.Text)) { window.Status.Text = "Enter the activation code from the publisher."; code.Focus(); return; } await Run(() => client.RefreshAsync(subject, code.Text, cancel.Token)); code.Clear(); };
            // SignOutAsync gets no token, so closing the window does not cancel it; the final
            // Update sets the initial button state before the window is shown.
            signout.Click += async (_, __) => await Run(client.SignOutAsync); window.Closed += (_, __) => cancel.Cancel(); Update(); return window;
        }
    }
}
