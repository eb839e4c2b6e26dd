/*
 * Checks, merges and turns note snapshots into SQL. Validate applies per-cell kind rules to one
 * snapshot and runs the diff and schema checks on it. Confirm validates three snapshots, merges
 * their columns three ways, and projects every row onto the merged columns. It then merges the
 * rows three ways and validates the result. Generate compares a latest snapshot with a confirmed
 * one and emits column DDL plus key-addressed DML for one fixed table; the DML names columns by
 * their confirmed names, so it runs after the DDL.
 */
using System.Text.Json;
using MasterNoteConflictSpike;
using MasterNoteDiffSpike;
using MasterNoteSchemaConflictSpike;
using MasterNoteSchemaSpike;
using MasterNoteSqlSpike;

namespace MasterNoteIntegrationSpike;

/// <summary>
/// Each string holds one statement per line, joined with a newline; either may be empty.
/// </summary>
public record Output(string Ddl, string Dml);

public static class Pipeline
{
    /// <summary>
    /// A default-kind cell takes the column's default raw text, or null if the column has none; any
    /// other cell keeps its own raw text. Every column id must be present in the row.
    /// </summary>
    public static Dictionary<string, string> SchemaValues(Snapshot s, Row row) => s.Columns.ToDictionary(c => c.Id, c => row.Values[c.Id].Kind == "default" ? c.Default?.Raw : row.Values[c.Id].Raw);

    /// <summary>
    /// Rebuilds the snapshot in the schema-merge shape, with resolved values keyed by row id.
    /// </summary>
    static MasterNoteSchemaConflictSpike.Snapshot SchemaSnapshot(Snapshot s) => new(s.Columns, s.Rows.ToDictionary(r => r.Id, r => SchemaValues(s, r)));

    internal static void Validate(Snapshot s, string key) => Validate(s, [key]);
    internal static void Validate(Snapshot s, string[] keys)
    {
        if (keys.Any(key => !s.Columns.Any(c => c.Id == key))) throw new InvalidDataException("キー列削除は対象外");
        // The diff result is discarded: comparing the rows with themselves only lets any exception
        // Diff.Compare raises for this row set surface here.
        Diff.Compare(s.Rows, s.Rows, s.Columns.Select(c => c.Id).ToArray(), keys);
        foreach (var r in s.Rows) foreach (var c in s.Columns)
        {
            var v = r.Values[c.Id];
            // Computed cells are allowed only in computed columns and skip the remaining checks.
            if (v.Kind == "computed") { if (!c.Computed) throw new InvalidDataException("計算結果待ちは計算生成列のみ指定できます"); continue; }
            if (v.Kind == "null" && !c.Nullable) throw new InvalidDataException("必須列にNULLは指定できません");
            if (v.Kind == "default" && (c.Default is null || c.Computed)) throw new InvalidDataException("固定既定値のない列はDB既定値を使用できません");
            // Decimal columns take number cells; every other kind must equal the column type, so a
            // text cell in a decimal column throws.
            if (v.Kind != "null" && v.Kind != "default" && v.Kind != (c.Type == "decimal" ? "number" : c.Type)) throw new InvalidDataException("列型とセル型不一致");
        }
        // Computed columns are compared as nullable. The same column set is passed as both sides
        // with the resolved values, and any stop throws with all stop messages joined by a slash.
        var physical = s.Columns.Select(c => c.Computed ? c with { Nullable = true } : c).ToArray();
        var issues = Schema.Compare(physical, physical, s.Rows.Select(r => SchemaValues(s, r)).ToArray());
        if (issues.Stops.Count > 0) throw new InvalidDataException(string.Join(" / ", issues.Stops));
    }

    /// <summary>
    /// Cells for columns the row lacks become null cells, and cells for columns outside the list
    /// are dropped.
    /// </summary>
    internal static Row[] Project(Snapshot s, Column[] cols) => s.Rows.Select(r => new Row(r.Id, cols.ToDictionary(c => c.Id, c => r.Values.TryGetValue(c.Id, out var v) ? v : new Cell("null", null)))).ToArray();

    // 双方修正済みスキーマで反対側の列欠落・追加を揃える。
    public static Snapshot Confirm(Snapshot baseline, Snapshot latest, Snapshot mine, string key, string comparedVersion, string currentVersion, Dictionary<string, Column>? columnResolutions = null, Dictionary<string, Row>? rowResolutions = null)
        => Confirm(baseline, latest, mine, [key], comparedVersion, currentVersion, columnResolutions, rowResolutions);
    /// <summary>
    /// The schema merge runs first so both row merges share one column set, and the final Validate
    /// re-checks the merged rows against the merged columns.
    /// </summary>
    public static Snapshot Confirm(Snapshot baseline, Snapshot latest, Snapshot mine, string[] keys, string comparedVersion, string currentVersion, Dictionary<string, Column>? columnResolutions = null, Dictionary<string, Row>? rowResolutions = null)
    {
        Validate(baseline, keys); Validate(latest, keys); Validate(mine, keys);
        var schema = MasterNoteSchemaConflictSpike.Merge.Compare(SchemaSnapshot(baseline), SchemaSnapshot(latest), SchemaSnapshot(mine), comparedVersion);
        var columns = MasterNoteSchemaConflictSpike.Merge.Finalize(schema, columnResolutions ?? [], [], currentVersion);
        // Rows are matched by key, so the merged schema must still hold every key column.
        if (keys.Any(key => !columns.Any(c => c.Id == key))) throw new InvalidDataException("キー列削除は対象外");
        // After projection, a column added on one side shows as null on the others and a dropped
        // column vanishes before the rows are compared.
        var projectedRows = MasterNoteConflictSpike.Merge.Compare(Project(baseline, columns), Project(latest, columns), Project(mine, columns), columns.Select(c => c.Id).ToArray(), keys, comparedVersion);
        var rows = MasterNoteConflictSpike.Merge.Finalize(projectedRows, rowResolutions ?? [], currentVersion, columns.Select(c => c.Id).ToArray(), keys);
        var snapshot = new Snapshot(columns, rows); Validate(snapshot, keys); return snapshot;
    }

    public static Output Generate(Db db, Snapshot latest, Snapshot confirmed, string key) => Generate(db, latest, confirmed, [key]);
    public static Output Generate(Db db, Snapshot latest, Snapshot confirmed, string[] keys)
    {
        Validate(latest, keys); Validate(confirmed, keys);
        // Only plain text and decimal columns pass; defaults, computed columns and any other type
        // are rejected here.
        if (latest.Columns.Concat(confirmed.Columns).Any(c => c.Default is not null || c.Computed)) throw new InvalidDataException("DB既定値/計算生成列は保存型指定付きのSQL生成経路を使用してください");
        if (latest.Columns.Concat(confirmed.Columns).Any(c => c.Type != "text" && c.Type != "decimal" && c.Type != "json")) throw new InvalidDataException("拡張列型は保存型指定付きのSQL生成経路を使用してください");
        if (latest.Columns.Concat(confirmed.Columns).Any(c => c.Type == "json")) throw new InvalidDataException("JSONのDB別保存型・SQL生成は未接続");
        // Before and after index the columns by id, so a rename is seen as the same id with a new
        // name.
        var table = Sql.Id(db, "mn_sql_spike"); var before = latest.Columns.ToDictionary(c => c.Id); var after = confirmed.Columns.ToDictionary(c => c.Id);
        List<string> ddl = [];
        string Q(string n) => Sql.Id(db, n);
        // For size 10 and scale 2, a decimal column gives NUMBER(10,2) on Oracle and DECIMAL(10,2)
        // elsewhere. A text column gives VARCHAR2(10 CHAR) on Oracle and VARCHAR(10) elsewhere.
        string T(Column c) => c.Type == "decimal" ? $"{(db == Db.Oracle ? "NUMBER" : "DECIMAL")}({c.Size},{c.Scale})" : db == Db.Oracle ? $"VARCHAR2({c.Size} CHAR)" : $"VARCHAR({c.Size})";
        // Number cells go through Sql.Number, null cells become NULL, and any other kind is quoted
        // as text.
        string L(Cell c) => c.Kind == "null" ? "NULL" : c.Kind == "number" ? Sql.Number(c.Raw!) : Sql.Text(db, c.Raw!);
        foreach (var c in latest.Columns)
        {
            // A column id absent from the confirmed snapshot is dropped under its latest name.
            if (!after.TryGetValue(c.Id, out var n)) ddl.Add($"ALTER TABLE {table} DROP COLUMN {Q(c.Name)};");
            else
            {
                // A kept column may change only its name.
                if (c.Type != n.Type || c.Size != n.Size || c.Scale != n.Scale || c.Nullable != n.Nullable) throw new InvalidDataException("統合検証v0.1のDDL対象外: 型・桁数・必須変更");
                // A rename onto a name another latest column holds, as in a swap of two names, is
                // rejected.
                if (c.Name != n.Name) { if (before.Values.Any(x => x.Id != c.Id && x.Name == n.Name)) throw new InvalidDataException("列名入替は対象外"); ddl.Add($"ALTER TABLE {table} RENAME COLUMN {Q(c.Name)} TO {Q(n.Name)};"); }
            }
        }
        foreach (var c in confirmed.Columns.Where(c => !before.ContainsKey(c.Id)))
        {
            // The added column is emitted as nullable, so a non-nullable one is rejected.
            if (!c.Nullable) throw new InvalidDataException("必須列追加のDDLは段階処理が必要・対象外");
            ddl.Add(db == Db.Oracle ? $"ALTER TABLE {table} ADD ({Q(c.Name)} {T(c)});" : $"ALTER TABLE {table} ADD COLUMN {Q(c.Name)} {T(c)} NULL;");
        }
        // Projection puts both sides on the confirmed column ids, with added columns as null in
        // the latest rows.
        var latestRows = Project(latest, confirmed.Columns);
        // Composite keys compare as one string: the JSON array of the key cells' signatures.
        string key(Row row) => JsonSerializer.Serialize(keys.Select(k => Diff.Signature(row.Values[k])).ToArray());
        var dml = Diff.Compare(latestRows, confirmed.Rows, [.. confirmed.Columns.Select(c => c.Id)], keys);
        // ToDictionary throws if two latest rows share a key.
        var afterKeys = latestRows.ToDictionary(key, r => r.Id);
        // A new or changed row whose key belongs to a different latest row would collide with that
        // row, so such key changes are rejected.
        foreach (var c in dml.Where(c => c.After is not null)) if (afterKeys.TryGetValue(key(c.After!), out var other) && other != c.After!.Id) throw new InvalidDataException("既存キーへの変更・入替は対象外");
        List<string> statements = [];
        // Key columns are matched by confirmed name with the given row's values, which relies on
        // the DDL renames running first.
        string W(Row row) => string.Join(" AND ", keys.Select(k => Q(after[k].Name) + " = " + L(row.Values[k])));
        // Deletes and updates find rows through W on the Before row; inserts list every confirmed
        // column, and updates set only the changed columns.
        foreach (var ch in dml)
        {
            if (ch.Action == "削除") statements.Add($"DELETE FROM {table} WHERE {W(ch.Before!)};");
            else if (ch.Action == "追加") statements.Add($"INSERT INTO {table} ({string.Join(", ", confirmed.Columns.Select(c => Q(c.Name)))}) VALUES ({string.Join(", ", confirmed.Columns.Select(c => L(ch.After!.Values[c.Id])))});");
            else statements.Add($"UPDATE {table} SET {string.Join(", ", ch.Columns.Select(id => Q(after[id].Name) + " = " + L(ch.After!.Values[id])))} WHERE {W(ch.Before!)};");
        }
        return new(string.Join('\n', ddl), string.Join('\n', statements));
    }
}
