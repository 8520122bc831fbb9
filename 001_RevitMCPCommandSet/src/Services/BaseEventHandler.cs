using System;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Common;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services
{
    public abstract class BaseEventHandler<TResult> : IExternalEventHandler, IWaitableExternalEventHandler
    {
        // =============================================
        // 1. Core Structure and Fields
        // =============================================
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        
        // Revit application reference
        protected UIApplication uiApp;

        /// <summary>
        /// Name of the handler (used in error messages)
        /// </summary>
        public abstract string HandlerName { get; }

        /// <summary>
        /// Execution logic implemented by derived class (Revit thread)
        /// </summary>
        protected abstract void ExecuteCore();

        // =============================================
        // 2. Common Revit Context (Helper Properties)
        // =============================================
        
        protected UIDocument uiDoc => uiApp.ActiveUIDocument;
        protected Document doc => uiDoc.Document;

        // =============================================
        // 3. Result Container
        // =============================================
        public AIResult<TResult> Result { get; protected set; }

        // =============================================
        // 4. IExternalEventHandler Implementation
        // =============================================
        public void ResetEvent()
        {
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            uiApp = uiapp;
            try
            {
                ExecuteCore();
            }
            catch (Exception ex)
            {
                // Automatically handle exceptions and format result
                Result = new AIResult<TResult>
                {
                    Success = false,
                    Message = $"{HandlerName} failed: {ex.Message}",
                    Response = default
                };
            }
            finally
            {
                // Signal completion
                _resetEvent.Set();
            }
        }

        // =============================================
        // 5. Synchronization Wait
        // =============================================
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName() => HandlerName;

        // =============================================
        // 7. Unit Conversion Helpers
        // =============================================
        
        /// <summary>
        /// Convert millimeters to feet (Revit internal unit)
        /// </summary>
        protected double MmToFeet(double mm) => mm / 304.8;

        /// <summary>
        /// Convert feet to millimeters
        /// </summary>
        protected double FeetToMm(double feet) => feet * 304.8;

        /// <summary>
        /// Create XYZ from millimeter coordinates (automatically converts to feet)
        /// </summary>
        protected XYZ XyzFromMm(double xMm, double yMm, double zMm)
        {
            return new XYZ(
                MmToFeet(xMm),
                MmToFeet(yMm),
                MmToFeet(zMm)
            );
        }

        /// <summary>
        /// Get integer value from ElementId
        /// </summary>
        protected long GetElementIdValue(Element element)
        {
            return element.Id.Value;
        }

        /// <summary>
        /// Create ElementId from integer
        /// </summary>
        protected ElementId CreateElementId(long id)
        {
            return new ElementId(id);
        }

        /// <summary>
        /// Set successful result
        /// </summary>
        protected void SetSuccess(string message, TResult response)
        {
            Result = new AIResult<TResult>
            {
                Success = true,
                Message = message,
                Response = response
            };
        }

        /// <summary>
        /// Set error result
        /// </summary>
        protected void SetError(string message)
        {
            Result = new AIResult<TResult>
            {
                Success = false,
                Message = message,
                Response = default
            };
        }

        // =============================================
        // 8. Boundary Parsing Helper
        // =============================================

        /// <summary>
        /// Parse boundary points from various input formats.
        /// Supports: JArray (direct points), outerLoop array (room format), {points: [...]} (legacy wrapper).
        /// </summary>
        protected JArray ParseBoundaryPoints(JToken boundaryToken)
        {
            if (boundaryToken == null) return null;

            // Direct array of points: [[x,y,z], ...] or [{x,y,z}, ...]
            if (boundaryToken is JArray directArray)
                return directArray;

            if (boundaryToken is JObject boundObj)
            {
                // Legacy wrapper: {points: [...]}
                var pointsArr = boundObj["points"]?.ToObject<JArray>();
                if (pointsArr != null) return pointsArr;

                // Room boundary format: {outerLoop: [{startPoint: [x,y,z], endPoint: [..], isArc: false}, ...]}
                var outerLoop = boundObj["outerLoop"]?.ToObject<JArray>();
                if (outerLoop != null && outerLoop.Count > 0)
                {
                    var converted = new JArray();
                    foreach (var seg in outerLoop)
                    {
                        var startPt = seg["startPoint"];
                        if (startPt != null) converted.Add(startPt);
                    }
                    if (converted.Count >= 3) return converted;
                }

                // Fallback: treat the whole object as an array
                try { return boundObj.ToObject<JArray>(); } catch { }
            }

            return null;
        }
    }

}
