using System.Globalization;
using Autodesk.Revit.DB;

namespace revit_mcp_plugin.BelviLin;

internal static partial class TemplateBuilder
{
    /// <summary>
    /// Family identity plus every type parameter's name, storage type and stored value, sorted
    /// ordinally. Two types of the same family with exactly the same parameters give the same
    /// text; the type name itself is left out, since that is what tells duplicates apart.
    /// Throws when a parameter's value cannot be read as its storage type.
    /// </summary>
    static string ParameterSignature(FamilySymbol symbol)
    {
        var skip = new[] { BuiltInParameter.SYMBOL_NAME_PARAM, BuiltInParameter.ALL_MODEL_TYPE_NAME }
            .Select(symbol.get_Parameter).Where(p => p != null).Select(p => p.Id).ToList();
        var parts = new List<string>();
        foreach (Parameter parameter in symbol.Parameters)
        {
            if (skip.Contains(parameter.Id)) continue;
            string name = parameter.Definition?.Name ?? throw new InvalidOperationException("A type parameter has no definition.");
            string value = !parameter.HasValue ? "<none>" : parameter.StorageType switch
            {
                StorageType.Double => parameter.AsDouble().ToString("R", CultureInfo.InvariantCulture),
                StorageType.Integer => parameter.AsInteger().ToString(CultureInfo.InvariantCulture),
                StorageType.String => parameter.AsString() ?? "",
                StorageType.ElementId => RevitCompat.Id(parameter.AsElementId()).ToString(CultureInfo.InvariantCulture),
                _ => throw new InvalidOperationException("Parameter '" + name + "' cannot be compared.")
            };
            parts.Add(name + "\u001f" + RevitCompat.Id(parameter.Id).ToString(CultureInfo.InvariantCulture) + "\u001f" + parameter.StorageType + "\u001f" + value);
        }
        parts.Sort(StringComparer.Ordinal);
        return RevitCompat.Id(symbol.Family.Id).ToString(CultureInfo.InvariantCulture) + "\u001e" + string.Join("\u001e", parts);
    }
}
