/*
 * Three-way merge of column definitions from baseline, latest and mine snapshots, each checked by
 * Validate first. Compare matches columns by Id, flags a column deleted on one side while the
 * other side changed its data, then settles definitions with the same precedence as the row merge.
 * Finalize needs the same version and one resolution per conflict, then checks the final columns
 * against the baseline and the supplied rows.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using MasterNoteDiffSpike;
using MasterNoteSchemaSpike;

namespace MasterNoteSchemaConflictSpike;
public static class Merge
{
    static void Validate(Snapshot s)
    {
        // Checks the snapshot's columns against themselves and its own rows; any stop aborts.
        var p=Schema.Compare(s.Columns,s.Columns,s.Rows.Values.ToArray());
        if(p.Stops.Count>0) throw new InvalidDataException(string.Join(" / ",p.Stops));
        if(s.Rows.Keys.Any(string.IsNullOrWhiteSpace)) throw new InvalidDataException("行ID空");
    }
    static bool DataChanged(Snapshot b,Snapshot other,string col)
    {
        // Any added or removed row counts as a data change, whatever the column.
        if(!b.Rows.Keys.ToHashSet().SetEquals(other.Rows.Keys))return true;
        return b.Rows.Any(r=>r.Value[col]!=other.Rows[r.Key][col]);
    }
    public static Result Compare(Snapshot baseline,Snapshot latest,Snapshot mine,string version)
    {
        Validate(baseline);Validate(latest);Validate(mine);
        if(string.IsNullOrWhiteSpace(version))throw new InvalidDataException("最新版識別子不足");
        var b=baseline.Columns.ToDictionary(c=>c.Id);var l=latest.Columns.ToDictionary(c=>c.Id);var m=mine.Columns.ToDictionary(c=>c.Id);
        var final=new List<Column>();var conflicts=new List<Conflict>();
        foreach(var id in b.Keys.Concat(l.Keys).Concat(m.Keys).Distinct())
        {
            b.TryGetValue(id,out var baseColumn);l.TryGetValue(id,out var latestColumn);m.TryGetValue(id,out var mineColumn);
            // Example: latest deletes a column while mine keeps it and edits a value in it; this
            // is a conflict even if mine left the definition unchanged.
            if(baseColumn!=null && ((latestColumn==null && mineColumn!=null && DataChanged(baseline,mine,id))||(mineColumn==null && latestColumn!=null && DataChanged(baseline,latest,id)))) {conflicts.Add(new(id,"列削除とデータ変更",baseColumn,latestColumn,mineColumn));continue;}
            Column? chosen;
            // Two absent sides compare equal, so a column deleted by both sides becomes null and
            // is left out.
            if(latestColumn==mineColumn)chosen=latestColumn;else if(baseColumn==mineColumn)chosen=latestColumn;else if(baseColumn==latestColumn)chosen=mineColumn;else {conflicts.Add(new(id,"同一列の異なる定義変更／削除と変更",baseColumn,latestColumn,mineColumn));continue;}
            if(chosen!=null)final.Add(chosen);
        }
        return new Result(final.ToArray(),conflicts,baseline.Columns.ToArray(),version);
    }
    public static Column[] Finalize(Result r,Dictionary<string,Column?> resolutions,Dictionary<string,string>[] finalRows,string version)
    {
        if(r.Version!=version)throw new InvalidDataException("最新版変更・再比較が必要");
        var ids=r.Conflicts.Select(c=>c.ColumnId).ToHashSet();
        if(resolutions.Count!=ids.Count||resolutions.Keys.Any(k=>!ids.Contains(k)))throw new InvalidDataException("未解決競合／不明な解決指定");
        var final=r.Columns.ToList();
        // A null resolution drops the column; others are appended after the merged columns.
        foreach(var c in r.Conflicts){var v=resolutions[c.ColumnId];if(v!=null){if(v.Id!=c.ColumnId)throw new InvalidDataException("列ID不一致");final.Add(v);}}
        var p=Schema.Compare(r.Baseline,final.ToArray(),finalRows);
        if(p.Stops.Count>0)throw new InvalidDataException(string.Join(" / ",p.Stops));
        return final.ToArray();
    }
}
