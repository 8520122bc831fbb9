// Stand-in for Revit's API: type shells of Autodesk.Revit.UI.Selection, as this project's callers name them.
// Members live in the partial files beside this one.
using System;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType
    {
        Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement
    }

    public partial class Selection
    {
    }
}
