/*
 * Filters snapshot rows through per-column filters, then can sort them by one column with
 * type-aware comparisons. A row is kept only if every filter accepts it. Unsorted results keep the
 * snapshot order.
 */
using System.Numerics;
using MasterNoteDiffSpike;
using MasterNoteIntegrationSpike;

namespace MasterNote.Desktop;

public static class RecordView
{
    public static Row[] Select(Snapshot data, IReadOnlyDictionary<string, RecordFilter> filters,
        string? sortColumn, bool descending)
    {
        var rows = data.Rows.Where(row => filters.All(pair =>
        {
            // A row without the filtered column passes that filter.
            if (!row.Values.TryGetValue(pair.Key, out var cell)) return true;
            // Mode 1 is a substring match and mode 2 a whole-value match, both case-insensitive
            // and never true for null cells. Mode 3 keeps only nulls, mode 4 only non-nulls, and
            // any other mode keeps everything.
            return pair.Value.Mode switch
            {
                1 => cell.Kind != "null" && (cell.Raw ?? "").Contains(pair.Value.Value, StringComparison.OrdinalIgnoreCase),
                2 => cell.Kind != "null" && string.Equals(cell.Raw, pair.Value.Value, StringComparison.OrdinalIgnoreCase),
                3 => cell.Kind == "null",
                4 => cell.Kind != "null",
                _ => true
            };
        }));
        var column = data.Columns.SingleOrDefault(c => c.Id == sortColumn);
        // A null or unknown sort column returns the filtered rows unsorted.
        if (column is null) return rows.ToArray();
        var comparer = Comparer<Cell>.Create((a, b) =>
        {
            if (a.Kind == "null" || b.Kind == "null")
                return a.Kind == b.Kind ? 0 : a.Kind == "null" ? -1 : 1;
            if (column.Type == "decimal" && Number(a.Raw, out var left, out var leftDigits) &&
                Number(b.Raw, out var right, out var rightDigits))
            {
                // Cross-multiplying puts both numbers on the same scale. For example, "1.5" (15, 1
                // place) against "1.25" (125, 2 places) compares 15×100=1500 with 125×10=1250, so
                // 1.5 sorts higher.
                return (left * BigInteger.Pow(10, rightDigits)).CompareTo(right * BigInteger.Pow(10, leftDigits));
            }
            if ((column.Type is "date" or "datetime") && DateTime.TryParse(a.Raw, out var leftTime) &&
                DateTime.TryParse(b.Raw, out var rightTime)) return leftTime.CompareTo(rightTime);
            // Used for other column types, or when either value fails to parse.
            return StringComparer.OrdinalIgnoreCase.Compare(a.Raw, b.Raw);
        });
        return (descending ? rows.OrderByDescending(r => r.Values[column.Id], comparer)
                           : rows.OrderBy(r => r.Values[column.Id], comparer)).ToArray();
    }

    private static bool Number(string? value, out BigInteger number, out int places)
    {
        // Places counts the digits after the first dot. Removing the dots then parses the scaled
        // integer, so "-3.40" gives -340 with 2 places.
        places = value?.Contains('.') == true ? value.Length - value.IndexOf('.') - 1 : 0;
        return BigInteger.TryParse(value?.Replace(".", ""), out number);
    }
}
