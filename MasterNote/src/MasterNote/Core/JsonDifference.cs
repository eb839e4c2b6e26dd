/*
 * Produces a flat list of changes between two JSON documents, each holding a slash path and the
 * raw text of both sides. Compare parses both inputs, then Walk recurses through objects by key
 * and arrays by index, adding an entry wherever signatures differ and descent stops.
 */
using MasterNoteDiffSpike;
using System.Text.Json;

namespace MasterNote.Core;

/// <summary>JSON比較と差分表示の準備を行う。
/// 差分は正規化シグネチャと構造的等値に限定する。</summary>
public static class JsonDifference
{
    /// <summary>JSONとして検証した上でオブジェクトをキー昇順、配列を順序保持、原文の数値トークンを保持して比較する。</summary>
    public static JsonChange[] Compare(string? before, string? after)
    {
        // The signature is discarded, so the call matters only for any exception it raises on
        // unusable input.
        _ = before is null ? default : Diff.Signature(new("json", before));
        _ = after is null ? default : Diff.Signature(new("json", after));
        using var b = before is null ? null : JsonDocument.Parse(before);
        using var a = after is null ? null : JsonDocument.Parse(after);
        var result = new List<JsonChange>();
        Walk(b?.RootElement, a?.RootElement, "", result);
        return [.. result];
    }

    private static void Walk(JsonElement? old, JsonElement? current, string path, List<JsonChange> result)
    {
        // Checked on entry, so adding the 10000th change doesn't throw by itself; only a further
        // visit does.
        if (result.Count >= 10000)
        {
            throw new InvalidDataException("JSON差分表示上限");
        }

        // 正規化した値が一致すれば差分なし: 空白・改行・非ASCIIエスケープ・キー順の
        // 違いだけのスカラー値は、JSONとして等価なのでスカラー差分として報告しない。数値トークン、
        // 前後空白付き文字列、null/false/0 などは正規化でも保持するため差分として扱う。
        if (old is { } o && current is { } c && Diff.Signature(new("json", o.GetRawText())) == Diff.Signature(new("json", c.GetRawText())))
        {
            return;
        }

        if (old is { ValueKind: JsonValueKind.Object } && current is { ValueKind: JsonValueKind.Object })
        {
            // ToDictionary throws on a duplicate property name.
            var oldObject = old.Value.EnumerateObject().ToDictionary(p => p.Name, p => p.Value);
            var newObject = current.Value.EnumerateObject().ToDictionary(p => p.Name, p => p.Value);
            foreach (var key in oldObject.Keys.Union(newObject.Keys).Order(StringComparer.Ordinal))
            {
                Walk(oldObject.TryGetValue(key, out var oldValue) ? oldValue : null, newObject.TryGetValue(key, out var newValue) ? newValue : null, path + "/" + Escape(key), result);
            }
            return;
        }

        if (old is { ValueKind: JsonValueKind.Array } && current is { ValueKind: JsonValueKind.Array })
        {
            var oa = old.Value.EnumerateArray().ToArray();
            var na = current.Value.EnumerateArray().ToArray();
            // Elements pair by position, so inserting one at the front reports every later index.
            for (var i = 0; i < Math.Max(oa.Length, na.Length); i++)
            {
                Walk(i < oa.Length ? oa[i] : null, i < na.Length ? na[i] : null, path + "/" + i, result);
            }
            return;
        }

        // Reached for differing scalars, mismatched kinds or a missing side, which is recorded as
        // null rather than the text "null".
        result.Add(new(
            path,
            old is { } oldRaw ? oldRaw.GetRawText() : null,
            current is { } newRaw ? newRaw.GetRawText() : null));
    }

    /// <summary>
    /// "~" is replaced first so the "~1" produced for a slash isn't escaped again; "a/~b" becomes
    /// "a~1~0b".
    /// </summary>
    internal static string Escape(string key) => key.Replace("~", "~0").Replace("/", "~1");
}
