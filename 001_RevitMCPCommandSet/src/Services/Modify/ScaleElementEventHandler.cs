/*
 * Handles a request to scale elements, run as an external event on Revit's API thread.
 * SetParameters stores the request and clears the wait handle. Execute checks the ids and the
 * factor and works out a scale origin. It then opens a transaction whose block throws the message
 * shown, and the catch turns that into a failure Result with an added note. The finally block sets
 * the handle, so WaitForCompletion returns in every case.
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
    public class ScaleElementEventHandler: IExternalEventHandler, IWaitableExternalEventHandler
    {
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private UIApplication uiApp;
        private UIDocument uiDoc => uiApp.ActiveUIDocument;
        private Document doc => uiDoc.Document;
        public ScaleElementSetting OperationData { get; private set; }
        public AIResult<string> Result { get; private set; }

        public void SetParameters(ScaleElementSetting data) { OperationData = data; _resetEvent.Reset(); }

        public void Execute(UIApplication uiapp)
        {
            uiApp = uiapp;
            try
            {
                if (OperationData.ElementIds == null || !OperationData.ElementIds.Any()) { throw new Exception("No element IDs provided."); }
                // Zero or negative factors, such as 0 or -2, are refused before any element is
                // looked up.
                if (OperationData.Scale <= 0) { throw new Exception("Scale factor must be greater than 0."); }
                
                var ids = OperationData.ElementIds.Select(id => new ElementId(id)).ToList();
                
                // If no origin provided, calculate center of the first element
                double AdjustScale = 1.0 / 304.8; // mm to feet
                XYZ origin;
                if (OperationData.Origin != null)
                {
                    // A supplied origin is in mm like the other inputs, so 304.8 on an axis
                    // becomes 1 ft.
                    origin = new XYZ(OperationData.Origin.X * AdjustScale, OperationData.Origin.Y * AdjustScale, OperationData.Origin.Z * AdjustScale);
                }
                else
                {
                    // Only the first id is used. A missing element gives null, and the ?. passes
                    // that on, so the zero fallback applies.
                    var element = doc.GetElement(ids.First());
                    // Passing null asks for the model bounding box, not one tied to a view.
                    var bbox = element?.get_BoundingBox(null);
                    if (bbox != null)
                    {
                        // This is the midpoint of the box corners; Min (0,0,0) and Max (10,4,2) ft
                        // give (5,2,1) ft.
                        origin = (bbox.Max + bbox.Min) / 2.0;
                    }
                    else
                    {
                        origin = XYZ.Zero;
                    }
                }
                
                using (Transaction t = new Transaction(doc, "Scale Elements"))
                {
                    t.Start();
                    // NOTE: Revit API does not have a direct ScaleElements method exposed in C# API without linked element type protection or specific element families.
                    // Since we don't have a direct ScaleElement API for arbitrary families, we throw an exception stating this!
                    throw new Exception("Revit API does not support direct scaling of generic elements via code. Please use edit_element_parameters to change dimensions.");
                }
            }
            catch (Exception ex) { Result = new AIResult<string> { Success = false, Message = $"Error: {ex.Message} (Note: Many 3D Revit elements cannot be scaled directly.)" }; }
            finally { _resetEvent.Set(); }
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000) { return _resetEvent.WaitOne(timeoutMilliseconds); }
        public string GetName() => "Scale Element";
    }
}
