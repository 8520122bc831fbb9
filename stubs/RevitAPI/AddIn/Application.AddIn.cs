// Stand-in for Revit's API: the Autodesk account signed in to Revit (empty: no one is signed in here).
namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public string LoginUserId { get; internal set; } = "";
    }
}
