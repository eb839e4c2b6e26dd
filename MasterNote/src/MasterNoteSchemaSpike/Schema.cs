/*
 * Validates two column schemas, lists the column-level changes between them and checks the final
 * rows against the new schema. Problems that block the plan are gathered as stop messages rather
 * than thrown. The exceptions are malformed schemas, bad fixed defaults and invalid JSON cells,
 * which throw. Fixed defaults are checked by calling Compare recursively on a one-column, one-row
 * case.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using MasterNoteDiffSpike;
namespace MasterNoteSchemaSpike;

public static class Schema
{
    /// <summary>
    /// Every column needs FlagValues of "01" or "YN", even when it is not a flag. Scale may be
    /// nonzero only for decimal and never exceeds Size.
    /// </summary>
    static void Validate(Column[] columns)
    {
        if (columns.Select(c => c.Id).Distinct().Count() != columns.Length ||
            columns.Select(c => c.Name).Distinct(StringComparer.Ordinal).Count() != columns.Length)
            throw new InvalidDataException("列ID・列名重複");
        foreach (var c in columns)
        {
            if (string.IsNullOrWhiteSpace(c.Id) || string.IsNullOrWhiteSpace(c.Name)) throw new InvalidDataException("列ID・列名空");
            if (c.FlagValues != "01" && c.FlagValues != "YN") throw new InvalidDataException("フラグ値は0/1またはY/Nを指定してください");
            if (c.Type != "text" && c.Type != "decimal" && c.Type != "json" && c.Type != "longtext" && c.Type != "date" && c.Type != "datetime" && c.Type != "flag") throw new InvalidDataException("対象外の型");
            if (c.Size <= 0 || c.Scale < 0 || c.Scale > c.Size || (c.Type != "decimal" && c.Scale != 0)) throw new InvalidDataException("長さ・精度指定不正");
        }
    }
    public static Plan Compare(Column[] before, Column[] after, IReadOnlyList<Dictionary<string, string>> finalRows)
    {
        Validate(before); Validate(after);
        var changes = new List<Change>(); var stops = new List<string>();
        foreach (var c in after.Where(c => c.Default != null))
        {
            var d = c.Default!;
            // A default's kind must match the column type, with decimal columns taking number. A
            // null default is allowed here and is left to the Nullable check.
            if (c.Computed || d.Kind == "default" || d.Kind == "computed" || (d.Kind != "null" && d.Kind != (c.Type == "decimal" ? "number" : c.Type))) throw new InvalidDataException("列の固定既定値設定不正");
            Diff.Signature(d);
            // Reuses the row checks on a single row holding the default. The column is the same on
            // both sides, so only the resulting stops are kept.
            var plan = Compare([c with { Default = null }], [c with { Default = null }], [new() { [c.Id] = d.Raw! }]);
            stops.AddRange(plan.Stops);
        }
        var b = before.ToDictionary(c => c.Id); var latest = after.ToDictionary(c => c.Id);
        foreach (var old in before)
            if (!latest.TryGetValue(old.Id, out var next)) changes.Add(new("削除", old, null));
            else
            {
                if (old.Name != next.Name) changes.Add(new("名前変更", old, next));
                // A type change is a stop; size and scale are compared only when the type stays
                // the same.
                if (old.Type != next.Type) { changes.Add(new("型変更", old, next)); stops.Add(next.Name + ": 型間変換は初版対象外"); }
                else if (old.Size != next.Size || old.Scale != next.Scale) changes.Add(new("長さ・精度変更", old, next));
                if (old.Nullable != next.Nullable) changes.Add(new("NULL制約変更", old, next));
            }
        foreach (var add in after)
            if (!b.ContainsKey(add.Id)) changes.Add(new("追加", null, add));
        for (int n = 0; n < finalRows.Count; n++)
        {
            var r = finalRows[n];
            // Row numbers in messages are one-based, and unknown keys add a single stop per row.
            if (r.Keys.Any(k => !latest.ContainsKey(k))) stops.Add($"行{n + 1}: 削除済み・未知の列値が残っています");
            foreach (var c in after)
            {
                if (!r.TryGetValue(c.Id, out var raw)) stops.Add($"行{n + 1}/{c.DisplayLabel}: 値が未設定です");
                else if (raw is null) { if (!c.Nullable) stops.Add($"行{n + 1}/{c.DisplayLabel}: NULL不可"); }
                else if (c.Type == "date")
                {
                    if (!DateOnly.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) stops.Add($"行{n + 1}/{c.DisplayLabel}: 日付形式不正");
                }
                else if (c.Type == "datetime")
                {
                    // The date and time may be separated by a space or a T. Up to nine fraction
                    // digits are matched but not range-checked, and a time-zone offset fails the
                    // match.
                    var m = Regex.Match(raw, @"\A([0-9]{4}-[0-9]{2}-[0-9]{2})[ T]([0-9]{2}:[0-9]{2}:[0-9]{2})(?:\.([0-9]{1,9}))?\z");
                    if (!m.Success || !DateTime.TryParseExact(m.Groups[1].Value + " " + m.Groups[2].Value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) stops.Add($"行{n + 1}/{c.DisplayLabel}: 日時形式不正（タイムゾーンは対象外）");
                }
                else if (c.Type == "flag")
                {
                    if (c.FlagValues == "01" ? raw != "0" && raw != "1" : raw != "Y" && raw != "N") stops.Add($"行{n + 1}/{c.DisplayLabel}: フラグ値設定と不一致");
                }
                else if (c.Type == "text" || c.Type == "json" || c.Type == "longtext")
                {
                    // Length counts Unicode scalar values, so a surrogate pair counts as one
                    // character. JSON cells have no length limit and throw through Diff.Signature
                    // when malformed.
                    if (c.Type != "json" && raw.EnumerateRunes().Count() > c.Size) stops.Add($"行{n + 1}/{c.DisplayLabel}: 文字数超過");
                    if (c.Type == "json") Diff.Signature(new("json", raw));
                }
                else
                {
                // The remaining type is decimal, which takes plain notation only. Leading integer
                // zeros and trailing fraction zeros are ignored: with Size 5 and Scale 2,
                // "0123.450" has 3 integer and 2 fraction digits and passes, while "1234.5" has 4
                // integer digits against a limit of 3.
                var m = Regex.Match(raw, @"\A-?([0-9]+)(?:\.([0-9]+))?\z");
                if (!m.Success) { stops.Add($"行{n + 1}/{c.DisplayLabel}: 数値形式不正"); continue; }
                var intDigits = m.Groups[1].Value.TrimStart('0').Length;
                var fracDigits = m.Groups[2].Value.TrimEnd('0').Length;
                if (intDigits > c.Size - c.Scale || fracDigits > c.Scale) stops.Add($"行{n + 1}/{c.DisplayLabel}: 精度超過（丸め不可）");
                }
            }
        }
        return new(changes, stops);
    }
}
