/*
 * Joins the geometry of two elements and treats a pair that is already joined as a success that
 * leaves the model unchanged. Execute looks up both elements and checks the join state inside a
 * transaction. It then either rolls back or creates the join and commits, stores Result and
 * signals the waiting caller.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Modify;
using RevitMCPCommandSet.Models.Common;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Threading;

namespace RevitMCPCommandSet.Services.Modify
{
    public class JoinGeometryEventHandler : IExternalEventHandler, IWaitableExternalEventHandler
    {
        private UIApplication uiApp;
        private UIDocument uiDoc => uiApp.ActiveUIDocument;
        private Document doc => uiDoc.Document;
        public JoinGeometrySetting OperationData { get; private set; }
        public AIResult<string> Result { get; private set; }
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public void SetParameters(JoinGeometrySetting data)
        {
            OperationData = data;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            uiApp = uiapp;

            try
            {
                // A missing id yields a null element, and either null becomes one combined error
                // before any transaction starts.
                Element elem1 = doc.GetElement(new ElementId(OperationData.ElementId1));
                Element elem2 = doc.GetElement(new ElementId(OperationData.ElementId2));

                if (elem1 == null || elem2 == null)
                    throw new Exception("One or both elements not found.");

                using (Transaction trans = new Transaction(doc, "Join Geometry"))
                {
                    trans.Start();

                    // Check if already joined
                    if (JoinGeometryUtils.AreElementsJoined(doc, elem1, elem2))
                    {
                        // Nothing has changed yet, so rolling back just closes the transaction;
                        // the return still passes through finally, which signals the waiter.
                        trans.RollBack();
                        Result = new AIResult<string>
                        {
                            Success = true,
                            Message = "Elements are already joined."
                        };
                        return;
                    }

                    // Create join
                    JoinGeometryUtils.JoinGeometry(doc, elem1, elem2);

                    trans.Commit();
                }

                Result = new AIResult<string>
                {
                    Success = true,
                    Message = "Successfully joined geometry."
                };
            }
            catch (Exception ex)
            {
                Result = new AIResult<string>
                {
                    Success = false,
                    Message = "Error: " + ex.Message
                };
            }
            finally
            {
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Returns false if Execute has not signalled within the timeout, 10 seconds by default.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Join Geometry";
        }
    }
}
