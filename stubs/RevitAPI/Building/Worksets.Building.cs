// Stand-in for Revit's API: the active workset of a document (session state), written from this project's callers.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>The workset new elements go to; null for the first one.</summary>
        internal WorksetId ActiveWorksetIdInternal { get; set; }
    }

    public partial class WorksetTable
    {
        public void SetActiveWorksetId(WorksetId worksetId)
        {
            if (!_doc.WorksetsInternal.Any(w => w.Id == worksetId && w.Kind == WorksetKind.UserWorkset))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The workset is not a user workset of this document.");
            _doc.ActiveWorksetIdInternal = worksetId;
        }
    }
}
