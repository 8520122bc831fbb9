// Stand-in for Revit's API: external commands and applications, and the postable command ids.
using System;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public partial interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public partial interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public partial class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication application)
        {
            Application = application;
        }

        /// <summary>
        /// Only Application is offered here; Revit's command data also has View and JournalData.
        /// </summary>
        public UIApplication Application { get; }
    }

    public partial class RevitCommandId
    {
        private RevitCommandId(PostableCommand command)
        {
            Name = "ID_" + command;
        }

        public string Name { get; }

        public static RevitCommandId LookupPostableCommandId(PostableCommand postableCommand) => new RevitCommandId(postableCommand);
    }
}
