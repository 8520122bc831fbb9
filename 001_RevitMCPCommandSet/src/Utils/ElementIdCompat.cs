using Autodesk.Revit.DB;
using System.Runtime.CompilerServices;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Revit 2022 is the last API generation with int-based <see cref="ElementId"/>.
    /// In 2024+ the constructor and .Value are long. Single call sites that must
    /// compile across both use this shim instead of ifdefs.
    /// </summary>
    public static class ElementIdCompat
    {
        public static ElementId New(long value)
        {
#if REVIT2022
            return new ElementId((int)value);
#else
            return new ElementId(value);
#endif
        }
    }
}
