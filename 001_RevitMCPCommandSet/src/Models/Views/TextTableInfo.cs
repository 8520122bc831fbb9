/*
 * Request of place_text_table: the sheet, the text type, the title, the column headings and rows of cells, the notes under the table, the position on the sheet in millimetres and the dry-run switch.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;

namespace RevitMCPCommandSet.Models.Views
{
    /// <summary>
    /// Request of place_text_table.
    /// </summary>
    public class TextTableInfo
    {
        [JsonProperty("sheetNumber")] public string SheetNumber { get; set; }
        [JsonProperty("textTypeName")] public string TextTypeName { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("columns")] public List<string> Columns { get; set; }
        [JsonProperty("rows")] public List<List<string>> Rows { get; set; }
        [JsonProperty("currentOption")] public string CurrentOption { get; set; }
        [JsonProperty("assumptions")] public string Assumptions { get; set; }
        /// <summary>Top-left corner on the sheet in millimetres (x, y); null to place it beside the plan viewport.</summary>
        [JsonProperty("position")] public JZPoint Position { get; set; }
        [JsonProperty("dryRun")] public bool DryRun { get; set; }
    }
}
