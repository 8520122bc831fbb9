/*
 * Mirrors elements across a vertical plane through a line given in millimetres, either in place or
 * as new copies. Execute converts the two axis points to feet and rejects equal or vertical axes.
 * It then derives the plane and mirrors inside one transaction. Only copy mode returns ids, since
 * mirroring in place creates nothing new.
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
    public class MirrorElementEventHandler : IExternalEventHandler, IWaitableExternalEventHandler
    {
        private UIApplication uiApp;
        private UIDocument uiDoc => uiApp.ActiveUIDocument;
        private Document doc => uiDoc.Document;
        public MirrorElementSetting OperationData { get; private set; }
        public AIResult<List<int>> Result { get; private set; }
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public void SetParameters(MirrorElementSetting data)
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

                double mmToFeet = 1.0 / 304.8;
                // Each point is scaled from millimetres to Revit's internal feet, e.g. 3048 mm
                // becomes 10 ft.
                XYZ p0 = new XYZ(OperationData.Axis.P0.X * mmToFeet, OperationData.Axis.P0.Y * mmToFeet, OperationData.Axis.P0.Z * mmToFeet);
                XYZ p1 = new XYZ(OperationData.Axis.P1.X * mmToFeet, OperationData.Axis.P1.Y * mmToFeet, OperationData.Axis.P1.Z * mmToFeet);

                // Two equal points give no direction to normalize, so this case is rejected first.
                if (p0.IsAlmostEqualTo(p1))
                    throw new Exception("Axis points p0 and p1 cannot be identical.");

                XYZ axisDir = (p1 - p0).Normalize();
                // A vertical axis would make the cross product below zero, leaving no plane
                // normal.
                if (axisDir.IsAlmostEqualTo(XYZ.BasisZ) || axisDir.IsAlmostEqualTo(-XYZ.BasisZ))
                    throw new Exception("Mirror axis must have X or Y components (cannot be purely vertical).");

                // The provided 'axis' is the line of reflection.
                // The normal to our reflection plane should be perp to P0->P1 and also perp to Revit's world Z so it doesn't become skewed.
                XYZ normal = axisDir.CrossProduct(XYZ.BasisZ).Normalize();
                
                // For an axis along +X, (1,0,0) × (0,0,1) gives a normal of (0,-1,0), so the plane
                // is the vertical one that contains the axis line. For a sloped axis (a,b,c) the
                // product is (b,-a,0), which drops the slope and is shorter than 1, hence the
                // second Normalize.
                Plane mirrorPlane = Plane.CreateByNormalAndOrigin(normal, p0);

                var elementIds = OperationData.ElementIds.Select(id => new ElementId(id)).ToList();
                ICollection<ElementId> copiedIds = null;

                using (Transaction trans = new Transaction(doc, "Mirror Elements"))
                {
                    trans.Start();

                    // With Copy false the originals themselves are reflected and copiedIds stays
                    // null, so Response comes back as an empty list.
                    if (OperationData.Copy)
                    {
                        copiedIds = ElementTransformUtils.MirrorElements(doc, elementIds, mirrorPlane, true);
                    }
                    else
                    {
                        ElementTransformUtils.MirrorElements(doc, elementIds, mirrorPlane, false);
                    }

                    trans.Commit();
                }

                var resultIds = copiedIds != null ? copiedIds.Select(id => id.GetIntValue()).ToList() : new List<int>();

                Result = new AIResult<List<int>>
                {
                    Success = true,
                    Message = $"Successfully mirrored {elementIds.Count} elements.",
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
                // Signalled in every outcome so WaitForCompletion is released.
                _resetEvent.Set();
            }
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Mirror Element";
        }
    }
}
