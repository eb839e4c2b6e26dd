/*
 * Runs the editing jobs of Workspace on the built-in sample under the free edition: cases are
 * created, given tables, edited through drafts, compared and confirmed into the official masters.
 * Most tests start from TestData.Sample, which gives a workspace and its case id, and EditName
 * sets the name cell of the sample row in that case. Confirm refuses a comparison once the case
 * has been edited after it, and a confirmed case is removed from the document.
 */
using MasterNote.Core;
using MasterNoteDiffSpike;
using MasterNoteIntegrationSpike;
using MasterNoteSchemaSpike;
using MasterNoteSqlSpike;
using static MasterNote.Tests.TestData;

namespace MasterNote.Tests;

/// <summary>The jobs that edit, run on the built-in sample as the free edition allows.</summary>
public class SampleCaseTests
{
    [Fact]
    public void OpeningTheSampleGivesTheBuiltInTableAgain()
    {
        var edited = Sample(out var caseId);
        EditName(edited, caseId, "変更");
        // The edit lives only in the first workspace; a newly opened sample has no cases, one
        // table mn_sample and its built-in row name.
        var fresh = Workspace.OpenSample("").Read();
        Assert.Empty(fresh.Cases);
        Assert.Equal("mn_sample", fresh.Masters.Single().Table);
        Assert.Equal("サンプル商品", fresh.Masters.Single().Data.Rows.Single().Values["name"].Raw);
    }

    [Fact]
    public void CaseIsCreatedRenamedGivenATableAndDiscarded()
    {
        var workspace = Workspace.OpenSample("");
        // An empty table list makes a case with no parts; IncludeMaster returns true when it adds
        // the table and false when the case already has it, so the second call adds no duplicate
        // part.
        var caseId = workspace.CreateCase("案件A", []);
        Assert.True(workspace.IncludeMaster(caseId, "sample"));
        Assert.False(workspace.IncludeMaster(caseId, "sample"));
        // The name is trimmed on rename, and a name that trims to empty throws.
        workspace.RenameCase(caseId, " 案件B ");
        var changeCase = workspace.Read().Cases.Single();
        Assert.Equal("案件B", changeCase.Name);
        Assert.Equal("sample", changeCase.Parts.Single().MasterId);
        Assert.Throws<InvalidDataException>(() => workspace.RenameCase(caseId, " "));
        workspace.DiscardCase(caseId);
        Assert.Empty(workspace.Read().Cases);
    }

    [Fact]
    public void ColumnSettingsAddAJsonColumnWithItsStorageTypes()
    {
        var workspace = Sample(out var caseId);
        var draft = workspace.Read().Cases.Single().Parts.Single().Draft;
        var json = new Column("doc", "doc", "json", 1);
        var next = draft with { Columns = [.. draft.Columns, json], Rows = [.. draft.Rows.Select(r => r with { Values = new(r.Values) { ["doc"] = new("json", "{\"a\":1}") } })] };
        // Each database gets a storage type for the new json column; EditColumns keeps them on the
        // part as JsonStorage, looked up by database and then by column.
        Dictionary<Db, Dictionary<string, string>> storage = new() { [Db.MySQL] = new() { ["doc"] = "json" }, [Db.PostgreSQL] = new() { ["doc"] = "jsonb" }, [Db.Oracle] = new() { ["doc"] = "clob" } };
        workspace.EditColumns(caseId, "sample", next, storage);
        var part = workspace.Read().Cases.Single().Parts.Single();
        Assert.Equal("json", part.Draft.Columns.Last().Type);
        Assert.Equal("jsonb", part.JsonStorage![Db.PostgreSQL]["doc"]);
        // A storage type the database does not take leaves the draft as it was.
        storage[Db.MySQL]["doc"] = "clob";
        // The refused call would have renamed the new column doc2, so the last column still being
        // doc shows the draft was not changed.
        Assert.Throws<InvalidDataException>(() => workspace.EditColumns(caseId, "sample", next with { Columns = [.. draft.Columns, json with { Name = "doc2" }] }, storage));
        Assert.Equal("doc", workspace.Read().Cases.Single().Parts.Single().Draft.Columns.Last().Name);
    }

    [Fact]
    public void NewTablesFromCsvAreAddedToTheCaseAndRemovedAgain()
    {
        var workspace = Sample(out var caseId);
        // A new table whose value key is c while the CSV header names code.
        var definition = new Master("m2", "mn_items", ["c"], new Snapshot([new Column("c", "code", "text", 10)], []), new());
        var imported = Workspace.CreateFromCsv("p", definition, Utf8("code\r\nA\r\nB\r\n"), new CsvInputSettings(), "").Read();
        workspace.AddMasters(caseId, imported.Masters, imported.CsvInputs!, true);
        var changeCase = workspace.Read().Cases.Single();
        // Both CSV rows arrive in the added table, the imported table is also kept under
        // ImportedBaselines with its id m2, and CaseMasters lists it beside the sample.
        Assert.Equal(2, changeCase.AddedMasters!.Single().Data.Rows.Length);
        Assert.Equal("m2", changeCase.ImportedBaselines!.Single().Id);
        Assert.Contains(workspace.CaseMasters(caseId), m => m.Table == "mn_items");
        // A second table under a name the case already holds is refused.
        Assert.Throws<InvalidDataException>(() => workspace.AddMaster(caseId, definition with { Id = "m3" }));
        // Removing by id m2 leaves the case with no added tables.
        workspace.RemoveCaseMaster(caseId, "m2");
        Assert.Empty(workspace.Read().Cases.Single().AddedMasters!);
    }

    [Fact]
    public void TableIsMarkedDeletedUndoneAndThenRefusesEdits()
    {
        var workspace = Workspace.OpenSample("");
        var caseId = workspace.CreateCase("削除", []);
        // While marked deleted the table is listed in DeletedMasterIds and an edit through
        // EditName throws; unmarking empties the list and the same edit then works.
        workspace.SetMasterDeleted(caseId, "sample", true);
        Assert.Equal(["sample"], workspace.Read().Cases.Single().DeletedMasterIds);
        Assert.Throws<InvalidDataException>(() => EditName(workspace, caseId, "x"));
        workspace.SetMasterDeleted(caseId, "sample", false);
        Assert.Empty(workspace.Read().Cases.Single().DeletedMasterIds!);
        EditName(workspace, caseId, "x");
    }

    [Fact]
    public void CsvUpdatesARowByKeyAndAddsANewOne()
    {
        var workspace = Sample(out var caseId);
        // Rows are matched by the key column: 001 is the sample row, which keeps its id sample-1
        // and takes the new name, and 003 matches nothing, so a new row is added whose key value
        // is stored under key although the header says code.
        workspace.ReimportConfiguredCsv(caseId, "sample", Utf8("code,name\r\n001,更新\r\n003,追加\r\n"), new CsvInputSettings());
        var rows = workspace.Read().Cases.Single().Parts.Single().Draft.Rows;
        Assert.Equal(["sample-1", "更新"], [rows[0].Id, rows[0].Values["name"].Raw!]);
        Assert.Equal("003", rows[1].Values["key"].Raw);
        // A header that does not name the columns is refused.
        Assert.Throws<InvalidDataException>(() => workspace.ReimportConfiguredCsv(caseId, "sample", Utf8("id,name\r\n001,x\r\n"), new CsvInputSettings()));
    }

    [Fact]
    public void EditsKeepNullEmptyAndDbDefaultApartAndRefuseNullWhereRequired()
    {
        var workspace = Sample(out var caseId);
        var draft = workspace.Read().Cases.Single().Parts.Single().Draft;
        var memo = new Column("memo", "memo", "text", 10);
        // Adds a memo column of length 10; the draft is then read again so the next edit starts
        // from the stored columns.
        workspace.EditColumns(caseId, "sample", draft with { Columns = [.. draft.Columns, memo], Rows = [] }, []);
        draft = workspace.Read().Cases.Single().Parts.Single().Draft;
        Row Row(string id, string code, Cell name, Cell note) => new(id, new() { ["key"] = new("text", code), ["name"] = name, ["memo"] = note });
        // Empty text, NULL and the DB default are three different cells: r1 has an empty name and
        // a NULL memo, r2 a default name and an empty memo, and each comes back as written.
        workspace.Edit(caseId, "sample", draft with { Rows = [Row("r1", "001", new("text", ""), new("null")), Row("r2", "002", new("default"), new("text", ""))] });
        var rows = workspace.Read().Cases.Single().Parts.Single().Draft.Rows;
        Assert.Equal([new Cell("text", ""), new Cell("null")], [rows[0].Values["name"], rows[0].Values["memo"]]);
        Assert.Equal([new Cell("default"), new Cell("text", "")], [rows[1].Values["name"], rows[1].Values["memo"]]);
        // NULL in name is refused, so that column is required, while NULL in memo was accepted; an
        // 11-character memo exceeds its length of 10.
        Assert.Throws<InvalidDataException>(() => workspace.Edit(caseId, "sample", draft with { Rows = [Row("r1", "001", new("null"), new("null"))] }));
        Assert.Throws<InvalidDataException>(() => workspace.Edit(caseId, "sample", draft with { Rows = [Row("r1", "001", new("text", "x"), new("text", "11文字を超える値です"))] }));
    }

    [Fact]
    public void ComparedCaseIsMergedIntoTheOfficialMaster()
    {
        var workspace = Sample(out var caseId);
        EditName(workspace, caseId, "変更後");
        // Only this case changed the table since its base, so the comparison reports no
        // conflicting rows or columns and nothing that stops the merge.
        var comparison = workspace.Compare(caseId);
        Assert.All(comparison.Masters, m => { Assert.Empty(m.Rows); Assert.Empty(m.Columns); Assert.Null(m.Stop); });
        // Confirm merges the draft into the official table and returns a revision whose Before
        // keeps the table as it was; the case is closed afterwards.
        var revision = workspace.Confirm(comparison);
        var document = workspace.Read();
        Assert.Equal("変更後", document.Masters.Single().Data.Rows.Single().Values["name"].Raw);
        Assert.Equal("サンプル商品", revision.Before.Single().Data.Rows.Single().Values["name"].Raw);
        Assert.Empty(document.Cases);
        // The free edition returns the revision but keeps no history.
        Assert.Empty(document.History);
    }

    [Fact]
    public void ConflictingCasesNeedAResolutionToMerge()
    {
        var workspace = Workspace.OpenSample("");
        // Both cases start from the same official row; once the first is confirmed, the second's
        // base is behind the official table.
        var first = workspace.CreateCase("A", ["sample"]);
        var second = workspace.CreateCase("B", ["sample"]);
        EditName(workspace, first, "Aの値");
        EditName(workspace, second, "Bの値");
        // An added table in the second case, so its comparison covers two tables.
        workspace.AddMaster(second, new Master("m2", "mn_items", ["c"], new Snapshot([new Column("c", "code", "text", 10)], []), new()));
        workspace.Confirm(workspace.Compare(first));
        var comparison = workspace.Compare(second);
        // The one conflicting row differs on name; Mine holds the second case's value.
        var conflict = comparison.Masters.Single(m => m.MasterId == "sample").Rows.Single();
        Assert.Equal(["name"], conflict.Columns);
        // Without resolutions the conflicting comparison is refused.
        Assert.Throws<InvalidDataException>(() => workspace.Confirm(comparison));
        // The conflict window returns one resolution per compared table, the added one included.
        workspace.Confirm(comparison, new() { ["sample"] = new([], new() { [conflict.RowId] = conflict.Mine! }), ["m2"] = new([], []) });
        var masters = workspace.Read().Masters;
        // Taking Mine makes the second case's value official, and the added table is merged as
        // well.
        Assert.Equal("Bの値", masters.Single(m => m.Id == "sample").Data.Rows.Single().Values["name"].Raw);
        Assert.Contains(masters, m => m.Table == "mn_items");
    }

    [Fact]
    public void StaleComparisonIsRefused()
    {
        var workspace = Sample(out var caseId);
        // The comparison records the case as it is now; the later edit makes it stale, so Confirm
        // throws.
        var comparison = workspace.Compare(caseId);
        EditName(workspace, caseId, "後から変更");
        Assert.Throws<InvalidDataException>(() => workspace.Confirm(comparison));
    }

    [Fact]
    public void DbValuesReplaceDefaultsInTheOfficialMaster()
    {
        var workspace = Sample(out var caseId);
        var draft = workspace.Read().Cases.Single().Parts.Single().Draft;
        // Adds row r2 keyed 002 whose name is the DB default, and merges it into the official
        // table.
        workspace.Edit(caseId, "sample", draft with { Rows = [.. draft.Rows, Row("r2", "002", new("default"))] });
        workspace.Confirm(workspace.Compare(caseId));
        // Opened after the merge, so its base already holds r2 with the default name.
        var open = workspace.CreateCase("開いたままの案件", ["sample"]);
        // The row that used the DB default must be in the export.
        Assert.Throws<InvalidDataException>(() => workspace.ObserveDbValues("sample", Utf8("code,name\r\n001,サンプル商品\r\n")));
        // The export may hold that row alone; the row it omits stays, and both keep their ids.
        workspace.ObserveDbValues("sample", Utf8("code,name\r\n002,01\r\n"));
        // The case left open changed nothing, so its merge keeps the observed value.
        workspace.Confirm(workspace.Compare(open));
        var rows = workspace.Read().Masters.Single().Data.Rows;
        Assert.Equal(["sample-1", "r2"], rows.Select(r => r.Id));
        // r2's default name became the observed text 01, and the open case's merge left it so.
        Assert.Equal(new Cell("text", "01"), rows[1].Values["name"]);
        // Key 009 matches no official row, so the export is refused.
        Assert.Throws<InvalidDataException>(() => workspace.ObserveDbValues("sample", Utf8("code,name\r\n009,x\r\n")));
    }

    [Fact]
    public void DbAssignedIdsFillPendingRowsAndKeepCaseEdits()
    {
        var workspace = Sample(out var setup);
        // GeneratedKey names id as the column the DB assigns and code as the one that matches
        // returned rows; row a starts with a NULL id although the column is not nullable.
        var generated = new Master("gen", "mn_gen", ["id"], new Snapshot([new Column("id", "id", "decimal", 10, Nullable: false), new Column("code", "code", "text", 10)],
            [new("a", new() { ["id"] = new("null"), ["code"] = new("text", "A") })]), new(), new GeneratedKey("id", ["code"]));
        workspace.AddMaster(setup, generated);
        workspace.Confirm(workspace.Compare(setup));
        var open = workspace.CreateCase("採番後も続く案件", ["gen"]);
        var draft = workspace.Read().Cases.Single().Parts.Single().Draft;
        // The open case adds row b, also with a NULL id, which is not yet in the official table.
        workspace.Edit(open, "gen", draft with { Rows = [.. draft.Rows, new("b", new() { ["id"] = new("null"), ["code"] = new("text", "B") })] });
        // A returned row that matches no local row is refused.
        Assert.Throws<InvalidDataException>(() => workspace.IdentifyGeneratedIds("gen", Utf8("id,code\r\n1,A\r\n2,Z\r\n")));
        // The returned row 7,A gives row a the id 7 in the official table and in the open case's
        // baseline and draft, while the case's row b keeps its NULL id.
        workspace.IdentifyGeneratedIds("gen", Utf8("id,code\r\n7,A\r\n"));
        var document = workspace.Read();
        Assert.Equal(new Cell("number", "7"), document.Masters.Single(m => m.Id == "gen").Data.Rows.Single().Values["id"]);
        var part = document.Cases.Single().Parts.Single();
        Assert.Equal("7", part.Baseline.Rows.Single().Values["id"].Raw);
        Assert.Equal(["7", null], part.Draft.Rows.Select(r => r.Values["id"].Raw));
    }

    [Fact]
    public void DeploymentResultIsRecordedOnTheCase()
    {
        var workspace = Sample(out var caseId);
        EditName(workspace, caseId, "変更後");
        // The comparison dialog records the result before the merge, and the note keeps the
        // comparison current.
        var comparison = workspace.Compare(caseId);
        workspace.AddNote("applied", "山田", "本番へ反映しました", caseId);
        // The note stores kind, author and case id; applied is accepted as a kind while done is
        // refused, and a blank author is refused too.
        var note = workspace.Read().Notes!.Single();
        Assert.Equal(["applied", "山田", caseId], [note.Kind, note.Author, note.CaseId!]);
        Assert.Throws<InvalidDataException>(() => workspace.AddNote("applied", " ", "x", caseId));
        Assert.Throws<InvalidDataException>(() => workspace.AddNote("done", "山田", "x", caseId));
        var revision = workspace.Confirm(comparison);
        // After the merge the note carries the id of the revision Confirm returned.
        Assert.Equal(revision.Id, workspace.Read().Notes!.Single().RevisionId);
    }
}
