/*
 * Creates a flexible duct for the command name create_flex_duct. The parameters are required and
 * deserialised into a FlexDuctCreationInfo, which is stored on the CreateFlexDuctEventHandler
 * built in the constructor and acted on when that handler is raised. This call waits for the
 * handler and returns its Result, or a TimedOut reply when the wait expires.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Services.MEP;
using RevitMCPSDK.API.Interfaces;
using System;

namespace RevitMCPCommandSet.Commands.MEP
{
    /// <summary>
    /// 软管创建命令
    /// 将软管创建命令注册到Revit命令集中
    /// </summary>
    public class CreateFlexDuctCommand : NudgingCommandBase
    {
        /// <summary>
        /// Casts the base Handler back to the CreateFlexDuctEventHandler given in the constructor.
        /// </summary>
        private CreateFlexDuctEventHandler _handler
            => (CreateFlexDuctEventHandler)Handler;

        /// <summary>
        /// 命令名称
        /// </summary>
        public override string CommandName => "create_flex_duct";

        /// <summary>
        /// 构造函数
        /// </summary>
        public CreateFlexDuctCommand(UIApplication uiApp)
            : base(new CreateFlexDuctEventHandler(), uiApp)
        {
        }

        /// <summary>
        /// 执行命令
        /// </summary>
        /// <param name="parameters">JSON-RPC 2.0 命令参数</param>
        /// <param name="requestId">JSON-RPC 2.0 请求ID</param>
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Null parameters throw inside the try, so they reach the caller as 'Failed to
                // create flex duct: No flex duct data provided (Parameter 'parameters')'.
                if (parameters == null)
                {
                    throw new ArgumentNullException(nameof(parameters), "No flex duct data provided");
                }

                var flexDuctInfo = parameters.ToObject<FlexDuctCreationInfo>();
                if (flexDuctInfo == null)
                {
                    throw new ArgumentNullException("data", "No flex duct data provided");
                }

                _handler.SetParameters(flexDuctInfo);

                if (RaiseAndWaitForCompletion(15000))
                {
                    return _handler.Result;
                }
                return TimedOut("Create flex duct operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to create flex duct: {ex.Message}");
            }
        }
    }
} 
