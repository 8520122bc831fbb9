/*
 * Creates a linear array of the given elements in the active view and reports the ids of the new
 * copies. SetParameters stores the request and clears the wait signal. Revit then calls Execute on
 * its API thread. Execute converts the millimetre offset to feet, builds the array in one
 * transaction, and always stores a Result before it signals, so the caller reads Result after the
 * wait.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Modify;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services.Modify
{
    public class ArrayElementEventHandler : IExternalEventHandler, IWaitableExternalEventHandler
    {
        /// <summary>
        /// Set only in Execute, so uiDoc and doc work only while Execute runs; reading them earlier
        /// fails on a null uiApp.
        /// </summary>
        private UIApplication uiApp;
        private UIDocument uiDoc => uiApp.ActiveUIDocument;
        private Document doc => uiDoc.Document;
        public ArrayElementSetting OperationData { get; private set; }
        public AIResult<List<int>> Result { get; private set; }
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public void SetParameters(ArrayElementSetting data)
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

                // Count is the total number of members, originals included, so 2 is the smallest
                // array that adds anything.
                if (OperationData.Count < 2)
                    throw new Exception("Array count must be at least 2.");

                // Convert mm offset to feet
                double mmToFeet = 1.0 / 304.8;
                // Revit stores lengths in feet and one foot is 304.8 mm, so a 3000 mm X offset
                // becomes about 9.843 ft.
                XYZ translation = new XYZ(
                    OperationData.Translation.X * mmToFeet,
                    OperationData.Translation.Y * mmToFeet,
                    OperationData.Translation.Z * mmToFeet);

                var elementIds = OperationData.ElementIds.Select(id => new ElementId(id)).ToList();
                ICollection<ElementId> groupIds = null;

                using (Transaction trans = new Transaction(doc, "Linear Array Elements"))
                {
                    trans.Start();

                    // Create linear array
                    ArrayAnchorMember anchor = OperationData.MoveToLast ? ArrayAnchorMember.Last : ArrayAnchorMember.Second;
                    // With the Second anchor the translation is the spacing between neighbours, so
                    // Count 4 and 3000 mm puts members at 0, 3000, 6000 and 9000 mm. With Last it
                    // spans first to last, giving 0, 1000, 2000 and 3000 mm.
                    LinearArray array = LinearArray.Create(doc, doc.ActiveView, elementIds, OperationData.Count, translation, anchor);

                    groupIds = array.GetCopiedMemberIds();

                    trans.Commit();
                }

                // Falls back to an empty list so Response is never null.
                var resultIds = groupIds != null ? groupIds.Select(id => id.GetIntValue()).ToList() : new List<int>();

                Result = new AIResult<List<int>>
                {
                    Success = true,
                    Message = $"Successfully created array with {OperationData.Count} total elements.",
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
                // Set in finally so a waiting caller is released on success and failure alike.
                _resetEvent.Set();
            }
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Array Element";
        }
    }
}
