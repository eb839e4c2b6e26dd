/*
 * Turns snapshots into quoted CSV bytes, either the whole table or a change list led by a _change
 * column, and reads CSV or tab-separated bytes back into rows. Export rejects cells still marked
 * default or computed, and any real value equal to the NULL token, because the token alone marks
 * null cells. On import, ForColumns fits a saved column order to the current columns, and Read
 * validates the settings, checks or supplies the header, and builds one typed cell per column.
 */
using System.Text;
using System.Text.Json;
using MasterNoteDiffSpike;
using MasterNoteIntegrationSpike;

namespace MasterNote.Core;

public static class CsvExport
{
    public static byte[] Full(Snapshot data, string nullToken)
    {
        if (data.Rows.Any(r => r.Values.Values.Any(v => v.Kind is "default" or "computed"))) throw new InvalidDataException("DBに任せる値は実値の取込後にCSV出力してください");
        if (string.IsNullOrEmpty(nullToken) || data.Rows.Any(r => r.Values.Values.Any(v => v.Kind != "null" && v.Raw == nullToken))) throw new InvalidDataException("NULL識別文字が実データと衝突します");
        var lines = new List<string> { string.Join(",", data.Columns.Select(c => Q(c.Name))) };
        // Every field is quoted and null cells become the token, so a null and an empty string
        // stay distinct.
        foreach (var row in data.Rows) lines.Add(string.Join(",", data.Columns.Select(c => Q(row.Values[c.Id].Kind == "null" ? nullToken : row.Values[c.Id].Raw))));
        // The output is UTF-8 with no BOM and CRLF line endings, with a CRLF after the last line
        // too.
        return new UTF8Encoding(false).GetBytes(string.Join("\r\n", lines) + "\r\n");
    }

    public static byte[] Difference(Snapshot before, Snapshot after, string[] keys, string nullToken)
    {
        // Before rows are reshaped to the after column set, and columns they lack become null
        // cells, so both sides share the same column ids.
        var shaped = before.Rows.Select(r => new Row(r.Id, after.Columns.ToDictionary(c => c.Id, c => r.Values.GetValueOrDefault(c.Id) ?? new Cell("null", null)))).ToArray();
        var changes = Diff.Compare(shaped, after.Rows, [.. after.Columns.Select(c => c.Id)], keys);
        if (changes.Any(c => (c.After ?? c.Before).Values.Values.Any(v => v.Kind is "default" or "computed"))) throw new InvalidDataException("DBに任せる値は実値の取込後にCSV出力してください");
        // The name _change is reserved because it heads the action column.
        if (after.Columns.Any(c => c.Name == "_change") || changes.Any(c => (c.After ?? c.Before).Values.Values.Any(v => v.Kind != "null" && v.Raw == nullToken))) throw new InvalidDataException("差分出力識別文字がデータと衝突します");
        if (string.IsNullOrEmpty(nullToken)) throw new InvalidDataException("NULL識別文字不足");
        var lines = new List<string> { Q("_change") + "," + string.Join(",", after.Columns.Select(c => Q(c.Name))) };
        foreach (var change in changes)
        {
            // A row with no after state, such as a removed row, is written with its before values.
            var row = change.After ?? change.Before;
            lines.Add(Q(change.Action) + "," + string.Join(",", after.Columns.Select(c => Q(row.Values[c.Id].Kind == "null" ? nullToken : row.Values[c.Id].Raw))));
        }
        return new UTF8Encoding(false).GetBytes(string.Join("\r\n", lines) + "\r\n");
    }

    /// <summary>
    /// Q wraps the value in double quotes and doubles any inner quote, so a"b becomes "a""b".
    /// </summary>
    private static string Q(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
}

internal static class CsvInput
{
    internal static CsvInputSettings ForColumns(CsvInputSettings settings, Snapshot data)
    {
        var order = settings.ColumnOrder;
        // A saved order is kept only if it has as many ids as there are columns and each id
        // exists. For example, two ids against three columns reset it to null. Duplicate ids are
        // left for Validate to reject.
        return order is null || (order.Length == data.Columns.Length && !order.Any(id => !data.Columns.Any(c => c.Id == id))) ? settings : settings with { ColumnOrder = null };
    }

    internal static void Validate(CsvInputSettings settings, Snapshot data)
    {
        if (settings.Delimiter is not (',' or '\t')) throw new InvalidDataException("CSV/タブ区切りを指定してください");
        var order = settings.ColumnOrder;
        if (order is not null && (order.Length != data.Columns.Length || order.Distinct().Count() != order.Length || order.Any(id => !data.Columns.Any(c => c.Id == id)))) throw new InvalidDataException("CSVの取込設定が現在の列構成に合っていません。現在の物理列名と列数に合わせたCSVを選択してください。");
    }

    internal static Row[] Read(Snapshot data, byte[] bytes, string[] keys, CsvInputSettings settings)
    {
        Validate(settings, data);
        var parsed = MasterNoteCsvSpike.Csv.Parse(MasterNoteCsvSpike.Csv.Decode(bytes, settings.Cp932), settings.Delimiter);
        // With no saved order, the file is read in the snapshot's own column order.
        var order = settings.ColumnOrder ?? data.Columns.Select(c => c.Id).ToArray();
        var headers = order.Select(id => data.Columns.Single(c => c.Id == id).Name).ToArray();
        // With no header, the expected names are inserted as record 0. An explicit column order
        // skips the header check.
        if (!settings.HasHeader) parsed.Records.Insert(0, new(0, headers));
        else if (settings.ColumnOrder is null && (parsed.Records.Count == 0 || !parsed.Records[0].Cells.SequenceEqual(headers))) throw new InvalidDataException("CSV見出しと列定義が一致しません。列対応を確認してください");
        // Key ids are mapped to their positions in the order. Each cell is read by its column's
        // position, a null result gives a null cell, and decimal columns get the kind "number".
        // Rows are named csv-0, csv-1, and so on.
        return MasterNoteCsvSpike.Csv.Validate(parsed, keys.Select(k => Array.IndexOf(order, k)).ToArray()).Select((values, i) => new Row("csv-" + i, data.Columns.ToDictionary(c => c.Id, c => { var raw = MasterNoteCsvSpike.Csv.Value(values[Array.IndexOf(order, c.Id)], false, settings.NullToken); return raw is null ? new Cell("null", null) : new Cell(c.Type == "decimal" ? "number" : c.Type, raw); }))).ToArray();
    }
}
