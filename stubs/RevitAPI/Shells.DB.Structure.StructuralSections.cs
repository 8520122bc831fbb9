// Stand-in for Revit's API: type shells of Autodesk.Revit.DB.Structure.StructuralSections, as this project's callers name them.
// Members live in the partial files beside this one.
using System;

namespace Autodesk.Revit.DB.Structure.StructuralSections
{
    public partial class StructuralSection
    {
    }
}
