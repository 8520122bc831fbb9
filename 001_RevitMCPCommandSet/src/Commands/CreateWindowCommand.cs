/*
 * Deserializes a list of window requests, stores it on the window handler and raises its external
 * event, then returns the handler's result if the event finishes within 10 seconds. The handler
 * comes from the constructor and is shared by every call on this command, so SetParameters runs
 * before the raise and each call overwrites the previous list.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Services;
using RevitMCPSDK.API.Base;
using RevitMCPSDK.API.Interfaces;
using System;
using RevitMCPCommandSet.Models.Common;
using System.Collections.Generic;


namespace RevitMCPCommandSet.Commands
{
    /// <summary>
    /// Revit Window Creation Command using completely asynchronous mode
    /// </summary>
    public class CreateWindowCommand : ExternalEventCommandBase
    {
        private CreateWindowEventHandler _handler => (CreateWindowEventHandler)Handler;
        public override string CommandName => "create_window";

        /// <summary>
        /// Constructor
        /// </summary>
        public CreateWindowCommand(UIApplication uiApp)
            : base(new CreateWindowEventHandler(), uiApp)
        {
        }

        /// <summary>
        /// Execute Revit Window Creation Command
        /// </summary>
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {

                // 取 data
                JToken data = parameters;
                // Without a data key the whole JObject is used, which Json.NET cannot read as a
                // List, so that path throws. An empty data array gives an empty list and passes
                // the null check.
                if (parameters["data"] != null)
                {
                    data = parameters["data"];
                }

                // 反序列化
                List<WindowElement> windowList = data.ToObject<List<WindowElement>>();

                // 基本校验
                if (windowList == null)
                    throw new ArgumentNullException("data is empty");



                // Set parameters
                _handler.SetParameters(windowList);

                // Raise external event and wait for completion
                if (RaiseAndWaitForCompletion(10000))
                {
                    // success
                    return _handler.Result;
                }
                else
                {
                    throw new TimeoutException("Create window operation timed out");
                }
            }
            catch (Exception ex)
            {
                // The original exception type and stack are dropped. A timeout, for example,
                // reaches the caller as a plain Exception reading "Create window failed: Create
                // window operation timed out".
                throw new Exception($"Create window failed: {ex.Message}");
            }
        }
    }
}
