/*
 * Converts a create_pipe_fitting request into a PipeFittingCreationInfo, stores it on the
 * CreatePipeFittingEventHandler given to the base constructor, raises the event and waits up to
 * 15000 ms. A completed run returns the handler's Result, and an expired wait returns a TimedOut
 * reply.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Services.MEP;
using System;

namespace RevitMCPCommandSet.Commands.MEP
{
    public class CreatePipeFittingCommand : NudgingCommandBase
    {
        private CreatePipeFittingEventHandler _handler => (CreatePipeFittingEventHandler)Handler;

        public override string CommandName => "create_pipe_fitting";

        public CreatePipeFittingCommand(UIApplication uiApp)
            : base(new CreatePipeFittingEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                if (parameters == null)
                {
                    throw new ArgumentNullException(nameof(parameters), "No pipe fitting data provided");
                }

                // The conversion uses Newtonsoft's default settings. A JSON value of the wrong
                // type throws, and the catch below rewraps that with the prefix.
                PipeFittingCreationInfo request = parameters.ToObject<PipeFittingCreationInfo>();
                if (request == null)
                {
                    throw new ArgumentNullException("data", "No pipe fitting data provided");
                }

                _handler.SetParameters(request);
                if (RaiseAndWaitForCompletion(15000))
                {
                    return _handler.Result;
                }
                return TimedOut("Create pipe fitting operation timed out");
            }
            catch (Exception ex)
            {
                // Both null guards and conversion errors reach the caller as a plain Exception
                // that carries only their message behind this prefix.
                throw new Exception("Failed to create pipe fitting: " + ex.Message);
            }
        }
    }
}
