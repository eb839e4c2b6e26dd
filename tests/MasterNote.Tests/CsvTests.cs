/*
 * Checks that Workspace.CreateFromCsv turns CSV bytes into typed cells under the given
 * CsvInputSettings, refuses malformed input with InvalidDataException, and reads back what
 * CsvExport.Full writes as equal values. Import builds a one-table workspace from the shared
 * Definition and returns that table's rows, so each test varies only the bytes and the settings.
 */
using System.Text;
using MasterNote.Core;
using MasterNoteDiffSpike;
using MasterNoteIntegrationSpike;
using MasterNoteSchemaSpike;
using static MasterNote.Tests.TestData;

namespace MasterNote.Tests;

/// <summary>Importing a table from CSV, and reading back what the CSV export writes.</summary>
public class CsvTests
{
    /// <summary>
    /// The key is code, and price is a decimal column whose cells come back as number cells that
    /// keep the raw text, so 12.50 stays 12.50.
    /// </summary>
    static readonly Master Definition = new("m", "mn_items", ["code"],
        new Snapshot([new Column("code", "code", "text", 10), new Column("name", "name", "text", 50), new Column("price", "price", "decimal", 8, 2)], []), new());

    static Row[] Import(byte[] bytes, CsvInputSettings settings) =>
        Workspace.CreateFromCsv("p", Definition, bytes, settings, "").Read().Masters.Single().Data.Rows;

    /// <summary>
    /// One quoted field holds a comma, a CRLF and doubled quotes; A2 gives the NULL token for both
    /// value columns; A3 has an empty name and ends in a bare LF, so both line ends are read.
    /// </summary>
    const string Text = "code,name,price\r\nA1,\"カンマ, と改行\r\nと \"\"引用\"\"\",12.50\r\nA2,<NULL>,<NULL>\r\nA3,,0\n";

    [Fact]
    public void TableIsImportedFromUtf8AndFromCp932()
    {
        var settings = new CsvInputSettings(NullToken: "<NULL>");
        var rows = Import(Utf8(Text), settings);
        Assert.Equal(["A1", "A2", "A3"], rows.Select(r => r.Values["code"].Raw));
        Assert.Equal(new Cell("text", "カンマ, と改行\r\nと \"引用\""), rows[0].Values["name"]);
        Assert.Equal(new Cell("number", "12.50"), rows[0].Values["price"]);
        Assert.Equal([new Cell("null"), new Cell("null")], [rows[1].Values["name"], rows[1].Values["price"]]);
        Assert.Equal(new Cell("text", ""), rows[2].Values["name"]);
        // Code page 932 is not built into .NET, so the code-pages provider must be registered
        // before GetEncoding(932) is called.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var cp932 = Import(Encoding.GetEncoding(932).GetBytes(Text), settings with { Cp932 = true });
        Assert.Equal(rows.Select(r => r.Values), cp932.Select(r => r.Values));
        // Shift_JIS bytes are not UTF-8.
        Assert.Throws<InvalidDataException>(() => Import(Encoding.GetEncoding(932).GetBytes(Text), settings));
    }

    /// <summary>
    /// In order: a row with two fields, a blank key, an unclosed quote, a quote inside an unquoted
    /// field, the header in another column order, and an empty file.
    /// </summary>
    [Theory]
    [InlineData("code,name,price\r\nA1,x\r\n")]
    [InlineData("code,name,price\r\n ,x,1\r\n")]
    [InlineData("code,name,price\r\nA1,\"x,1\r\n")]
    [InlineData("code,name,price\r\nA1,x\"y\",1\r\n")]
    [InlineData("name,code,price\r\nA1,x,1\r\n")]
    [InlineData("")]
    public void MalformedCsvIsRefused(string text) =>
        Assert.Throws<InvalidDataException>(() => Import(Utf8(text), new CsvInputSettings()));

    [Fact]
    public void TabSeparatedFileWithoutHeaderReadsInTheConfiguredOrder()
    {
        // With HasHeader false, fields map by position through ColumnOrder: x goes to name, B1 to
        // code and 3 to price.
        var rows = Import(Utf8("x\tB1\t3\r\n"), new CsvInputSettings(Delimiter: '\t', HasHeader: false, ColumnOrder: ["name", "code", "price"]));
        Assert.Equal(["B1", "x", "3"], [rows[0].Values["code"].Raw, rows[0].Values["name"].Raw, rows[0].Values["price"].Raw]);
    }

    [Fact]
    public void FullCsvExportReadsBackUnchanged()
    {
        var rows = Import(Utf8(Text), new CsvInputSettings(NullToken: "<NULL>"));
        var bytes = CsvExport.Full(Definition.Data with { Rows = rows }, "<NULL>");
        // Every field is quoted, the header and the NULL token included, inner quotes are doubled,
        // and each row ends in CRLF.
        Assert.StartsWith("\"code\",\"name\",\"price\"\r\n\"A1\",\"カンマ, と改行\r\nと \"\"引用\"\"\",\"12.50\"\r\n\"A2\",\"<NULL>\",\"<NULL>\"\r\n", Encoding.UTF8.GetString(bytes));
        Assert.Equal(rows.Select(r => r.Values), Import(bytes, new CsvInputSettings(NullToken: "<NULL>")).Select(r => r.Values));
    }
}
