/*
 * Cuts a polygonal opening through a host element from a list of millimetre points, running as an
 * external event on Revit's API thread. SetParameters stores the request and clears the wait
 * handle. Execute checks the host and the point count, turns consecutive points into a closed ring
 * of line edges, and calls NewOpening in a transaction. Result gets the opening's id, or -1 with
 * the error and a hint about supported hosts. The finally block wakes WaitForCompletion either
 * way.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Models.Creation;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using RevitMCPSDK.Models.Common;
using System;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services.Creation
{
    public class CreateOpeningEventHandler: IExternalEventHandler, IWaitableExternalEventHandler
    {
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private UIApplication uiApp;
        private UIDocument uiDoc => uiApp.ActiveUIDocument;
        private Document doc => uiDoc.Document;
        public CreateOpeningSetting OperationData { get; private set; }
        public AIResult<int> Result { get; private set; }

        public void SetParameters(CreateOpeningSetting data) { OperationData = data; _resetEvent.Reset(); }

        public void Execute(UIApplication uiapp)
        {
            uiApp = uiapp;
            try
            {
                var hostElement = doc.GetElement(new ElementId(OperationData.HostElementId));
                if (hostElement == null)
                {
                    throw new Exception("Valid host element is required.");
                }

                // A polygon needs three corners, so null or shorter lists stop here before any
                // geometry is built.
                if (OperationData.Points == null || OperationData.Points.Count < 3)
                {
                    throw new Exception("At least 3 points are required to define an opening polygon.");
                }

                double AdjustScale = 1.0 / 304.8; // mm to feet
                CurveArray profile = new CurveArray();
                for (int i = 0; i < OperationData.Points.Count; i++)
                {
                    var pt1 = OperationData.Points[i];
                    // The modulo wraps the last index back to 0, so the final edge closes the
                    // polygon; for 4 points, i = 3 pairs Points[3] with Points[0].
                    var pt2 = OperationData.Points[(i + 1) % OperationData.Points.Count];
                    
                    XYZ p1 = new XYZ(pt1.X * AdjustScale, pt1.Y * AdjustScale, pt1.Z * AdjustScale);
                    XYZ p2 = new XYZ(pt2.X * AdjustScale, pt2.Y * AdjustScale, pt2.Z * AdjustScale);
                    
                    // Coincident neighbours are skipped, because CreateBound cannot make a
                    // zero-length line. For points A, B, B, C the edges become A-B, B-C and C-A.
                    if (!p1.IsAlmostEqualTo(p2))
                    {
                        profile.Append(Line.CreateBound(p1, p2));
                    }
                }

                // This is checked after duplicates are dropped. Three points where two coincide,
                // such as A, A, B, leave only A-B and B-A, so the request fails here rather than
                // inside NewOpening.
                if (profile.Size < 3)
                {
                    throw new Exception("Invalid points: Could not form a valid closed polygon.");
                }

                using (Transaction transaction = new Transaction(doc, "Create Opening"))
                {
                    transaction.Start();
                    
                    // The host and the closed profile are both ready before this call. Any
                    // exception from NewOpening ends in the failure Result, which includes the
                    // host hint.
                    Opening opening = doc.Create.NewOpening(hostElement, profile, true);
                    
                    transaction.Commit();
                    Result = new AIResult<int>
                    {
                        Success = true,
                        Response = opening.Id.GetIntValue(),
                        Message = "Successfully created opening.",
                    };
                }
            }
            catch (Exception ex) { Result = new AIResult<int> { Success = false, Response = -1, Message = $"Error: {ex.Message} (Note: This tool supports Floor, Roof, Ceiling hosts. For wall openings, use edit_element_parameters to edit profile.)" }; }
            finally { _resetEvent.Set(); }
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000) { return _resetEvent.WaitOne(timeoutMilliseconds); }
        public string GetName() => "Create Opening";
    }
}
