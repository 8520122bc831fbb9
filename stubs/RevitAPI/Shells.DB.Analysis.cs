// Stand-in for Revit's API: type shells of Autodesk.Revit.DB.Analysis, as this project's callers name them.
// Members live in the partial files beside this one.
using System;

namespace Autodesk.Revit.DB.Analysis
{
    public enum EnergyModelType
    {
        SpatialElement,
        BuildingElement,
    }

    public enum EnergyAnalysisDetailModelTier
    {
        NotComputed,
        FirstLevelBoundaries,
        SecondLevelBoundaries,
        Final,
    }

    public partial class EnergyAnalysisDetailModel : Element
    {
    }

    public partial class EnergyAnalysisDetailModelOptions
    {
    }
}
