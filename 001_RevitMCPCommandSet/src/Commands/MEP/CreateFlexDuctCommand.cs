/*
 * Converts a create_flex_duct request into a FlexDuctCreationInfo, stores it on the
 * CreateFlexDuctEventHandler given to the base constructor, raises the event and waits up to 15000
 * ms. A completed run returns the handler's Result, and an expired wait returns a TimedOut reply.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Services.MEP;
using System;

namespace RevitMCPCommandSet.Commands.MEP
{
    public class CreateFlexDuctCommand : NudgingCommandBase
    {
        /// <summary>
        /// The cast holds only because the constructor passes a CreateFlexDuctEventHandler. If the
        /// two are changed separately, every access throws.
        /// </summary>
        private CreateFlexDuctEventHandler _handler => (CreateFlexDuctEventHandler)Handler;

        public override string CommandName => "create_flex_duct";

        public CreateFlexDuctCommand(UIApplication uiApp)
            : base(new CreateFlexDuctEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                if (parameters == null)
                {
                    throw new ArgumentNullException(nameof(parameters), "No flex duct data provided");
                }

                FlexDuctCreationInfo request = parameters.ToObject<FlexDuctCreationInfo>();
                if (request == null)
                {
                    throw new ArgumentNullException("data", "No flex duct data provided");
                }

                _handler.SetParameters(request);
                if (RaiseAndWaitForCompletion(15000))
                {
                    return _handler.Result;
                }
                // A timeout is returned as a value rather than thrown, so it skips the catch and
                // its prefix.
                return TimedOut("Create flex duct operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to create flex duct: " + ex.Message);
            }
        }
    }
}
