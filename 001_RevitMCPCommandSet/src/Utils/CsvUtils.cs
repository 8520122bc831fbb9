/*
 * Writes and reads CSV text with quote-based escaping. EscapeField quotes a value only when it
 * holds a comma, a double quote, a CR or an LF, and BuildLine joins escaped fields with commas.
 * ParseDocument walks a whole non-null document one character at a time, tracking whether it is
 * inside quotes, to split it back into rows of unescaped cells.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// RFC 4180 CSV escaping for headers and string fields. Numeric and boolean cells stay
    /// unquoted since they never need it; every user-controlled string passes through
    /// <see cref="EscapeField"/>/<see cref="BuildLine"/> so a comma, quote, or newline in a value
    /// can't shift columns.
    /// </summary>
    public static class CsvUtils
    {
        /// <summary>
        /// Escape a single CSV field. Wrap in double quotes (and double any internal quotes)
        /// only when the value contains a comma, quote, or newline; otherwise the value is
        /// returned unchanged so existing output format and any downstream consumers stay
        /// byte-identical for ordinary (comma-free) field values.
        /// </summary>
        public static string EscapeField(string field)
        {
            // Null becomes an empty cell rather than an exception.
            if (field == null) return "";
            if (field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return field;
            // Every inner quote is doubled and the whole value is then wrapped. For example, the
            // value a "b" c with a comma after it becomes a quoted cell in which each inner quote
            // appears twice.
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>Escape each field and join the set into a single CSV data line.</summary>
        public static string BuildLine(IEnumerable<string> fields)
        {
            var sb = new StringBuilder();
            // Tracks whether a separator is due, so a single field produces no comma and an empty
            // sequence produces an empty string.
            bool first = true;
            foreach (var f in fields)
            {
                if (!first) sb.Append(',');
                sb.Append(EscapeField(f));
                first = false;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parse a whole CSV document into rows of raw (already-unquoted) fields. Inverse of
        /// escaping/building: handles RFC 4180 quoting so a quoted cell containing commas,
        /// doubled quotes, or newlines round-trips back to its original value.
        /// </summary>
        public static List<List<string>> ParseDocument(string text)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var cell = new StringBuilder();
            // inQuotes holds from an opening quote to its closing quote. fieldStarted records that
            // the current line has content, so a last line without a trailing newline is still
            // emitted.
            bool inQuotes = false;
            bool fieldStarted = false;
            int n = text.Length;
            for (int i = 0; i < n; i++)
            {
                char c = text[i];
                if (inQuotes)
                {
                    if (c == '"')
                    {
                        // Inside a quoted field, a doubled quote is one literal quote; the index
                        // skips the second quote so it is not read as a closing one.
                        if (i + 1 < n && text[i + 1] == '"')
                        {
                            cell.Append('"');
                            i++;
                        }
                        else
                        {
                            // A lone quote closes the quoted section, but characters after it and
                            // before the next comma are still appended to the same cell.
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        cell.Append(c);
                    }
                }
                else if (c == '"')
                {
                    // A quote seen outside quotes opens quoting even in the middle of a cell; the
                    // quote character itself is not kept.
                    inQuotes = true;
                    fieldStarted = true;
                }
                else if (c == ',')
                {
                    row.Add(cell.ToString());
                    cell.Clear();
                    fieldStarted = true;
                }
                else if (c == '\r')
                {
                    // Tolerate CRLF by ignoring the CR; LF handles the row break.
                }
                else if (c == '\n')
                {
                    // A newline outside quotes ends both the cell and the row. Inside quotes it
                    // was appended as data above, which is how multi-line cells survive.
                    row.Add(cell.ToString());
                    cell.Clear();
                    rows.Add(row);
                    row = new List<string>();
                    fieldStarted = false;
                }
                else
                {
                    cell.Append(c);
                    fieldStarted = true;
                }
            }
            // Flushes a last row that has no trailing newline. "a,b" yields [a, b], while "a,b"
            // followed by a newline yields only that row, because the newline already emitted it
            // and reset every flag. A final line holding only an empty quoted field still yields
            // one row with one empty cell, since fieldStarted is set, and empty text yields no
            // rows.
            if (fieldStarted || cell.Length > 0 || row.Count > 0)
            {
                row.Add(cell.ToString());
                rows.Add(row);
            }
            return rows;
        }
    }
}
