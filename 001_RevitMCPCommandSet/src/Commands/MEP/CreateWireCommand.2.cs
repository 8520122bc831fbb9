/*
 * Creates a wire for the command name create_wire. Execute refuses null parameters, turns the rest
 * into a WireCreationInfo, and sets it on the CreateWireEventHandler built in the constructor
 * before raising that handler and waiting for it to finish. The handler's Result is returned on
 * completion; once 15 seconds pass, a TimedOut reply is returned instead.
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
    /// 导线创建命令
    /// 将导线创建命令注册到Revit命令集中
    /// </summary>
    public class CreateWireCommand : NudgingCommandBase
    {
        /// <summary>
        /// Casts the base Handler back to the CreateWireEventHandler passed to the base
        /// constructor.
        /// </summary>
        private CreateWireEventHandler _handler
            => (CreateWireEventHandler)Handler;

        /// <summary>
        /// 命令名称
        /// </summary>
        public override string CommandName => "create_wire";

        /// <summary>
        /// 构造函数
        /// </summary>
        public CreateWireCommand(UIApplication uiApp)
            : base(new CreateWireEventHandler(), uiApp)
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
                if (parameters == null)
                {
                    // This throw is caught by the catch below, so a missing payload surfaces as
                    // 'Failed to create wire: No wire data provided (Parameter 'parameters')'.
                    throw new ArgumentNullException(nameof(parameters), "No wire data provided");
                }

                var wireInfo = parameters.ToObject<WireCreationInfo>();
                if (wireInfo == null)
                {
                    throw new ArgumentNullException("data", "No wire data provided");
                }

                _handler.SetParameters(wireInfo);

                if (RaiseAndWaitForCompletion(15000))
                {
                    return _handler.Result;
                }
                return TimedOut("Create wire operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to create wire: {ex.Message}");
            }
        }
    }
} 
