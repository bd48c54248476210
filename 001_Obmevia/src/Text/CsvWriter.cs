/*
 * Turns a table of strings into delimited text, writing one header line of column names unless
 * turned off and then one line per row. The constructors fix the delimiter, the header choice and
 * the set of characters that force quoting. Write runs every header and cell through FormatField
 * and joins the results with the delimiter. The static WriteToString overloads build a writer,
 * send its output to a StringWriter and return the collected text.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obmevia.Collections;

namespace Obmevia.Text
{
    /// <summary>
    /// Writes table to a comma separated values.
    /// </summary>
    /// <remarks>
    /// http://tools.ietf.org/html/rfc4180
    /// http://en.wikipedia.org/wiki/Comma-separated_values
    /// http://en.wikipedia.org/wiki/Tab-separated_values
    /// </remarks>
    public class CsvWriter
    {
        private readonly bool _withoutHeaders;
        private readonly string _delemiter;
        /// <summary>
        /// Holds each distinct character of the delimiter plus carriage return, line feed and the
        /// double quote; a field containing any one of them is wrapped in quotes.
        /// </summary>
        private readonly char[] _quotingChars;
        private const string DefaultDelemiter = ",";

        /// <summary>
        /// Create a CSV writer using the comma(,) as delemiter.
        /// </summary>
        public CsvWriter() : this(null)
        {
        }

        /// <summary>
        /// Create a CSV writer.
        /// </summary>
        /// <param name="delemiter">The string used to separte columns</param>
        public CsvWriter(string delemiter) : this(delemiter, false)
        {
        }

        /// <summary>
        /// Create a CSV writer with or without the header row.
        /// </summary>
        /// <param name="delemiter">The string used to separte columns</param>
        public CsvWriter(string delemiter, bool withoutHeaders)
        {
            _withoutHeaders = withoutHeaders;
            // A null delimiter falls back to a comma, which is how the parameterless constructor
            // gets comma output.
            _delemiter = delemiter??DefaultDelemiter;
            // With a multi-character delimiter such as "; " every single character counts, so a
            // field containing just a space gets quoted.
            _quotingChars = new HashSet<char>(_delemiter + "\r\n\"").ToArray();
        }

        /// <summary>
        /// Writes the content of table to the stream.
        /// </summary>
        public void Write(Table<string> table, TextWriter writer)
        {
            if (!_withoutHeaders)
            {
                // Column names are escaped and quoted by the same rules as cell values.
                writer.WriteLine(string.Join(_delemiter, table.Columns.Select(FormatField)));
            }

            foreach (var line in table.Rows.Select(row => string.Join(_delemiter, row.Cells.Select(x => FormatField(x.Value)))))
            {
                writer.WriteLine(line);
            }
            // Flushes so all rows reach the underlying writer, but the writer is not disposed; the
            // caller still owns it.
            writer.Flush();
        }

        private string FormatField(string value)
        {
            if (value == null)
            {
                return "";
            }
            // Embedded quotes are doubled, so He said "hi" becomes He said ""hi"".
            value = value.Replace("\"", "\"\"");
            // With delimiter "," the value a,b comes out as "a,b", and a value holding a line
            // break is quoted the same way.
            if (value.IndexOfAny(_quotingChars) >= 0)
            {
                value = '"' + value + '"';
            }
            return value;
        }

        /// <summary>
        /// Creates a CSV string from a table.
        /// </summary>
        public static string WriteToString(Table<string> table)
        {
            return WriteToString(table, null);
        }

        /// <summary>
        /// Creates a CSV string from a table.
        /// </summary>
        public static string WriteToString(Table<string> table, string delemiter)
        {
            return WriteToString(table, delemiter, false);
        }

        /// <summary>
        /// Creates a CSV string from a table.
        /// </summary>
        public static string WriteToString(Table<string> table, string delemiter, bool withoutHeader)
        {
            using (var writer = new StringWriter())
            {
                // Each line ends with the StringWriter's NewLine, so the returned text ends with a
                // line break whenever anything was written.
                new CsvWriter(delemiter, withoutHeader).Write(table, writer);
                return writer.ToString();
            }
        }
    }
}
