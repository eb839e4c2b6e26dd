/*
 * Turns CSV bytes into rows shaped like an existing snapshot and merges them in by key columns.
 * CsvReimport parses and checks the CSV and builds typed cells. Reimport replaces the values of
 * existing rows whose keys match and appends the other rows under new ids. GeneratedIdImport
 * instead matches returned rows to local rows by match columns and copies generated primary key
 * values into the rows marked as pending.
 */
using System.Data;
using System.Text.Json;
using MasterNoteDiffSpike;
namespace MasterNoteIntegrationSpike;
public static class CsvReimport
{
    public static Snapshot Apply(Snapshot existing, byte[] bytes, string[] keys, bool cp932 = false, string? nullToken = null) =>
        Reimport.Apply(existing, Read(existing, bytes, keys, cp932, nullToken), keys);
    public static Row[] Read(Snapshot existing, byte[] bytes, string[] keys, bool cp932 = false, string? nullToken = null)
    {
        var doc = MasterNoteCsvSpike.Csv.Parse(MasterNoteCsvSpike.Csv.Decode(bytes, cp932));
        // The first record must list the column names exactly, in the same order as the snapshot's
        // columns.
        if (doc.Records.Count == 0 || !doc.Records[0].Cells.SequenceEqual(existing.Columns.Select(c => c.Name))) throw new InvalidDataException("CSV見出しと列設定の不一致");
        // Key column ids become column positions; an id with no matching column gives -1.
        var required = keys.Select(k => Array.FindIndex(existing.Columns, c => c.Id == k)).ToArray();
        // Imported rows get ids "csv-0", "csv-1" and so on, in the order Validate returns them.
        return MasterNoteCsvSpike.Csv.Validate(doc, required).Select((v, i) => new Row("csv-" + i, existing.Columns.Select((c, j) =>
        {
            var csvValue = MasterNoteCsvSpike.Csv.Value(v[j], false, nullToken);
            // A missing value becomes a "null" cell, and a decimal column's cells take the kind
            // "number".
            return new KeyValuePair<string, Cell>(c.Id, csvValue is null ? new("null") : new(c.Type == "decimal" ? "number" : c.Type, csvValue));
        }).ToDictionary(kv=>kv.Key,kv=>kv.Value))).ToArray();
    }
}
public static class Reimport
{
    public static Snapshot Apply(Snapshot existing, Row[] imported, string[] keys)
    {
        Pipeline.Validate(existing, keys); Pipeline.Validate(new Snapshot(existing.Columns, imported), keys);
        // The key is a JSON array of the key cells' signatures, so ("a","bc") and ("ab","c") give
        // different keys.
        string Key(Row r) => JsonSerializer.Serialize(keys.Select(k => Diff.Signature(r.Values[k])).ToArray());
        // ToDictionary throws when two rows share a key.
        var updates = imported.ToDictionary(Key, StringComparer.Ordinal); var old = existing.Rows.ToDictionary(Key, StringComparer.Ordinal);
        Row Copy(Row r, string id) => new(id, new Dictionary<string, Cell>(r.Values));
        // An existing row with a matching key keeps its id and takes the imported values; other
        // existing rows are copied unchanged and keep their place.
        var merged = existing.Rows.Select(r => updates.TryGetValue(Key(r), out var u) ? Copy(u, r.Id) : Copy(r, r.Id)).ToList();
        var used = existing.Rows.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
        // Imported rows with no existing key are appended under a fresh GUID that collides with no
        // existing row id.
        foreach (var r in imported.Where(r => !old.ContainsKey(Key(r)))) { string id; do id = Guid.NewGuid().ToString("N"); while (!used.Add(id)); merged.Add(Copy(r, id)); }
        var next = new Snapshot(existing.Columns.ToArray(), merged.ToArray()); Pipeline.Validate(next, keys); return next;
    }
}
public static class GeneratedIdImport
{
    public static Snapshot ApplyCsv(Snapshot local, byte[] bytes, string[] primaryKeys, string[] matchColumns, string[] pendingRowIds, bool cp932 = false, string? nullToken = null) =>
        Apply(local, CsvReimport.Read(local, bytes, matchColumns, cp932, nullToken), primaryKeys, matchColumns, pendingRowIds);
    public static Snapshot Apply(Snapshot local, Row[] returned, string[] primaryKeys, string[] matchColumns, string[] pendingRowIds)
    {
        // Primary keys must be non-empty, distinct, existing columns, and must not overlap the
        // match columns.
        if (primaryKeys.Length == 0 || primaryKeys.Distinct().Count() != primaryKeys.Length || primaryKeys.Any(k => !local.Columns.Any(c => c.Id == k)) || primaryKeys.Intersect(matchColumns).Any()) throw new InvalidDataException("採番キー・照合列指定不正");
        Pipeline.Validate(local, matchColumns);
        var candidate = new Snapshot(local.Columns, returned); Pipeline.Validate(candidate, primaryKeys); Pipeline.Validate(candidate, matchColumns);
        var pending = pendingRowIds.ToHashSet(StringComparer.Ordinal); if (pending.Count != pendingRowIds.Length || pending.Any(id => !local.Rows.Any(r => r.Id == id))) throw new InvalidDataException("採番待ち行指定不正");
        // Pending rows must have every primary key null, and every other row must have all primary
        // keys filled.
        foreach (var row in local.Rows)
            if (pending.Contains(row.Id)) { if (primaryKeys.Any(k => row.Values[k].Kind != "null")) throw new InvalidDataException("採番待ち行に既存IDがあります"); }
            else if (primaryKeys.Any(k => row.Values[k].Kind == "null")) throw new InvalidDataException("未指定の採番待ち行があります");
        string Key(Row r) => System.Text.Json.JsonSerializer.Serialize(matchColumns.Select(k => Diff.Signature(r.Values[k])).ToArray());
        var localByMatch = local.Rows.ToDictionary(Key, StringComparer.Ordinal); var returnedByMatch = returned.ToDictionary(Key, StringComparer.Ordinal);
        // Each returned row must match a local row, and each pending row must have a returned row.
        if (returned.Any(r => !localByMatch.ContainsKey(Key(r)))) throw new InvalidDataException("対応するローカル行がありません");
        if (local.Rows.Any(r => pending.Contains(r.Id) && !returnedByMatch.ContainsKey(Key(r)))) throw new InvalidDataException("採番待ち行のIDが不足しています");
        // A non-pending row may also be returned, but only with the same primary key values it
        // already has.
        Row Assign(Row r) { var values = new Dictionary<string, Cell>(r.Values); if (returnedByMatch.TryGetValue(Key(r), out var ret)) foreach (var key in primaryKeys) { if (!pending.Contains(r.Id) && Diff.Signature(r.Values[key]) != Diff.Signature(ret.Values[key])) throw new InvalidDataException("既存IDの変更は採番照合対象外"); values[key] = ret.Values[key]; } return new Row(r.Id, values); }
        var updated = new Snapshot(local.Columns.ToArray(), local.Rows.Select(Assign).ToArray());
        Pipeline.Validate(updated, primaryKeys); return updated;
    }
}
