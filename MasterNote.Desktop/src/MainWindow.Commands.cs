/*
 * Runs the main window's commands: it builds the case and table explorer tree, writes grid edits
 * into a case draft, compares and confirms a case, opens and saves management files, activates a
 * license, resets the app, reimports CSV, exports SQL and review files, edits columns and adds
 * rows. These commands share window state: workspace, currentSystem, file, compared, resolutions,
 * activeLicense and the dirty and unsaved flags. Compare must run before Confirm, and Confirm only
 * accepts a comparison made for the case that is still selected. Apply, Columns and Reimport clear
 * compared, so any draft change needs a new comparison. Open, Save, license activation and reset
 * stop auto-save while they work and start it again afterwards. In the Free edition, Open and Save
 * only show a notice.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MasterNote.Core;
using MasterNoteDiffSpike;
using MasterNoteIntegrationSpike;
using MasterNoteLicenseProbe;

namespace MasterNote.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Uses a fixed width with ellipsis trimming, and puts the full name in the tooltip so a
    /// cut-off name can still be read.
    /// </summary>
    private static TextBlock NavigationName(string name, double width) =>
        new() { Text = name, Width = width, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center, [ToolTip.TipProperty] = name };
    /// <summary>
    /// When status is non-empty it is docked on the right and the name shrinks from 220 to 145, so
    /// both fit in the 220-wide panel. With an empty status only the name is added, at the full
    /// 220.
    /// </summary>
    private static Control NavigationTableName(string name, string status)
    {
        var panel = new DockPanel { Width = 220, [ToolTip.TipProperty] = name };
        if (status.Length > 0)
            panel.Children.Add(new TextBlock {
                Text = status, FontSize = 11, Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                [DockPanel.DockProperty] = Dock.Right });
        panel.Children.Add(NavigationName(name, status.Length > 0 ? 145 : 220));
        return panel;
    }
    /// Builds case/table groups within the explorer's width.
    private void RebuildExplorer()
    {
        // The flag is raised for the whole rebuild and cleared in finally, so it never stays set
        // if reading the workspace throws.
        rebuildingExplorer = true;
        try
        {
            var roots = new List<TreeViewItem>();
            var document = workspace.Read();
            // The loop runs Cases.Length + 1 times. Index 0 is the official-master root with no
            // case, and index i maps to Cases[i - 1]. With 2 cases, indices 0, 1 and 2 give three
            // roots.
            for (var index = 0; index <= document.Cases.Length; index++)
            {
                var changeCase = index == 0 ? null : document.Cases[index - 1];
                // A child is labelled as planned-add when the case's AddedMasters holds its id.
                // Otherwise it is planned-delete when DeletedMasterIds holds the id, and otherwise
                // it gets no label; the add check wins. Each tag is (root index, master id), and
                // root tags carry a null id.
                TreeViewItem item = new() { Header = NavigationName(changeCase?.Name ?? "正式マスタ", 230),
                    Tag = (index, (string?)null), IsExpanded = true,
                    ItemsSource = workspace.CaseMasters(changeCase?.Id).Select(scoped => new TreeViewItem
                        { Header = NavigationTableName(scoped.Table, (changeCase?.AddedMasters ?? Array.Empty<Master>()).Any(added => added.Id == scoped.Id) ? "＋追加予定" : (changeCase?.DeletedMasterIds ?? Array.Empty<string>()).Contains(scoped.Id) ? "−削除予定" : ""),
                            Tag = (index, scoped.Id) }).ToArray() };
                roots.Add(item);
            }
            explorer.ItemsSource = roots;
            // cases.SelectedIndex is used directly as the root index, so the case list must be in
            // the same order as roots, with the official master at position 0.
            if (cases.SelectedIndex >= 0 && cases.SelectedIndex < roots.Count)
            {
                var group = roots[cases.SelectedIndex];
                // Selects the child whose tag id equals the chosen master's id. It falls back to
                // the group itself when no master is selected or no child matches. SingleOrDefault
                // throws if two children share the same id.
                explorer.SelectedItem = masters.SelectedIndex >= 0
                    ? group.ItemsSource!.Cast<TreeViewItem>().SingleOrDefault(item => item.Tag is ValueTuple<int, string?> tag
                        && tag.Item2 == masterChoices[masters.SelectedIndex].Id) ?? group : group;
            }
        } finally { rebuildingExplorer = false; }
    }

    /// <summary>
    /// The grid edits are applied to a full snapshot, and the whole snapshot replaces the current
    /// case's draft for this master.
    /// </summary>
    private void Apply()
    {
        var change = Case ?? throw new InvalidDataException("編集する案件を選択してください");
        // Source order: the rendered snapshot first, then this case's part draft for the master,
        // then the master's own data.
        var data = rendered ?? change.Parts.SingleOrDefault(part => part.MasterId == Master.Id)?.Draft ?? Master.Data;
        var rows = data.Rows.Select(row => row with { Values = data.Columns.ToDictionary(column => column.Id, column =>
        {
            // Computed columns, and cells with no editor, keep their stored value unchanged.
            if (column.Computed) return row.Values[column.Id];
            if (!editors.TryGetValue((row.Id, column.Id), out var input)) return row.Values[column.Id];
            // Mode index 1 gives an explicit null and 2 gives the DB default. Any other index
            // stores the text typed into the editor, using an empty string when the text is null.
            // A "decimal" column is stored with cell type "number".
            return input.Mode.SelectedIndex switch { 1 => new Cell("null"), 2 => new Cell("default"),
                _ => new Cell(column.Type == "decimal" ? "number" : column.Type, input.Value.Text ?? "") };
        })}).ToArray();
        workspace.Edit(change.Id, Master.Id, data with { Rows = rows });
        // A stored comparison describes the old draft, so it is dropped. The grid is now clean,
        // but the workspace still has unsaved changes.
        compared = null; SetDirty(false);
        unsaved = true;
        status.Text = workspace.Edition == Edition.Free
            ? "サンプルの下書きへ反映しました。続けて操作できます。無料版の編集内容は保存されません。"
            : "下書きへ反映しました。保存で管理ファイルに記録できます。";
    }
    private void Compare()
    {
        // Pending grid edits are applied first so the comparison includes them. Earlier conflict
        // resolutions belonged to the previous comparison and are cleared.
        if (dirty) Apply();
        RequireClean();
        resolutions = null;
        var selected = Case ?? throw new InvalidDataException("案件を選択してください");
        compared = workspace.Compare(selected.Id);
        var tables = workspace.CaseMasters(selected.Id);
        // A table counts as changed when the case adds or deletes it or its draft differs from its
        // baseline.
        bool HasVisibleChanges(MasterComparison masterDiff) =>
            (selected.AddedMasters ?? []).Any(m => m.Id == masterDiff.MasterId) || (selected.DeletedMasterIds ?? []).Contains(masterDiff.MasterId)
            || selected.Parts.Any(p => p.MasterId == masterDiff.MasterId && System.Text.Json.JsonSerializer.Serialize(p.Draft) != System.Text.Json.JsonSerializer.Serialize(p.Baseline));
        // Each table is tagged LAT when it has visible changes or column differences, and SLV
        // otherwise. Single throws if the comparison names a master that CaseMasters does not
        // return.
        detail.Text = selected.Name + " / 対象TBL " + compared.Masters.Length + "件\n" + string.Join("\n", compared.Masters.Select(masterDiff =>
            (HasVisibleChanges(masterDiff) || masterDiff.Columns.Length > 0 ? "LAT " : "SLV ") + tables.Single(m => m.Id == masterDiff.MasterId).Table));
        status.Text = "案件全体の変更を確認しました。未解決の競合がある場合は『競合を解決』へ進んでください。";
    }
    private Revision Confirm()
    {
        RequireClean();
        // A comparison is required, and it must have been made for the case that is still
        // selected. Resolutions may be null when no conflicts were resolved.
        var result = compared ?? throw new InvalidDataException("先に比較してください");
        if (Case?.Id != result.CaseId) throw new InvalidDataException("選択案件が変わりました。再比較してください");
        var revision = workspace.Confirm(result, resolutions); unsaved = true; Refresh();
        // The management file is written right away only when a system is registered. Otherwise
        // the confirmed state lives only in memory until Save.
        if (currentSystem is not null) WriteManagement(catalog.ManagementPath(currentSystem));
        status.Text = "案件全体の統合を確定しました。DBへの接続や反映は行っていません。";
        return revision;
    }
    private async Task<string?> PickOpen(string title)
    {
        // Titles containing the license keyword open in the "user-data" folder, and all others
        // open in "data". The result is null when the user cancels or the item has no local path.
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        { Title = title, AllowMultiple = false, SuggestedStartLocation = await DefaultFolder(title.Contains("ライセンス") ? "user-data" : "data") });
        var item = picked.FirstOrDefault();
        return item is null ? null : StorageProviderExtensions.TryGetLocalPath(item);
    }
    private async Task Open()
    {
        if (workspace.Edition == Edition.Free)
        {
            await ShowNotice(
                "無料版で利用できる機能",
                "無料版では、サンプルデータの閲覧・編集をご利用いただけます。"
                + "実際のマスタの登録・保存・出力は対象外です。"
                + "ご購入済みの場合は、右上の『ライセンスを読み込む』から、"
                + "お持ちのライセンスを読み込んでください。");
            return;
        }
        RequireSaved();
        var path = await PickOpen("管理ファイルを開く");
        if (path is null) return;
        // The file is loaded and licensed, then copied into a fresh workspace with Latest cleared,
        // and that copy is licensed again. All later steps work on the copy, not on the loaded
        // workspace.
        var opened = Workspace.Open(path, IssuerKey);
        if (activeLicense is not null) opened.Activate(activeLicense);
        var next = new Workspace(opened.Read() with { Latest = null }, IssuerKey);
        if (activeLicense is not null) next.Activate(activeLicense);
        // If the catalog already has this project id, the command switches to that registered
        // system instead of importing the file a second time.
        var matched = catalog.Read().SingleOrDefault(x => x.Id == next.Read().ProjectId);
        if (matched is not null)
        {
            systems.SelectedItem = matched;
            await SwitchSystem();
            return;
        }
        var name = await Prompt(
            "システムを登録",
            "この管理ファイルを取り込むシステム名を入力してください。",
            next.Read().SystemName ?? Path.GetFileNameWithoutExtension(path), null);
        if (name is null) return;
        // Migrated files may predate persisted system metadata.
        var system = new RegisteredSystem(next.Read().ProjectId, name.Trim(),
            next.Read().Database ?? Database, false);
        // The name was trimmed above, so a name made only of whitespace is rejected here.
        if (string.IsNullOrWhiteSpace(system.Name)) throw new InvalidDataException("システム名を入力してください。");
        next.SetSystemMetadata(system.Name, system.Database);
        // Registration must not depend on where the old file lived.
        var fixedPath = catalog.ManagementPath(system);
        Directory.CreateDirectory(Path.GetDirectoryName(fixedPath)!);
        // History is kept only for the Team edition.
        next.Save(fixedPath, next.Edition == Edition.Team, false);
        catalog.Register(system.Id, system.Name, system.Database);
        // Auto-save stays stopped while workspace, currentSystem and file are swapped together. It
        // restarts only after the lists have been refreshed.
        await StopAutoSave();
        workspace = next; currentSystem = system; file = fixedPath;
        RefreshSystems(); Refresh();
        StartAutoSave();
    }
    private async Task Save()
    {
        if (workspace.Edition == Edition.Free)
        {
            await ShowNotice(
                "無料版で利用できる機能",
                "無料版では、サンプルデータの閲覧・編集をご利用いただけます。"
                + "実際のマスタの登録・保存・出力は対象外です。"
                + "ご購入済みの場合は、右上の『ライセンスを読み込む』から、"
                + "お持ちのライセンスを読み込んでください。");
            return;
        }
        if (dirty) Apply();
        RequireClean();
        RegisteredSystem? system = currentSystem;
        // An unregistered workspace needs a name. Saving is refused if the catalog already holds
        // the same project id, so an unregistered document never overwrites a registered system.
        if (system is null)
        {
            var name = await Prompt("システムを登録", "システム名を入力してください。保存場所はアプリが管理します。", "", null);
            if (name is null) return;
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidDataException("システム名を入力してください。");
            system = new(workspace.Read().ProjectId, name.Trim(), Database, false);
            if (catalog.Read().Any(x => x.Id == system.Id)) throw new InvalidDataException("同じシステムが登録済みです。未登録の内容で既存システムを上書きできません。");
        }
        workspace.SetSystemMetadata(system.Name, system.Database);
        var path = catalog.ManagementPath(system);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await StopAutoSave();
        try
        {
            // The save runs on a background thread. file, unsaved and the catalog entry are
            // updated only after it succeeds. Auto-save restarts in finally, even when the save
            // fails.
            await RunProcessing("案件を保存しています…", async () =>
            {
                var keepHistory = workspace.Edition == Edition.Team;
                await Task.Run(() => workspace.Save(path, keepHistory));
                file = path;
                unsaved = false;
                currentSystem = catalog.Register(system.Id, system.Name, system.Database);
                RefreshSystems();
            });
        }
        finally { StartAutoSave(); }
        status.Text = currentSystem!.Name + "を保存しました。";
    }
    private void RefreshSystems()
    {
        switchingSystem = true;
        // Excluded systems are left out of the list. The switchingSystem flag is set around these
        // selection changes.
        systems.ItemsSource = catalog.Read().Where(system => !system.Excluded).ToArray();
        systems.SelectedItem = currentSystem;
        if (currentSystem is not null) databases.SelectedItem = currentSystem.Database;
        // Unsaved systems still need to be usable when switching databases.
        databases.IsEnabled = currentSystem is null;
        switchingSystem = false;
    }
    /// <summary>
    /// Returns null when the portable folder does not exist, and the picker then uses its own
    /// starting location.
    /// </summary>
    private async Task<IStorageFolder?> DefaultFolder(string role) =>
        Directory.Exists(PortableFolders.PathFor(role))
            ? await StorageProvider.TryGetFolderFromPathAsync(new Uri(PortableFolders.PathFor(role))) : null;
    private async Task ActivateLicense()
    {
        if (IssuerKey.Length == 0) throw new InvalidDataException("開発用GUIです。配布用の署名確認鍵はまだ組み込まれていません。");
        var path = await PickOpen("ライセンスを選択"); if (path is null) return;
        await StopAutoSave();
        try
        {
            await RunProcessing("ライセンスを確認しています…", async () =>
            {
                var bytes = await File.ReadAllBytesAsync(path);
                // activeLicense is cleared first and set to a copy of the bytes only after the
                // workspace accepts them. A rejected license therefore leaves no license for later
                // Open calls to reapply.
                activeLicense = null;
                try
                {
                    await Task.Run(() => workspace.Activate(bytes));
                    activeLicense = bytes.ToArray();
                    // The license is stored for the next start only after it passes
                    // LicenseVerifier.Verify against the issuer key.
                    await Task.Run(() => licenseStore.Save(bytes, value => LicenseVerifier.Verify(value, IssuerKey)));
                }
                finally
                {
                    // The badge is updated in finally, so it always shows the workspace's edition,
                    // whether activation succeeded or failed.
                    licenseBadge.Text = workspace.Edition + "版";
                }
            });
        }
        catch (Exception exception)
        {
            // Failures are shown as a notice and not rethrown. The outer finally still re-renders
            // and restarts auto-save.
            await ShowNotice(
                "ライセンスの読込み・保存を完了できませんでした",
                exception.Message + "\n"
                + "現在の版：" + workspace.Edition + "\n"
                + "読み込むライセンスファイルをご確認ください。");
            return;
        }
        finally
        {
            Render();
            StartAutoSave();
        }
        status.Text = workspace.Edition + "版を有効にし、次回起動用に保存しました。";
        await ShowNotice("ライセンス読込み完了", workspace.Edition + "版を有効にしました。システム登録を開始できます。");
    }
    private async Task ResetApplication()
    {
        if (!await ConfirmAction(
            "アプリを完全に初期化",
            "このアプリフォルダの次の内容を削除します。\n"
            + "・登録システム、正式マスタ、案件、履歴\n"
            + "・世代バックアップ、出力したSQL・CSV・レビュー\n"
            + "・読み込み済みライセンス、利用設定、未保存の作業\n\n"
            + "削除後は戻せません。必要なデータと元のライセンスファイルを"
            + "アプリフォルダ外へ保管してください。\n"
            + "同じ有効なライセンスを再読み込みすれば、再び同じ版で利用できます。\n\n"
            + "初期化を実行しますか？",
            "すべて削除して初期化する")) return;
        await StopAutoSave();
        try
        {
            // The app folder is cleared on a background thread. If the clear throws, the in-memory
            // state is still replaced with a fresh system workspace before the exception is passed
            // on.
            await RunProcessing("アプリを初期化しています…",
                () => Task.Run(() => ApplicationReset.Clear(PortableFolders.Root)));
        }
        catch
        {
            activeLicense = null;
            workspace = Workspace.CreateSystem(IssuerKey);
            currentSystem = null; file = null; SetDirty(false); unsaved = false;
            RefreshSystems(); Refresh();
            throw;
        }
        // The success path also clears the comparison, resolutions, record filters, sort, view
        // scope, row selection and detail text, and it selects the first database.
        activeLicense = null;
        workspace = Workspace.CreateSystem(IssuerKey);
        currentSystem = null;
        file = null;
        SetDirty(false);
        unsaved = false;
        compared = null;
        resolutions = null;
        recordFilters.Clear(); recordSort = null; recordViewScope = null; selectedRows.Clear();
        detail.Text = "";
        databases.SelectedIndex = 0; RefreshSystems(); Refresh();
        licenseBadge.Text = "Free版";
        status.Text = "アプリを初期化しました。同じライセンスを読み込むと再び利用できます。";
    }
    private async Task Reimport()
    {
        RequireClean();
        var selected = Case ?? throw new InvalidDataException("案件を選択してください");
        if (!await ConfirmAction(
            "CSVでレコードを更新",
            $"案件『{selected.Name}』のテーブル『{Master.Table}』をCSVで更新します。\n"
            + "主キーが同じ行は更新し、新しい行は追加します。CSVにない行は残します。"
            + "正式マスタは変更しません。\n続けますか？", "実行")) return;
        var path = await PickOpen("既存テーブルのレコード更新用CSVを選択"); if (path is null) return;
        var csv = await File.ReadAllBytesAsync(path);
        // The master id is captured before the dialog opens, so the reimport targets this table
        // even if the selection changes meanwhile.
        var masterId = Master.Id;
        // Settings lookup order: the case's AddedCsvInputs for this master, then the workspace's
        // CsvInputs, then new settings built with false.
        CsvInputSettings input = selected.AddedCsvInputs?.GetValueOrDefault(masterId)
            ?? workspace.Read().CsvInputs?.GetValueOrDefault(masterId) ?? new CsvInputSettings(false);
        var settings = new CsvUpdateWindow(path, input, value =>
            workspace.ReimportConfiguredCsv(selected.Id, masterId, csv, value));
        // The dialog performs the reimport through the callback and returns true when it was
        // applied. Any other result leaves the state unchanged.
        if (!await settings.ShowDialog<bool>(this)) return;
        compared = null; unsaved = true; Render();
        status.Text = "CSVを下書きへ再取込しました。";
    }
    private async Task Export()
    {
        RequireClean();
        await Task.CompletedTask;
        var path = catalog.NewOutput(currentSystem, Case?.Name ?? "正式マスタ", Database + "_SQL");
        // The case id and database are read on the UI thread before the background task starts. A
        // null case exports the official masters, and any other case exports that case.
        var caseId = Case?.Id;
        var database = Database;
        await RunProcessing("SQLを生成・出力しています…", () => Task.Run(() =>
        {
            if (caseId is null) workspace.ExportCurrent(database, path);
            else workspace.ExportCase(caseId, database, path);
        }));
        status.Text = database + "向け変更SQLとファイル説明を出力しました：" + path;
        detail.Text = "出力先：" + path + "\n\n01：データ変更前の列定義\n02：データの追加・更新・削除\n03：データ変更後の列定義\n\n『はじめに_出力ファイルの説明.txt』に対象と実行順序を記載しています。DBへの反映は行っていません。";
    }
    private async Task Review()
    {
        RequireClean();
        var selected = Case ?? throw new InvalidDataException("案件を選択してください");
        await Task.CompletedTask;
        var path = OutputFile(selected.Name, "レビュー", "review.html");
        // The review is written on the calling thread, not inside RunProcessing.
        workspace.ExportReview(selected.Id, Database, path);
        status.Text = "レビューを出力しました：" + path;
    }
    /// Routes user edits into the active staging document.
    private async Task Columns()
    {
        RequireClean();
        var selected = Case ?? throw new InvalidDataException("案件を選択してください");
        // Preserve the existing Part snapshot rather than replacing it with the master.
        var masterId = Master.Id;
        var part = selected.Parts.SingleOrDefault(p => p.MasterId == masterId);
        // Columns can have alternate physical storage definitions per database.
        var jsonStorage = Master.JsonStorage
            .ToDictionary(x => x.Key, x => new Dictionary<string, string>(x.Value));
        if (part?.JsonStorage is not null)
            foreach (var storage in part.JsonStorage)
                jsonStorage[storage.Key] = new(storage.Value);
        var columns = new ColumnWindow(part?.Draft ?? Master.Data, Master.Keys,
            jsonStorage, (snapshot, storage) => workspace.EditColumns(selected.Id, masterId, snapshot, storage));
        // A null result means the dialog was cancelled, and the draft and the stored comparison
        // are kept.
        if (await columns.ShowDialog<Snapshot?>(this) is null) return;
        unsaved = true;
        compared = null;
        Render();
        status.Text = "列設定を下書きへ反映しました。";
    }
    private void AddRow()
    {
        // Deletion is staged by the case; changing rows afterwards would mix intents.
        if ((Case ?? throw new InvalidDataException("案件を選択してください")).DeletedMasterIds?.Contains(Master.Id) == true)
            throw new InvalidDataException("削除予定のTBLは編集できません。");
        // Blank cells mean NULL or DB default, never an empty string.
        var captured = CaptureInput();
        // The id is a new GUID in "N" format, which is 32 hex digits with no dashes. Computed
        // columns get "computed", columns with a default get "default", and all others get null.
        var row = new Row(Guid.NewGuid().ToString("N"), captured.Columns.ToDictionary(col => col.Id, col =>
            col.Computed ? new Cell("computed") :
            col.Default is not null ? new Cell("default") : new Cell("null")));
        // The row exists only in the rendered grid and is marked dirty. It reaches the case draft
        // only when Apply runs.
        RenderData(captured with { Rows = captured.Rows.Append(row).ToArray() });
        SetDirty(true);
    }
}
