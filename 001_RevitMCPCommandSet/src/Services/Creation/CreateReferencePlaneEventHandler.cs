/*
 * Adds a reference plane through two millimetre points in the active view, optionally naming it,
 * running on Revit's API thread as an external event. SetParameters stores the request and clears
 * the wait handle. Execute converts and checks the points, derives a plane normal from their
 * direction, creates the plane in a transaction, and renames it if a name was given. The finally
 * block sets the handle, so WaitForCompletion wakes on every outcome. Result holds the plane's id,
 * or -1 with the error.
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
using System.Threading;

namespace RevitMCPCommandSet.Services.Creation
{
    public class CreateReferencePlaneEventHandler: IExternalEventHandler, IWaitableExternalEventHandler
    {
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private UIApplication uiApp;
        private UIDocument uiDoc => uiApp.ActiveUIDocument;
        private Document doc => uiDoc.Document;
        public CreateReferencePlaneSetting OperationData { get; private set; }
        public AIResult<int> Result { get; private set; }

        public void SetParameters(CreateReferencePlaneSetting data) { OperationData = data; _resetEvent.Reset(); }

        public void Execute(UIApplication uiapp)
        {
            uiApp = uiapp;
            try
            {
                if (OperationData.P0 == null || OperationData.P1 == null)
                {
                    throw new Exception("p0 and p1 must be provided.");
                }

                double AdjustScale = 1.0 / 304.8; // mm to feet
                XYZ p0 = new XYZ(OperationData.P0.X * AdjustScale, OperationData.P0.Y * AdjustScale, OperationData.P0.Z * AdjustScale);
                XYZ p1 = new XYZ(OperationData.P1.X * AdjustScale, OperationData.P1.Y * AdjustScale, OperationData.P1.Z * AdjustScale);

                // Equal points give no direction to normalize, so they are rejected before the
                // direction is computed.
                if (p0.IsAlmostEqualTo(p1))
                {
                    throw new Exception("Points p0 and p1 must be distinct.");
                }

                // Calculate normal vector (perpendicular to the direction of p1-p0, and perpendicular to BasisZ if possible, otherwise BasisX/BasisY)
                XYZ dir = (p1 - p0).Normalize();
                XYZ normal;
                // A vertical direction crossed with BasisZ gives a zero vector, which cannot be
                // normalized, so this case gets a fixed normal instead.
                if (dir.IsAlmostEqualTo(XYZ.BasisZ) || dir.IsAlmostEqualTo(-XYZ.BasisZ))
                {
                    normal = XYZ.BasisY; // 平面在Z轴向上，法线选BasisY
                }
                else
                {
                    // Crossing with BasisZ makes the normal horizontal, so non-vertical planes
                    // stand upright. For example, p0 (0,0,0) and p1 (1000,0,0) give dir (1,0,0),
                    // normal (0,-1,0), and a cut vector of (0,0,1).
                    normal = dir.CrossProduct(XYZ.BasisZ).Normalize();
                }

                using (Transaction transaction = new Transaction(doc, "Create Reference Plane"))
                {
                    transaction.Start();
                    
                    // The plane is placed in the active view, so the view open at call time
                    // decides where it appears. Revit takes a cut vector lying in the plane, so
                    // normal × dir is passed to give the plane the normal computed above.
                    ReferencePlane refPlane = doc.Create.NewReferencePlane(p0, p1, normal.CrossProduct(dir), doc.ActiveView);
                    // A null or empty name keeps the name Revit assigns. The rename happens before
                    // Commit, so if it throws, the transaction is never committed and the plane is
                    // not kept.
                    if (!string.IsNullOrEmpty(OperationData.Name))
                    {
                        refPlane.Name = OperationData.Name;
                    }

                    transaction.Commit();
                    Result = new AIResult<int>
                    {
                        Success = true,
                        Response = refPlane.Id.GetIntValue(),
                        Message = "Successfully created reference plane.",
                    };
                }
            }
            catch (Exception ex) { Result = new AIResult<int> { Success = false, Response = -1, Message = $"Error: {ex.Message}" }; }
            finally { _resetEvent.Set(); }
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000) { return _resetEvent.WaitOne(timeoutMilliseconds); }
        public string GetName() => "Create Reference Plane";
    }
}
