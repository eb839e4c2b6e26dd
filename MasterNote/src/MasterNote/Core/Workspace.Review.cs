/*
 * Renders review HTML that compares three snapshots of a master table: the baseline captured when
 * editing began, the current master, and the draft being edited. It also builds a plain-text
 * description of a column definition. AppendMasterChanges first writes a column-definition
 * comparison. It then writes either a list of every draft row, when only a draft exists, or a
 * record summary table. The per-record comparisons for that table are collected in a second
 * builder and appended after it. Cell equality is decided by Diff.Signature strings through
 * CellSignature and RowCellSignature.
 */
using System.Text;


namespace MasterNote.Core;

public sealed partial class Workspace
{
    /// <summary>
    /// Returns null for a null column so callers can substitute a dash. Otherwise it builds lines
    /// for the label and the Japanese type name, with unknown types shown as is. Size is added for
    /// text and decimal, and scale only for decimal. Required means not nullable, and the default
    /// is shown through DisplayCell.
    /// </summary>
    internal static string? DescribeColumn(MasterNoteSchemaSpike.Column? col)
    {
        if(col is null) return null;
        var typeName=col.Type switch{"text"=>"文字列","decimal"=>"数値","longtext"=>"長文","flag"=>"フラグ","date"=>"日付","datetime"=>"日時","json"=>"JSON",_=>col.Type};
        return col.DisplayLabel+"\n型："+typeName+(col.Type is "text" or "decimal"?$"\n長さ・精度：{col.Size}":"")+(col.Type=="decimal"?$"\n小数桁数：{col.Scale}":"")+"\n必須："+(!col.Nullable?"はい":"いいえ")+"\n既定値："+(col.Default is null?"なし":DisplayCell(col.Default));
    }
    internal static void AppendMasterChanges(MasterNoteIntegrationSpike.Snapshot? baseline,MasterNoteIntegrationSpike.Snapshot? current,MasterNoteIntegrationSpike.Snapshot? draft,string[] keys,StringBuilder html,ref int detailNumber)
    {
        // Union drops duplicates and keeps first-appearance order, so baseline columns come first,
        // then current-only columns, then draft-only ones.
        var columnIds=(baseline?.Columns.Select(x=>x.Id)??[]).Union(current?.Columns.Select(x=>x.Id)??[]).Union(draft?.Columns.Select(x=>x.Id)??[]).ToArray();
        html.Append("<details><summary>列の変更・定義（").Append(columnIds.Length).Append("列）</summary>");
        AppendComparisonHeader("列");
        foreach(var id in columnIds)
        {
        var b=baseline?.Columns.SingleOrDefault(x=>x.Id==id); var m=current?.Columns.SingleOrDefault(x=>x.Id==id); var d=draft?.Columns.SingleOrDefault(x=>x.Id==id);
        // Each id came from some snapshot, so at least one of d, m, b is non-null. Definitions are
        // compared as description text, baseline against current and then current against draft.
        html.Append("<tr><th>").Append(HtmlText((d??m??b)!.DisplayLabel)).Append("</th><td>").Append(HtmlText(DescribeColumn(b)??"—")).Append("</td>"); AppendComparisonCell(DescribeColumn(b),DescribeColumn(m),null,null); AppendComparisonCell(DescribeColumn(m),DescribeColumn(d),null,null); html.Append("</tr>");
        }
        html.Append("</tbody></table></div></details>");
        // With no baseline and no master the table is new. Every draft row is listed as added,
        // primary-key columns are marked, and the record comparison is skipped.
        if(baseline is null && current is null && draft is not null)
        {
            html.Append("<h3>追加レコード一覧（").Append(draft.Rows.Length).Append("件）</h3><div class=\"scroll\"><table class=\"initial-records\"><thead><tr><th>行</th>");
            var initialRecordNumber=0;
            foreach(var col in draft.Columns) html.Append("<th>").Append(HtmlText(col.DisplayLabel)).Append(keys.Contains(col.Id)?"（主キー）":"").Append("</th>");
            html.Append("</tr></thead><tbody>");
            foreach(var row in draft.Rows){html.Append("<tr class=\"added\"><td>").Append(++initialRecordNumber).Append("</td>");foreach(var col in draft.Columns) html.Append("<td>").Append(HtmlText(DisplayCell(row.Values.GetValueOrDefault(col.Id)))).Append("</td>");html.Append("</tr>");}
            html.Append("</tbody></table></div>");
            return;
        }
        var ids=(baseline?.Rows.Select(x=>x.Id)??[]).Union(current?.Rows.Select(x=>x.Id)??[]).Union(draft?.Rows.Select(x=>x.Id)??[]);
        var number=0; var comparisons=new StringBuilder();
        html.Append("<h3>レコード一覧</h3><div class=\"scroll\"><table class=\"record-list\"><thead><tr><th>行</th><th>主キー</th><th>状態</th><th>変更項目</th><th>詳細</th></tr></thead><tbody>");
        foreach(var rowId in ids)
        {
            var b=baseline?.Rows.SingleOrDefault(x=>x.Id==rowId); var m=current?.Rows.SingleOrDefault(x=>x.Id==rowId); var d=draft?.Rows.SingleOrDefault(x=>x.Id==rowId);
            // A column counts as changed if it differs from baseline to current or from current to
            // draft. A missing row gives a null signature, while a missing cell gives the
            // signature of a null cell, so an added row lists every column.
            var changed=columnIds.Where(id=>RowCellSignature(b,id)!=RowCellSignature(m,id)||RowCellSignature(m,id)!=RowCellSignature(d,id)).ToArray();
            // Order matters here. A row absent from the master but present in the draft is an
            // addition, and a row absent from the draft is a removal even if the master also lacks
            // it.
            var change = m is null&&d is not null ? "追加" : d is null ? "削除" : changed.Length==0 ? "変更なし" : "変更";
            // When key values differ between master and draft, both are shown, e.g. "A / 1 → A /
            // 2".
            string label = m is not null&&d is not null&&rowLabel(m)!=rowLabel(d) ? rowLabel(m)+" → "+rowLabel(d) : rowLabel(d??m??b);
            // detailNumber is passed by ref so anchors stay unique when several tables are
            // rendered in sequence.
            var anchor="record-detail-"+(++detailNumber);
            html.Append("<tr><td>").Append(++number).Append("</td><td>").Append(HtmlText(label)).Append("</td><td class=\"").Append(change=="追加"?"added":change=="削除"?"removed":change=="変更"?"changed":"").Append("\">").Append(change).Append("</td><td>").Append(HtmlText(changed.Length==0?"なし":string.Join("\n",changed.Select(id=>changeText(b,m,d,id))))).Append("</td><td><a href=\"#").Append(anchor).Append("\">比較の詳細へ</a></td></tr>");
            // The local functions capture html, so this swap sends AppendComparisonHeader and
            // AppendComparisonCell output into comparisons until html is restored at the end of
            // the loop body.
            var outer=html; html=comparisons;
            html.Append("<details id=\"").Append(anchor).Append("\"><summary>レコード ").Append(number).Append(" / ").Append(HtmlText(label)).Append(" の比較</summary>");
            AppendComparisonHeader("項目");
            foreach(var id in columnIds)
            {
                // The id came from one of the snapshots, so the final baseline lookup is reached
                // only when the column exists there.
                var col=draft?.Columns.SingleOrDefault(x=>x.Id==id)??current?.Columns.SingleOrDefault(x=>x.Id==id)??baseline!.Columns.Single(x=>x.Id==id);
                var baseCell=b?.Values.GetValueOrDefault(id); var currentCell=m?.Values.GetValueOrDefault(id); var draftCell=d?.Values.GetValueOrDefault(id);
                html.Append("<tr><th>").Append(HtmlText(col.DisplayLabel)).Append("</th><td>").Append(HtmlText(DisplayCell(baseCell))).Append("</td>");
                // Signatures make the highlighting compare normalized values rather than display
                // text. A null cell leaves both its arguments null, so it reads as added or
                // removed.
                AppendComparisonCell(baseCell is null?null:DisplayCell(baseCell),currentCell is null?null:DisplayCell(currentCell),baseCell is null?null:MasterNoteDiffSpike.Diff.Signature(baseCell),currentCell is null?null:MasterNoteDiffSpike.Diff.Signature(currentCell));
                AppendComparisonCell(currentCell is null?null:DisplayCell(currentCell),draftCell is null?null:DisplayCell(draftCell),currentCell is null?null:MasterNoteDiffSpike.Diff.Signature(currentCell),draftCell is null?null:MasterNoteDiffSpike.Diff.Signature(draftCell));
                html.Append("</tr>");
            }
            html.Append("</tbody></table></div></details>");
            html=outer;
        }
        // Details are written after the list table closes, so they follow the table instead of
        // nesting inside it.
        html.Append("</tbody></table></div>"); html.Append(comparisons); if(number==0)html.Append("<p>レコード：なし</p>");

        string columnLabel(string id)=>(draft?.Columns.SingleOrDefault(x=>x.Id==id)??current?.Columns.SingleOrDefault(x=>x.Id==id)??baseline!.Columns.Single(x=>x.Id==id)).DisplayLabel;
        string rowLabel(MasterNoteDiffSpike.Row? row)=>row is null?"—":string.Join(" / ",keys.Select(key=>DisplayCell(row.Values.GetValueOrDefault(key))));
        // A current-to-draft difference takes priority. Otherwise the change came from the master
        // and is shown from baseline to current.
        string changeText(MasterNoteDiffSpike.Row? b,MasterNoteDiffSpike.Row? m,MasterNoteDiffSpike.Row? d,string id)=>CellSignature(m?.Values.GetValueOrDefault(id))!=CellSignature(d?.Values.GetValueOrDefault(id))
            ? columnLabel(id)+"："+DisplayCell(m?.Values.GetValueOrDefault(id))+" → "+DisplayCell(d?.Values.GetValueOrDefault(id))
            : columnLabel(id)+"（マスタ側の変更）："+DisplayCell(b?.Values.GetValueOrDefault(id))+" → "+DisplayCell(m?.Values.GetValueOrDefault(id));
        // Signatures, when given, replace the display strings in the equality test. The class is
        // empty when equal, added when old is null, removed when new is null, and changed
        // otherwise.
        void AppendComparisonCell(string? oldValue, string? newValue, string? oldSignature = null, string? newSignature = null)
        { var oldSame=(oldSignature ?? oldValue)==(newSignature ?? newValue); var kind=oldSame?"":oldValue==null?"added":newValue==null?"removed":"changed"; html.Append("<td class=\"").Append(kind).Append("\">").Append(HtmlText(newValue ?? "—")).Append("</td>"); }
        // Leaves tbody open, and each caller closes it with the matching closing tags.
        void AppendComparisonHeader(string first) { html.Append("<div class=\"scroll\"><table class=\"comparison").Append(first=="列"?" definitions":"").Append("\"><thead><tr><th>").Append(HtmlText(first)).Append("</th><th>編集開始時</th><th>現在のマスタ</th><th>案件の編集内容</th></tr></thead><tbody>"); }
    }
    internal static string? CellSignature(MasterNoteDiffSpike.Cell? value)=>value is null?null:MasterNoteDiffSpike.Diff.Signature(value);
    /// <summary>
    /// Unlike CellSignature, this treats a missing value in an existing row as an explicit null
    /// cell, which keeps it distinct from an absent row.
    /// </summary>
    internal static string? RowCellSignature(MasterNoteDiffSpike.Row? row,string id)=>row is null?null:MasterNoteDiffSpike.Diff.Signature(row.Values.GetValueOrDefault(id)??new MasterNoteDiffSpike.Cell("null",null));
    }
