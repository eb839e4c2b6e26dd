/*
 * These MainWindow handlers cover pulling, sharing, handing off, receiving and branching formal
 * data, comparing it against database CSVs, importing and exporting table CSVs, and showing
 * history. Each handler gets a path from a picker or OutputFile and passes the work to workspace.
 * Handlers that change workspace set unsaved and then call Refresh or Render. Conflicts for case
 * comparison and handoff receipt go through PickResolutions, which picks columns first and rows
 * second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using MasterNote.Core;
using MasterNoteDiffSpike;
using MasterNoteIntegrationSpike;
using MasterNoteSchemaSpike;
using MasterNoteSqlSpike;

namespace MasterNote.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Copies the rendered snapshot, replacing each cell with what its editor holds. Computed
    /// columns and cells without an editor keep their stored value. Mode index 1 gives a "null"
    /// cell and index 2 a "default" cell. Any other index gives the column type, with "decimal"
    /// stored as "number", plus the editor text, or an empty string when that text is null.
    /// </summary>
    Snapshot CaptureInput() { var data=rendered??throw new InvalidDataException("テーブルを選択してください。"); return data with { Rows=data.Rows.Select(row=>row with { Values=data.Columns.ToDictionary(col=>col.Id,col=>col.Computed||!editors.ContainsKey((row.Id,col.Id))?row.Values[col.Id]:editors[(row.Id,col.Id)].Mode.SelectedIndex switch { 1=>new Cell("null",null), 2=>new Cell("default",null), _=>new Cell(col.Type=="decimal"?"number":col.Type,editors[(row.Id,col.Id)].Value.Text??"") }) }).ToArray() }; }

    async Task Pull() { RequireClean(); var source=await PickOpen("最新版の正式共有ファイルを選択"); if(source==null)return; workspace.Pull(source); unsaved=true; Refresh(); status.Text="最新版を取り込みました。作業中案件は保持しています。"; }
    async Task Shared() { RequireClean(); await Task.CompletedTask; var path=OutputFile("正式マスタ","共有","shared.mnpack"); workspace.SaveShared(path); status.Text="正式共有ファイルを保存しました："+path; }
    async Task Handoff() { RequireClean(); var change=Case??throw new InvalidDataException("案件を選択してください"); await Task.CompletedTask; var path=OutputFile(change.Name,"案件引継ぎ","handoff.mnpack"); workspace.ExportHandoff(change.Id,path); status.Text="案件を引継ぎ出力しました："+path; }
    /// <summary>
    /// Only tables already among the formal masters can take observed values. After observing,
    /// compared is cleared so the old comparison result is not shown with the changed data.
    /// </summary>
    async Task Observe() { RequireClean(); if(!workspace.Read().Masters.Any(m=>m.Id==Master.Id))throw new InvalidDataException("このテーブルは案件内の追加予定です。正式マスタへ統合してからDB既定値・計算結果を取り込んでください。"); var source=await PickOpen("正式マスタのDB既定値・計算結果を取り込むCSVを選択（全列一致の判定ではありません）");if(source==null)return;workspace.ObserveDbValues(Master.Id,await File.ReadAllBytesAsync(source),null);unsaved=true;compared=null;Render();status.Text="DB既定値・計算生成列をCSVで照合しました。";
    }
    async Task CompareDbCsv(bool useCase) {
        // Unapplied edits are applied first. In case mode a selected case is required; otherwise
        // the table must already be a formal master.
        if(dirty)Apply();RequireClean();ChangeCase? selectedCase=useCase?Case??throw new InvalidDataException("照合する案件を選択してください。"):null;var masterId=Master.Id;if(!useCase&&!workspace.Read().Masters.Any(m=>m.Id==masterId))throw new InvalidDataException("正式マスタのテーブルを選択してください。");
        var target=(useCase?$"案件『{selectedCase!.Name}』の反映予定データ":"正式マスタ")+" / "+Master.Table;
        // The file is read once here. The compare callback reuses these bytes with whatever
        // argument the dialog supplies.
        var source=await PickOpen(target+"と照合する実DBの全量CSVを選択");if(source==null)return;var bytes=await File.ReadAllBytesAsync(source);
        await new DbCsvCompareWindow(target,source,s=>workspace.CompareDbCsv(masterId,selectedCase?.Id,bytes,s)).ShowDialog(this);
    }
    async Task Resolve() {
        RequireClean();var change=Case??throw new InvalidDataException("案件を選択してください");var first=workspace.Compare(change.Id);
        // A cancelled dialog leaves compared and resolutions untouched. The kept choices take
        // effect only when the integration is confirmed.
        var selected=await PickResolutions(first,maps=>workspace.Compare(change.Id,maps));if(selected is not{} choice)return;compared=choice.Comparison;resolutions=choice.Resolutions;detail.Text="競合の選択を保持しています。統合を確定すると適用されます。";
    }
    async Task Receive() {
        RequireClean();var source=await PickOpen("案件の引継ぎファイルを選択");if(source==null)return;
        var first=workspace.CompareHandoff(source);
        var selected=await PickResolutions(first,maps=>workspace.CompareHandoff(source,maps));
        if(selected is not{} choice)return;
        // The import uses the comparison and resolutions returned by PickResolutions, not the
        // first comparison.
        workspace.ImportHandoff(source,choice.Comparison,choice.Resolutions);unsaved=true;Refresh();status.Text="案件を引継ぎ受取しました。確定済みデータは変更していません。";
    }
    /// <summary>
    /// Returns null if either dialog is cancelled. Otherwise it returns the final comparison and
    /// the resolutions keyed by master id.
    /// </summary>
    async Task<(Comparison Comparison,Dictionary<string,ConflictResolution> Resolutions)?> PickResolutions(Comparison first,Func<Dictionary<string,Dictionary<string,Column>>,Comparison> recompute) {
        // 競合は自動選択せず、列の選択後に再照合してから行の競合を選ぶ。
        var picked=first.Masters.ToDictionary(m=>m.MasterId,_=>new ConflictResolution(new(),new()));
        // With no column conflicts, there is no recompute, and the first comparison is also the
        // final one.
        var second=first;
        if(first.Masters.Any(m=>m.Columns.Length>0)){
            // The first dialog shows column conflicts only, because the rows are emptied here.
            var pick=await new ConflictWindow(first with{Masters=first.Masters.Select(m=>m with{Rows=[]}).ToArray()}).ShowDialog<Dictionary<string,ConflictResolution>?>(this);if(pick==null)return null;
            // The comparison is rerun with the chosen column mappings, since the column choices
            // can change which rows conflict.
            picked=pick;second=recompute(picked.ToDictionary(pair=>pair.Key,pair=>pair.Value.Columns));
            // A different token means the compared data changed between the two passes, so the
            // choices are rejected.
            if(second.Token!=first.Token)throw new InvalidDataException("比較対象が変更されました。競合の選択をやり直してください。");
        }
        // All stop messages from the masters are joined with " / " into one error.
        if(second.Masters.Any(m=>m.Stop!=null))throw new InvalidDataException(string.Join(" / ",second.Masters.Where(m=>m.Stop!=null).Select(m=>m.Stop)));
        if(second.Masters.Any(m=>m.Rows.Length>0)){
            var pick=await new ConflictWindow(second with{Masters=second.Masters.Select(m=>m with{Columns=[]}).ToArray()}).ShowDialog<Dictionary<string,ConflictResolution>?>(this);if(pick==null)return null;
            // Row choices are merged into the existing per-master resolutions, so the column
            // choices from the first pass are kept.
            foreach(var master in pick)foreach(var row in master.Value.Rows)picked[master.Key].Rows[row.Key]=row.Value;
        }
        return (second,picked);
    }
    async Task Branch() {
        RequireClean();var source=await PickOpen("分岐した正式共有ファイルを選択");if(source==null)return;
        workspace.CreateBranchIntegration(source,"正式版の分岐統合");unsaved=true;Refresh();cases.SelectedIndex=workspace.Read().Cases.Length;status.Text="共通の基準から統合案件を作成しました。比較して競合を確認してください。";
    }
    async Task CreateCsv() {
        if(dirty)Apply();var selectedCase=Case??throw new InvalidDataException("取り込む案件を選択してください。初回はシステム登録から始めてください。");
        var provider=StorageProvider;var files=await provider.OpenFilePickerAsync(new FilePickerOpenOptions{Title="既存TBLのCSVを選択（複数選択可）",AllowMultiple=true});if(files.Count==0)return;var imports=new List<Workspace>();foreach(var chosen in files){
        // Each chosen file needs a local path. Cancelling any one CsvCreateWindow stops the whole
        // import before anything is added.
        var path=chosen.TryGetLocalPath()??throw new InvalidDataException("ローカルファイルを選択してください");var old=await new CsvCreateWindow(await File.ReadAllBytesAsync(path),IssuerKey,Path.GetFileName(path),false).ShowDialog<Workspace?>(this);if(old==null)return;imports.Add(old);}
        // The combined masters go into the selected case, and the view selects the first combined
        // master. The management file is written only when a system is open.
        var document=CombineCsvImports(imports.ToArray(),IssuerKey).Read();workspace.AddMasters(selectedCase.Id,document.Masters,document.CsvInputs,true);unsaved=true;RefreshCase(selectedCase.Id,document.Masters[0].Id);if(currentSystem!=null)WriteManagement(catalog.ManagementPath(currentSystem));status.Text="既存TBLを案件へ取り込みました。登録だけではDB作成SQLを出力しません。";
    }

    /// <summary>
    /// Needs at least one import, and no import may contain cases or history. The result is a new
    /// document with version 1, a fresh id, and the masters and CSV inputs of all imports. A CSV
    /// input key that appears in two imports makes ToDictionary throw.
    /// </summary>
    static Workspace CombineCsvImports(Workspace[] imports,string key) {var parts=imports.Select(w=>w.Read()).ToArray();if(parts.Length==0||parts.Any(s=>s.Cases.Length>0||s.History.Length>0))throw new InvalidDataException("初回取込データを指定してください");return new(new(1,Guid.NewGuid().ToString("N"),parts.SelectMany(s=>s.Masters).ToArray(),Array.Empty<ChangeCase>(),Array.Empty<Revision>(),CsvInputs:parts.SelectMany(s=>s.CsvInputs??new()).ToDictionary(p=>p.Key,p=>p.Value)),key);}

    /// <summary>
    /// With no case and table T the subject is "正式マスタ_TBL_T". With case C it is "案件_C_TBL_T".
    /// </summary>
    string CsvOutputSubject() => Case == null ? $"正式マスタ_TBL_{Master.Table}" : $"案件_{Case.Name}_TBL_{Master.Table}";
    async Task CsvOutput(bool difference)
    {
        RequireClean();
        // A null reply means the prompt was cancelled, and no file is written.
        var nullMarker = await Prompt("CSV出力のNULL識別文字", "実データに含まれない文字列を指定してください。出力はUTF-8です。", "<NULL>");
        if (nullMarker == null) return;
        // The difference flag chooses both the file label and the export mode. The export is
        // scoped to the current case when there is one.
        var file = OutputFile(CsvOutputSubject(), difference ? "差分CSV" : "全量CSV", Master.Table + ".csv");
        workspace.ExportCsv(Master.Id, difference, nullMarker, file, Case?.Id);
        status.Text = $"CSVを出力しました（システム：{currentSystem?.Name ?? "サンプル"}／案件：{Case?.Name ?? "正式マスタ"}／TBL：{Master.Table}／NULL識別文字：{nullMarker}）：{file}";
    }
    void History()
    {
        RequireClean();
        var revisions = workspace.Read().History;
        // Each revision is listed on its own line as case name, kind and id.
        detail.Text = revisions.Length == 0 ? "表示できる確定履歴はありません。履歴の保持と閲覧はチーム版です。" : string.Join("\n", revisions.Select(r => $"{r.CaseName} / {r.Kind} / {r.Id}"));
    }
    /// <summary>
    /// Only the most recent note for the revision counts. A missing note or any other kind gives
    /// the unrecorded text.
    /// </summary>
    string HistoryApplyStatus(Revision revision) => workspace.RevisionNotes(revision.Id).LastOrDefault()?.Kind switch
    {
        "applied" => "反映成功（登録済み）",
        "apply-failed" => "反映失敗（登録済み）",
        _ => "未記録"
    };
    /// <summary>
    /// The recorded time is shown in local time. A revision without one gets the fallback text.
    /// </summary>
    static string HistoryDate(Revision revision) => revision.RecordedAt?.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss") ?? "日時の記録なし";

}
