/*
 * Draws a railing along an open polyline given in millimetres, executed on Revit's API thread as
 * an external event. SetParameters stores the request and resets the wait handle. Execute builds a
 * CurveLoop from consecutive point pairs, picks a railing type, and creates the railing on the
 * requested level in one transaction. The finally block sets the handle, so WaitForCompletion
 * returns after success or failure. Result carries the railing's id, or -1 with the message.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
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
    public class CreateRailingEventHandler: IExternalEventHandler, IWaitableExternalEventHandler
    {
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private UIApplication uiApp;
        private UIDocument uiDoc => uiApp.ActiveUIDocument;
        private Document doc => uiDoc.Document;
        public CreateRailingSetting OperationData { get; private set; }
        public AIResult<int> Result { get; private set; }

        public void SetParameters(CreateRailingSetting data) { OperationData = data; _resetEvent.Reset(); }

        public void Execute(UIApplication uiapp)
        {
            uiApp = uiapp;
            try
            {
                // A path needs at least one segment, so fewer than two points are refused here.
                if (OperationData.Points == null || OperationData.Points.Count < 2)
                {
                    throw new Exception("At least 2 points required for railing.");
                }

                double AdjustScale = 1.0 / 304.8; // mm to feet
                CurveLoop path = new CurveLoop();
                // The loop stops one short of the end and does not wrap, so the path stays open; 3
                // points give at most two segments.
                for (int i = 0; i < OperationData.Points.Count - 1; i++)
                {
                    var pt1 = OperationData.Points[i];
                    var pt2 = OperationData.Points[i + 1];
                    XYZ p1 = new XYZ(pt1.X * AdjustScale, pt1.Y * AdjustScale, pt1.Z * AdjustScale);
                    XYZ p2 = new XYZ(pt2.X * AdjustScale, pt2.Y * AdjustScale, pt2.Z * AdjustScale);
                    // Repeated points are skipped. A skipped pair starts and ends at the same
                    // spot, so the next segment still begins where the last one ended and the loop
                    // stays contiguous. With A, A, B only A-B is added.
                    if (!p1.IsAlmostEqualTo(p2))
                    {
                        path.Append(Line.CreateBound(p1, p2));
                    }
                }

                // This is reached when every point coincides; for example, two equal points leave
                // nothing to draw.
                if (!path.Any()) { throw new Exception("Valid path could not be created."); }

                // The first railing type the collector returns is used; the request has no way to
                // choose one.
                var railingType = new FilteredElementCollector(doc).OfClass(typeof(RailingType)).Cast<RailingType>().FirstOrDefault();
                if (railingType == null) { throw new Exception("No railing type found."); }

                // The path, the type and the level id are all settled before the transaction
                // starts, so validation failures never open one.
                using (Transaction transaction = new Transaction(doc, "Create Railing"))
                {
                    transaction.Start();
                    var railing = Railing.Create(doc, path, railingType.Id, new ElementId(OperationData.LevelId));

                    transaction.Commit();
                    Result = new AIResult<int>
                    {
                        Success = true,
                        Response = railing.Id.GetIntValue(),
                        Message = "Successfully created railing.",
                    };
                }
            }
            catch (Exception ex) { Result = new AIResult<int> { Success = false, Response = -1, Message = $"Error: {ex.Message}" }; }
            finally { _resetEvent.Set(); }
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000) { return _resetEvent.WaitOne(timeoutMilliseconds); }
        public string GetName() => "Create Railing";
    }
}
