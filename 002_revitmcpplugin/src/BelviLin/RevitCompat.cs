/*
 * Returns an ElementId's numeric value as a long.
 */
namespace revit_mcp_plugin.BelviLin;
using Autodesk.Revit.DB;
public static class RevitCompat { public static long Id(ElementId id) => id.Value; }
