/*
 * Three-way merge of rows matched by Id across baseline, latest and mine. Compare keeps every
 * non-conflicting outcome and records the rest as conflicts that hold copies of each side, tagged
 * with the latest-version identifier. Finalize needs that identifier plus one resolution per
 * conflicting Id, appends the resolved rows and runs the Diff check again.
 */
using System.Text.Json;
using MasterNoteDiffSpike;

namespace MasterNoteConflictSpike;
public record Conflict(string RowId, string Reason, string[] Columns, Row? Base, Row? Latest, Row? Mine);
public record Result(List<Row> Rows, List<Conflict> Conflicts, string LatestVersion);
public static class Merge{
 private static Row Copy(Row r){return new(r.Id,new(r.Values,StringComparer.Ordinal));}
 /// <summary>
 /// Two nulls count as equal; otherwise every listed column must have equal Diff.Signature values
 /// on both rows.
 /// </summary>
 private static bool Same(Row? a,Row? b,string[]cols)=>a is null?b is null:b is not null&&cols.All(c=>Diff.Signature(a.Values[c])==Diff.Signature(b.Values[c]));
 public static Result Compare(Row[]baseline,Row[]latest,Row[]mine,string[]cols,string[]keys,string latestVersion){
  if(string.IsNullOrWhiteSpace(latestVersion))throw new InvalidDataException("最新版識別子不足");
  // These run before any merging, so anything they throw stops Compare; their results are not
  // used.
  Diff.Compare(baseline,latest,cols,keys);Diff.Compare(baseline,mine,cols,keys);
  var b=baseline.ToDictionary(r=>r.Id);var a=latest.ToDictionary(r=>r.Id);var m=mine.ToDictionary(r=>r.Id);
  var rows=new List<Row>();var conflicts=new List<Conflict>();
  foreach(var id in b.Keys.Concat(a.Keys).Concat(m.Keys).Distinct(StringComparer.Ordinal)){
   b.TryGetValue(id,out var old);a.TryGetValue(id,out var theirs);m.TryGetValue(id,out var mineRow);Row? final=null;
   // Order matters: equal outcomes or an unchanged mine take latest, and an unchanged latest takes
   // mine. If latest and mine are both absent, the row is dropped; if base and latest are absent,
   // a mine-only addition is kept.
   if(Same(theirs,mineRow,cols))final=theirs;
   else if(Same(old,mineRow,cols))final=theirs;
   else if(Same(old,theirs,cols))final=mineRow;
   else if(old is null||theirs is null||mineRow is null)conflicts.Add(new(id,"追加同士／削除と変更",cols.ToArray(),old is null?null:Copy(old),theirs is null?null:Copy(theirs),mineRow is null?null:Copy(mineRow)));
   else{
    var merged=Copy(theirs);var cs=new List<string>();
    // Per column: ov=1, tv=1, nv=2 takes mine; ov=1, tv=3, nv=2 becomes a conflicting column; an
    // nv equal to ov or tv keeps latest's value.
    foreach(var c in cols){var ov=Diff.Signature(old.Values[c]);var tv=Diff.Signature(theirs.Values[c]);var nv=Diff.Signature(mineRow.Values[c]);
     if(nv==ov||nv==tv)continue;
     if(tv==ov)merged.Values[c]=mineRow.Values[c];
     else cs.Add(c);}
    if(cs.Count>0)conflicts.Add(new(id,"同一項目の異なる変更",cs.ToArray(),Copy(old),Copy(theirs),Copy(mineRow)));
    else final=merged;}
   if(final is not null)rows.Add(Copy(final));
  }
  return new(rows,conflicts,latestVersion);
 }
 public static Row[] Finalize(Result result,Dictionary<string,Row?>resolutions,string confirmedLatestVersion,string[]cols,string[]keys){
  if(confirmedLatestVersion!=result.LatestVersion)throw new InvalidDataException("最新版が更新されています。再比較が必要です");
  var ids=result.Conflicts.Select(c=>c.RowId).ToHashSet(StringComparer.Ordinal);
  if(resolutions.Count!=ids.Count||resolutions.Keys.Any(k=>!ids.Contains(k)))throw new InvalidDataException("未解決競合または不明な解決指定");
  var rows=result.Rows.Select(Copy).ToList();
  // A null resolution deletes the row.
  foreach(var c in result.Conflicts){var r=resolutions[c.RowId];if(r is not null){if(r.Id!=c.RowId)throw new InvalidDataException("解決行ID不一致");rows.Add(Copy(r));}}
  Diff.Compare(Array.Empty<Row>(),rows,cols,keys);return rows.ToArray();
 }
}
