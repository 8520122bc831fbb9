/*
 * Request of export_document: the format, the folder and file name, the views or sheets to export, and the dry-run/approve switches.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.Export
{
    /// <summary>
    /// Request of export_document.
    /// </summary>
    public class ExportDocumentInfo
    {
        [JsonProperty("format")] public string Format { get; set; }
        [JsonProperty("folderPath")] public string FolderPath { get; set; }
        [JsonProperty("fileName")] public string FileName { get; set; }
        [JsonProperty("viewIds")] public List<string> ViewIds { get; set; }
        [JsonProperty("dryRun")] public bool DryRun { get; set; }
        [JsonProperty("approve")] public bool Approve { get; set; }
    }
}
