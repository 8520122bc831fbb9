/*
 * Rotates a set of elements about an axis given by two millimetre points, by an angle in degrees,
 * as an external event on Revit's API thread. SetParameters stores the request and clears the wait
 * handle. Execute converts the axis to feet and the angle to radians, then rotates every listed
 * element in one call inside a single transaction. Result reports success with the number of ids
 * passed, or the error message. The finally block releases WaitForCompletion in both cases.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Models.Modify;
using RevitMCPSDK.API.Interfaces;
using RevitMCPSDK.Models.Common;
using System;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services.Modify
{
    public class RotateElementEventHandler: IExternalEventHandler, IWaitableExternalEventHandler
    {
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private UIApplication uiApp;
        private UIDocument uiDoc => uiApp.ActiveUIDocument;
        private Document doc => uiDoc.Document;
        public RotateElementSetting OperationData { get; private set; }
        public AIResult<string> Result { get; private set; }

        public void SetParameters(RotateElementSetting data) { OperationData = data; _resetEvent.Reset(); }

        public void Execute(UIApplication uiapp)
        {
            uiApp = uiapp;
            try
            {
                if (OperationData.ElementIds == null || !OperationData.ElementIds.Any()) { throw new Exception("No element IDs provided."); }
                
                double AdjustScale = 1.0 / 304.8; // mm to feet
                
                XYZ p0 = new XYZ(OperationData.Axis.P0.X * AdjustScale, OperationData.Axis.P0.Y * AdjustScale, OperationData.Axis.P0.Z * AdjustScale);
                XYZ p1 = new XYZ(OperationData.Axis.P1.X * AdjustScale, OperationData.Axis.P1.Y * AdjustScale, OperationData.Axis.P1.Z * AdjustScale);
                
                // CreateBound cannot make a zero-length axis, so equal points are refused here
                // with a clearer message.
                if (p0.IsAlmostEqualTo(p1)) { throw new Exception("Axis points p0 and p1 cannot be identical."); }
                Line axis = Line.CreateBound(p0, p1);
                
                // Converts degrees to radians: 90 becomes π/2, about 1.5708.
                double angleRad = OperationData.Angle * Math.PI / 180.0;
                
                var ids = OperationData.ElementIds.Select(id => new ElementId(id)).ToList();
                
                using (Transaction t = new Transaction(doc, "Rotate Elements"))
                {
                    t.Start();
                    // All elements move in one call within one transaction. If this call throws,
                    // the transaction is disposed uncommitted, and no element is moved.
                    ElementTransformUtils.RotateElements(doc, ids, axis, angleRad);
                    t.Commit();
                }
                
                // The reported count is the number of ids supplied, including any repeats.
                Result = new AIResult<string>
                {
                    Success = true,
                    Message = $"Successfully rotated {ids.Count} elements."
                };
            }
            catch (Exception ex) { Result = new AIResult<string> { Success = false, Message = $"Error: {ex.Message}" }; }
            finally { _resetEvent.Set(); }
        }

        /// <summary>
        /// The wait handle is cleared by SetParameters, so a Set that lands before this call still
        /// ends the wait.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000) { return _resetEvent.WaitOne(timeoutMilliseconds); }
        public string GetName() => "Rotate Element";
    }
}
