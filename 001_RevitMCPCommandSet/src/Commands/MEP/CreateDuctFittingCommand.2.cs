/*
 * Creates a duct fitting for the command name create_duct_fitting. Execute rejects null
 * parameters, deserialises the rest into a DuctFittingCreationInfo, and stores it on the
 * CreateDuctFittingEventHandler made in the constructor. It then raises that handler and waits up
 * to 15 seconds, returning its Result or a TimedOut reply.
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
    /// 风管管件创建命令
    /// 将风管管件创建命令注册到Revit命令集中
    /// </summary>
    public class CreateDuctFittingCommand : NudgingCommandBase
    {
        /// <summary>
        /// Casts the base Handler to the CreateDuctFittingEventHandler that the constructor passed
        /// in.
        /// </summary>
        private CreateDuctFittingEventHandler _handler
            => (CreateDuctFittingEventHandler)Handler;

        /// <summary>
        /// 命令名称
        /// </summary>
        public override string CommandName => "create_duct_fitting";

        /// <summary>
        /// 构造函数
        /// </summary>
        public CreateDuctFittingCommand(UIApplication uiApp)
            : base(new CreateDuctFittingEventHandler(), uiApp)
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
                    throw new ArgumentNullException(nameof(parameters), "No duct fitting data provided");
                }

                var ductFittingInfo = parameters.ToObject<DuctFittingCreationInfo>();
                if (ductFittingInfo == null)
                {
                    throw new ArgumentNullException("data", "No duct fitting data provided");
                }

                // The raise below gives the handler only a timeout, so the request must be stored
                // here first.
                _handler.SetParameters(ductFittingInfo);

                if (RaiseAndWaitForCompletion(15000))
                {
                    return _handler.Result;
                }
                return TimedOut("Create duct fitting operation timed out");
            }
            catch (Exception ex)
            {
                // The argument checks and any other failure inside the try all leave as a plain
                // Exception carrying only this prefixed message.
                throw new Exception($"Failed to create duct fitting: {ex.Message}");
            }
        }
    }
} 
