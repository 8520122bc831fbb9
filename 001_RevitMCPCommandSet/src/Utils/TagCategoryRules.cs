/*
 * The model category → tag category table of the tagging handler (there is no Revit API for the
 * pairing), and the refusals for a category without a row and for a tag category the installed
 * Revit does not define.
 */
using System.Collections.Generic;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Which tag category tags which model category, by BuiltInCategory enum names.
    /// </summary>
    public static class TagCategoryRules
    {
        /// <summary>
        /// Model category enum name → tag category enum name, scanned in order.
        /// </summary>
        public static readonly IEnumerable<KeyValuePair<string, string>> Rows = new List<KeyValuePair<string, string>>
        {
            Row("OST_DuctCurves", "OST_DuctTags"),
            Row("OST_FlexDuctCurves", "OST_FlexDuctTags"),
            Row("OST_DuctFitting", "OST_DuctFittingTags"),
            Row("OST_DuctAccessory", "OST_DuctAccessoryTags"),
            Row("OST_DuctTerminal", "OST_DuctTerminalTags"),
            Row("OST_PipeCurves", "OST_PipeTags"),
            Row("OST_FlexPipeCurves", "OST_FlexPipeTags"),
            Row("OST_PipeFitting", "OST_PipeFittingTags"),
            Row("OST_PipeAccessory", "OST_PipeAccessoryTags"),
            Row("OST_MechanicalEquipment", "OST_MechanicalEquipmentTags"),
            Row("OST_CableTray", "OST_CableTrayTags"),
            Row("OST_Conduit", "OST_ConduitTags"),
            Row("OST_ElectricalEquipment", "OST_ElectricalEquipmentTags"),
            Row("OST_ElectricalFixtures", "OST_ElectricalFixtureTags"),
            Row("OST_LightingFixtures", "OST_LightingFixtureTags"),
            Row("OST_PlumbingFixtures", "OST_PlumbingFixtureTags"),
            Row("OST_Walls", "OST_WallTags"),
            Row("OST_Doors", "OST_DoorTags"),
            Row("OST_Windows", "OST_WindowTags"),
            Row("OST_Rooms", "OST_RoomTags"),
            Row("OST_MEPSpaces", "OST_MEPSpaceTags"),
            Row("OST_Floors", "OST_FloorTags"),
            Row("OST_Ceilings", "OST_CeilingTags"),
            Row("OST_StructuralFraming", "OST_StructuralFramingTags"),
            Row("OST_StructuralColumns", "OST_StructuralColumnTags"),
        };

        /// <summary>
        /// The refusal for a model category with no row and no tag type named by the caller.
        /// </summary>
        public static string UnmappedMessage(string enumName, string label)
        {
            return $"Category '{label}' ({enumName}) has no confirmed tag category, so no tag type can be chosen for it. "
                + "Name the tag type to use with tagTypeId or tagTypeName. Nothing was tagged.";
        }

        /// <summary>
        /// The refusal for a tag category the installed Revit does not define.
        /// </summary>
        public static string MissingEnumMessage(string tagEnumName, string revitVersion)
        {
            return $"The tag category {tagEnumName} is not defined in this Revit ({revitVersion}). "
                + "Name the tag type to use with tagTypeId or tagTypeName. Nothing was tagged.";
        }

        private static KeyValuePair<string, string> Row(string model, string tag) => new KeyValuePair<string, string>(model, tag);
    }
}
