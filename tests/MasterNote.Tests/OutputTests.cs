/*
 * Items wraps rows in a table named items keyed on id, and Row turns a null name into a NULL cell,
 * so each test states only ids, keys and names. SQL scripts come back as a plan of BeforeDdl, Dml
 * and AfterDdl text, and review HTML is appended table by table to one StringBuilder.
 */
using System.Text;
using MasterNote.Core;
using MasterNoteDiffSpike;
using MasterNoteIntegrationSpike;
using MasterNoteSchemaSpike;
using MasterNoteSqlSpike;

namespace MasterNote.Tests;

/// <summary>
/// SQL, CSV and review output are paid, so these run the classes the export jobs call behind the
/// gate.
/// </summary>
public class OutputTests
{
    static readonly Column[] Columns = [new("id", "id", "text", 10), new("name", "name", "text", 50)];
    static Row Row(string id, string key, string? name) => new(id, new() { ["id"] = new("text", key), ["name"] = name is null ? new("null") : new("text", name) });
    static Master Items(params Row[] rows) => new("m", "items", ["id"], new Snapshot(Columns, rows), new());

    /// <summary>
    /// Old holds keys 1 and 2, new holds 1 with a changed name and 3 with a NULL name, giving one
    /// UPDATE, one DELETE and one INSERT and no DDL. Only MySQL doubles the backslash in O'Neil \d,
    /// as Sql.Text does; each database gets its own transaction start, and the Oracle script exits
    /// and rolls back on any error.
    /// </summary>
    [Theory]
    [InlineData(Db.MySQL, "START TRANSACTION;\nUPDATE `items` SET `name` = 'O''Neil \\\\d' WHERE `id` = '1';\nDELETE FROM `items` WHERE `id` = '2';\nINSERT INTO `items` (`id`,`name`) VALUES ('3',NULL);\nCOMMIT;\n")]
    [InlineData(Db.PostgreSQL, "BEGIN;\nUPDATE \"items\" SET \"name\" = 'O''Neil \\d' WHERE \"id\" = '1';\nDELETE FROM \"items\" WHERE \"id\" = '2';\nINSERT INTO \"items\" (\"id\",\"name\") VALUES ('3',NULL);\nCOMMIT;\n")]
    [InlineData(Db.Oracle, "WHENEVER OSERROR EXIT FAILURE ROLLBACK\nWHENEVER SQLERROR EXIT FAILURE ROLLBACK\nSET TRANSACTION READ WRITE;\nUPDATE \"items\" SET \"name\" = 'O''Neil \\d' WHERE \"id\" = '1';\nDELETE FROM \"items\" WHERE \"id\" = '2';\nINSERT INTO \"items\" (\"id\",\"name\") VALUES ('3',NULL);\nCOMMIT;\n")]
    public void ChangeSqlQuotesNamesAndValuesForEachDatabase(Db db, string dml)
    {
        var plan = SqlPlanner.Generate(Items(Row("r1", "1", "a"), Row("r2", "2", "b")), Items(Row("r1", "1", "O'Neil \\d"), Row("r3", "3", null)), db);
        Assert.Equal(["", dml, ""], [plan.BeforeDdl, plan.Dml, plan.AfterDdl]);
    }

    [Fact]
    public void FullSqlCreatesAndLoadsTheTable()
    {
        // The back quote inside the value stays single in the quoted literal; only identifiers
        // double it.
        var plan = SqlPlanner.Full(Items(Row("r1", "1", "a`b")), Db.MySQL);
        // The key becomes the primary key and each text column a VARCHAR of its length.
        Assert.Equal("CREATE TABLE `items` (`id` VARCHAR(10),`name` VARCHAR(50), PRIMARY KEY (`id`));", plan.BeforeDdl);
        Assert.Equal("START TRANSACTION;\nINSERT INTO `items` (`id`,`name`) VALUES ('1','a`b');\nCOMMIT;\n", plan.Dml);
        // A physical type set for MySQL alone needs no Oracle length unit.
        Assert.Equal("VARCHAR(50)", PhysicalSql.Type(Db.MySQL, Columns[1] with { Physical = new(MySQL: "VARCHAR", OracleLength: "") }));
        var folder = Path.Combine(Path.GetTempPath(), "mn-sql-" + Guid.NewGuid().ToString("N"));
        SqlPlanner.Export(folder, [plan]);
        // The names are sorted ordinally so the check does not depend on the order the file system
        // lists them; the list holds no after-DDL file.
        Assert.Equal(["001_01_before_ddl.sql", "001_02_dml.sql", "manifest.json", "はじめに_出力ファイルの説明.txt"], Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    /// <summary>
    /// The MySQL name has 67 characters, over 64; the PostgreSQL name has 24 characters of 3 UTF-8
    /// bytes each, 72 bytes over 63; Oracle refuses any double quote; a blank name fails before any
    /// limit is checked.
    /// </summary>
    [Theory]
    [InlineData(Db.MySQL, "a_table_name_longer_than_sixty_four_characters_is_refused_by_mysql_")]
    [InlineData(Db.PostgreSQL, "テーブル名がポストグレスの六十三バイトを超えます")]
    [InlineData(Db.Oracle, "quote\"name")]
    [InlineData(Db.MySQL, " ")]
    public void TableNameTheDatabaseCannotTakeStopsGeneration(Db db, string table) =>
        Assert.Throws<InvalidDataException>(() => SqlPlanner.Full(Items(Row("r1", "1", "a")) with { Table = table }, db));

    [Fact]
    public void FlagValueChangeStopsChangeSql()
    {
        // Flags builds a one-row snapshot whose flag column allows the given pair of values; the
        // pair changes from YN to 01 between old and new, and Generate throws instead of writing
        // SQL.
        Snapshot Flags(string values, string raw) => new([Columns[0], new("f", "f", "flag", 1, FlagValues: values)], [new("r1", new() { ["id"] = new("text", "1"), ["f"] = new("flag", raw) })]);
        Assert.Throws<InvalidDataException>(() => JsonSql.Generate(Db.MySQL, Flags("YN", "Y"), Flags("01", "1"), ["id"], new Dictionary<string, string>()));
    }

    [Fact]
    public void DifferenceCsvListsAddedChangedAndRemovedRows()
    {
        var bytes = CsvExport.Difference(Items(Row("r1", "1", "a"), Row("r2", "2", "b")).Data, Items(Row("r1", "1", "c"), Row("r3", "3", null)).Data, ["id"], "<NULL>");
        // The _change column labels each row; here changed key 1 comes first, then removed 2, then
        // added 3, whose NULL name is written as the marker.
        Assert.Equal("\"_change\",\"id\",\"name\"\r\n\"変更\",\"1\",\"c\"\r\n\"削除\",\"2\",\"b\"\r\n\"追加\",\"3\",\"<NULL>\"\r\n", Encoding.UTF8.GetString(bytes));
        // A real value equal to the NULL marker would read back as NULL.
        Assert.Throws<InvalidDataException>(() => CsvExport.Full(Items(Row("r1", "1", "<NULL>")).Data, "<NULL>"));
    }

    [Fact]
    public void ReviewShowsEachTablesChangesWithAnchorsNumberedAcrossTables()
    {
        var html = new StringBuilder(); var detail = 0;
        // Base and old are the same table; the new side changes row 1's name and adds row 2.
        // detail is passed by ref so the anchor count carries on across calls.
        Workspace.AppendMasterChanges(Items(Row("r1", "1", "a")).Data, Items(Row("r1", "1", "a")).Data, Items(Row("r1", "1", "<b>"), Row("r2", "2", null)).Data, ["id"], html, ref detail);
        Workspace.AppendMasterChanges(null, null, Items(Row("r9", "9", "x")).Data, ["id"], html, ref detail);
        // A row of a new table that stores no value for a column shows a dash there.
        Workspace.AppendMasterChanges(null, null, new Snapshot(Columns, [new("r8", new() { ["id"] = new("text", "8") })]), ["id"], html, ref detail);
        var text = html.ToString();
        // Three calls leave the counter at 2, so it does not restart at each table.
        Assert.Equal(2, detail);
        // The new value <b> is HTML-escaped inside the change text.
        Assert.Contains("<td class=\"changed\">変更</td><td>name：a → &lt;b&gt;</td><td><a href=\"#record-detail-1\">", text);
        Assert.Contains("<td class=\"added\">追加</td>", text);
        Assert.Contains("<td>8</td><td>—</td>", text);
        Assert.Contains("<details id=\"record-detail-2\">", text);
        Assert.Contains("<h3>追加レコード一覧（1件）</h3>", text);
        // The comparison details follow the closed record list instead of sitting inside it.
        Assert.True(text.IndexOf("</tbody></table></div><details id=\"record-detail-1\"", StringComparison.Ordinal) > 0);
    }
}
