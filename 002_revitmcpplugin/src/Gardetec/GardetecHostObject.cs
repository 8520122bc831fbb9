/*
 * The object the Gardetec pane hands its page as window.chrome.webview.hostObjects.gardetec. It is
 * the page's way to the Revit bridge: read the context and selection, show, capture or pick
 * elements, and sign in. The page that calls it is served by the Gardetec site, not shipped here,
 * so the method names are this file's own. Every call refuses while the loaded document is not
 * trusted; results of queued Revit work come back through the page post as
 * {"type":"bridge.result","requestId","result"}.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace revit_mcp_plugin.Gardetec
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class GardetecHostObject
    {
        private const string Untrusted = "This page is not trusted to reach Revit.";
        private readonly Action<string> _post;
        private readonly Func<bool> _documentTrusted;

        public GardetecHostObject(Action<string> postToPage, Func<bool> documentTrusted)
        {
            _post = postToPage;
            _documentTrusted = documentTrusted;
        }

        public string Context() => Trusted() ? RevitBridge.ContextWithAccount() : Refusal();

        public string Selection() => Trusted() ? RevitBridge.SelectionJson : Refusal();

        /// <summary>Selects (and with zoom, zooms to) the ids given as a JSON array.</summary>
        public string Show(string requestId, string idsJson, bool zoom)
        {
            if (!Trusted()) return Refusal();
            string error = RevitBridge.ParseIds(idsJson, out List<ElementId> ids);
            return error != null ? RevitBridge.Error(error).ToString() : Queue(requestId, app => RevitBridge.Show(app, ids, zoom));
        }

        public string Capture(string requestId) => Trusted() ? Queue(requestId, RevitBridge.Capture) : Refusal();

        public string Pick(string requestId) => Trusted() ? Queue(requestId, RevitBridge.Pick) : Refusal();

        public string SignIn() => Trusted() ? DeviceSignIn.SignIn().ToString(Newtonsoft.Json.Formatting.None) : Refusal();

        public void OpenAccount(bool advanced)
        {
            if (Trusted()) GardetecChatPanel.OpenAccount(advanced);
        }

        private bool Trusted()
        {
            try { return _documentTrusted(); }
            catch (Exception) { return false; }
        }

        private static string Refusal() => RevitBridge.Error(Untrusted).ToString();

        /// <summary>Null once queued (the result follows as a post), or the error as JSON.</summary>
        private string Queue(string requestId, Func<UIApplication, JObject> work)
        {
            string error = RevitBridge.Enqueue(app =>
            {
                JObject result;
                try { result = work(app); }
                catch (Exception ex) { result = RevitBridge.Error(ex.Message); }
                _post(new JObject { ["type"] = "bridge.result", ["requestId"] = requestId, ["result"] = result }.ToString(Newtonsoft.Json.Formatting.None));
            });
            return error == null ? null : RevitBridge.Error(error).ToString();
        }
    }
}
