using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Chime.Utils.ConsoleTables
{
    /// <summary>
    /// A plain text table for log output: named columns, rows of values, rendered with aligned columns.
    /// </summary>
    public class ConsoleTable
    {
        private readonly List<string> _columns;
        private readonly List<string[]> _rows = new List<string[]>();

        /// <summary>
        /// Creates a table with the given column headers.
        /// </summary>
        public ConsoleTable(params string[] columns)
        {
            // A null array gives no columns. Null headers become empty.
            _columns = (columns ?? new string[0]).Select(c => c ?? string.Empty).ToList();
        }

        /// <summary>
        /// Adds a row; values are written with ToString() (null as empty). Missing values are left empty, extra values are dropped.
        /// </summary>
        public ConsoleTable AddRow(params object[] values)
        {
            // AddRow(null) arrives as a null array and is treated as one null value.
            values = values ?? new object[] { null };
            // Every row has exactly one cell per column, which ToMinimalString relies on.
            var row = new string[_columns.Count];
            for (int i = 0; i < row.Length; i++)
            {
                row[i] = i < values.Length ? Format(values[i]) : string.Empty;
            }

            _rows.Add(row);
            return this;
        }

        /// <summary>
        /// Renders the table as a header line, a line of dashes under each column and one line per row.
        /// </summary>
        public string ToMinimalString()
        {
            var widths = new int[_columns.Count];
            for (int i = 0; i < widths.Length; i++)
            {
                // The widest of header and cells. For example, "Setting" and "Smtp.SmtpPort" give
                // 13.
                widths[i] = Math.Max(_columns[i].Length, _rows.Count == 0 ? 0 : _rows.Max(r => r[i].Length));
            }

            var sb = new StringBuilder();
            AppendLine(sb, _columns, widths);
            AppendLine(sb, widths.Select(w => new string('-', w)).ToList(), widths);
            foreach (var row in _rows)
            {
                AppendLine(sb, row, widths);
            }

            return sb.ToString();
        }

        public override string ToString()
        {
            return ToMinimalString();
        }

        private static void AppendLine(StringBuilder sb, IList<string> cells, int[] widths)
        {
            var line = new StringBuilder();
            for (int i = 0; i < widths.Length; i++)
            {
                if (i > 0)
                {
                    line.Append("  ");
                }

                line.Append(cells[i].PadRight(widths[i]));
            }

            // Trailing padding is trimmed, so short last cells leave no trailing spaces.
            sb.Append(line.ToString().TrimEnd()).Append(Environment.NewLine);
        }

        private static string Format(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            var formattable = value as IFormattable;
            // Uses the current culture, unlike the invariant format of settings.xml.
            var text = formattable != null ? formattable.ToString(null, CultureInfo.CurrentCulture) : value.ToString();
            // Line breaks become spaces so each row stays on one line.
            return (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
        }
    }
}
