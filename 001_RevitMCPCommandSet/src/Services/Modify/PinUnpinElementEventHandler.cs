/*
 * Sets or clears the pinned flag on a list of elements and reports how many changed. Execute names
 * the transaction after the requested state and applies the flag element by element, so one
 * refusal does not stop the rest. It commits whatever succeeded and fills Result before signalling
 * the waiting caller.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Modify;
using RevitMCPCommandSet.Models.Common;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services.Modify
{
    public class PinUnpinElementEventHandler : IExternalEventHandler, IWaitableExternalEventHandler
    {
        private UIApplication uiApp;
        private UIDocument uiDoc => uiApp.ActiveUIDocument;
        private Document doc => uiDoc.Document;
        public PinUnpinElementSetting OperationData { get; private set; }
        public AIResult<string> Result { get; private set; }
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public void SetParameters(PinUnpinElementSetting data)
        {
            OperationData = data;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            uiApp = uiapp;

            try
            {
                int successCount = 0;
                int failCount = 0;
                List<string> errors = new List<string>();

                // The undo entry is labelled by the requested state, so it reads as a pin or an
                // unpin in Revit's history.
                using (Transaction trans = new Transaction(doc, OperationData.Pinned ? "Pin Elements" : "Unpin Elements"))
                {
                    trans.Start();

                    // A null ElementIds list throws here and is reported through the outer catch
                    // as a single error.
                    foreach (int idVal in OperationData.ElementIds)
                    {
                        ElementId eid = new ElementId(idVal);
                        Element elem = doc.GetElement(eid);

                        if (elem != null)
                        {
                            // Each assignment is guarded on its own, so an element that refuses
                            // the change is recorded and the loop moves on.
                            try
                            {
                                elem.Pinned = OperationData.Pinned;
                                successCount++;
                            }
                            catch (Exception ex)
                            {
                                // Exception might occur if element cannot be pinned (e.g. invalid operation)
                                failCount++;
                                errors.Add($"Cannot modify pin status for {idVal}: {ex.Message}");
                            }
                        }
                        else
                        {
                            failCount++;
                            errors.Add($"Element {idVal} not found.");
                        }
                    }

                    // Committed even after failures, so elements that did change stay changed;
                    // Success is true only when failCount is zero.
                    trans.Commit();
                }

                // Only the first three error texts are included, e.g. with 5 failures the message
                // shows three texts but the count reads 5.
                Result = new AIResult<string>
                {
                    Success = failCount == 0,
                    Message = $"Successfully modified {successCount} elements. Failed: {failCount}. " + string.Join(" ", errors.Take(3))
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
        /// Blocks up to the timeout, 10 seconds by default, and returns whether Execute signalled.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Pin/Unpin Element";
        }
    }
}
