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
        Invalid,
        Model,
        Annotation,
        Internal,
        AnalyticalModel,
    }

    /// <summary>
    /// Revit's BuiltInCategory has hundreds of members, and this stub lists only some of them, so
    /// code that names any other member will not compile against it. Its numbers also differ from
    /// Revit's: OST_Walls is -2000011 in Revit but -2000093 here, and OST_Doors is -2000023 there
    /// but -2000012 here. Casting these members to or from int, or comparing them with stored
    /// category ids, therefore gives results that differ from Revit's.
    /// </summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Areas = -2000001,
        OST_CableTray = -2000002,
        OST_CableTrayTags = -2000003,
        OST_Casework = -2000004,
        OST_CeilingTags = -2000005,
        OST_Ceilings = -2000006,
        OST_Columns = -2000007,
        OST_Conduit = -2000008,
        OST_ConduitTags = -2000009,
        OST_CurtaWallPanels = -2000010,
        OST_DoorTags = -2000011,
        OST_Doors = -2000012,
        OST_DuctAccessory = -2000013,
        OST_DuctAccessoryTags = -2000014,
        OST_DuctCurves = -2000015,
        OST_DuctFitting = -2000016,
        OST_DuctFittingTags = -2000017,
        OST_DuctInsulations = -2000018,
        OST_DuctSystem = -2000019,
        OST_DuctSystemTags = -2000020,
        OST_DuctTags = -2008001,
        OST_DuctTerminal = -2000021,
        OST_DuctTerminalTags = -2000022,
        OST_ElectricalEquipment = -2000023,
        OST_ElectricalEquipmentTags = -2000024,
        OST_ElectricalFixtureTags = -2000025,
        OST_ElectricalFixtures = -2000026,
        OST_ElevationMarks = -2000027,
        OST_FabricationDuctwork = -2000028,
        OST_FabricationHangerTags = -2000029,
        OST_FabricationHangers = -2000030,
        OST_FlexDuctCurves = -2000031,
        OST_FlexDuctTags = -2000032,
        OST_FlexPipeCurves = -2000033,
        OST_FlexPipeTags = -2000034,
        OST_FloorTags = -2000035,
        OST_Floors = -2000036,
        OST_Furniture = -2000037,
        OST_FurnitureSystems = -2000038,
        OST_GenericModel = -2000039,
        OST_Grids = -2000040,
        OST_KeynoteTags = -2000041,
        OST_LightingFixtureTags = -2000042,
        OST_LightingFixtures = -2000043,
        OST_Lines = -2000044,
        OST_MEPSpaceTags = -2000045,
        OST_MEPSpaces = -2000046,
        OST_Mass = -2000047,
        OST_Materials = -2000048,
        OST_MechEquipmentSet = -2000049,
        OST_MechanicalAccessories = -2000050,
        OST_MechanicalEquipment = -2000051,
        OST_MechanicalEquipmentTags = -2000052,
        OST_MechanicalFabricationPart = -2000053,
        OST_MechanicalFittingAnnotations = -2000054,
        OST_MechanicalFittings = -2000055,
        OST_MechanicalInsulation = -2000056,
        OST_MechanicalLoadAnnotations = -2000057,
        OST_MechanicalLoadTags = -2000058,
        OST_MechanicalLoads = -2000059,
        OST_MechanicalSpecialty = -2000060,
        OST_Parking = -2000061,
        OST_PipeAccessory = -2000062,
        OST_PipeAccessoryTags = -2000063,
        OST_PipeCurves = -2000064,
        OST_PipeFitting = -2000065,
        OST_PipeFittingTags = -2000066,
        OST_PipeInsulations = -2000067,
        OST_PipeTags = -2008045,
        OST_Planting = -2000068,
        OST_PlumbingFixtureTags = -2000069,
        OST_PlumbingFixtures = -2000070,
        OST_Railings = -2000071,
        OST_Revisions = -2000072,
        OST_Roofs = -2000073,
        OST_RoomTags = -2000074,
        OST_Rooms = -2000160,
        OST_ShaftOpening = -2000075,
        OST_Sheets = -2000076,
        OST_Site = -2000077,
        OST_SiteProperty = -2000078,
        OST_SpecialityEquipment = -2000079,
        OST_Stairs = -2000080,
        OST_StairsRailing = -2000081,
        OST_StructuralColumnTags = -2000082,
        OST_StructuralColumns = -2000083,
        OST_StructuralFoundation = -2000084,
        OST_StructuralFraming = -2000085,
        OST_StructuralFramingTags = -2000086,
        OST_TitleBlocks = -2000087,
        OST_Topography = -2000088,
        OST_Viewers = -2000089,
        OST_Views = -2000090,
        OST_VolumeOfInterest = -2000091,
        OST_WallTags = -2000092,
        OST_Walls = -2000093,
        OST_WindowTags = -2000094,
        OST_Windows = -2000095,
        OST_Levels = -2000096,
        OST_TextNotes = -2000097,
        OST_Dimensions = -2000098,
        OST_ProjectInformation = -2000099,
        OST_RvtLinks = -2000100,
        OST_GenericAnnotation = -2000101,
        OST_MultiCategoryTags = -2000102,
        OST_GenericModelTags = -2000103,
        OST_LinePatterns = -2000104,
        OST_SharedBasePoint = -2000105,
        OST_ProjectBasePoint = -2000106,
        OST_IOSModelGroups = -2000107,
        OST_Assemblies = -2000108,
        OST_ImportObjectStyles = -2000109,
        OST_Cameras = -2000110,
        OST_Sections = -2000111,
        OST_Elev = -2000112,
        OST_CLines = -2000113,
        OST_SpotElevations = -2000114,
        OST_RoomSeparationLines = -2000115,
        OST_AreaSchemes = -2000116,
        OST_Phases = -2000117,
        OST_Schedules = -2000118,
        OST_ScheduleGraphics = -2000119,
        OST_Viewports = -2000120,
        OST_CurtainWallPanels = -2000121,
        OST_RevisionClouds = -2000122,
        OST_PipingSystem = -2000123,
        OST_ElectricalCircuit = -2000124,
        OST_Wire = -2000125,
        OST_ConduitFitting = -2000126,
        OST_CableTrayFitting = -2000127,
        OST_DuctLinings = -2000128,
        OST_ColorFillSchema = -2000129,
        OST_PointLoads = -2000130,
        OST_LineLoads = -2000131,
        OST_StairsRuns = -2000132,
        OST_Ramps = -2000133,
        OST_StructConnections = -2000134,
        OST_Parts = -2000135,
        OST_SWallRectOpening = -2000136,
        OST_FloorOpening = -2000137,
        OST_WallsDefault = -2000138,
        OST_ReferencePoints = -2000139,
        OST_SketchLines = -2000140,
        OST_DesignOptions = -2000141,
        OST_DesignOptionSets = -2000142,
        OST_Reveals = -2000143,
        OST_PlaceHolderDucts = -2000144,
        OST_PlaceHolderPipes = -2000145,
        OST_FabricationPipework = -2000146,
        OST_FabricationContainment = -2000147,
        OST_Entourage = -2000148,
        OST_BuildingPad = -2000149,
        OST_DataStorage = -2000150,
        OST_AreaTags = -2000151,
        OST_ElectricalCircuitTags = -2000152,
        OST_WireTags = -2000153,
        OST_MechanicalEquipmentSetTags = -2000154,
        OST_ZoneSchemes = -2000155,
        OST_HVAC_Zones = -2000156,
        OST_DetailComponents = -2000190,
        OST_MaskingRegion = -2000194,
        OST_Toposolid = -2001079,
    }

    /// <summary>
    /// Revit's BuiltInParameter has thousands of members, and this stub lists only a small part of
    /// them, so code that names any other member will not compile against it.
    /// </summary>
    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_MARK = -1001001,
        CEILING_HEIGHTABOVELEVEL_PARAM = -1001002,
        CONNECTOR_CURRENT = -1001003,
        CONNECTOR_VOLTAGE = -1001004,
        CURVE_ELEM_LENGTH = -1001005,
        ELEC_APPARENT_LOAD = -1001006,
        ELEM_PARTITION_PARAM = -1001007,
        FAMILY_CONTENT_PART_TYPE = -1001008,
        FAMILY_LEVEL_PARAM = -1001009,
        FAMILY_TOP_LEVEL_PARAM = -1001010,
        FLOOR_HEIGHTABOVELEVEL_PARAM = -1001011,
        IMPORT_APPLIED_UNIT = -1001012,
        IMPORT_BASE_AVG_FACTOR = -1001013,
        IMPORT_BASE_FACTOR = -1001014,
        IMPORT_BASE_LEVEL = -1001015,
        IMPORT_BASE_OFFSET = -1001016,
        IMPORT_INSTANCE_TOTAL_SCALE = -1001017,
        INSTANCE_ELEVATION_PARAM = -1001018,
        INSTANCE_FREE_HOST_OFFSET_PARAM = -1001019,
        INSTANCE_REFERENCE_LEVEL_PARAM = -1001020,
        INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM = -1001021,
        LEVEL_ROOM_COMPUTATION_HEIGHT = -1001022,
        LINEAR_UNIT = -1001023,
        PHASE_CREATED = -1001024,
        PHASE_DEMOLISHED = -1001025,
        RBS_CABLETRAY_HEIGHT_PARAM = -1001026,
        RBS_CABLETRAY_WIDTH_PARAM = -1001027,
        RBS_CALCULATED_SIZE = -1001028,
        RBS_CONDUIT_DIAMETER_PARAM = -1001029,
        RBS_CURVE_DIAMETER_PARAM = -1001030,
        RBS_CURVE_HEIGHT_PARAM = -1001031,
        RBS_CURVE_WIDTH_PARAM = -1001032,
        RBS_DUCT_FLOW_PARAM = -1001033,
        RBS_DUCT_SYSTEM_TYPE_PARAM = -1001034,
        RBS_ELEC_NUMBER_OF_POLES = -1001035,
        RBS_ELEC_PANEL_BRANCH_CIRCUIT_APPARENT_LOAD_PHASEA = -1001036,
        RBS_ELEC_PANEL_BRANCH_CIRCUIT_APPARENT_LOAD_PHASEB = -1001037,
        RBS_ELEC_PANEL_BRANCH_CIRCUIT_APPARENT_LOAD_PHASEC = -1001038,
        RBS_ELEC_VOLTAGE = -1001039,
        RBS_FAMILY_CONTENT_DISTRIBUTION_SYS = -1001040,
        RBS_FRICTION = -1001041,
        RBS_PIPE_DIAMETER_PARAM = -1001042,
        RBS_PIPE_FLOW_PARAM = -1001043,
        RBS_PIPE_FRICTION_PARAM = -1001044,
        RBS_PIPE_INNER_DIAM_PARAM = -1001045,
        RBS_PIPE_VELOCITY_PARAM = -1001046,
        RBS_PIPING_SYSTEM_TYPE_PARAM = -1001047,
        RBS_PRESSURE_DROP = -1001048,
        RBS_VELOCITY = -1001049,
        ROOF_LEVEL_OFFSET_PARAM = -1001050,
        ROOM_ACTUAL_SUPPLY_AIRFLOW_PARAM = -1001051,
        ROOM_DESIGN_SUPPLY_AIRFLOW_PARAM = -1001052,
        ROOM_HEIGHT = -1001053,
        ROOM_NAME = -1001054,
        ROOM_NUMBER = -1001055,
        ROOM_PHASE = -1001056,
        ROOM_UPPER_LEVEL = -1001057,
        ROOM_UPPER_OFFSET = -1001058,
        SCHEDULE_LEVEL_PARAM = -1001059,
        SYMBOL_NAME_PARAM = -1001060,
        SYSTEM_NAME_PARAM = -1001061,
        TEXT_FONT = -1001062,
        TEXT_SIZE = -1001063,
        TEXT_STYLE_BOLD = -1001064,
        TEXT_STYLE_ITALIC = -1001065,
        TEXT_WIDTH_SCALE = -1001066,
        VIEWER_BOUND_OFFSET_FAR = -1001067,
        VIEWER_CROP_REGION = -1001068,
        VIEWER_SHEET_NUMBER = -1001069,
        VIEWER_VOLUME_OF_INTEREST_CROP = -1001070,
        VIEWPORT_ATTR_SHOW_TITLE = -1001071,
        VIEW_PHASE = -1001072,
        WALL_HEIGHT_TYPE = -1001073,
        ELEM_TYPE_PARAM = -1001074,
        ELEM_FAMILY_PARAM = -1001075,
        ELEM_FAMILY_AND_TYPE_PARAM = -1001076,
        ALL_MODEL_TYPE_NAME = -1001077,
        ALL_MODEL_FAMILY_NAME = -1001078,
        ALL_MODEL_INSTANCE_COMMENTS = -1001079,
        ALL_MODEL_TYPE_COMMENTS = -1001080,
        ALL_MODEL_DESCRIPTION = -1001081,
        ALL_MODEL_MODEL = -1001082,
        ALL_MODEL_MANUFACTURER = -1001083,
        ELEM_CATEGORY_PARAM = -1001084,
        ELEM_LEVEL_PARAM = -1001085,
        LEVEL_ELEV = -1001086,
        LEVEL_PARAM = -1001087,
        DATUM_TEXT = -1001088,
        VIEW_NAME = -1001089,
        VIEW_SCALE = -1001090,
        VIEW_DESCRIPTION = -1001091,
        VIEW_TEMPLATE = -1001092,
        SHEET_NUMBER = -1001093,
        SHEET_NAME = -1001094,
        PROJECT_NAME = -1001095,
        PROJECT_NUMBER = -1001096,
        CLIENT_NAME = -1001097,
        PROJECT_ADDRESS = -1001098,
        PROJECT_STATUS = -1001099,
        PROJECT_ISSUE_DATE = -1001100,
        RBS_START_LEVEL_PARAM = -1001101,
        RBS_OFFSET_PARAM = -1001102,
        RBS_START_OFFSET_PARAM = -1001103,
        RBS_END_OFFSET_PARAM = -1001104,
        RBS_SYSTEM_CLASSIFICATION_PARAM = -1001105,
        RBS_SYSTEM_NAME_PARAM = -1001106,
        RBS_SYSTEM_ABBREVIATION_PARAM = -1001107,
        RBS_CTC_BOTTOM_ELEVATION = -1001108,
        RBS_CTC_TOP_ELEVATION = -1001109,
        RBS_DUCT_SLOPE = -1001110,
        RBS_PIPE_SLOPE = -1001111,
        RBS_REFERENCE_INSULATION_THICKNESS = -1001112,
        RBS_REFERENCE_LINING_THICKNESS = -1001113,
        RBS_CONDUIT_OUTER_DIAM_PARAM = -1001114,
        RBS_PIPE_OUTER_DIAMETER = -1001115,
        WALL_BASE_CONSTRAINT = -1001116,
        WALL_USER_HEIGHT_PARAM = -1001117,
        WALL_BASE_OFFSET = -1001118,
        WALL_TOP_OFFSET = -1001119,
        WALL_ATTR_WIDTH_PARAM = -1001120,
        WALL_KEY_REF_PARAM = -1001121,
        WALL_STRUCTURAL_SIGNIFICANT = -1001122,
        HOST_AREA_COMPUTED = -1001123,
        HOST_VOLUME_COMPUTED = -1001124,
        HOST_PERIMETER_COMPUTED = -1001125,
        FLOOR_ATTR_THICKNESS_PARAM = -1001126,
        ROOF_BASE_LEVEL_PARAM = -1001127,
        CEILING_THICKNESS = -1001128,
        ROOM_AREA = -1001129,
        ROOM_VOLUME = -1001130,
        ROOM_LEVEL_ID = -1001131,
        ROOM_DEPARTMENT = -1001132,
        FAMILY_BASE_LEVEL_PARAM = -1001133,
        FAMILY_BASE_LEVEL_OFFSET_PARAM = -1001134,
        FAMILY_TOP_LEVEL_OFFSET_PARAM = -1001135,
        INSTANCE_SILL_HEIGHT_PARAM = -1001136,
        INSTANCE_HEAD_HEIGHT_PARAM = -1001137,
        FAMILY_WIDTH_PARAM = -1001138,
        FAMILY_HEIGHT_PARAM = -1001139,
        DOOR_WIDTH = -1001140,
        DOOR_HEIGHT = -1001141,
        WINDOW_WIDTH = -1001142,
        WINDOW_HEIGHT = -1001143,
        DESIGN_OPTION_ID = -1001144,
        OPTION_SET_ID = -1009007,
        MATERIAL_ID_PARAM = -1001145,
        STRUCTURAL_MATERIAL_PARAM = -1001146,
        IFC_GUID = -1001147,
        IFC_EXPORT_ELEMENT = -1001148,
        ALL_MODEL_IMAGE = -1001149,
        ALL_MODEL_URL = -1001150,
        ALL_MODEL_COST = -1001151,
        UNIFORMAT_CODE = -1001152,
        KEYNOTE_PARAM = -1001153,
        DOOR_NUMBER = -1001154,
        ELEM_ROOM_NUMBER = -1001155,
        ELEM_ROOM_NAME = -1001156,
        EDITED_BY = -1001157,
        ELEM_TYPE_LABEL = -1001158,
        RBS_CURVETYPE_DEFAULT_ELBOW_PARAM = -1005001,
        RBS_CURVETYPE_DEFAULT_BEND_PARAM = -1005002,
        RBS_CURVETYPE_DEFAULT_HORIZONTAL_BEND_PARAM = -1005003,
        RBS_CURVETYPE_DEFAULT_ELBOWUP_PARAM = -1005004,
        RBS_CURVETYPE_DEFAULT_ELBOWDOWN_PARAM = -1005005,
        RBS_CURVETYPE_DEFAULT_TEE_PARAM = -1005006,
        RBS_CURVETYPE_DEFAULT_TEEUP_PARAM = -1005007,
        RBS_CURVETYPE_DEFAULT_TEEDOWN_PARAM = -1005008,
        RBS_CURVETYPE_DEFAULT_CROSS_PARAM = -1005009,
        RBS_CURVETYPE_DEFAULT_TRANSITION_PARAM = -1005010,
        RBS_CURVETYPE_DEFAULT_UNION_PARAM = -1005011,
        VIS_GRAPHICS_FILTERS = -1006964,
        VIEW_SCALE_PULLDOWN_METRIC = -1009001,
        VIEW_SCALE_PULLDOWN_IMPERIAL = -1009002,
        VIEW_DISCIPLINE = -1009003,
        VIEW_DETAIL_LEVEL = -1009004,
        PLAN_VIEW_RANGE = -1009005,
        VIEWPORT_SHEET_NUMBER = -1009006,
    }

    public enum StorageType
    {
        None,
        Integer,
        Double,
        String,
        ElementId,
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
        Imperial,
        Metric,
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
        Uninitialized,
        Started,
        RolledBack,
        Committed,
        Pending,
        Error,
        Proceed,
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
        Continue,
        ProceedWithRollBack,
        ProceedWithCommit,
        WaitForUserInput,
    }

    public enum FailureSeverity
    {
        None,
        Warning,
        Error,
        DocumentCorruption,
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

    /// <summary>
    /// Revit's ElementTypeGroup covers many kinds of type, such as wall, floor and roof types, but
    /// this stub keeps only these two members.
    /// </summary>
    public enum ElementTypeGroup
    {
        LinearDimensionType,
        TextNoteType,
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
        DoNotDetach,
        DetachAndPreserveWorksets,
        DetachAndDiscardWorksets,
        ClearTransmittedSaveAsNewCentral,
    }

    public static partial class WorksharingUtils
    {
    }

    public enum CheckoutStatus
    {
        OwnedByCurrentUser,
        NotOwned,
        OwnedByOtherUser,
    }

    public partial class Workset
    {
    }

    public partial class WorksetId
    {
    }

    public enum WorksetKind
    {
        UserWorkset,
        StandardWorkset,
        FamilyWorkset,
        ViewWorkset,
        OtherWorkset,
    }

    public partial class FilteredWorksetCollector
    {
    }

    public partial class Phase : Element
    {
    }

    public enum ElementOnPhaseStatus
    {
        None,
        Past,
        Existing,
        Demolished,
        New,
        Temporary,
        Future,
    }

    public partial class DesignOption : Element
    {
    }

    public partial class Material : Element
    {
    }

    public enum MaterialFunctionAssignment
    {
        None,
        Structure,
        Substrate,
        Insulation,
        Finish1,
        Finish2,
        Membrane,
        StructuralDeck,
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
        Drafting,
        Model,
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
        Union,
        Difference,
        Intersect,
    }

    public partial class IntersectionResult
    {
    }

    public partial class IntersectionResultArray
    {
    }

    /// <summary>
    /// In Revit these members are bit flags: LeftEmpty 2, RightEmpty 4, BothEmpty 6, Disjoint 8,
    /// Overlap 16, Subset 32, Superset 64, Equal 128. Here they count up from 0, so masking a
    /// result with &amp; or casting it to int behaves differently. For example, BothEmpty is 2
    /// here, not LeftEmpty | RightEmpty (0 | 1 = 1), while in Revit 2 | 4 gives 6.
    /// </summary>
    public enum SetComparisonResult
    {
        LeftEmpty,
        RightEmpty,
        BothEmpty,
        Disjoint,
        Overlap,
        Subset,
        Superset,
        Equal,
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
        Element,
        Mesh,
        Edge,
        Curve,
        Face,
        All,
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

    public partial class ViewSchedule : TableView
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
        Invalid = 0, ThreeDimensional = 102, Walkthrough = 103, ImageView = 104, Schedule = 106, CostReport = 107, Legend = 108, FloorPlan = 109, CeilingPlan = 110, AreaPlan = 111, Elevation = 112, Section = 113, Detail = 114, StructuralPlan = 115, Drafting = 116, Sheet = 117, PanelSchedule = 118
    }

    public enum ViewType
    {
        Undefined = 0, FloorPlan = 1, EngineeringPlan = 115, AreaPlan = 116, CeilingPlan = 2, Elevation = 3, Section = 117, Detail = 118, ThreeD = 4, Schedule = 5, DrawingSheet = 6, ProjectBrowser = 7, Report = 8, DraftingView = 10, Legend = 11, SystemBrowser = 12, CostReport = 13, LoadsReport = 14, PanelSchedule = 123, ColumnSchedule = 122, Walkthrough = 124, Rendering = 125, Internal = 214
    }

    public enum ViewDiscipline
    {
        Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095
    }

    public enum ViewDetailLevel
    {
        Undefined = 0, Coarse = 1, Medium = 2, Fine = 3
    }

    public enum ViewDuplicateOption
    {
        Duplicate = 0, AsDependent = 1, WithDetailing = 2
    }

    public partial class PlanViewRange
    {
    }

    public enum PlanViewPlane
    {
        TopClipPlane = 0, CutPlane = 1, BottomClipPlane = 2, UnderlayBottom = 3, ViewDepthPlane = 4
    }

    public partial class ViewOrientation3D
    {
    }

    public enum SectionType
    {
        None = -1, Header = 0, Body = 1, Summary = 2, Footer = 3
    }

    /// <summary>
    /// Revit's TemporaryViewMode also has members such as RevealConstraints and WorksharingDisplay,
    /// which this stub leaves out.
    /// </summary>
    public enum TemporaryViewMode
    {
        TemporaryHideIsolate = 0, TemporaryViewProperties = 1, RevealHiddenElements = 2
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

    /// <summary>
    /// Revit's ScheduleFieldType has more kinds than these six, such as Room and Material, and this
    /// stub does not include them.
    /// </summary>
    public enum ScheduleFieldType
    {
        Instance = 0, ElementType = 1, Count = 2, ViewBased = 3, Formula = 4, Percentage = 5
    }

    public enum ScheduleFieldDisplayType
    {
        Standard = 0, Totals = 1, MinMax = 2, Max = 3, Min = 4
    }

    public partial class ScheduleSortGroupField
    {
    }

    public enum ScheduleSortOrder
    {
        Ascending = 0, Descending = 1
    }

    public partial class TableData
    {
    }

    public partial class TableSectionData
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
        StillSun,
        OneDayStudy,
        MultiDayStudy,
        Lighting,
    }

    public enum ZoomFitType
    {
        FitToPage = 0, Zoom = 1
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
        Left = 0, Center = 1, Right = 2
    }

    public enum VerticalTextAlignment
    {
        Top = 0, Middle = 1, Bottom = 2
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
        Linear = 0, Angular = 1, Radial = 2, ArcLength = 3, SpotElevation = 4, SpotCoordinate = 5, SpotSlope = 6, Diameter = 7, LinearFixed = 8, DiameterLinked = 9, AlignmentStationLabel = 10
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
        TM_ADDBY_CATEGORY = 0, TM_ADDBY_MULTICATEGORY = 1, TM_ADDBY_MATERIAL = 2
    }

    public enum TagOrientation
    {
        Horizontal = 0, Vertical = 1, AnyModelDirection = 2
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
        BMP = 0, JPEGLossless = 1, JPEGMedium = 2, JPEGSmallest = 3, PNG = 4, TARGA = 5, TIFF = 6
    }

    public enum ImageResolution
    {
        DPI_72 = 0, DPI_150 = 1, DPI_300 = 2, DPI_600 = 3
    }

    public enum ExportRange
    {
        CurrentView = 0, VisibleRegionOfCurrentView = 1, SetOfViews = 2
    }

    public enum FitDirectionType
    {
        Horizontal = 0, Vertical = 1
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
        Default = 0, IFC2x2 = 1, IFC2x3 = 2, IFC2x3FM = 3, IFC4 = 4, IFC4DTV = 5, IFC4x3 = 6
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

    /// <summary>
    /// Revit's ConnectorType also has members such as Logical and AnyEnd, which this stub leaves
    /// out.
    /// </summary>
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
