/*
 * Creates a pipe fitting for the command name create_pipe_fitting. Execute requires parameters,
 * converts them into a PipeFittingCreationInfo, and stores that on the
 * CreatePipeFittingEventHandler created in the constructor. It then raises the handler and waits,
 * returning the handler's Result on completion and a TimedOut reply after 15 seconds.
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
    /// 管道管件创建命令
    /// 将管道管件创建命令注册到Revit命令集中
    /// </summary>
    public class CreatePipeFittingCommand : NudgingCommandBase
    {
        /// <summary>
        /// Casts the base Handler to the CreatePipeFittingEventHandler that the constructor
        /// supplied.
        /// </summary>
        private CreatePipeFittingEventHandler _handler
            => (CreatePipeFittingEventHandler)Handler;

        /// <summary>
        /// 命令名称
        /// </summary>
        public override string CommandName => "create_pipe_fitting";

        /// <summary>
        /// 构造函数
        /// </summary>
        public CreatePipeFittingCommand(UIApplication uiApp)
            : base(new CreatePipeFittingEventHandler(), uiApp)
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
                    throw new ArgumentNullException(nameof(parameters), "No pipe fitting data provided");
                }

                // This null check and the one above both throw inside the try, so the catch
                // rewraps them with the 'Failed to create pipe fitting' prefix.
                var pipeFittingInfo = parameters.ToObject<PipeFittingCreationInfo>();
                if (pipeFittingInfo == null)
                {
                    throw new ArgumentNullException("data", "No pipe fitting data provided");
                }

                _handler.SetParameters(pipeFittingInfo);

                // 15000 ms is 15 seconds, the same wait as the other single-element create
                // commands.
                if (RaiseAndWaitForCompletion(15000))
                {
                    return _handler.Result;
                }
                return TimedOut("Create pipe fitting operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to create pipe fitting: {ex.Message}");
            }
        }
    }
}
