/*
 * Removes the geometry join between two elements, run as an external event on Revit's API thread.
 * SetParameters stores the request, which uses the JoinGeometrySetting type, and clears the wait
 * handle. Execute looks up both elements, checks whether they are joined, and unjoins them in a
 * transaction. Result reports success, including when no join existed, or the error text. The
 * finally block releases WaitForCompletion.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Models.Modify;
using RevitMCPSDK.API.Interfaces;
using RevitMCPSDK.Models.Common;
using System;
using System.Threading;

namespace RevitMCPCommandSet.Services.Modify
{
    public class UnjoinGeometryEventHandler: IExternalEventHandler, IWaitableExternalEventHandler
    {
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private UIApplication uiApp;
        private UIDocument uiDoc => uiApp.ActiveUIDocument;
        private Document doc => uiDoc.Document;
        public JoinGeometrySetting OperationData { get; private set; }
        public AIResult<string> Result { get; private set; }

        public void SetParameters(JoinGeometrySetting data) { OperationData = data; _resetEvent.Reset(); }

        public void Execute(UIApplication uiapp)
        {
            uiApp = uiapp;
            try
            {
                var e1 = doc.GetElement(new ElementId(OperationData.ElementId1));
                var e2 = doc.GetElement(new ElementId(OperationData.ElementId2));
                
                // If either id does not resolve, the request stops before a transaction is opened.
                if (e1 == null || e2 == null) { throw new Exception("One or both elements not found."); }
                
                using (Transaction t = new Transaction(doc, "Unjoin Geometry"))
                {
                    t.Start();
                    // Pairs that are not joined count as success. The empty transaction is rolled
                    // back, and the return still passes through finally, so the waiter is
                    // released.
                    if (!JoinGeometryUtils.AreElementsJoined(doc, e1, e2))
                    {
                        t.RollBack();
                        Result = new AIResult<string> { Success = true, Message = "Elements are not joined." };
                        return;
                    }
                    
                    // Only this one pair is unjoined; any other joins either element has are left
                    // in place.
                    JoinGeometryUtils.UnjoinGeometry(doc, e1, e2);
                    t.Commit();
                }
                Result = new AIResult<string> { Success = true, Message = "Successfully unjoined geometry." };
            }
            catch (Exception ex) { Result = new AIResult<string> { Success = false, Message = $"Error: {ex.Message}" }; }
            finally { _resetEvent.Set(); }
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000) { return _resetEvent.WaitOne(timeoutMilliseconds); }
        public string GetName() => "Unjoin Geometry";
    }
}
