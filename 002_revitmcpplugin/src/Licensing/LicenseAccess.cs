using System;
using Autodesk.Revit.UI;
using revit_mcp_plugin.BelviLin;

namespace revit_mcp_plugin.Licensing
{
    /// <summary>
    /// The tools' door to the shared licence client. The subject is the Autodesk account signed
    /// in to Revit; a lease counts only for that account.
    /// </summary>
    internal static class LicenseAccess
    {
        static string Subject(UIApplication app) => app.Application.LoginUserId;

        /// <summary>Runs on every Idling; the client refreshes the lease at most once a day.</summary>
        internal static void OnIdle(UIApplication app) => LicenseClient.Shared.RefreshWhenDue(Subject(app));

        /// <summary>Opens Account &amp; License for the Revit account.</summary>
        internal static void Show(UIApplication app)
        {
            var window = LicenseDialog.Create(LicenseClient.Shared, Subject(app));
            ToolUi.Own(window, app);
            window.ShowDialog();
        }

        /// <summary>
        /// The licence hook of the command set's guarded commands: without a verified lease for the
        /// Revit account it throws with the client's own message.
        /// </summary>
        internal static void Require(UIApplication app) => LicenseClient.Shared.Require(Subject(app));

        /// <summary>
        /// True only while a verified lease for the Revit account is held. Otherwise the client's
        /// own message is shown and the tool stops.
        /// </summary>
        internal static bool Ensure(UIApplication app)
        {
            string subject = Subject(app);
            try { LicenseClient.Shared.Require(subject); return true; }
            catch (UnauthorizedAccessException refused)
            {
                TaskDialog.Show("BelviLin · Account & License", refused.Message);
                return false;
            }
        }
    }
}
