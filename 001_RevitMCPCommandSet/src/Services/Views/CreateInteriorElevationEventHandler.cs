/*
 * Creates one interior elevation view from a JSON request, reusing an existing elevation marker
 * when its id resolves and placing a new marker otherwise. The caller assigns InputJson, raises
 * the event and waits. Execute deserializes the request, makes every document change in one
 * transaction and leaves IsSuccess, ResultMessage and ResponseData for the caller. It sets
 * TaskCompleted and the event on every path, including the early return on bad input.
 */
using System;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Models.Views;
using RevitMCPCommandSet.Models.Annotation;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Utils;

namespace RevitMCPCommandSet.Services.Views
{
    /// <summary>
    /// 创建室内立面事件处理器
    /// </summary>
    public class CreateInteriorElevationEventHandler : IExternalEventHandler, IWaitableExternalEventHandler
    {
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public bool IsSuccess { get; private set; }
        public string ResultMessage { get; private set; }
        public object ResponseData { get; private set; }
        public bool TaskCompleted { get; private set; } = false;
        private string _inputJson;
        public string InputJson
        {
            get => _inputJson;
            set
            {
                _inputJson = value;
                _resetEvent.Reset();
            }
        }

        /// <summary>
        /// The event is reset when a request is stored rather than here, so a signal set before
        /// the caller starts waiting is kept.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public void Execute(UIApplication app)
        {
            try
            {
                var doc = app.ActiveUIDocument.Document;
                var info = JsonConvert.DeserializeObject<ElevationCreationInfo>(InputJson);

                if (info == null)
                {
                    IsSuccess = false;
                    ResultMessage = "Invalid input data.";
                    // This return still passes through finally, so the waiter is released with the
                    // failure message.
                    return;
                }

                using (Transaction t = new Transaction(doc, "Create Interior Elevation"))
                {
                    t.Start();

                    // 1. Get or Create Marker
                    ElevationMarker marker = null;
                    if (info.MarkerId != null)
                    {
                        // A marker id that does not resolve to an elevation marker falls through
                        // to creating a new marker instead of failing.
                        marker = doc.GetElement(new ElementId(info.MarkerId.Value)) as ElevationMarker;
                    }

                    if (marker == null)
                    {
                        // Without an explicit marker type, the first elevation-mark type in the
                        // document is used. If there is none, FirstElementId gives an invalid id
                        // and marker creation throws into the catch.
                        ElementId markerTypeId = info.MarkerTypeId != null
                            ? new ElementId(info.MarkerTypeId.Value)
                            : GetDefaultElevationMarkerType(doc);

                        XYZ location = info.Location.ToXYZ();
                        // The new marker is placed at the requested location, with 50 passed as
                        // its scale argument.
                        marker = ElevationMarker.CreateElevationMarker(doc, markerTypeId, location, 50);
                    }

                    // 2. Create Elevation
                    ElementId hostViewId = new ElementId(info.HostViewId);
                    // Index picks which of the marker's elevation slots becomes the view, and
                    // HostViewId names the view the marker belongs to. A failure here rolls back
                    // the whole transaction, including a marker created just above.
                    ViewSection elevation = marker.CreateElevation(doc, hostViewId, info.Index);

                    // 3. Set Name
                    if (!string.IsNullOrEmpty(info.ViewName))
                    {
                        // A rejected name leaves the default one. The response reads the name
                        // back, so it reports what the view is actually called.
                        try { elevation.Name = info.ViewName; } catch { }
                    }

                    // 4. Set Crop Region / Far Clip
                    if (info.FarClipOffset != null)
                    {
                        // An explicit far clip offset, given in millimetres, takes precedence over
                        // the room default below.
                        var farClipParam = elevation.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR);
                        if (farClipParam != null)
                        {
                            farClipParam.Set(info.FarClipOffset.Value / 304.8); // mm to feet
                        }
                    }
                    // 5. Default far clip when a room is given
                    else if (info.RoomId != null)
                    {
                        var farClipParam = elevation.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR);
                        if (farClipParam != null)
                        {
                            // With only a room id, 3.28 is written directly in internal units
                            // without millimetre conversion; the room id is used for nothing else.
                            farClipParam.Set(3.28);
                        }
                    }

                    t.Commit();

                    // The marker id is returned alongside the view so that a later request can
                    // pass it as MarkerId and add elevations to the same marker.
                    ResponseData = new
                    {
                        viewId = elevation.Id.GetIntValue(),
                        viewName = elevation.Name,
                        markerId = marker.Id.GetIntValue()
                    };
                    IsSuccess = true;
                    ResultMessage = "Successfully created interior elevation.";
                }
            }
            catch (Exception ex)
            {
                IsSuccess = false;
                ResultMessage = "Failed to create interior elevation: " + ex.Message;
            }
            finally
            {
                TaskCompleted = true;
                _resetEvent.Set();
            }
        }

        private ElementId GetDefaultElevationMarkerType(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ElevationMarks)
                .WhereElementIsElementType()
                .FirstElementId();
        }

        public string GetName() => "Create Interior Elevation";
    }
}
