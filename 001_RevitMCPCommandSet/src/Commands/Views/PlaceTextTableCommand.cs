/*
 * Converts a place_text_table request into a TextTableInfo, hands it to a
 * PlaceTextTableEventHandler and waits up to 60 seconds for its result. The request is required: a
 * null request or a null conversion throws before the handler is given anything. Every failure is
 * rethrown as a plain Exception with the prefix "Failed to place text table".
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Views;
using RevitMCPCommandSet.Services;
using RevitMCPCommandSet.Services.Views;
using System;

namespace RevitMCPCommandSet.Commands.Views
{
    /// <summary>
    /// Places note blocks, tags, dimensions, or filled-region text tables.
    /// </summary>
    public class PlaceTextTableCommand : NudgingCommandBase
    {
        private PlaceTextTableEventHandler _handler => (PlaceTextTableEventHandler)Handler;
        public override string CommandName => "place_text_table";

        public PlaceTextTableCommand(UIApplication uiApp)
            : base(new PlaceTextTableEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // The throw expression covers both a null request and a null conversion in one
                // step, unlike the two separate checks the viewport command uses.
                var data = parameters?.ToObject<TextTableInfo>()
                    ?? throw new ArgumentNullException(nameof(parameters), "No text table data provided");

                _handler.SetParameters(data);
                if (RaiseAndWaitForCompletion(60000))
                {
                    return _handler.Result;
                }

                return TimedOut("Place text table operation timed out");
            }
            catch (Exception ex)
            {
                // The ArgumentNullException above also ends up here, so callers see it only as
                // message text.
                throw new Exception($"Failed to place text table: {ex.Message}");
            }
        }
    }
}
