/*
 * Checks CsvWriter output against exact text, with each line ending in Environment.NewLine. It
 * covers which fields get quoted, how the delimiter and header options change that, and that
 * writing to a caller's writer flushes without closing it.
 */
using Obmevia.Collections;
using Obmevia.Text;
using Xunit;

namespace Tests;

public class CsvWriterTests
{
    static Table<string> Make(string[] columns, params string[][] rows)
    {
        var table = new Table<string>();
        table.Columns.AddRange(columns);
        foreach (var row in rows)
        {
            var r = new TableRow<string>();
            r.Cells.AddRange(row.Select(v => new TableCell<string> { Value = v }));
            table.Rows.Add(r);
        }
        return table;
    }

    static string Lines(params string[] lines) => string.Concat(lines.Select(l => l + Environment.NewLine));

    [Fact]
    public void WritesHeaderAndRowsQuotingSpecialFields()
    {
        var table = Make(["name", "no,te"],
            ["plain", "x,y"],
            ["He said \"hi\"", null],
            ["two\nlines", "cr\rhere"]);
        // Commas, line breaks and double quotes force quoting, inner quotes are doubled, and a
        // null cell is written as an empty field.
        Assert.Equal(Lines("name,\"no,te\"", "plain,\"x,y\"", "\"He said \"\"hi\"\"\",", "\"two\nlines\",\"cr\rhere\""),
            CsvWriter.WriteToString(table));
    }

    [Fact]
    public void DelimiterAndHeaderChoices()
    {
        var table = Make(["a b", "c"], ["x y", "p,q;r"]);
        // every character of a multi-character delimiter forces quoting; a comma no longer does
        Assert.Equal(Lines("\"a b\"; c", "\"x y\"; \"p,q;r\""), CsvWriter.WriteToString(table, "; "));
        // The third argument drops the header row. With a tab delimiter, commas and semicolons
        // need no quotes, and a null delimiter falls back to the comma.
        Assert.Equal(Lines("x y\tp,q;r"), CsvWriter.WriteToString(table, "\t", true));
        Assert.Equal(Lines("x y,\"p,q;r\""), CsvWriter.WriteToString(table, null, true));
        // A table with no columns and no rows, written without a header, gives an empty string
        // rather than a blank line.
        Assert.Equal("", CsvWriter.WriteToString(Make([]), null, true));
    }

    [Fact]
    public void WriteFlushesButLeavesWriterOpen()
    {
        using var stream = new MemoryStream();
        using var writer = new StreamWriter(stream);
        new CsvWriter().Write(Make(["h"], ["v"]), writer);
        Assert.Equal(Lines("h", "v"), System.Text.Encoding.UTF8.GetString(stream.ToArray()));
        writer.Write("more");
        writer.Flush();
        Assert.EndsWith("more", System.Text.Encoding.UTF8.GetString(stream.ToArray()));
    }
}
