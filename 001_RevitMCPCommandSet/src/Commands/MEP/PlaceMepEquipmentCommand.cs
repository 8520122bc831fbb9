/*
 * Converts a place_mep_equipment request into an EquipmentCreationInfo. It then reads the optional
 * host object and the allowHostSubstitution flag from the raw JSON to choose between the handler's
 * one-argument and three-argument SetParameters overloads. After that it raises the event with a
 * 15000 ms wait. ReadHost and Text throw ArgumentException when the host has the wrong shape, and
 * the catch rewraps that with the command prefix.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Services.MEP;
using RevitMCPCommandSet.Utils;
using System;

namespace RevitMCPCommandSet.Commands.MEP
{
    public class PlaceMepEquipmentCommand : NudgingCommandBase
    {
        private PlaceMepEquipmentEventHandler _handler => (PlaceMepEquipmentEventHandler)Handler;

        public override string CommandName => "place_mep_equipment";

        public PlaceMepEquipmentCommand(UIApplication uiApp)
            : base(new PlaceMepEquipmentEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                if (parameters == null)
                {
                    throw new ArgumentNullException(nameof(parameters), "No equipment data provided");
                }

                EquipmentCreationInfo request = parameters.ToObject<EquipmentCreationInfo>();
                if (request == null)
                {
                    throw new ArgumentNullException("data", "No equipment data provided");
                }

                // A missing or JSON-null host yields null. Together with the flag, that decides
                // which overload is used below.
                PlacementHostRequest host = ReadHost(parameters["host"]);
                JToken allow = parameters["allowHostSubstitution"];
                // Only a boolean or JSON null is accepted. A string such as "true" or the number 1
                // throws.
                if (allow != null && allow.Type != JTokenType.Boolean && allow.Type != JTokenType.Null)
                {
                    throw new ArgumentException("allowHostSubstitution must be true or false.");
                }
                // An absent flag and a null flag both read as false.
                bool allowSub = allow != null && allow.Type == JTokenType.Boolean && allow.Value<bool>();
                // With no host and no flag, the one-argument overload is used.
                // {"allowHostSubstitution": true} without a host still takes the three-argument
                // path, with host null.
                if (host == null && !allowSub)
                {
                    _handler.SetParameters(request);
                }
                else
                {
                    _handler.SetParameters(request, host, allowSub);
                }

                if (RaiseAndWaitForCompletion(15000))
                {
                    return _handler.Result;
                }
                return TimedOut("Place MEP equipment operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to place MEP equipment: " + ex.Message);
            }
        }

        private static PlacementHostRequest ReadHost(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            // Arrays and scalars fail this cast and are rejected. Any of the four fields may be
            // missing, and extra keys are ignored.
            JObject o = token as JObject;
            if (o == null)
            {
                throw new ArgumentException("host must be an object {kind, elementId?, linkInstanceId?, faceRef?}.");
            }
            return new PlacementHostRequest
            {
                Kind = Text(o["kind"]),
                ElementId = Text(o["elementId"]),
                LinkInstanceId = Text(o["linkInstanceId"]),
                FaceRef = Text(o["faceRef"])
            };
        }

        private static string Text(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null)
            {
                return null;
            }
            JValue value = t as JValue;
            if (value == null)
            {
                throw new ArgumentException("host fields must be strings (element ids as strings).");
            }
            // Scalars become strings in the invariant culture. An elementId sent as the number
            // 12345 becomes "12345", and true becomes "True". Arrays and objects are not JValue
            // and throw above.
            return Convert.ToString(value.Value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
