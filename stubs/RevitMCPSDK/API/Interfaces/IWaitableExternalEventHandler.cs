// Stands in for the RevitMCPSDK package: an external event handler the caller can wait on.
using Autodesk.Revit.UI;

namespace RevitMCPSDK.API.Interfaces
{
    /// <summary>
    /// A Revit external event handler that signals when its Execute has finished.
    /// </summary>
    public interface IWaitableExternalEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Blocks until the handler has finished or the timeout passes; true when it finished.
        /// </summary>
        bool WaitForCompletion(int timeoutMilliseconds);
    }
}
