/*
 * Immutable records for input rooms and their results: a room's text fields, level, occupancy and
 * area, plus a result pairing that room with a building type, status and issue list.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace revit_mcp_plugin.BelviLin {
  public sealed class OsgRoom {
    public string Number { get; }
    public string Name { get; }
    public string Level { get; }
    public string Occupancy { get; }
    public double AreaSquareMetres { get; }

    public OsgRoom(string number, string name, string level, string occupancy, double areaSquareMetres) {
      // Null text inputs become empty strings, so consumers never see null in these properties.
      Number = number ?? ""; Name = name ?? ""; Level = level ?? ""; Occupancy = occupancy ?? ""; AreaSquareMetres = areaSquareMetres;
    }
  }

  public sealed class OsgResult {
    public OsgRoom Room { get; }
    public string BuildingType { get; }
    public OsgStatus Status { get; }
    public IReadOnlyList<string> Issues { get; }

    public OsgResult(OsgRoom room, string buildingType, OsgStatus status, IReadOnlyList<string> issues) {
      Room = room; BuildingType = buildingType; Status = status; Issues = issues;
    }
  }
}
