/*
 * Copies the given elements by one offset given in millimetres and reports the ids Revit assigns
 * to the copies. SetParameters stores the request, Execute applies it when Revit runs the handler,
 * and the outcome comes back through Result. The wait signal is set in every outcome so
 * WaitForCompletion can return.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Models.Modify;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services.Modify
{
    public class CopyElementEventHandler : IExternalEventHandler, IWaitableExternalEventHandler
    {
        /// <summary>
        /// Assigned in Execute; doc and uiDoc depend on it and work only from there.
        /// </summary>
        private UIApplication uiApp;
        private UIDocument uiDoc => uiApp.ActiveUIDocument;
        private Document doc => uiDoc.Document;
        public CopyElementSetting OperationData { get; private set; }
        public AIResult<List<int>> Result { get; private set; }
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public void SetParameters(CopyElementSetting data)
        {
            OperationData = data;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            uiApp = uiapp;

            try
            {
                if (OperationData.ElementIds == null || !OperationData.ElementIds.Any())
                    throw new Exception("No element IDs provided.");

                // One foot is 304.8 mm, and feet are Revit's internal length unit; for example
                // Translation (1000, 0, 0) becomes about (3.281, 0, 0) ft.
                double mmToFeet = 1.0 / 304.8;
                XYZ translation = new XYZ(
                    OperationData.Translation.X * mmToFeet,
                    OperationData.Translation.Y * mmToFeet,
                    OperationData.Translation.Z * mmToFeet);

                var elementIds = OperationData.ElementIds.Select(id => new ElementId(id)).ToList();
                ICollection<ElementId> copiedIds = null;

                // Any exception inside leaves the transaction uncommitted, so disposing it rolls
                // back and no partial copy stays in the model.
                using (Transaction trans = new Transaction(doc, "Copy Elements"))
                {
                    trans.Start();

                    // CopyElements returns ICollection<ElementId> of new elements
                    copiedIds = ElementTransformUtils.CopyElements(doc, elementIds, translation);

                    trans.Commit();
                }

                var resultIds = copiedIds != null ? copiedIds.Select(id => id.GetIntValue()).ToList() : new List<int>();

                // The message counts the requested ids; the new ids go in Response.
                Result = new AIResult<List<int>>
                {
                    Success = true,
                    Message = $"Successfully copied {elementIds.Count} elements.",
                    Response = resultIds
                };
            }
            catch (Exception ex)
            {
                Result = new AIResult<List<int>>
                {
                    Success = false,
                    Message = "Error: " + ex.Message,
                    Response = new List<int>()
                };
            }
            finally
            {
                // Always signalled, even after a failure, so the waiting caller is not left
                // blocked until its timeout.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Blocks the caller up to the timeout, 10 seconds by default, and returns whether Execute
        /// signalled in that time.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Copy Element";
        }
    }
}
