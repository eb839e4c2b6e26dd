/*
 * Shows a revision's before/after differences in a history dialog, restores one case's draft from
 * a chosen backup generation, and handles saving, SQL export, sample reset, discarding edits,
 * license checks and the backup generation count. All of these read and replace the shared window
 * state: workspace, file, currentSystem, the dirty and unsaved flags and the autoSave instance.
 * Any code that swaps the workspace first awaits StopAutoSave, and Restore and Discard call
 * StartAutoSave again afterwards so autosaving follows the new workspace and file. The history
 * dialog keeps its notes block and revision in fields so that recording a result can rewrite the
 * notes in place.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MasterNote.Core;
using MasterNoteLicenseProbe;
using MasterNoteSchemaSpike;
using MasterNoteDiffSpike;
using MasterNoteSqlSpike;

namespace MasterNote.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds a modal dialog that compares revision.Before with revision.After by id at three
    /// levels: tables, then column definitions, then rows. Equal items are skipped, so only real
    /// differences appear.
    /// </summary>
    private void ShowHistory(Revision revision)
    {
        RequireClean();
        var dialog = new Window { Title = "履歴の変更内容 — " + revision.CaseName, Width = 1000, Height = 720 };
        var panel = new DockPanel { Margin = new Thickness(20) };
        var title = new TextBlock
        {
            Text = revision.CaseName + " / " + (revision.Kind == "case" ? "マスタ統合" : revision.Kind) + "\n" + HistoryDate(revision),
            FontSize = 20,
            Margin = new Thickness(0, 0, 0, 16)
        };
        DockPanel.SetDock(title, Dock.Top);
        panel.Children.Add(title);
        // These fields let RefreshApplicationNotes and RecordApplication reach this dialog's notes
        // block and revision after the dialog has been built.
        applicationRevision = revision;
        applicationNotes = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) };
        RefreshApplicationNotes();
        var notes = new ScrollViewer { Content = applicationNotes, MaxHeight = 180 };
        DockPanel.SetDock(notes, Dock.Top);
        panel.Children.Add(notes);
        var close = new Button { Content = "閉じる", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        close.Click += (_, _) => dialog.Close();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 12, 0, 0) };
        var exportHistory = new Button
        {
            Name = "ExportHistorySql",
            Content = "この履歴のSQLを出力",
            IsEnabled = workspace.Edition == Edition.Team && revision.Kind == "case"
        };
        exportHistory.Click += async (_, _) => await ExportHistory(revision);
        actions.Children.Add(exportHistory);
        // The array holds false then true, so the success button is added before the failure
        // button, and each click handler captures its own flag.
        foreach (var failed in new[] { false, true })
        {
            var record = new Button
            {
                Content = failed ? "反映失敗を記録" : "反映成功を記録",
                Name = failed ? "RecordHistoryFailure" : "RecordHistorySuccess"
            };
            record.Click += async (_, _) => await RecordApplication(revision, failed);
            actions.Children.Add(record);
        }
        actions.Children.Add(close);
        DockPanel.SetDock(actions, Dock.Bottom);
        panel.Children.Add(actions);
        var changes = new StackPanel { Spacing = 10 };
        // Taking the union of ids from both sides means a table on only one side still shows up,
        // as an addition when before is null or a removal when after is null. SingleOrDefault
        // throws if one side holds the same id twice.
        foreach (var id in revision.Before.Select(m => m.Id).Union(revision.After.Select(m => m.Id)))
        {
            var before = revision.Before.SingleOrDefault(m => m.Id == id);
            var after = revision.After.SingleOrDefault(m => m.Id == id);
            // Comparing the serialized JSON compares the whole table by value. An id always comes
            // from at least one side, so before and after are never both null here.
            if (JsonSerializer.Serialize(before) == JsonSerializer.Serialize(after)) continue;
            // The table name comes from after when it exists and from before otherwise, so a
            // removed table still shows its name.
            changes.Children.Add(new TextBlock { Text = (after ?? before)!.Table + (before is null ? "（テーブル追加）" : after is null ? "（テーブル削除）" : ""), FontWeight = FontWeight.Bold });
            foreach (var colId in (before?.Data.Columns.Select(c => c.Id) ?? []).Union(after?.Data.Columns.Select(c => c.Id) ?? []))
            {
                var fromColumn = before?.Data.Columns.SingleOrDefault(c => c.Id == colId);
                var toColumn = after?.Data.Columns.SingleOrDefault(c => c.Id == colId);
                // Columns the == operator reports as equal are skipped, and a column present on
                // only one side is listed. For a removed column, toColumn?.Type gives nothing, so
                // the text after the slash is empty.
                if (fromColumn == toColumn) continue;
                changes.Children.Add(new TextBlock { Text = "列定義：" + (fromColumn?.DisplayLabel ?? "なし") + " → " + (toColumn?.DisplayLabel ?? "削除") + " / " + toColumn?.Type, TextWrapping = TextWrapping.Wrap });
            }
            foreach (var rowId in (before?.Data.Rows.Select(r => r.Id) ?? []).Union(after?.Data.Rows.Select(r => r.Id) ?? []))
            {
                var from = before?.Data.Rows.SingleOrDefault(r => r.Id == rowId);
                var to = after?.Data.Rows.SingleOrDefault(r => r.Id == rowId);
                // Rows are compared by serialized JSON like tables, and the tint below marks the
                // case: green for added (from is null), red for removed (to is null), amber for
                // changed.
                if (JsonSerializer.Serialize(from) == JsonSerializer.Serialize(to)) continue;
                changes.Children.Add(new Border { Padding = new Thickness(12), Background = Brush.Parse(from is null ? "#E5F5ED" : to is null ? "#FDEBEC" : "#FFF4D9"), Child = new TextBlock { Text = (from is null ? "追加" : to is null ? "削除" : "変更") + "\n変更前：" + HistoryLabel(before!, from) + "\n変更後：" + HistoryLabel(after!, to), TextWrapping = TextWrapping.Wrap } });
            }
        }
        // When every table compared equal, this placeholder stops the dialog from showing an empty
        // list.
        if (changes.Children.Count == 0) changes.Children.Add(new TextBlock { Text = "データ・列定義に変更はありません。" });
        panel.Children.Add(new ScrollViewer { Content = changes });
        dialog.Content = panel;
        // The ShowDialog task is not awaited, so ShowHistory returns while the dialog is still
        // open.
        dialog.ShowDialog(this);
    }
    /// <summary>
    /// Writes the open history dialog's status and notes; the revision is the one ShowHistory
    /// opened.
    /// </summary>
    private void RefreshApplicationNotes()
    {
        if (applicationNotes is null || applicationRevision is null) return;
        applicationNotes.Text = "反映状況：" + HistoryApplyStatus(applicationRevision) + string.Concat(workspace.RevisionNotes(applicationRevision.Id).Select(note =>
            "\n" + note.RecordedAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss") + " / " + (note.Kind == "applied" ? "反映成功" : "反映失敗") + " / " + note.Author + "：" + note.Text));
    }
    /// <summary>
    /// Finds the window that holds the notes block and uses it as the owner for Note. Any exception
    /// from recording is passed to Error instead of escaping the click handler.
    /// </summary>
    private async Task RecordApplication(Revision revision, bool failed)
    {
        try
        {
            await Note(failed, revision, TopLevel.GetTopLevel(applicationNotes) as Window);
            RefreshApplicationNotes();
        }
        catch (Exception ex) { Error(ex); }
    }
    TextBlock? applicationNotes;
    Revision? applicationRevision;
    /// <summary>
    /// Restores one case's draft from a backup generation into the system's management file.
    /// Pending edits are flushed first, then the user picks a generation and reviews it, and the
    /// result is saved before the window state switches to it.
    /// </summary>
    private async Task Restore()
    {
        if (workspace.Edition == Edition.Free)
        {
            await ShowNotice("無料版で利用できる機能", "無料版では、サンプルデータの閲覧・編集をご利用いただけます。実際のマスタの登録・保存・出力は対象外です。ご購入済みの場合は、右上の『ライセンスを読み込む』から、お持ちのライセンスを読み込んでください。");
            return;
        }
        if (currentSystem is not null)
        {
            // Pending screen edits are applied and written to the management file before
            // RequireSaved runs, so its check sees them.
            if (dirty) Apply();
            if (unsaved) WriteManagement(catalog.ManagementPath(currentSystem));
        }
        RequireSaved();
        // With a system open, its management path is used. Otherwise the current file is used, or
        // the user picks one, and cancelling that picker ends the restore.
        var path = currentSystem is null ? file ?? await PickOpen("復旧対象の管理ファイル（master.mnpack）を選択") : catalog.ManagementPath(currentSystem);
        if (path is null) return;
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        // A file picked inside a backup folder is mapped back to its management file. For example,
        // folder "C:\x\master.mnpack.backups" loses ".backups" and gives "C:\x\master.mnpack".
        if (folder?.EndsWith(".mnpack.backups", StringComparison.OrdinalIgnoreCase) == true) path = folder[..^".backups".Length];
        var backups = Workspace.ListBackups(path);
        if (backups.Length == 0) throw new InvalidDataException("世代バックアップがありません");
        // Generation 1 is labelled as the newest. Any other number n is labelled "n 世代前", e.g. 3
        // gives "3 世代前".
        // ListBackups lists the newest first, so the generation number is the 1-based place.
        var choices = backups.Select((b, index) => new BackupChoice(b.SavedAt.ToLocalTime() + "　／　保存世代 " + (index + 1) + "（" + (index == 0 ? "最新" : index + 1 + " 世代前") + "）", "バックアップ：" + b.Id)).ToArray();
        var picker = new BackupPickerWindow(currentSystem?.Name ?? Path.GetFileNameWithoutExtension(path), choices);
        // A cancelled picker returns null. Otherwise the index selects the same position in
        // backups and choices.
        if (await picker.ShowDialog<int?>(this) is not { } pick) return;
        var next = Workspace.OpenBackupGeneration(path, backups[pick].Id, IssuerKey);
        if (activeLicense is not null) next.Activate(activeLicense);
        var review = new BackupReviewWindow(next, choices[pick].Label);
        var restoreCaseId = await review.ShowDialog<string?>(this);
        if (restoreCaseId is null) return;
        var data = next.Read();
        var registered = catalog.Read();
        var target = BackupDestination(data, registered);
        // The case name is looked up in the backup generation because the case may be missing from
        // the current file.
        var restoreCaseName = next.Read().Cases.Single(c => c.Id == restoreCaseId).Name;
        if (!await ConfirmAction("案件の下書きを復旧", $"システム：『{target.Name}』\n復旧する案件：『{restoreCaseName}』\nこの案件の下書きを選択した世代に戻します。正式マスタと他の案件は保持します。\n現在の内容は世代バックアップとして残します。", "この案件を復旧する")) return;
        var destination = catalog.ManagementPath(target);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // When the destination file already exists, the restore starts from it, so the official
        // master and the other cases come from the current file. Only the chosen case draft is
        // replaced.
        var sourcePath = File.Exists(destination) ? destination : path;
        var recovered = Workspace.Open(sourcePath, IssuerKey);
        if (activeLicense is not null) recovered.Activate(activeLicense);
        var current = recovered.Read().Cases.SingleOrDefault(c => c.Id == restoreCaseId);
        // If the chosen case already serializes to the same JSON as in the backup, nothing is
        // saved and autosave is left as it is.
        if (current is not null && JsonSerializer.Serialize(current) == JsonSerializer.Serialize(next.Read().Cases.Single(c => c.Id == restoreCaseId)))
        {
            status.Text = "案件『" + restoreCaseName + "』は選択した世代と同じ内容です。復旧による変更はありません。";
            return;
        }
        recovered.RestoreCaseDraft(next.Read(), restoreCaseId);
        recovered.SetSystemMetadata(target.Name, target.Database);
        // Autosave for the old workspace is stopped before the new file is written. The finally
        // block restarts it even when the save or the later state updates throw.
        await StopAutoSave();
        try
        {
            await RunProcessing("案件の下書きを復旧しています…", () => Task.Run(() => recovered.Save(destination, recovered.Edition == Edition.Team, false)));
            var registeredTarget = catalog.Register(target.Id, target.Name, target.Database);
            // Window state is replaced only after the save and the catalog registration succeed.
            // Record filters, sort and view scope are reset because they belonged to the old view.
            workspace = recovered;
            currentSystem = registeredTarget;
            file = destination;
            SetDirty(false);
            unsaved = false;
            databases.SelectedItem = target.Database;
            RefreshSystems();
            Refresh();
            recordFilters.Clear();
            recordSort = null;
            recordViewScope = null;
            RefreshCase(restoreCaseId, review.SelectedMasterId);
            status.Text = "案件『" + restoreCaseName + "』の下書きを復旧しました。正式マスタは保持しています。";
        }
        finally
        {
            StartAutoSave();
        }
    }

    /// <summary>
    /// Uses the registered system whose Id matches the backup's ProjectId. If none matches, it
    /// builds an entry from the backup, with a fallback name when SystemName is blank and the
    /// default Database value when none is stored.
    /// </summary>
    private static RegisteredSystem BackupDestination(WorkspaceDocument data, RegisteredSystem[] registered)
    {
        var target = registered.SingleOrDefault(s => s.Id == data.ProjectId);
        return target ?? new RegisteredSystem(data.ProjectId, string.IsNullOrWhiteSpace(data.SystemName) ? "復旧したシステム" : data.SystemName, data.Database.GetValueOrDefault(), false);
    }

    private void StartAutoSave()
    {
        // Autosave runs only when there is a file to save to and the edition is not Free.
        if (file is null || workspace.Edition == Edition.Free) return;
        // The last argument is true when nothing is unsaved at start, which mirrors the window's
        // unsaved flag.
        autoSave = new AutoSave(workspace, file, workspace.Edition == Edition.Team, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(2), !unsaved);
        saveTimer.Start();
    }

    private async Task StopAutoSave()
    {
        saveTimer.Stop();
        // The field is cleared before awaiting disposal, so other code no longer sees the autosave
        // while it is being disposed.
        var previous = autoSave;
        autoSave = null;
        if (previous is not null) await previous.DisposeAsync();
    }

    private async Task Sample()
    {
        if (workspace.Edition == Edition.Free)
        {
            // In the Free edition, discard first means "there are edits". After the prompt it
            // means the user declined, and in that case the method returns with the edits kept.
            var discard = dirty || unsaved;
            if (discard) discard = !await ConfirmAction("サンプルを開き直す", "無料版の編集内容は保存されません。現在のサンプルの編集を破棄し、初期状態へ戻します。", "実行");
            if (discard) return;
        }
        else RequireSaved();
        await StopAutoSave();
        workspace = Workspace.OpenSample(IssuerKey);
        if (activeLicense is not null) workspace.Activate(activeLicense);
        currentSystem = null;
        file = null;
        SetDirty(false);
        unsaved = false;
        RefreshSystems();
        Refresh();
    }

    private async Task Discard()
    {
        var dialog = new Window { Title = "未保存の作業を破棄", Width = 550, Height = 210 };
        var panel = new StackPanel { Margin = new Thickness(16), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = "画面の入力と未保存の案件変更を破棄し、最後の保存状態へ戻します。新規取込はサンプル画面へ戻ります。", TextWrapping = TextWrapping.Wrap });
        var yes = new Button { Content = "破棄して戻る" }; yes.Click += (_, _) => dialog.Close(true);
        var no = new Button { Content = "取消" }; no.Click += (_, _) => dialog.Close(false);
        panel.Children.Add(yes); panel.Children.Add(no);
        dialog.Content = panel;
        if (!await dialog.ShowDialog<bool>(this)) return;
        await StopAutoSave();
        // Reloads the last saved file, or the sample when no file is open, and reactivates any
        // held license on it.
        var next = file is null ? Workspace.OpenSample(IssuerKey) : Workspace.Open(file, IssuerKey);
        if (activeLicense is not null) next.Activate(activeLicense);
        workspace = next; SetDirty(false); unsaved = false; Refresh(); StartAutoSave();
    }

    private void WriteSql(string path)
    {
        RequireClean();
        // Exports only the selected case when there is one, and otherwise exports the current
        // state, both in the selected Database dialect.
        if (Case is { } change) workspace.ExportCase(change.Id, Database, path);
        else workspace.ExportCurrent(Database, path);
    }

    private void WriteManagement(string path)
    {
        RequireClean();
        // Saves with the same Team-edition flag as the autosave path, then records the path as the
        // current file and clears unsaved.
        workspace.Save(path, workspace.Edition == Edition.Team, false);
        file = path;
        unsaved = false;
    }

    internal Edition CheckStartupLicense(byte[] license)
    {
        ApplyLicense(license);
        return workspace.Edition;
    }

    /// <summary>
    /// Throws when the saved license left the workspace in the Free edition. Otherwise it returns
    /// the active edition.
    /// </summary>
    internal Edition CheckSavedLicense() =>
        workspace.Edition == Edition.Free ? throw new InvalidDataException("保存済みライセンスの自動読込みに失敗") : workspace.Edition;

    /// <summary>
    /// Passes only when the edition is Free and no license bytes are held.
    /// </summary>
    internal Edition CheckFreeStartup() =>
        workspace.Edition == Edition.Free && activeLicense is null ? workspace.Edition : throw new InvalidDataException("ライセンスなしの無料版起動を確認できませんでした。");

    private void ApplyLicense(byte[] bytes)
    {
        // activeLicense is cleared first, so if Activate throws it stays null. The finally block
        // still updates the edition badge before the exception propagates.
        activeLicense = null;
        try
        {
            workspace.Activate(bytes);
            // Keeps a copy of the bytes so that later workspace reloads can call Activate with the
            // same license.
            activeLicense = bytes.ToArray();
        }
        finally { licenseBadge.Text = workspace.Edition + "版"; }
    }

    private async Task BackupCount()
    {
        RequireClean();
        var dialog = new Window { Title = "バックアップ世代数", Width = 420, Height = 220 };
        var count = new NumericUpDown { Minimum = 1, Maximum = 100, Value = workspace.Read().BackupGenerations };
        var panel = new StackPanel { Margin = new Thickness(16), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = "保存時に保持する世代数（1〜100）" });
        panel.Children.Add(count);
        var error = new TextBlock();
        panel.Children.Add(error);
        var ok = new Button { Content = "設定" };
        ok.Click += (_, _) =>
        {
            // An empty spinner falls back to 10. If SetBackupGenerations throws, the dialog stays
            // open with the error shown.
            try { workspace.SetBackupGenerations((int)(count.Value ?? 10)); dialog.Close(true); }
            catch (Exception ex) { error.Text = UserNotifications.ErrorText(ex.Message); UserNotifications.Show(dialog, "入力を確認してください", error.Text, true); }
        };
        panel.Children.Add(ok);
        dialog.Content = panel;
        if (!await dialog.ShowDialog<bool>(this)) return;
        // The new count is only marked as unsaved here. It reaches the file with the next save.
        unsaved = true;
        status.Text = "バックアップ世代数を設定しました。";
    }
}
