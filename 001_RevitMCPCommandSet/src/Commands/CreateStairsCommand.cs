/*
 * Deserializes a list of stair requests, hands the list to the stairs handler and raises its
 * external event, then returns the handler's result if the event finishes within 10 seconds. One
 * handler is made in the constructor and reused by every call on this command, so each call
 * replaces the parameters of the last one.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Services;
using RevitMCPSDK.API.Base;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Commands
{
    /// <summary>
    /// Revit Stairs Creation Command using completely asynchronous mode
    /// </summary>
    public class CreateStairsCommand : ExternalEventCommandBase
    {
        private CreateStairsEventHandler _handler => (CreateStairsEventHandler)Handler;
        public override string CommandName => "create_stairs";


        /// <summary>
        /// Constructor
        /// </summary>
        public CreateStairsCommand(UIApplication uiApp)
            : base(new CreateStairsEventHandler(), uiApp)
        {
        }


        /// <summary>
        /// Execute Revit Stairs Creation Command
        /// </summary>
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // 取 data
                JToken data = parameters;
                // Without a data key the whole JObject is used, and Json.NET cannot read a JSON
                // object as a List, so that path throws and ends in the catch below.
                if (parameters["data"] != null)
                {
                    data = parameters["data"];
                }

                // 反序列化
                List<StairsElement> stairsList = data.ToObject<List<StairsElement>>();
        
                // 基本校验
                if (stairsList == null)
                    throw new ArgumentNullException("data is empty");



                // Set parameters
                _handler.SetParameters(stairsList);

                // Raise external event and wait for completion
                if (RaiseAndWaitForCompletion(10000))
                {
                    // success
                    return  _handler.Result; ;
                }
                else
                {
                    throw new TimeoutException("Create stairs operation timed out");
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept. For example, data set to JSON null gives a null list,
                // and the text becomes "Create stairs failed: Value cannot be null. (Parameter
                // 'data is empty')".
                throw new Exception($"Create stairs failed: {ex.Message}");
            }
        }
    }
}
