// Stands in for the RevitMCPSDK package: the base of commands that run their handler through an ExternalEvent.
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPSDK.API.Base
{
    /// <summary>
    /// A command whose work runs in Revit's API context: the handler is bound to an ExternalEvent
    /// once, and each call raises the event and waits for the handler to report completion.
    /// </summary>
    public abstract class ExternalEventCommandBase : IRevitCommand
    {
        protected ExternalEventCommandBase(IWaitableExternalEventHandler handler, UIApplication uiApp)
        {
            Handler = handler;
            Event = ExternalEvent.Create(handler);
        }

        public abstract string CommandName { get; }

        public abstract object Execute(JObject parameters, string requestId);

        /// <summary>
        /// The handler given to the constructor; commands cast it to their own handler type.
        /// </summary>
        protected IWaitableExternalEventHandler Handler { get; }

        /// <summary>
        /// The event bound to Handler.
        /// </summary>
        protected ExternalEvent Event { get; }

        /// <summary>
        /// Raises the event and waits up to the timeout for the handler; false when Revit refuses
        /// the event or the handler does not finish in time.
        /// </summary>
        protected bool RaiseAndWaitForCompletion(int timeoutMilliseconds)
        {
            if (Event.Raise() != ExternalEventRequest.Accepted) return false;
            return Handler.WaitForCompletion(timeoutMilliseconds);
        }
    }
}
