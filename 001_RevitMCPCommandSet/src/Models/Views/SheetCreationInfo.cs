/*
 * Request of the sheet creation handlers: one sheet (number, name, title block) or a batch of sheets with their viewports.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.Views
{
    /// <summary>
    /// One sheet to create.
    /// </summary>
    public class SheetCreationInfo
    {
        [JsonProperty("sheetNumber")] public string SheetNumber { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("titleBlockId")] public string TitleBlockId { get; set; }
        [JsonProperty("titleBlockName")] public string TitleBlockName { get; set; }
        [JsonProperty("dryRun")] public bool? DryRun { get; set; }
    }

    /// <summary>
    /// Several sheets with one title block type.
    /// </summary>
    public class SheetBatchCreationInfo
    {
        [JsonProperty("titleBlockTypeId")] public long TitleBlockTypeId { get; set; }
        [JsonProperty("sheets")] public List<SheetBatchItemInfo> Sheets { get; set; }
    }

    /// <summary>
    /// One sheet of a batch: number, name, layout ("2x2" or free) and viewports.
    /// </summary>
    public class SheetBatchItemInfo
    {
        [JsonProperty("sheetNumber")] public string SheetNumber { get; set; }
        [JsonProperty("sheetName")] public string SheetName { get; set; }
        [JsonProperty("layout")] public string Layout { get; set; }
        [JsonProperty("viewports")] public List<SheetViewportInfo> Viewports { get; set; }
    }

    /// <summary>
    /// A view to place on a batch sheet, at X/Y in millimetres.
    /// </summary>
    public class SheetViewportInfo
    {
        [JsonProperty("viewId")] public long ViewId { get; set; }
        [JsonProperty("x")] public double? X { get; set; }
        [JsonProperty("y")] public double? Y { get; set; }
    }
}
