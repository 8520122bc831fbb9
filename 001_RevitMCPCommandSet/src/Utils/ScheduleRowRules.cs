/*
 * Reads a schedule's body rows for get_data: finds the heading row among the first rows, skips
 * blank rows and stops at the row cap. The cell reads are the caller's.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// The body of a schedule as get_data returns it.
    /// </summary>
    public sealed class ScheduleBodyRead
    {
        /// <summary>Data rows, blank rows left out, at most the cap.</summary>
        public List<List<string>> Rows { get; } = new List<List<string>>();

        /// <summary>The rows up to and including the heading row (title rows included).</summary>
        public List<List<string>> HeadingRows { get; } = new List<List<string>>();

        public bool HeadingRowFound { get; set; }
        public bool Truncated { get; set; }
        public int BlankRowsSkipped { get; set; }
    }

    /// <summary>
    /// Heading detection, blank filtering and truncation of schedule body rows.
    /// </summary>
    public static class ScheduleRowRules
    {
        /// <summary>How many leading body rows are searched for the heading row.</summary>
        public const int HeadingSearchRows = 6;

        public static ScheduleBodyRead Read(int totalRows, Func<int, List<string>> readRow, List<string> visibleHeadings, bool showHeaders, int maxRows)
        {
            var read = new ScheduleBodyRead();
            var rows = new List<List<string>>();
            for (int r = 0; r < totalRows; r++) rows.Add(readRow(r) ?? new List<string>());

            int first = 0;
            if (showHeaders && visibleHeadings != null && visibleHeadings.Count > 0)
            {
                for (int r = 0; r < Math.Min(HeadingSearchRows, rows.Count); r++)
                {
                    var cells = rows[r].Select(Clean).ToList();
                    if (cells.SequenceEqual(visibleHeadings.Select(Clean)))
                    {
                        read.HeadingRowFound = true;
                        read.HeadingRows.AddRange(rows.Take(r + 1));
                        first = r + 1;
                        break;
                    }
                }
            }

            for (int r = first; r < rows.Count; r++)
            {
                if (rows[r].All(c => string.IsNullOrWhiteSpace(c)))
                {
                    read.BlankRowsSkipped++;
                    continue;
                }
                if (read.Rows.Count >= maxRows)
                {
                    read.Truncated = true;
                    break;
                }
                read.Rows.Add(rows[r]);
            }
            return read;
        }

        private static string Clean(string s) => (s ?? string.Empty).Trim();
    }
}
