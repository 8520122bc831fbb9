/*
 * Executes validate_spatial_relationships by storing its JSON parameters in a
 * ValidateSpatialRelationshipsEventHandler created in the constructor, raising that handler and
 * returning its Result if it finishes within five minutes; otherwise it throws, and every failure
 * leaves Execute wrapped in a plain Exception.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.Analysis;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Commands.Analysis
{
    /// <summary>
    /// Command that validates spatial relationships between Revit elements
    /// </summary>
    public class ValidateSpatialRelationshipsCommand : ExternalEventCommandBase
    {
        /// <summary>
        /// Casts the base Handler to the type the constructor supplied; the cast depends on that
        /// constructor argument.
        /// </summary>
        private ValidateSpatialRelationshipsEventHandler _handler => (ValidateSpatialRelationshipsEventHandler)Handler;
        
        /// <summary>
        /// Command name
        /// </summary>
        public override string CommandName => "validate_spatial_relationships";
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="uiApp">UIApplication object</param>
        public ValidateSpatialRelationshipsCommand(UIApplication uiApp)
            : base(new ValidateSpatialRelationshipsEventHandler(), uiApp) { }
        
        /// <summary>
        /// Execute command
        /// </summary>
        /// <returns>Command execution result</returns>
        public override object Execute(JObject parameters, string requestId)
        {
            // Parameters must be stored before raising because the handler reads them during its
            // run.
            try
            {
                // Set parameters
                _handler.SetParameters(parameters);

                // Trigger external event and wait for execution to complete
                if (RaiseAndWaitForCompletion(300000)) // 5 minute timeout
                {
                    // Read only after a true return, so the handler has completed before its
                    // Result is used.
                    return _handler.Result;
                }
                else
                {
                    throw new TimeoutException("validate_spatial_relationships operation timed out after 5 minutes");
                }
            }
            catch (Exception ex)
            {
                // A timeout is wrapped too, reading "validate_spatial_relationships failed:
                // validate_spatial_relationships operation timed out after 5 minutes".
                throw new Exception($"validate_spatial_relationships failed: {ex.Message}", ex);
            }
        }
    }
}
