// Stand-in for Revit's API: a grid's extent type at each end, per view (model extents unless set).
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class Grid
    {
        private readonly Dictionary<(long View, DatumEnds End), DatumExtentType> extents = new Dictionary<(long, DatumEnds), DatumExtentType>();

        public DatumExtentType GetDatumExtentTypeInView(DatumEnds datumEnd, View view) =>
            extents.TryGetValue((view.Id.Value, datumEnd), out var extent) ? extent : DatumExtentType.Model;

        public void SetDatumExtentType(DatumEnds datumEnd, View view, DatumExtentType extentType)
        {
            // A null view throws ArgumentException here, whereas Revit throws its
            // ArgumentNullException for a null argument.
            if (view == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The grid's extents cannot be set in this view.");
            Document.CheckModifiable();
            var key = (view.Id.Value, datumEnd);
            bool had = extents.TryGetValue(key, out var before);
            extents[key] = extentType;
            Document.RecordUndo(() => { if (had) extents[key] = before; else extents.Remove(key); });
            Document.MarkModified(this);
        }
    }
}
