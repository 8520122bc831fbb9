/*
 * Creates a cable tray for the command name create_cable_tray. The JSON parameters are required
 * and become a CableTrayCreationInfo, which is handed to the CreateCableTrayEventHandler built in
 * the constructor. The handler is then raised, and the call blocks until it reports completion or
 * 15 seconds elapse.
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
    /// 桥架创建命令
    /// 将桥架创建命令注册到Revit命令集中
    /// </summary>
    public class CreateCableTrayCommand : NudgingCommandBase
    {
        /// <summary>
        /// Each access casts the base Handler back to the CreateCableTrayEventHandler supplied in
        /// the constructor.
        /// </summary>
        private CreateCableTrayEventHandler _handler
            => (CreateCableTrayEventHandler)Handler;

        /// <summary>
        /// 命令名称
        /// </summary>
        public override string CommandName => "create_cable_tray";

        /// <summary>
        /// 构造函数
        /// </summary>
        public CreateCableTrayCommand(UIApplication uiApp)
            : base(new CreateCableTrayEventHandler(), uiApp)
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
                    throw new ArgumentNullException(nameof(parameters), "No cable tray data provided");
                }

                var cableTrayInfo = parameters.ToObject<CableTrayCreationInfo>();
                // This covers a null from deserialisation. Like the check above, its exception is
                // caught below and surfaces with the 'Failed to create cable tray' prefix.
                if (cableTrayInfo == null)
                {
                    throw new ArgumentNullException("data", "No cable tray data provided");
                }

                _handler.SetParameters(cableTrayInfo);

                if (RaiseAndWaitForCompletion(15000))
                {
                    return _handler.Result;
                }
                // A timeout returns a TimedOut reply rather than throwing, so the catch does not
                // wrap it.
                return TimedOut("Create cable tray operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to create cable tray: {ex.Message}");
            }
        }
    }
} 
