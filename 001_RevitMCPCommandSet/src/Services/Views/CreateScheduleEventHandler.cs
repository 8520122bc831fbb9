/*
 * Creates a schedule view from JSON parameters. It resolves a category from several optional
 * inputs, picks the matching ViewSchedule factory, then in one transaction names the schedule and
 * adds fields, sort levels and the itemize setting. Category inputs are tried in a fixed priority,
 * and sheet lists, view lists and area schemes override whatever was resolved. Problems with
 * single fields or sort entries are skipped silently, while any other exception rolls back the
 * whole schedule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.Views
{
    public class CreateScheduleEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Create Schedule";

        // Category mapping
        private static readonly Dictionary<string, BuiltInCategory> ScheduleTypeMap = new Dictionary<string, BuiltInCategory>(StringComparer.OrdinalIgnoreCase)
        {
            {"RoomSchedule", BuiltInCategory.OST_Rooms},
            {"DoorSchedule", BuiltInCategory.OST_Doors},
            {"WindowSchedule", BuiltInCategory.OST_Windows},
            {"WallSchedule", BuiltInCategory.OST_Walls},
            {"FloorSchedule", BuiltInCategory.OST_Floors},
            {"FurnitureSchedule", BuiltInCategory.OST_Furniture},
            {"GenericSchedule", BuiltInCategory.OST_GenericModel},
            {"MaterialTakeoff", BuiltInCategory.OST_Materials}
        };

        /// <summary>
        /// Accepts both the enum spelling and a short plural name for common categories, compared
        /// without regard to case. Names missing from this table still get a chance through
        /// Enum.TryParse below, so the main addition here is the short aliases.
        /// </summary>
        private static readonly Dictionary<string, BuiltInCategory> CategoryMap = new Dictionary<string, BuiltInCategory>(StringComparer.OrdinalIgnoreCase)
        {
            {"OST_Rooms", BuiltInCategory.OST_Rooms}, {"Rooms", BuiltInCategory.OST_Rooms},
            {"OST_Doors", BuiltInCategory.OST_Doors}, {"Doors", BuiltInCategory.OST_Doors},
            {"OST_Windows", BuiltInCategory.OST_Windows}, {"Windows", BuiltInCategory.OST_Windows},
            {"OST_Walls", BuiltInCategory.OST_Walls}, {"Walls", BuiltInCategory.OST_Walls},
            {"OST_Floors", BuiltInCategory.OST_Floors}, {"Floors", BuiltInCategory.OST_Floors},
            {"OST_Furniture", BuiltInCategory.OST_Furniture}, {"Furniture", BuiltInCategory.OST_Furniture},
            {"OST_GenericModel", BuiltInCategory.OST_GenericModel},
            {"OST_Columns", BuiltInCategory.OST_Columns}, {"Columns", BuiltInCategory.OST_Columns},
            {"OST_StructuralColumns", BuiltInCategory.OST_StructuralColumns},
            {"OST_StructuralFraming", BuiltInCategory.OST_StructuralFraming},
            {"OST_Ceilings", BuiltInCategory.OST_Ceilings}, {"Ceilings", BuiltInCategory.OST_Ceilings},
            {"OST_Roofs", BuiltInCategory.OST_Roofs}, {"Roofs", BuiltInCategory.OST_Roofs},
            {"OST_Stairs", BuiltInCategory.OST_Stairs}, {"Stairs", BuiltInCategory.OST_Stairs},
            {"OST_Materials", BuiltInCategory.OST_Materials}, {"Materials", BuiltInCategory.OST_Materials},
            {"OST_Areas", BuiltInCategory.OST_Areas}, {"Areas", BuiltInCategory.OST_Areas},
            {"OST_Sheets", BuiltInCategory.OST_Sheets}, {"Sheets", BuiltInCategory.OST_Sheets},
            {"OST_Views", BuiltInCategory.OST_Views}, {"Views", BuiltInCategory.OST_Views},
            {"OST_Railings", BuiltInCategory.OST_Railings},
            {"OST_Parking", BuiltInCategory.OST_Parking},
            {"OST_Planting", BuiltInCategory.OST_Planting},
            {"OST_MechanicalEquipment", BuiltInCategory.OST_MechanicalEquipment},
            {"OST_ElectricalEquipment", BuiltInCategory.OST_ElectricalEquipment},
            {"OST_ElectricalFixtures", BuiltInCategory.OST_ElectricalFixtures},
            {"OST_LightingFixtures", BuiltInCategory.OST_LightingFixtures},
            {"OST_PlumbingFixtures", BuiltInCategory.OST_PlumbingFixtures},
            {"OST_PipeCurves", BuiltInCategory.OST_PipeCurves},
            {"OST_DuctCurves", BuiltInCategory.OST_DuctCurves}
        };
        
        /// <summary>
        /// The parameters stay in the field until replaced, so a later run without a new
        /// SetParameters call reuses the previous request.
        /// </summary>
        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }
        
        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            // Only scheduleName has a default. The category inputs are all optional and are
            // resolved below.
            var scheduleName = _parameters["scheduleName"]?.Value<string>() ?? "New Schedule";
            var scheduleType = _parameters["scheduleType"]?.Value<string>();
            var category = _parameters["category"]?.Value<string>();
            var categoryId = _parameters["categoryId"]?.Value<long?>();
            // Resolution order below: scheduleType through ScheduleTypeMap, then category through
            // CategoryMap, then category parsed as a BuiltInCategory name ignoring case, and
            // categoryId only if all of those left the ID invalid. For example, scheduleType
            // "DoorSchedule" with category "Walls" yields Doors, and an unknown scheduleType falls
            // through to category. Enum.TryParse also accepts numeric strings.
            var areaSchemeId = _parameters["areaSchemeId"]?.Value<long?>();

            // Determine schedule category
            var scheduleCatId = ElementId.InvalidElementId;

            // 1. Try scheduleType mapping
            if (scheduleType != null && ScheduleTypeMap.TryGetValue(scheduleType, out var schedBic))
                scheduleCatId = new ElementId((long)schedBic);
            // 2. Try category name mapping
            else if (category != null && CategoryMap.TryGetValue(category, out var catBic))
                scheduleCatId = new ElementId((long)catBic);
            // 3. Try category name parse
            else if (category != null && Enum.TryParse<BuiltInCategory>(category, true, out var catBic2))
                scheduleCatId = new ElementId((long)catBic2);
            // 4. Direct ID
            if (scheduleCatId == ElementId.InvalidElementId && categoryId.HasValue && categoryId.Value > 0)
                scheduleCatId = CreateElementId(categoryId.Value);

            // These override any resolved category. "SheetList" and "ViewList" are not keys of
            // ScheduleTypeMap, so they reach this point without resolving anything from
            // scheduleType.
            bool isSheetList = scheduleType?.Equals("SheetList", StringComparison.OrdinalIgnoreCase) ?? false;
            bool isViewList = scheduleType?.Equals("ViewList", StringComparison.OrdinalIgnoreCase) ?? false;
            if (isSheetList) scheduleCatId = new ElementId((long)BuiltInCategory.OST_Sheets);
            if (isViewList) scheduleCatId = new ElementId((long)BuiltInCategory.OST_Views);

            // A positive areaSchemeId forces the category to Areas whatever was resolved, because
            // the area-scheme overload below is used only for Areas. A sheet list or view list
            // still wins later, since its branch is tested first.
            var tableId = areaSchemeId.HasValue && areaSchemeId.Value > 0 ? CreateElementId(areaSchemeId.Value) : ElementId.InvalidElementId;
            if (tableId != ElementId.InvalidElementId)
            {
                var catElement = Category.GetCategory(doc, scheduleCatId);
                if (catElement == null || catElement.Id != new ElementId((long)BuiltInCategory.OST_Areas))
                    scheduleCatId = new ElementId((long)BuiltInCategory.OST_Areas);
            }

            using (var trans = new Transaction(doc, "Create Schedule"))
            {
                trans.Start();
                try
                {
                    ViewSchedule schedule;
                    // Branch order matters: sheet list, view list, area schedule, then plain
                    // category schedule. If no category was resolved, InvalidElementId is passed
                    // unchanged to CreateSchedule.
                    if (isSheetList)
                        schedule = ViewSchedule.CreateSheetList(doc);
                    else if (isViewList)
                        schedule = ViewSchedule.CreateViewList(doc);
                    else if (tableId != ElementId.InvalidElementId && scheduleCatId == new ElementId((long)BuiltInCategory.OST_Areas))
                        schedule = ViewSchedule.CreateSchedule(doc, scheduleCatId, tableId);
                    else
                        schedule = ViewSchedule.CreateSchedule(doc, scheduleCatId);

                    if (schedule != null)
                    {
                        // Name conflicts are swallowed, so the schedule may keep a default name,
                        // and that name is what the result reports.
                        try { schedule.Name = scheduleName; } catch { }

                        // Add fields
                        var fieldsArray = _parameters["fields"]?.ToObject<JArray>();
                        if (fieldsArray != null)
                        {
                            // Fields are matched by display name ignoring case, and the first
                            // match wins. Unknown names and entries without parameterName are
                            // skipped, and a field that AddField rejects is dropped without
                            // stopping the rest. Columns are added in array order.
                            var schedulableFields = schedule.Definition.GetSchedulableFields();
                            foreach (var fieldParam in fieldsArray)
                            {
                                var paramName = fieldParam["parameterName"]?.Value<string>();
                                if (string.IsNullOrEmpty(paramName)) continue;

                                var field = schedulableFields.FirstOrDefault(f =>
                                    f.GetName(doc).Equals(paramName, StringComparison.OrdinalIgnoreCase));
                                if (field != null)
                                {
                                    try
                                    {
                                        var schedField = schedule.Definition.AddField(field);
                                        var heading = fieldParam["heading"]?.Value<string>();
                                        // An empty or missing heading leaves the default column
                                        // heading.
                                        if (!string.IsNullOrEmpty(heading))
                                            schedField.ColumnHeading = heading;
                                    }
                                    catch { }
                                }
                            }
                        }

                        // Sort order
                        var sortArray = _parameters["sortBy"]?.ToObject<JArray>();
                        if (sortArray != null)
                        {
                            // The count is taken after the fields above were added, so sort
                            // entries can match any field now in the definition. Each matching
                            // entry appends a sort level in array order; for example, entries for
                            // Level then Mark sort by Level first and Mark second.
                            var fieldCount = schedule.Definition.GetFieldCount();
                            foreach (var sortParam in sortArray)
                            {
                                var paramName = sortParam["parameterName"]?.Value<string>();
                                var ascending = sortParam["ascending"]?.Value<bool>() ?? true;
                                if (!string.IsNullOrEmpty(paramName))
                                {
                                    for (int i = 0; i < fieldCount; i++)
                                    {
                                        var f = schedule.Definition.GetField(i);
                                        // Matches on the schedule field's own name rather than the
                                        // schedulable-field name used above. Only the first
                                        // matching field gets a sort level; names with no match
                                        // add nothing.
                                        if (f.GetName().Equals(paramName, StringComparison.OrdinalIgnoreCase))
                                        {
                                            var sortField = new ScheduleSortGroupField(f.FieldId,
                                                ascending ? ScheduleSortOrder.Ascending : ScheduleSortOrder.Descending);
                                            schedule.Definition.AddSortGroupField(sortField);
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // Always written, so omitting itemizeEveryInstance turns itemizing off.
                        var itemize = _parameters["itemizeEveryInstance"]?.Value<bool>() ?? false;
                        schedule.Definition.IsItemized = itemize;

                        trans.Commit();
                        SetSuccess("Schedule created", new { scheduleId = GetElementIdValue(schedule), name = schedule.Name });
                    }
                    else { trans.RollBack(); SetError("Failed to create schedule"); }
                }
                catch (Exception ex) { trans.RollBack(); SetError($"{HandlerName} failed: {ex.Message}"); }
            }
        }
    }
}
