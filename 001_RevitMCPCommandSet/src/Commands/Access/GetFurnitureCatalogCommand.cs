/*
 * Serves get_furniture_catalog by forwarding its JSON parameters to a
 * GetFurnitureCatalogEventHandler, raising it, and returning its Result once it reports
 * completion.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.Access;

namespace RevitMCPCommandSet.Commands.Access
{
    /// <summary>
    /// Command that gets furniture catalog in Revit
    /// </summary>
    public class GetFurnitureCatalogCommand : ExternalEventCommandBase
    {
        /// <summary>
        /// The cast holds because the constructor passes a GetFurnitureCatalogEventHandler to the
        /// base.
        /// </summary>
        private GetFurnitureCatalogEventHandler _handler => (GetFurnitureCatalogEventHandler)Handler;
        public override string CommandName => "get_furniture_catalog";
        public GetFurnitureCatalogCommand(UIApplication uiApp)
            : base(new GetFurnitureCatalogEventHandler(), uiApp)
        {
        }
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                _handler.SetParameters(parameters);
                // Waits up to 300000 ms, five minutes; Result is read only on success.
                if (RaiseAndWaitForCompletion(300000)) return _handler.Result;
                throw new TimeoutException("get_furniture_catalog operation timed out");
            }
            catch (Exception ex)
            {
                // Every failure, this timeout included, is rethrown with a "get_furniture_catalog
                // failed: " prefix and the cause inside.
                throw new Exception("get_furniture_catalog failed: " + ex.Message, ex);
            }
        }
    }
}
