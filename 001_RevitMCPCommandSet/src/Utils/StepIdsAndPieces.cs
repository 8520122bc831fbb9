/*
 * Plain mutable data holders for step identifiers and host-element spans; nothing is validated.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
namespace RevitMCPCommandSet.Utils
{
public sealed class StepIds
{
public string Tool { get; set; }
public List<string> All { get; set; } = new List<string>();
/// <summary>
/// The ordinal comparer makes name lookups case-sensitive.
/// </summary>
public Dictionary<string, string> Named { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
}
public sealed class HostPiece
{
public string Id { get; set; }
public double OffsetMm { get; set; }
public double LengthMm { get; set; }
public bool Reversed { get; set; }
/// <summary>
/// Computed on every read, so offset 100 plus length 250 gives 350.
/// </summary>
public double EndMm => OffsetMm + LengthMm;
}
}
