/*
 * Shifts line-based elements sideways by a distance in millimetres, or makes shifted copies of
 * them, and returns the ids that end up at the new position. Execute reads each element's location
 * curve and builds an offset curve in the horizontal plane. It then either replaces the element's
 * own curve or copies the element in place and gives the copy that curve. Elements without a
 * location curve count as failures, while the rest are still committed in the same transaction.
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
    public class OffsetElementEventHandler : IExternalEventHandler, IWaitableExternalEventHandler
    {
        private UIApplication uiApp;
        private UIDocument uiDoc => uiApp.ActiveUIDocument;
        private Document doc => uiDoc.Document;
        public OffsetElementSetting OperationData { get; private set; }
        public AIResult<List<int>> Result { get; private set; }
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public void SetParameters(OffsetElementSetting data)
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

                // Revit curves are in feet, so a 500 mm distance becomes about 1.640 ft.
                double distFeet = OperationData.Distance / 304.8;
                List<int> resultIds = new List<int>();
                int errorCount = 0;
                List<string> errorMessages = new List<string>();

                using (Transaction trans = new Transaction(doc, "Offset Elements"))
                {
                    trans.Start();

                    foreach (int idVal in OperationData.ElementIds)
                    {
                        ElementId eid = new ElementId(idVal);
                        Element elem = doc.GetElement(eid);

                        // Only elements placed by a curve, such as walls, qualify; a point-placed
                        // element or a missing id falls to the else branch.
                        if (elem != null && elem.Location is LocationCurve locCurve)
                        {
                            Curve originalCurve = locCurve.Curve;
                            // BasisZ as the reference normal keeps the offset in the plan plane,
                            // and the sign of Distance decides which side of the curve the result
                            // lies on.
                            Curve offsetCurve = originalCurve.CreateOffset(distFeet, XYZ.BasisZ);
                            
                            if (offsetCurve == null)
                            {
                                errorCount++;
                                errorMessages.Add($"Failed to create offset curve for element {idVal}.");
                                continue;
                            }

                            if (OperationData.Copy)
                            {
                                // Copy & Offset (Only works for the specific element, representing a new element slightly offset in Plan)
                                var copiedIds = ElementTransformUtils.CopyElement(doc, elem.Id, XYZ.Zero);
                                // The copy is made with a zero translation, so it sits exactly on
                                // the original until the curve assignment below moves it.
                                if (copiedIds != null && copiedIds.Count > 0)
                                {
                                    var newId = copiedIds.First();
                                    Element newElem = doc.GetElement(newId);
                                    LocationCurve newLoc = newElem.Location as LocationCurve;
                                    if (newLoc != null)
                                    {
                                        // Just set the curve to the offset one
                                        // Note: This is naive as it doesn't preserve all relationships, but fits requirement.
                                        newLoc.Curve = offsetCurve;
                                        // The copy's id is reported, not the original's, and only
                                        // when its location could be replaced.
                                        resultIds.Add(newId.GetIntValue());
                                    }
                                }
                            }
                            else
                            {
                                // Modify existing
                                locCurve.Curve = offsetCurve;
                                // Offset in place, the element keeps its id, so the input id is
                                // what gets reported.
                                resultIds.Add(idVal);
                            }
                        }
                        else
                        {
                            errorCount++;
                            errorMessages.Add($"Element {idVal} does not have a line-based location.");
                        }
                    }

                    // Committed even if some elements failed, so the successful offsets remain;
                    // Success below is false whenever errorCount is nonzero.
                    trans.Commit();
                }

                // Only the first three failure texts are appended to the message.
                Result = new AIResult<List<int>>
                {
                    Success = errorCount == 0,
                    Message = $"Successfully offset {resultIds.Count} elements. Failed: {errorCount}. " + string.Join(" ", errorMessages.Take(3)),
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
                _resetEvent.Set();
            }
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Offset Element";
        }
    }
}
