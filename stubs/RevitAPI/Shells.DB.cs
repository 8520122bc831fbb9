// Stand-in for Revit's API: type shells of Autodesk.Revit.DB, as this project's callers name them.
// Members live in the partial files beside this one.
using System;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
    }

    public partial class ElementType : Element
    {
    }

    public partial class ElementId
    {
    }

    public partial class Document
    {
    }

    public partial class Parameter
    {
    }

    public partial class Category
    {
    }

    public partial class Categories
    {
    }

    public partial class CategorySet
    {
    }

    public enum CategoryType
    {
    }

    public enum BuiltInCategory
    {
    }

    public enum BuiltInParameter
    {
    }

    public enum StorageType
    {
    }

    public partial class ForgeTypeId
    {
    }

    public static partial class UnitTypeId
    {
    }

    public static partial class SpecTypeId
    {
    }

    public static partial class GroupTypeId
    {
    }

    public static partial class UnitUtils
    {
    }

    public partial class Units
    {
    }

    public enum UnitSystem
    {
    }

    public partial class FormatOptions
    {
    }

    public partial class FilteredElementCollector
    {
    }

    public partial class ElementFilter
    {
    }

    public partial class ElementQuickFilter : ElementFilter
    {
    }

    public partial class ElementSlowFilter : ElementFilter
    {
    }

    public partial class ElementClassFilter : ElementQuickFilter
    {
    }

    public partial class ElementCategoryFilter : ElementQuickFilter
    {
    }

    public partial class ElementMulticategoryFilter : ElementQuickFilter
    {
    }

    public partial class ElementIdSetFilter : ElementQuickFilter
    {
    }

    public partial class LogicalOrFilter : ElementFilter
    {
    }

    public partial class LogicalAndFilter : ElementFilter
    {
    }

    public partial class ElementParameterFilter : ElementSlowFilter
    {
    }

    public partial class BoundingBoxIntersectsFilter : ElementQuickFilter
    {
    }

    public partial class ElementIntersectsElementFilter : ElementSlowFilter
    {
    }

    public partial class ElementIntersectsSolidFilter : ElementSlowFilter
    {
    }

    public partial class ElementDesignOptionFilter : ElementQuickFilter
    {
    }

    public partial class FamilyInstanceFilter : ElementSlowFilter
    {
    }

    public static partial class ParameterFilterRuleFactory
    {
    }

    public static partial class ParameterFilterUtilities
    {
    }

    public partial class FilterRule
    {
    }

    public partial class ParameterValue
    {
    }

    public partial class DoubleParameterValue : ParameterValue
    {
    }

    public partial class IntegerParameterValue : ParameterValue
    {
    }

    public partial class Transaction
    {
    }

    public partial class SubTransaction
    {
    }

    public partial class TransactionGroup
    {
    }

    public enum TransactionStatus
    {
    }

    public partial interface IFailuresPreprocessor
    {
    }

    public partial class FailuresAccessor
    {
    }

    public partial class FailureMessageAccessor
    {
    }

    public enum FailureProcessingResult
    {
    }

    public enum FailureSeverity
    {
    }

    public partial class FailureHandlingOptions
    {
    }

    public partial class FailureMessage
    {
    }

    public partial class FailureDefinitionId
    {
    }

    public static partial class BuiltInFailures
    {
    }

    public partial class Definition
    {
    }

    public partial class InternalDefinition : Definition
    {
    }

    public partial class ExternalDefinition : Definition
    {
    }

    public partial class DefinitionFile
    {
    }

    public partial class DefinitionGroup
    {
    }

    public partial class ExternalDefinitionCreationOptions
    {
    }

    public partial class Binding
    {
    }

    public partial class ElementBinding : Binding
    {
    }

    public partial class InstanceBinding : ElementBinding
    {
    }

    public partial class TypeBinding : ElementBinding
    {
    }

    public partial class ParameterElement : Element
    {
    }

    public partial class SharedParameterElement : ParameterElement
    {
    }

    public partial class ElementSet
    {
    }

    public enum ElementTypeGroup
    {
    }

    public partial class FamilyParameter
    {
    }

    public partial class FamilyManager
    {
    }

    public partial class FamilyType
    {
    }

    public partial class ProjectInfo : Element
    {
    }

    public partial class ModelPath
    {
    }

    public static partial class ModelPathUtils
    {
    }

    public partial class BasicFileInfo
    {
    }

    public partial class OpenOptions
    {
    }

    public partial class SaveAsOptions
    {
    }

    public enum DetachFromCentralOption
    {
    }

    public static partial class WorksharingUtils
    {
    }

    public enum CheckoutStatus
    {
    }

    public partial class Workset
    {
    }

    public partial class WorksetId
    {
    }

    public enum WorksetKind
    {
    }

    public partial class FilteredWorksetCollector
    {
    }

    public partial class Phase : Element
    {
    }

    public enum ElementOnPhaseStatus
    {
    }

    public partial class DesignOption : Element
    {
    }

    public partial class Material : Element
    {
    }

    public enum MaterialFunctionAssignment
    {
    }

    public partial class Color
    {
    }

    public partial class FillPattern
    {
    }

    public partial class FillPatternElement : Element
    {
    }

    public enum FillPatternTarget
    {
    }

    public partial class LinePatternElement : Element
    {
    }

    public partial class GraphicsStyle : Element
    {
    }

    public partial class XYZ
    {
    }

    public partial class UV
    {
    }

    public partial class Transform
    {
    }

    public partial class GeometryObject
    {
    }

    public partial class Curve : GeometryObject
    {
    }

    public partial class Line : Curve
    {
    }

    public partial class Arc : Curve
    {
    }

    public partial class CurveLoop
    {
    }

    public partial class CurveArray
    {
    }

    public partial class BoundingBoxXYZ
    {
    }

    public partial class BoundingBoxUV
    {
    }

    public partial class Outline
    {
    }

    public partial class Plane
    {
    }

    public partial class Solid : GeometryObject
    {
    }

    public partial class Face : GeometryObject
    {
    }

    public partial class PlanarFace : Face
    {
    }

    public partial class Mesh : GeometryObject
    {
    }

    public partial class PolyLine : GeometryObject
    {
    }

    public partial class Point : GeometryObject
    {
    }

    public partial class GeometryElement : GeometryObject
    {
    }

    public partial class GeometryInstance : GeometryObject
    {
    }

    public partial class Options
    {
    }

    public static partial class SolidUtils
    {
    }

    public static partial class BooleanOperationsUtils
    {
    }

    public enum BooleanOperationsType
    {
    }

    public partial class IntersectionResult
    {
    }

    public partial class IntersectionResultArray
    {
    }

    public enum SetComparisonResult
    {
    }

    public partial class Edge : GeometryObject
    {
    }

    public partial class Location
    {
    }

    public partial class LocationPoint : Location
    {
    }

    public partial class LocationCurve : Location
    {
    }

    public static partial class ElementTransformUtils
    {
    }

    public static partial class JoinGeometryUtils
    {
    }

    public partial class Reference
    {
    }

    public partial class ReferenceArray
    {
    }

    public partial class ReferenceIntersector
    {
    }

    public partial class ReferenceWithContext
    {
    }

    public enum FindReferenceTarget
    {
    }

    public partial class View : Element
    {
    }

    public partial class ViewPlan : View
    {
    }

    public partial class ViewSection : View
    {
    }

    public partial class View3D : View
    {
    }

    public partial class ViewDrafting : View
    {
    }

    public partial class ViewSheet : View
    {
    }

    public partial class ViewSchedule : View
    {
    }

    public partial class TableView : View
    {
    }

    public partial class ViewFamilyType : ElementType
    {
    }

    public enum ViewFamily
    {
    }

    public enum ViewType
    {
    }

    public enum ViewDiscipline
    {
    }

    public enum ViewDetailLevel
    {
    }

    public enum ViewDuplicateOption
    {
    }

    public partial class PlanViewRange
    {
    }

    public enum PlanViewPlane
    {
    }

    public partial class ViewOrientation3D
    {
    }

    public enum SectionType
    {
    }

    public enum TemporaryViewMode
    {
    }

    public partial class ElevationMarker : Element
    {
    }

    public partial class Viewport : Element
    {
    }

    public partial class ScheduleSheetInstance : Element
    {
    }

    public partial class OverrideGraphicSettings
    {
    }

    public partial class ScheduleDefinition
    {
    }

    public partial class SchedulableField
    {
    }

    public partial class ScheduleField
    {
    }

    public enum ScheduleFieldType
    {
    }

    public enum ScheduleFieldDisplayType
    {
    }

    public partial class ScheduleSortGroupField
    {
    }

    public enum ScheduleSortOrder
    {
    }

    public partial class TableData
    {
    }

    public partial class TableSectionData
    {
    }

    public enum SectionTypeTable
    {
    }

    public partial class ViewScheduleExportOptions
    {
    }

    public partial class ParameterFilterElement : FilterElement
    {
    }

    public partial class FilterElement : Element
    {
    }

    public partial class ColorFillScheme : Element
    {
    }

    public partial class SunAndShadowSettings : Element
    {
    }

    public enum SunAndShadowType
    {
    }

    public enum ZoomFitType
    {
    }

    public partial class ViewCropRegionShapeManager
    {
    }

    public partial class TextElement : Element
    {
    }

    public partial class TextNote : TextElement
    {
    }

    public partial class TextNoteType : ElementType
    {
    }

    public partial class TextNoteOptions
    {
    }

    public partial class FormattedText
    {
    }

    public partial class TextRange
    {
    }

    public enum HorizontalTextAlignment
    {
    }

    public enum VerticalTextAlignment
    {
    }

    public partial class Leader
    {
    }

    public partial class Dimension : Element
    {
    }

    public partial class DimensionType : ElementType
    {
    }

    public enum DimensionStyleType
    {
    }

    public partial class DimensionSegment
    {
    }

    public partial class DimensionSegmentArray
    {
    }

    public partial class IndependentTag : Element
    {
    }

    public enum TagMode
    {
    }

    public enum TagOrientation
    {
    }

    public partial class FilledRegion : Element
    {
    }

    public partial class FilledRegionType : ElementType
    {
    }

    public partial class ReferencePlane : Element
    {
    }

    public partial class Revision : Element
    {
    }

    public partial class RevisionCloud : Element
    {
    }

    public partial class CurveElement : Element
    {
    }

    public partial class ModelCurve : CurveElement
    {
    }

    public partial class DetailCurve : CurveElement
    {
    }

    public partial class ModelCurveArray
    {
    }

    public partial class SketchPlane : Element
    {
    }

    public partial class ImageExportOptions
    {
    }

    public enum ImageFileType
    {
    }

    public enum ImageResolution
    {
    }

    public enum ExportRange
    {
    }

    public enum FitDirectionType
    {
    }

    public partial class PDFExportOptions
    {
    }

    public partial class DWGExportOptions
    {
    }

    public partial class IFCExportOptions
    {
    }

    public enum IFCVersion
    {
    }

    public partial class DWGImportOptions
    {
    }

    public partial class DGNImportOptions
    {
    }

    public partial class SATImportOptions
    {
    }

    public partial class SKPImportOptions
    {
    }

    public partial class OBJImportOptions
    {
    }

    public partial class ImportOptions3DM
    {
    }

    public enum ImportPlacement
    {
        Origin,
        Centered,
        Shared,
        Site,
    }

    public enum ImportUnit
    {
        Default,
        Foot,
        Inch,
        Meter,
        Decimeter,
        Centimeter,
        Millimeter,
    }

    public static partial class ThinLinesOptions
    {
    }

    public partial class ImportInstance : Element
    {
    }

    public partial class CADLinkType : ElementType
    {
    }

    public partial class RevitLinkInstance : Element
    {
    }

    public partial class RevitLinkType : ElementType
    {
    }

    public partial class RevitLinkOptions
    {
    }

    public partial class LinkLoadResult
    {
    }

    public enum LinkedFileStatus
    {
        Invalid,
        Loaded,
        Unloaded,
        NotFound,
        LocallyUnloaded,
        InClosedWorkset,
        Imported,
    }

    public partial class ExternalFileReference
    {
    }

    public static partial class ExternalFileUtils
    {
    }

    public partial class Family : Element
    {
    }

    public partial class FamilySymbol : ElementType
    {
    }

    public partial class FamilyInstance : Element
    {
    }

    public enum FamilyPlacementType
    {
        OneLevelBased,
        OneLevelBasedHosted,
        TwoLevelsBased,
        ViewBased,
        WorkPlaneBased,
        CurveBased,
        CurveBasedDetail,
        CurveDrivenStructural,
        Adaptive,
        Invalid,
    }

    public partial interface IFamilyLoadOptions
    {
    }

    public enum FamilySource
    {
        Family,
        Project,
    }

    public static partial class FamilyUtils
    {
    }

    public static partial class AdaptiveComponentInstanceUtils
    {
    }

    public partial class ConnectorElement : Element
    {
    }

    public enum PartType
    {
        Undefined = 0,
        Normal,
        DuctMounted,
        JunctionBox,
        AttachesTo,
        BreaksInto,
        Elbow,
        Tee,
        Cross,
        Transition,
        Union,
        Cap,
        TapPerpendicular,
        TapAdjustable,
        Offset,
        MultiPort,
        PipeMechanicalCoupling,
        ValveBreaksInto,
        SpudAdjustable,
        SpudPerpendicular,
        LateralTee,
        LateralCross,
        Wye,
        PanelBoard,
        SwitchBoard,
        Other,
        Pants,
        EndCap,
        ChannelCableTray,
        LadderCableTray,
    }

    public partial class Level : Element
    {
    }

    public partial class Grid : Element
    {
    }

    public partial class Wall : HostObject
    {
    }

    public partial class WallType : HostObjAttributes
    {
    }

    public enum WallKind
    {
        Unknown,
        Basic,
        Curtain,
        Stacked,
    }

    public partial class Floor : HostObject
    {
    }

    public partial class FloorType : HostObjAttributes
    {
    }

    public partial class Ceiling : HostObject
    {
    }

    public partial class CeilingType : HostObjAttributes
    {
    }

    public partial class RoofType : HostObjAttributes
    {
    }

    public partial class HostObject : Element
    {
    }

    public partial class HostObjAttributes : ElementType
    {
    }

    public static partial class HostObjectUtils
    {
    }

    public enum ShellLayerType
    {
        Exterior,
        Interior,
    }

    public partial class CompoundStructure
    {
    }

    public partial class CompoundStructureLayer
    {
    }

    public partial class WallFoundation : Element
    {
    }

    public partial class WallFoundationType : ElementType
    {
    }

    public partial class Opening : Element
    {
    }

    public partial class Group : Element
    {
    }

    public partial class GroupType : ElementType
    {
    }

    public partial class AssemblyInstance : Element
    {
    }

    public partial class ReferencePoint : Element
    {
    }

    public partial class DirectShape : Element
    {
    }

    public partial class SpatialElement : Element
    {
    }

    public partial class SpatialElementBoundaryOptions
    {
    }

    public partial class BoundarySegment
    {
    }

    public partial class Area : SpatialElement
    {
    }

    public partial class AreaScheme : Element
    {
    }

    public partial class SiteLocation : Element
    {
    }

    public partial class BasePoint : Element
    {
    }

    public partial class InternalOrigin : Element
    {
    }

    public partial class ProjectLocation : Element
    {
    }

    public partial class Connector
    {
    }

    public partial class ConnectorManager
    {
    }

    public partial class ConnectorSet
    {
    }

    public partial class ConnectorSetIterator
    {
    }

    public enum ConnectorType
    {
        End = 1,
        Curve = 2,
        Physical = 19,
        Reference = 16,
        Invalid = 0,
    }

    public enum ConnectorProfileType
    {
        Invalid = -1,
        Round = 0,
        Rectangular = 1,
        Oval = 2,
    }

    public enum Domain
    {
        DomainUndefined = 0,
        DomainHvac = 1,
        DomainElectrical = 2,
        DomainPiping = 3,
        DomainCableTrayConduit = 4,
    }

    public enum FlowDirectionType
    {
        Bidirectional = 0,
        In = 1,
        Out = 2,
    }

    public enum MEPSystemClassification
    {
        UndefinedSystemClassification = 0,
        SupplyAir,
        ReturnAir,
        ExhaustAir,
        SupplyHydronic,
        ReturnHydronic,
        DomesticHotWater,
        DomesticColdWater,
        Sanitary,
        Vent,
        Storm,
        FireProtectWet,
        FireProtectDry,
        FireProtectPreaction,
        FireProtectOther,
        OtherPipe,
        PowerCircuit,
        PowerBalanced,
        PowerUnBalanced,
        DataCircuit,
        CableTrayConduit,
        OtherAir,
        Communication,
        Controls,
        FireAlarm,
        NurseCall,
        Security,
        Telephone,
    }

    public partial class MEPCurve : Element
    {
    }

    public partial class MEPCurveType : ElementType
    {
    }

    public partial class MEPSystem : Element
    {
    }

    public partial class MEPSystemType : ElementType
    {
    }

    public partial class MEPModel
    {
    }

    public partial class MechanicalFitting : MEPModel
    {
    }

    public partial class MEPSize
    {
    }

    public partial class Segment : Element
    {
    }

    public partial class RoutingPreferenceManager
    {
    }

    public partial class RoutingPreferenceRule
    {
    }

    public enum RoutingPreferenceRuleGroupType
    {
        Undefined = -1,
        Segments = 0,
        Elbows,
        Junctions,
        Crosses,
        Transitions,
        Unions,
        MechanicalJoints,
        TransitionsRectangularToRound,
        TransitionsRectangularToOval,
        TransitionsOvalToRound,
        Caps,
    }

    public partial class PrimarySizeCriterion
    {
    }

    public partial class InsulationLiningBase : Element
    {
    }

    public partial class FabricationPart : Element
    {
    }

    public partial class FabricationConfiguration
    {
    }

    public partial class FabricationServiceButton
    {
    }

    public enum ArrayAnchorMember
    {
        Second,
        Last,
    }

    public partial class LinearArray : Element
    {
    }

    public partial class RadialArray : Element
    {
    }
}
