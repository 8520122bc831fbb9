// Stand-in for Revit's API: the family parameter that labels a dimension in a family document, as the MEP family inspection reads it.
namespace Autodesk.Revit.DB
{
    public partial class Dimension
    {
        /// <summary>The family parameter the dimension is labelled with, or null.</summary>
        public FamilyParameter FamilyLabel { get; internal set; }
    }
}
