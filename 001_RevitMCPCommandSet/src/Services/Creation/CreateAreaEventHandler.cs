/*
 * Creates one Area in an Area Plan view from a point given in millimetres, running on Revit's API
 * thread as an external event handler. A caller stores the request with SetParameters, raises the
 * event, and then blocks in WaitForCompletion. Execute checks the view and the point, places the
 * area in its own transaction, and sets the wait handle in finally, so the waiter wakes after
 * success or failure. Result carries the new element's id, or -1 with the error message.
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
    public class CreateAreaEventHandler: IExternalEventHandler, IWaitableExternalEventHandler
    {
        /// <summary>
        /// Starts unsignalled. SetParameters clears it before each request and Execute signals it
        /// when done, so each wait is paired with the Execute that follows its own SetParameters.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private UIApplication uiApp;
        private UIDocument uiDoc => uiApp.ActiveUIDocument;
        private Document doc => uiDoc.Document;
        public CreateAreaSetting OperationData { get; private set; }
        public AIResult<int> Result { get; private set; }

        public void SetParameters(CreateAreaSetting data) { OperationData = data; _resetEvent.Reset(); }

        public void Execute(UIApplication uiapp)
        {
            uiApp = uiapp;
            try
            {
                // A missing element and a view that is not an Area Plan both fail this test, so
                // either case ends in the same error.
                if (!(doc.GetElement(new ElementId(OperationData.ViewId)) is ViewPlan view) || view.ViewType != ViewType.AreaPlan)
                {
                    throw new Exception("ViewId must refer to an Area Plan view.");
                }

                if (OperationData.Point == null)
                {
                    throw new Exception("Point is required.");
                }

                // 304.8 mm is one foot, Revit's internal length unit; for example, 6096 mm becomes
                // 20 ft.
                double AdjustScale = 1.0 / 304.8; // mm to feet
                // Only X and Y are used, because the area is placed by its position on the plan.
                UV location = new UV(OperationData.Point.X * AdjustScale, OperationData.Point.Y * AdjustScale);

                using (Transaction transaction = new Transaction(doc, "Create Area"))
                {
                    transaction.Start();
                    
                    Area area = doc.Create.NewArea(view, location);
                    
                    transaction.Commit();
                    Result = new AIResult<int>
                    {
                        Success = true,
                        Response = area.Id.GetIntValue(),
                        Message = "Successfully created area.",
                    };
                }
            }
            catch (Exception ex) { Result = new AIResult<int> { Success = false, Response = -1, Message = $"Error: {ex.Message}" }; }
            finally { _resetEvent.Set(); }
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000) { return _resetEvent.WaitOne(timeoutMilliseconds); }
        public string GetName() => "Create Area";
    }
}
