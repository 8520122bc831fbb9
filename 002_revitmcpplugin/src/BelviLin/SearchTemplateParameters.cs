/*
 * Declares a progress callback signature and four wall dimension reference choices.
 */
namespace revit_mcp_plugin.BelviLin;

internal delegate void TemplateProgressUpdate(string stage, int done, int total, double start, double weight);

internal enum WallDimensionReference
{
    WallCenter = 0,
    CoreCenter = 1,
    CoreFaces = 2,
    WallFaces = 3
}
