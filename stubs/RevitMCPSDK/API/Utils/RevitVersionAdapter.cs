// Stands in for the RevitMCPSDK package: the running Revit version, read from the application.
using Autodesk.Revit.ApplicationServices;

namespace RevitMCPSDK.API.Utils
{
    /// <summary>
    /// Tells which Revit version the add-in runs in.
    /// </summary>
    public class RevitVersionAdapter
    {
        private readonly Application _application;

        public RevitVersionAdapter(Application application)
        {
            _application = application;
        }

        /// <summary>
        /// The application's version number, such as "2025".
        /// </summary>
        public string GetRevitVersion()
        {
            return _application?.VersionNumber;
        }
    }
}
