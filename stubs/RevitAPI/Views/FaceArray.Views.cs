// Stand-in for Revit's API: indexing a solid's faces (faces[0]) next to get_Item, written from this project's callers.
namespace Autodesk.Revit.DB
{
    public partial class FaceArray
    {
        [System.Runtime.CompilerServices.IndexerName("FaceAt")]
        public Face this[int index] => get_Item(index);
    }

    public partial class IFCExportOptions : System.IDisposable
    {
        public void Dispose() { }
    }
}
