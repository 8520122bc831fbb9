/*
 * Places an air terminal for the command name create_air_terminal. Execute checks that parameters
 * exist, converts them to an AirTerminalCreationInfo, and passes that to the
 * CreateAirTerminalEventHandler built in the constructor. RaiseAndWaitForCompletion then raises
 * the handler and waits, returning its Result on completion or a TimedOut reply once 15 seconds
 * pass.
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
    /// 风口命令
    /// 将风口命令注册到Revit命令集中
    /// </summary>
    public class CreateAirTerminalCommand : NudgingCommandBase
    {
        /// <summary>
        /// Recasts the base Handler on every read; the cast matches the
        /// CreateAirTerminalEventHandler that the constructor passes to the base class.
        /// </summary>
        private CreateAirTerminalEventHandler _handler
            => (CreateAirTerminalEventHandler)Handler;

        /// <summary>
        /// 命令名称
        /// </summary>
        public override string CommandName => "create_air_terminal";

        /// <summary>
        /// 构造函数
        /// </summary>
        public CreateAirTerminalCommand(UIApplication uiApp)
            : base(new CreateAirTerminalEventHandler(), uiApp)
        {
        }

        /// <summary>
        /// 执行命令
        /// </summary>
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // 验证参数
                if (parameters == null)
                {
                    // This is thrown inside the try, so the catch rewraps it and the caller gets
                    // 'Failed to create air terminal: No air terminal data provided (Parameter
                    // 'parameters')'.
                    throw new ArgumentNullException(nameof(parameters), "No air terminal data provided");
                }

                // 转换参数为AirTerminalCreationInfo对象
                var airTerminalInfo = parameters.ToObject<AirTerminalCreationInfo>();
                if (airTerminalInfo == null)
                {
                    throw new ArgumentNullException("data", "No air terminal data provided");
                }

                // 设置事件处理器的参数并触发事件
                _handler.SetParameters(airTerminalInfo);

                // 等待操作完成
                if (RaiseAndWaitForCompletion(15000))
                {
                    return _handler.Result;
                }
                else
                {
                    return TimedOut("Create air terminal operation timed out");
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to create air terminal: {ex.Message}");
            }
        }
    }
} 
