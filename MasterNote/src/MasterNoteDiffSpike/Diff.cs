/*
 * Reduces cell values to kind-prefixed canonical strings and compares two row sets. Number and
 * JsonValue normalise numeric and JSON text so that equal values spelled differently still match.
 * Compare checks the column and key lists and indexes both sides with Validate. It then emits
 * delete and change entries in before order, followed by add entries in after order.
 */
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace MasterNoteDiffSpike;

public record Cell(string Kind, string? Raw = null);
public record Row(string Id, Dictionary<string, Cell> Values);
public record Change(string Action, Row? Before, Row? After, string[]? Columns = null);

public static class Diff
{
    /// <summary>
    /// Splits the text into a sign, significant digits and a base-ten exponent. For "-012.50" the
    /// digits are "1250" with exponent -2, and the trailing zero then moves into the exponent to
    /// give "-125e-1"; "150" and "1.5e2" both give "15e1".
    /// </summary>
    public static string Number(string s)
    {
        var m = Regex.Match(s, @"\A(-?)([0-9]+)(?:\.([0-9]+))?(?:[eE]([+-]?[0-9]+))?\z");
        if (!m.Success) throw new InvalidDataException("数値形式不正");
        var digits = (m.Groups[2].Value + m.Groups[3].Value).TrimStart('0');
        BigInteger exp = (m.Groups[4].Success ? BigInteger.Parse(m.Groups[4].Value) : 0) - m.Groups[3].Value.Length;
        // All-zero input, signed or not, collapses to "0".
        if (digits.Length == 0) return "0";
        var clean = digits.TrimEnd('0'); exp += digits.Length - clean.Length;
        return m.Groups[1].Value + clean + "e" + exp;
    }
    /// <summary>
    /// Builds canonical JSON text: object members are sorted by ordinal name with duplicate names
    /// rejected, numbers are rewritten through Number inside N(...), strings are re-serialised so
    /// different escapes agree, and arrays keep their order.
    /// </summary>
    static string JsonValue(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                var props = e.EnumerateObject().ToArray();
                if (props.Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() != props.Length) throw new InvalidDataException("JSON項目名重複");
                return "{" + string.Join(',', props.OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => JsonSerializer.Serialize(p.Name) + ":" + JsonValue(p.Value))) + "}";
            case JsonValueKind.Array: return "[" + string.Join(',', e.EnumerateArray().Select(JsonValue)) + "]";
            case JsonValueKind.Number: return "N(" + Number(e.GetRawText()) + ")";
            case JsonValueKind.String: return JsonSerializer.Serialize(e.GetString());
            default: return e.GetRawText();
        }
    }
    /// <summary>
    /// The kind prefix keeps a text "1" from matching a number "1". Default, computed and null
    /// cells must have no Raw, and every other kind needs one.
    /// </summary>
    public static string Signature(Cell c)
    {
        if (c.Kind == "default" || c.Kind == "computed") { if (c.Raw != null) throw new InvalidDataException("DBに任せる値に実値を指定できません"); return c.Kind; }
        if (c.Kind == "null") { if (c.Raw != null) throw new InvalidDataException("NULL値不正"); return "null"; }
        if (c.Raw == null) throw new InvalidDataException("値不足");
        if (c.Kind == "text") return "T" + c.Raw;
        if (c.Kind == "longtext") return "L" + c.Raw;
        if (c.Kind == "date") return "D" + c.Raw;
        if (c.Kind == "datetime") return "DT" + c.Raw;
        if (c.Kind == "flag") return "F" + c.Raw;
        if (c.Kind == "number") return "N" + Number(c.Raw);
        if (c.Kind == "json")
        {
            try { using var d = JsonDocument.Parse(c.Raw); return "J" + JsonValue(d.RootElement); }
            catch (JsonException ex) { throw new InvalidDataException("JSON形式不正", ex); }
        }
        throw new InvalidDataException("未対応型");
    }
    /// <summary>
    /// Indexes rows by Id and throws on a blank or repeated Id, a value set that is not exactly the
    /// columns, a cell that Signature rejects, or a key cell that is null, left to the database or
    /// blank.
    /// </summary>
    static Dictionary<string, Row> Validate(IReadOnlyList<Row> rows, string[] columns, string[] keys)
    {
        var ids = new Dictionary<string, Row>(StringComparer.Ordinal);
        var keySignatures = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in rows)
        {
            if (string.IsNullOrWhiteSpace(r.Id) || !ids.TryAdd(r.Id, r)) throw new InvalidDataException("内部ID重複・空");
            if (r.Values.Count != columns.Length || columns.Any(c => !r.Values.ContainsKey(c))) throw new InvalidDataException("列定義不一致");
            foreach (var v in r.Values.Values) Signature(v);
            if (keys.Any(k => { var kind = r.Values[k].Kind; return kind == "null" || kind == "default" || kind == "computed" || string.IsNullOrWhiteSpace(r.Values[k].Raw); })) throw new InvalidDataException("キー空");
            // Key signatures are joined as a JSON array so that separator characters inside values
            // cannot make two different tuples look equal.
            var signature = JsonSerializer.Serialize(keys.Select(k => Signature(r.Values[k])).ToArray());
            if (!keySignatures.Add(signature)) throw new InvalidDataException("キー重複");
        }
        return ids;
    }
    /// <summary>
    /// Rows are matched by Id, not by key, so a row whose key values change is reported as a
    /// change.
    /// </summary>
    public static List<Change> Compare(IReadOnlyList<Row> before, IReadOnlyList<Row> after, string[] columns, string[] keys)
    {
        if (columns.Length == 0 || columns.Distinct().Count() != columns.Length || keys.Length == 0 || keys.Distinct().Count() != keys.Length || keys.Any(k => !columns.Contains(k))) throw new InvalidDataException("列・キー指定不正");
        var beforeIndex = Validate(before, columns, keys); var afterIndex = Validate(after, columns, keys);
        var changes = new List<Change>();
        foreach (var r in before)
            if (!afterIndex.TryGetValue(r.Id, out var next)) changes.Add(new("削除", r, null, columns.ToArray()));
            else
            {
                // Only differing signatures count, so "1.0" becoming "1" in a number cell is no
                // change.
                var diff = columns.Where(c => Signature(r.Values[c]) != Signature(next.Values[c])).ToArray();
                if (diff.Length > 0) changes.Add(new("変更", r, next, diff));
            }
        foreach (var r in after)
            if (!beforeIndex.ContainsKey(r.Id)) changes.Add(new("追加", null, r, columns.ToArray()));
        return changes;
    }
}
