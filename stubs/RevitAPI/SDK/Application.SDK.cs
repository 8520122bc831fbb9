// Stands in for Revit's API: the application's version number, as the SDK stand-in reads it.
namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
    }
}
