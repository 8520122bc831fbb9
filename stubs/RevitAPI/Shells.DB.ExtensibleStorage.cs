// Stand-in for Revit's API: type shells of Autodesk.Revit.DB.ExtensibleStorage, as this project's callers name them.
// Members live in the partial files beside this one.
using System;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public partial class Entity
    {
    }

    public partial class DataStorage : Element
    {
    }

    public partial class Schema
    {
    }

    public partial class SchemaBuilder
    {
    }

    public enum AccessLevel
    {
        Public,
        Vendor,
        Application,
    }

    public partial class Field
    {
    }
}
