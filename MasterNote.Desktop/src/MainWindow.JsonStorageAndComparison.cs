/*
 * Builds two modal dialogs for the selected case. The first sets, for the current database, the
 * storage type of each JSON column of the current master and writes the choice into the case
 * draft. The second lists row additions, deletions and changes between each listed case master's
 * before data and its draft, and offers SQL export, recording of apply results and master
 * integration. Both work through workspace, and when they change the draft they set unsaved and
 * clear compared so the next comparison is rebuilt.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MasterNote.Core;
using MasterNoteDiffSpike;
using MasterNoteIntegrationSpike;
using MasterNoteSchemaSpike;
using MasterNoteSqlSpike;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Control = Avalonia.Controls.Control;

namespace MasterNote.Desktop;

public sealed partial class MainWindow : Window {
    private async Task SetJsonStorage() {
        RequireClean();
        var selected = Case ?? throw new InvalidDataException("案件を選択してください");
        var master = Master; var db = Database;
        // The case's own draft of this master, when it has one, decides which columns are listed;
        // otherwise the master's shared data does.
        var part = selected.Parts.SingleOrDefault(p => p.MasterId == master.Id);
        var columns = (part?.Draft ?? master.Data).Columns.Where(col => col.Type == "json").ToArray();
        if (columns.Length == 0) throw new InvalidDataException("JSON列がありません");
        var dialog = new Window { Title = db + "のJSON保存型", Width = 500, Height = 450 };
        var panel = new StackPanel { Margin = new Thickness(16), Spacing = 8 };
        var picks = new Dictionary<string, ComboBox>();
        foreach (var column in columns) {
            // MySQL offers only json and PostgreSQL json or jsonb. Any other database value
            // gets clob or varchar2.
            var allowed = db == Db.MySQL ? new[] { "json" } : db == Db.PostgreSQL ? new[] { "json", "jsonb" } : new[] { "clob", "varchar2" };
            // A case-level choice wins over the master's. For a column with neither, or with a
            // stored value outside allowed (such as varchar2 under MySQL), IndexOf gives -1 and
            // the box starts empty.
            var current = part?.JsonStorage?.GetValueOrDefault(db)?.GetValueOrDefault(column.Id)
                ?? master.JsonStorage.GetValueOrDefault(db)?.GetValueOrDefault(column.Id);
            var pick = new ComboBox { ItemsSource = allowed, SelectedIndex = Array.IndexOf(allowed, current) };
            picks[column.Id] = pick;
            panel.Children.Add(new TextBlock { Text = column.DisplayLabel }); panel.Children.Add(pick);
        }
        var error = new TextBlock(); panel.Children.Add(error);
        var save = new Button { Content = "保存型を下書きへ反映" };
        save.Click += (_, _) => { try {
            // An empty box blocks saving, so every JSON column gets an explicit type; the
            // exception keeps the dialog open and shows the message in error.
            if (picks.Values.Any(p => p.SelectedIndex < 0)) throw new InvalidDataException("すべてのJSON列の保存型を明示してください");
            // The map is keyed by column id, and its value is the chosen type's text.
            workspace.SetJsonStorage(selected.Id, master.Id, db, picks.ToDictionary(p => p.Key, p => p.Value.SelectedItem!.ToString()!));
            dialog.Close(true);
        } catch (Exception ex) { error.Text = UserNotifications.ErrorText(ex.Message); UserNotifications.Show(dialog, "入力を確認してください", error.Text, true); } };
        panel.Children.Add(save);
        dialog.Content = new ScrollViewer { Content = panel };
        // Closing the window without pressing save yields false, so nothing is marked as changed.
        if (!await dialog.ShowDialog<bool>(this)) return;
        // Clearing compared makes ShowComparison run a new comparison.
        unsaved = true; compared = null; status.Text = "JSON保存型を下書きへ反映しました。";
    }
    private async Task ShowComparison() {
        // A comparison that 「競合を解決」 made for this case keeps its conflict choices while a
        // fresh comparison of the case gives the same token.
        if (compared is null || compared.CaseId != Case?.Id || compared.Token != workspace.Compare(compared.CaseId).Token) Compare();
        var selected = Case!;
        var dialog = new Window { Title = "変更の比較 — " + selected.Name, Width = 1000, Height = 720, MinWidth = 700, MinHeight = 500 };
        var root = new DockPanel { Margin = new Thickness(20) };
        var commands = new StackPanel { Spacing = 10 };
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var check = new CheckBox { Content = "必要なSQL反映・照合を完了しました（登録のみの場合は差分なしを確認）" };
        // Integration stays disabled until the checkbox confirms that the SQL work is done.
        var integrate = StyledButton("マスタ統合"); integrate.IsEnabled = false;
        check.IsCheckedChanged += (_, _) => integrate.IsEnabled = check.IsChecked == true;
        integrate.Click += async (_, _) => { try {
            Revision? result = null;
            // result is set inside the delegate and read only after RunProcessing has been
            // awaited.
            await RunProcessing("案件のマスタを統合しています…", () => { result = Confirm(); return Task.CompletedTask; });
            message.Text = "統合前バージョンを作成しました：" + result!.Id;
            unsaved = true; compared = null; status.Text = "統合済み。SQLを出力して各データベースへ反映してください。";
            dialog.Close();
        } catch (Exception ex) { message.Text = UserNotifications.ErrorText(ex.Message); UserNotifications.Show(dialog, "マスタ統合に失敗しました", message.Text, true); } };
        commands.Children.Add(Bar(
            Button("SQLを出力", Export),
            Button("反映成功を記録", () => Note(false, null, dialog)),
            Button("反映失敗を記録", () => Note(true, null, dialog)),
            integrate,
            Button("閉じる", dialog.Close)));
        commands.Children.Add(check); commands.Children.Add(message);
        // The commands are docked first, so the scroll viewer added last fills the space that
        // remains.
        DockPanel.SetDock(commands, Dock.Bottom); root.Children.Add(commands);
        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(new TextBlock { Text = selected.Name, FontSize = 20, FontWeight = FontWeight.Bold });
        stack.Children.Add(new TextBlock { Text = detail.Text, TextWrapping = TextWrapping.Wrap });
        // Only masters that the case edits as parts or lists as added are shown.
        foreach (var master in workspace.CaseMasters(selected.Id).Where(m => selected.Parts.Any(p => p.MasterId == m.Id) || (selected.AddedMasters ?? []).Any(a => a.Id == m.Id))) {
            var part = selected.Parts.SingleOrDefault(p => p.MasterId == master.Id);
            var after = part?.Draft ?? master.Data;
            // A master with no baseline starts from an empty copy of its draft, so each of its
            // rows shows as an addition.
            var before = part?.Baseline ?? selected.ImportedBaselines?.SingleOrDefault(m => m.Id == master.Id)?.Data
                ?? after with { Rows = [] };
            // A deleted master compares against no rows, so each of its rows shows as a deletion.
            if (selected.DeletedMasterIds?.Contains(master.Id) == true) after = after with { Rows = [] };
            stack.Children.Add(new TextBlock { Text = master.Table, FontWeight = FontWeight.Bold });
            // With before rows {a, b} and after rows {b, c}, a is listed as deleted, c as added,
            // and b only if it changed.
            foreach (var id in before.Rows.Select(r => r.Id).Union(after.Rows.Select(r => r.Id))) {
                var old = before.Rows.SingleOrDefault(r => r.Id == id); var next = after.Rows.SingleOrDefault(r => r.Id == id);
                // A row counts as changed when any column of the after data is missing from the
                // old values or its value signature differs.
                var changed = old != null && next != null && after.Columns.Any(c => !old.Values.ContainsKey(c.Id) || Diff.Signature(old.Values[c.Id]) != Diff.Signature(next.Values[c.Id]));
                if (old == null || next == null || changed) {
                    var text = old == null ? $"追加：{HistoryLabel(master with { Data = after }, next!)}" : next == null ? $"削除：{HistoryLabel(master with { Data = before }, old)}" : $"変更前：{HistoryLabel(master with { Data = before }, old)}\n変更後：{HistoryLabel(master with { Data = after }, next)}";
                    // Green marks an addition, red a deletion and yellow a change.
                    stack.Children.Add(new Border { Background = Brush.Parse(old == null ? "#E7F5ED" : next == null ? "#FCECEE" : "#FFF4D6"), Padding = new Thickness(10), Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap } });
                }
            }
        }
        root.Children.Add(new ScrollViewer { Content = stack });
        dialog.Content = root; await dialog.ShowDialog(this);
    }
}
