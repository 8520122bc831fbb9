/*
 * Reads a schedule's visible field names and the text of every body cell, then writes them to a
 * file. The output is a headers-plus-rows JSON object when format is json, and CSV otherwise.
 * Parameters are checked first and the ViewSchedule is looked up next; all reading and writing
 * runs inside one try, so a Revit or file error becomes a SetError message. EscapeCsv quotes
 * individual CSV values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.ModelManagement
{
    public class ExportScheduleDataEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Export Schedule Data";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            // A missing scheduleId reads as 0, which is rejected just like an explicit 0.
            long scheduleId = _parameters["scheduleId"]?.Value<long>() ?? 0;
            if (scheduleId == 0) { SetError("scheduleId is required (ViewSchedule element ID)"); return; }

            var filePath = _parameters["filePath"]?.Value<string>();
            if (string.IsNullOrWhiteSpace(filePath)) { SetError("filePath is required (output file path)"); return; }

            var format = _parameters["format"]?.Value<string>() ?? "csv";

            var schedule = doc.GetElement(CreateElementId(scheduleId)) as ViewSchedule;
            if (schedule == null) { SetError("Schedule not found"); return; }

            try
            {
                var definition = schedule.Definition;
                var fieldOrder = definition.GetFieldOrder();
                var headers = new List<string>();

                foreach (var fid in fieldOrder)
                {
                    var field = definition.GetField(fid);
                    // Hidden fields are skipped, so headers lists only the columns shown in the
                    // schedule.
                    if (field != null && !field.IsHidden)
                        headers.Add(field.GetName());
                }

                var tableData = schedule.GetTableData();
                var bodySection = tableData.GetSectionData(SectionType.Body);
                if (bodySection == null) { SetError("Schedule has no body section"); return; }

                var rows = new List<List<string>>();
                // Cell text is read over the body section's own row and column counts, independent
                // of how many headers were found; a null cell becomes an empty string.
                int numRows = bodySection.NumberOfRows;
                int numCols = bodySection.NumberOfColumns;

                for (int r = 0; r < numRows; r++)
                {
                    var row = new List<string>();
                    for (int c = 0; c < numCols; c++)
                    {
                        var cellText = bodySection.GetCellText(r, c);
                        row.Add(cellText ?? "");
                    }
                    rows.Add(row);
                }

                var dir = System.IO.Path.GetDirectoryName(filePath);
                // A bare file name has no directory part, so no folder is created and the path is
                // used as given.
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);

                if (format.Equals("json", StringComparison.OrdinalIgnoreCase))
                {
                    var rowsAsDicts = new List<Dictionary<string, string>>();
                    foreach (var row in rows)
                    {
                        var dict = new Dictionary<string, string>();
                        // Headers and cells pair by position and stop at the shorter list. A
                        // repeated header name keeps the later cell, because the indexer
                        // overwrites. For example, headers [Type, Count] with a row of three cells
                        // give two keys.
                        for (int i = 0; i < headers.Count && i < row.Count; i++)
                            dict[headers[i]] = row[i];
                        rowsAsDicts.Add(dict);
                    }
                    var jsonContent = Newtonsoft.Json.JsonConvert.SerializeObject(new { headers = headers, rows = rowsAsDicts }, Newtonsoft.Json.Formatting.Indented);
                    System.IO.File.WriteAllText(filePath, jsonContent);
                }
                else
                {
                    // CSV format
                    var csvLines = new List<string>();
                    csvLines.Add(string.Join(",", headers.Select(h => EscapeCsv(h))));
                    foreach (var row in rows)
                        csvLines.Add(string.Join(",", row.Select(EscapeCsv)));
                    System.IO.File.WriteAllLines(filePath, csvLines);
                }

                // columnCount reports the number of headers, not numCols.
                SetSuccess($"Exported schedule data ({rows.Count} rows) to {filePath}",
                    new { success = true, method = "export_schedule_data", filePath = filePath, rowCount = rows.Count, columnCount = headers.Count });
            }
            catch (Exception ex)
            {
                SetError("Export schedule data failed: " + ex.Message);
            }
        }

        private static string EscapeCsv(string s)
        {
            // Values that contain a comma, double quote or newline are wrapped in quotes, with
            // inner quotes doubled: a"b becomes "a""b". Other values pass through unchanged.
            if (s == null) return "";
            if (s.Contains(",") || s.Contains("\"") || s.Contains("\n"))
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }
    }
}
