/*
 * Moves a set of elements by one offset given in millimetres and reports only a text summary, with
 * no ids. SetParameters stores the request and Revit runs Execute through its external event. The
 * move happens in a single transaction, and the event is signalled last so the caller can read
 * Result.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Models.Modify;
using RevitMCPCommandSet.Models.Common;
using System;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services.Modify
{
    public class MoveElementEventHandler : IExternalEventHandler, IWaitableExternalEventHandler
    {
        private UIApplication uiApp;
        private UIDocument uiDoc => uiApp.ActiveUIDocument;
        private Document doc => uiDoc.Document;
        public MoveElementSetting OperationData { get; private set; }
        public AIResult<string> Result { get; private set; }
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public void SetParameters(MoveElementSetting data)
        {
            OperationData = data;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            uiApp = uiapp;

            try
            {
                // An empty or null list is rejected here and never reaches MoveElements.
                if (OperationData.ElementIds == null || !OperationData.ElementIds.Any())
                    throw new Exception("No element IDs provided.");

                // Convert mm offset to feet
                double mmToFeet = 1.0 / 304.8;
                // Millimetres are converted to Revit's internal feet: a Z offset of 304.8 mm
                // becomes exactly 1 ft.
                XYZ translation = new XYZ(
                    OperationData.Translation.X * mmToFeet, 
                    OperationData.Translation.Y * mmToFeet, 
                    OperationData.Translation.Z * mmToFeet);

                var elementIds = OperationData.ElementIds.Select(id => new ElementId(id)).ToList();

                using (Transaction trans = new Transaction(doc, "Move Elements"))
                {
                    trans.Start();

                    // All elements move together in one call, so if the call throws for any id the
                    // transaction is never committed and none of them move.
                    ElementTransformUtils.MoveElements(doc, elementIds, translation);

                    trans.Commit();
                }

                Result = new AIResult<string>
                {
                    Success = true,
                    Message = $"Successfully moved {elementIds.Count} elements."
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
        /// Waits up to the timeout, 10 seconds by default, and returns false if Execute has not
        /// signalled by then.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Move Element";
        }
    }
}
