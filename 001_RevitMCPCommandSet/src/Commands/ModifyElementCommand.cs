/*
 * Changes elements through ModifyElementEventHandler, which gets two inputs before the event is
 * raised: a request model bound from the JSON, and a separate change-type request read directly
 * from raw fields. Both must be set before RaiseAndWaitForCompletion, whose wait gates reading
 * Result. Timeouts return the base class's structured report. Exceptions, including a handler
 * error or a rolled-back transaction raised by the base class, are rethrown with a "Failed to
 * modify element" prefix.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Services;
using RevitMCPCommandSet.Models;
using RevitMCPSDK.API.Base;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Commands
{
    /// <summary>
    /// Modify element type parameter command
    /// </summary>
    public class ModifyElementCommand : NudgingCommandBase
    {
        /// <summary>
        /// Handler is the inner handler unwrapped from the base class's wrapper, so this cast to
        /// the concrete type holds.
        /// </summary>
        private ModifyElementEventHandler _handler => (ModifyElementEventHandler)Handler;
        
        /// <summary>
        /// Command name
        /// </summary>
        public override string CommandName => "modify_element";
        
        /// <summary>
        /// Constructor
        /// </summary>
        public ModifyElementCommand(UIApplication uiApp)
            : base(new ModifyElementEventHandler(), uiApp)
        {
        }
        
        /// <summary>
        /// Execute command
        /// </summary>
        public override object Execute(JObject parameters, string requestId)
        {
            // newTypeId, newTypeKey and allowCrossFamily bypass the request model.
            // allowCrossFamily becomes false when absent or null, and the two ids stay null when
            // absent.
            try
            {
                // Parse parameters
                var requestInfo = parameters?.ToObject<ModifyElementRequestInfo>() ?? new ModifyElementRequestInfo();

                // ChangeType reaches the handler through its own channel
                _handler.SetChangeType(new ModifyElementEventHandler.ChangeTypeRequest
                {
                    NewTypeId = parameters?.Value<string>("newTypeId"),
                    NewTypeKey = parameters?.Value<string>("newTypeKey"),
                    AllowCrossFamily = parameters?.Value<bool?>("allowCrossFamily") ?? false
                });

                // Set handler parameters
                _handler.SetParameters(requestInfo);
                
                // Execute operation
                bool completed = RaiseAndWaitForCompletion(60000);
                if (!completed)
                {
                    return TimedOut("Modify element operation timed out");
                }
                
                return _handler.Result;
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to modify element: {ex.Message}");
            }
        }
    }
}
