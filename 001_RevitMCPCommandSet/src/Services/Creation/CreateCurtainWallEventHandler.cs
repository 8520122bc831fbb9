/*
 * Builds a straight curtain wall between two points given in millimetres, running on Revit's API
 * thread through an external event. SetParameters stores the request and clears the wait handle.
 * Execute converts both points and the height to feet, rejects coincident points, picks a curtain
 * wall type, and creates the wall inside one transaction. The finally block signals the handle, so
 * WaitForCompletion returns whether the call succeeded or threw. Result holds the new wall's id,
 * or -1 with the error text.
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
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services.Creation
{
    public class CreateCurtainWallEventHandler: IExternalEventHandler, IWaitableExternalEventHandler
    {
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private UIApplication uiApp;
        private UIDocument uiDoc => uiApp.ActiveUIDocument;
        private Document doc => uiDoc.Document;
        public CreateCurtainWallSetting OperationData { get; private set; }
        public AIResult<int> Result { get; private set; }

        public void SetParameters(CreateCurtainWallSetting data) { OperationData = data; _resetEvent.Reset(); }

        public void Execute(UIApplication uiapp)
        {
            uiApp = uiapp;
            try
            {
                if (OperationData.P0 == null || OperationData.P1 == null)
                {
                    throw new Exception("Points p0 and p1 must be provided.");
                }

                double AdjustScale = 1.0 / 304.8; // mm to feet
                
                // All three coordinates use the same mm-to-feet factor; for example, (1000, 0, 0)
                // mm becomes about (3.281, 0, 0) ft.
                XYZ p0 = new XYZ(OperationData.P0.X * AdjustScale, OperationData.P0.Y * AdjustScale, OperationData.P0.Z * AdjustScale);
                XYZ p1 = new XYZ(OperationData.P1.X * AdjustScale, OperationData.P1.Y * AdjustScale, OperationData.P1.Z * AdjustScale);

                // IsAlmostEqualTo compares within Revit's tolerance, so points only a hair apart
                // are rejected here with a clear message before CreateBound is reached.
                if (p0.IsAlmostEqualTo(p1))
                {
                    throw new Exception("Points must be distinct.");
                }

                Line line = Line.CreateBound(p0, p1);

                // Find a curtain wall type
                var wallTypes = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>();
                // Takes the first curtain type the collector returns. When several exist, the
                // choice follows collector order, not anything in the request.
                var curtainWallType = wallTypes.FirstOrDefault(wt => wt.Kind == WallKind.Curtain);

                if (curtainWallType == null)
                {
                    throw new Exception("No curtain wall type found in the document.");
                }

                using (Transaction transaction = new Transaction(doc, "Create Curtain Wall"))
                {
                    transaction.Start();
                    
                    // Height is also given in mm, so 3000 mm becomes about 9.843 ft. The remaining
                    // arguments are a zero base offset, no flip, and a non-structural wall.
                    Wall wall = Autodesk.Revit.DB.Wall.Create(doc, line, curtainWallType.Id, new ElementId(OperationData.LevelId), OperationData.Height * AdjustScale, 0, false, false);
                    
                    transaction.Commit();
                    // Result is assigned only after Commit returns, so a failure during the commit
                    // lands in the catch with Response -1.
                    Result = new AIResult<int>
                    {
                        Success = true,
                        Response = wall.Id.GetIntValue(),
                        Message = "Successfully created curtain wall.",
                    };
                }
            }
            catch (Exception ex) { Result = new AIResult<int> { Success = false, Response = -1, Message = $"Error: {ex.Message}" }; }
            finally { _resetEvent.Set(); }
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000) { return _resetEvent.WaitOne(timeoutMilliseconds); }
        public string GetName() => "Create Curtain Wall";
    }
}
