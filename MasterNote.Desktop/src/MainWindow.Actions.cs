/*
 * Holds the window's action handlers: creating, deleting, removing, renaming and discarding cases
 * and tables, switching systems, tracking selections, and building buttons and modal dialogs. Most
 * actions follow one path. Pending form edits are flushed with Apply when dirty is set, the
 * selected case is taken, the workspace is changed, unsaved is set, the lists are rebuilt through
 * RefreshCase or Refresh, and the management file is written whenever a system is registered. The
 * flags refreshing, switchingSelection, switchingSystem and isProcessing stop re-entry while lists
 * are rebuilt or a task runs. Comparison results in compared are cleared whenever the data they
 * were based on changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MasterNote.Core;
using Avalonia;
 using Avalonia.Controls;
 using Avalonia.Controls.ApplicationLifetimes;
 using Avalonia.Layout;
 using Avalonia.Media;
 using Avalonia.Platform.Storage;
 using Avalonia.Themes.Fluent;
 using Avalonia.Interactivity;
 using Avalonia.Input;
 using Avalonia.Threading;

namespace MasterNote.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Lets the user choose between an empty table and a CSV import. Pending edits are applied
    /// first, and RequireClean throws if the form is still dirty afterwards.
    /// </summary>
    private async Task ChooseCreateTable()
    {
        if (dirty) Apply();
        RequireClean();
        var selected = Case ?? throw new InvalidDataException("テーブルを追加する案件を選択してください。");
        var dialog = new Window
        {
            Title = "テーブルの追加方法",
            Width = 520,
            Height = 230
        };
        var panel = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 12
        };

        panel.Children.Add(new TextBlock
        {
            Text = "追加するテーブルの作成方法を選んでください。"
        });

        var empty = new Button
        {
            Name = "CreateEmptyTable",
            Content = "空のテーブルを作成（列を設定して入力）"
        };
        empty.Click += (_, _) => dialog.Close("empty");
        panel.Children.Add(empty);

        var csv = new Button
        {
            Name = "CreateCsvTable",
            Content = "CSVから取り込む（列とレコードを作成）"
        };
        csv.Click += (_, _) => dialog.Close("csv");
        panel.Children.Add(csv);

        var close = new Button
        {
            Content = "取消"
        };
        close.Click += (_, _) => dialog.Close();
        panel.Children.Add(close);

        dialog.Content = panel;
        // Each option button closes the dialog with its own tag. Cancelling sets no tag, so
        // neither branch runs and nothing changes.
        var result = await dialog.ShowDialog<string?>(this);
        if (result == "empty")
            await CreateTable();
        else if (result == "csv")
            await CreateCsv();
    }

    /// <summary>
    /// Seeds CsvCreateWindow with a header-only CSV, so the new table starts with the columns code
    /// and name. The returned workspace must hold exactly one master, or Single throws. That master
    /// is added to the selected case as a planned addition and then selected in the refreshed list.
    /// </summary>
    private async Task CreateTable()
    {
        if (dirty) Apply();
        var selected = Case ?? throw new InvalidDataException("TBLを追加する案件を選択してください。");
        var data = await new CsvCreateWindow(
            System.Text.Encoding.UTF8.GetBytes("code,name\n"),
            IssuerKey, null, true).ShowDialog<Workspace?>(this);
        if (data is null) return;
        var master = data.Read().Masters.Single();
        workspace.AddMaster(selected.Id, master);
        unsaved = true;
        RefreshCase(selected.Id, master.Id);
        if (currentSystem is not null)
            WriteManagement(catalog.ManagementPath(currentSystem));
        status.Text = "新規TBLを案件へ追加しました。確定までメインデータは変更しません。";
    }

    /// <summary>
    /// Shows a yes/no dialog. It returns true only when the confirm button is pressed and false
    /// when cancel is pressed.
    /// </summary>
    private async Task<bool> ConfirmAction(string title, string message, string confirmText = "実行")
    {
        var dialog = new Window
        {
            Title = title,
            Width = 600,
            Height = 240
        };
        var panel = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 16
        };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });

        var confirm = new Button { Content = confirmText };
        confirm.Click += (_, _) => dialog.Close(true);
        var cancel = new Button { Content = "取消" };
        cancel.Click += (_, _) => dialog.Close(false);
        panel.Children.Add(Bar(confirm, cancel));

        dialog.Content = panel;
        return await dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// A table that the case itself added is handed to RemoveTable, which discards it. Any other
    /// table has its deletion mark toggled.
    /// </summary>
    private async Task DeleteTable()
    {
        if (dirty) Apply();
        var selected = Case ?? throw new InvalidDataException("案件を選択してください。");
        var master = Master;
        if ((selected.AddedMasters ?? []).Any(m => m.Id == master.Id))
        {
            await RemoveTable();
            return;
        }
        // Confirmation is asked only when marking a table for deletion. For example, if deleted is
        // false the dialog shows the row count, and on confirm SetMasterDeleted gets true. If
        // deleted is already true, the mark is cleared without asking.
        var deleted = (selected.DeletedMasterIds ?? []).Contains(master.Id);
        if (!deleted && !await ConfirmAction("TBLを削除予定にする",
            master.Table + " / " + master.Data.Rows.Length + "件。統合確定すると正式マスタから削除し、削除SQLの対象となります。"))
            return;
        workspace.SetMasterDeleted(selected.Id, master.Id, !deleted);
        unsaved = true;
        RefreshCase(selected.Id, master.Id);
        if (currentSystem is not null)
            WriteManagement(catalog.ManagementPath(currentSystem));
        status.Text = deleted ? "TBLの削除予定を取り消しました。" : "TBLを削除予定にしました。確定までは正式マスタを保持します。";
    }
    /// <summary>
    /// Drops the current table's draft from the case. Because RefreshCase gets no table id, the
    /// list then falls back to its first entry, or to none if the list is empty.
    /// </summary>
    private async Task RemoveTable()
    {
        if (dirty) Apply();
        var selected = Case ?? throw new InvalidDataException("案件を選択してください。");
        var master = Master;
        if (!await ConfirmAction("案件の対象から外す",
            master.Table + "の案件内の下書きを破棄します。追加予定TBLの場合は定義・レコードも破棄します。正式マスタは変更しません。"))
            return;
        workspace.RemoveCaseMaster(selected.Id, master.Id);
        unsaved = true;
        RefreshCase(selected.Id);
        if (currentSystem is not null)
            WriteManagement(catalog.ManagementPath(currentSystem));
        status.Text = master.Table + "を案件の対象から外しました。正式マスタは変更していません。";
    }
    private async Task RenameCurrentCase()
    {
        if (dirty) Apply();
        var selected = Case ?? throw new InvalidDataException("案件を選択してください。");
        // A null result from Prompt means the user cancelled, and then nothing is renamed.
        var name = await Prompt("案件名を変更", "新しい案件名を入力してください。", selected.Name);
        if (name is null) return;
        workspace.RenameCase(selected.Id, name);
        unsaved = true;
        RefreshCase(selected.Id);
        if (currentSystem is not null)
            WriteManagement(catalog.ManagementPath(currentSystem));
        // The trimmed name appears in the status text, matching what was typed without surrounding
        // spaces.
        status.Text = "案件名を『" + name.Trim() + "』に変更しました。";
    }
    /// <summary>
    /// Pending form edits are not applied here. They belong to the case being discarded, so
    /// SetDirty(false) drops them before Refresh resets the view to the confirmed-data entry.
    /// </summary>
    private async Task DiscardCurrentCase()
    {
        var selected = Case ?? throw new InvalidDataException("案件を選択してください。");
        if (!await ConfirmAction("案件を破棄する前に確認",
            $$"""
            破棄する案件：『{{selected.Name}}』
            システム：{{currentSystem?.Name ?? "サンプル"}}

            この案件の下書きと追加予定テーブルを破棄します。正式マスタは変更しません。
            """, "この案件を破棄する"))
            return;
        workspace.DiscardCase(selected.Id);
        SetDirty(false);
        unsaved = true;
        Refresh();
        if (currentSystem is not null)
            WriteManagement(catalog.ManagementPath(currentSystem));
        status.Text = "案件『" + selected.Name + "』を破棄しました。";
    }
    private async Task SwitchSystem()
    {
        // switchingSystem is set while the catch block puts the combo box back. This makes the
        // selection event raised by that revert return here at once instead of switching again.
        if (switchingSystem || systems.SelectedItem is not RegisteredSystem next || next == currentSystem) return;
        try
        {
            if (dirty) Apply();
            // Unsaved drafts are written to the current system's file before leaving it. Sample
            // work has no system to write to, so the switch is refused.
            if (unsaved)
            {
                if (currentSystem is null) throw new InvalidDataException("現在の作業を先に保存してください。");
                WriteManagement(catalog.ManagementPath(currentSystem));
            }
            RememberSelection();
            // The new workspace is opened and activated before auto-save stops and state is
            // swapped. If opening fails, the current workspace, system and auto-save stay as they
            // were.
            var loaded = Workspace.Open(catalog.ManagementPath(next), IssuerKey);
            if (activeLicense is not null) loaded.Activate(activeLicense);
            await StopAutoSave();
            workspace = loaded;
            currentSystem = next;
            file = catalog.ManagementPath(next);
            databases.SelectedItem = next.Database;
            // The database selector is set to the new system's database and locked.
            databases.IsEnabled = false;
            Refresh();
            RestoreSelection();
            // Records the selection just restored, so the new system's saved entry matches what is
            // now on screen.
            RememberSelection();
            StartAutoSave();
        }
        catch (Exception ex)
        {
            switchingSystem = true;
            systems.SelectedItem = currentSystem;
            switchingSystem = false;
            Error(ex);
        }
    }
    /// <summary>
    /// Saves the system id, the case id and the table id, or null when no table is selected, so
    /// that RestoreSelection can return to them later.
    /// </summary>
    private void RememberSelection()
    {
        if (currentSystem is not null)
            catalog.Remember(new SystemSelection(currentSystem.Id, Case?.Id,
                masters.SelectedIndex < 0 ? null : Master.Id));
    }
    private void RestoreSelection()
    {
        var selected = catalog.Navigation().Selections.SingleOrDefault(x => x.SystemId == currentSystem?.Id);
        if (selected is null) return;
        var document = workspace.Read();
        var masterIndex = Array.FindIndex(document.Masters, x => x.Id == selected.MasterId);
        if (masterIndex >= 0) masters.SelectedIndex = masterIndex;
        var caseIndex = Array.FindIndex(document.Cases, x => x.Id == selected.CaseId);
        // The case list has the confirmed-data entry at index 0, so a case at array index k is
        // shown at k + 1.
        if (caseIndex >= 0) cases.SelectedIndex = caseIndex + 1;
    }
    /// <summary>
    /// Handles a change of case or table selection. Pending edits are written to the selection they
    /// were made on before the new selection takes effect.
    /// </summary>
    private void SwitchSelection()
    {
        if (refreshing || switchingSelection || cases.SelectedIndex < 0) return;
        var masterIndex = masters.SelectedIndex;
        var caseIndex = cases.SelectedIndex;
        // Both ids are read from the table list as it was before this change. preferred keeps the
        // same table when the case changes, and restore is used to put the old table back if an
        // error occurs.
        var preferred = masterChoices.ElementAtOrDefault(masterIndex)?.Id;
        var restore = masterChoices.ElementAtOrDefault(lastMasterIndex)?.Id;
        switchingSelection = true;
        try
        {
            // The old indices are put back briefly so that Apply writes the edits to the table and
            // case they belong to. switchingSelection stops these index changes from calling this
            // method again.
            if (dirty)
            {
                masters.SelectedIndex = lastMasterIndex;
                cases.SelectedIndex = lastCaseIndex;
                Apply();
                masters.SelectedIndex = masterIndex;
                cases.SelectedIndex = caseIndex;
            }
            if (caseIndex != lastCaseIndex)
                UpdateTables(preferred);

            // Selecting a table in a case brings it into the case's scope, except for tables the
            // case itself added. IncludeMaster returning true means the scope changed, which makes
            // the draft unsaved and any comparison stale.
            if (masters.SelectedIndex >= 0 &&
                Case is { } selectedCase &&
                !(selectedCase.AddedMasters ?? []).Any(m => m.Id == Master.Id) &&
                workspace.IncludeMaster(selectedCase.Id, Master.Id))
            {
                unsaved = true;
                compared = null;
            }
            if (currentSystem is not null && unsaved)
                WriteManagement(catalog.ManagementPath(currentSystem));
            Render();
            RememberSelection();
        }
        catch (Exception ex)
        {
            // On failure, the previous case and its table list are restored, so the screen keeps
            // matching the last state that worked.
            cases.SelectedIndex = lastCaseIndex;
            UpdateTables(restore);
            Error(ex);
        }
        finally
        {
            switchingSelection = false;
        }
    }
    private static WrapPanel Bar(params Control[] children)
    {
        var panel = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children)
        {
            // Leaves 8 units on the right and 6 below each control, so buttons keep their spacing
            // when the panel wraps.
            child.Margin = new Thickness(0, 0, 8, 6);
            panel.Children.Add(child);
        }
        return panel;
    }

    private Button Button(string title, Action action)
    {
        var result = StyledButton(title);
        result.Click += (_, _) =>
        {
            // Clicks are ignored while a long task runs. Exceptions are shown through Error rather
            // than passed on.
            if (!isProcessing) Run(action);
        };
        return result;
    }

    private Button Button(string title, Func<Task> action)
    {
        var result = StyledButton(title);
        result.Click += async (_, _) =>
        {
            if (isProcessing) return;
            var previous = status.Text;
            try
            {
                await action();
                // A completion notice is shown only for the listed titles, and only when the
                // action changed the status text. An action that returns early, for example after
                // a cancelled confirmation, leaves the status as it was and shows no notice.
                if (status.Text != previous && title is "保存" or "SQLを出力" or "案件名を変更" or
                    "案件を作る" or "案件を破棄" or "新規TBLを作成" or "全量CSVを出力" or
                    "差分CSVを出力" or "案件を引継ぎ出力" or "案件を引継ぎ受取" or
                    "CSVからTBLを取込" or "CSVでレコードを更新" or "CSVを再取込" or
                    "反映成功を記録" or "反映失敗を記録" or "正式共有を保存" or
                    "TBLを削除・取消" or "案件の対象から外す")
                    await ShowNotice(title + "の完了", status.Text ?? "完了しました。");
            }
            catch (Exception ex)
            {
                Error(ex);
            }
        };
        return result;
    }

    private async Task ConfirmFreeClose()
    {
        // freeClosePrompt stays true while the dialog is open, and the finally block always clears
        // it. freeCloseConfirmed is set before Close so that it is already true while the window
        // closes.
        freeClosePrompt = true;
        try
        {
            if (!await ConfirmAction("サンプルの編集を破棄して終了",
                "無料版の編集内容は保存されません。サンプルの編集を破棄して終了しますか？"))
                return;
            freeCloseConfirmed = true;
            Close();
        }
        catch (Exception ex)
        {
            Error(ex);
        }
        finally
        {
            freeClosePrompt = false;
        }
    }

    /// <summary>
    /// Runs one task at a time behind a modal progress popup. Only one task may run at once, and a
    /// second call throws.
    /// </summary>
    private async Task RunProcessing(string text, Func<Task> action)
    {
        if (isProcessing) throw new InvalidOperationException("処理中です。完了するまでお待ちください。");
        isProcessing = true;
        // Takes the root content of this window and every owned window, together with its enabled
        // state. The finally block restores these saved states, so controls that were already
        // disabled stay disabled.
        var targets = new Window[] { this }.Concat(OwnedWindows).Select(w => w.Content)
            .OfType<Control>()
            .Select(c => (Control: c, Enabled: c.IsEnabled))
            .ToArray();
        var popup = new Window
        {
            Title = "処理中",
            Width = 390,
            Height = 160,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Content = new StackPanel { Margin = new Thickness(24), Spacing = 16,
            Children = { new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                new ProgressBar { IsIndeterminate = true } } }
        };
        var finished = false;
        // The popup cannot be closed by the user until finished is set in the finally block.
        popup.Closing += (_, e) => { if (!finished) e.Cancel = true; };
        try
        {
            foreach (var target in targets) target.Control.IsEnabled = false;
            popup.Show(this);
            // Yields once at Background priority so that the popup and the disabled controls are
            // drawn before the action starts.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            await action();
        }
        finally
        {
            finished = true;
            popup.Close();
            foreach (var target in targets) target.Control.IsEnabled = target.Enabled;
            isProcessing = false;
        }
    }

    private void Run(Action action)
    {
        try { action(); }
        catch (Exception ex) { Error(ex); }
    }

    private static Button StyledButton(string title)
    {
        // Primary actions get a filled teal style, and all other buttons get a white style.
        var primary = title is "編集を下書きへ反映" or "比較" or "統合を確定" or "保存" or
            "案件を作る" or "システムを登録";
        var result = new Button
        {
            Content = title,
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(14, 9),
            Background = Brush.Parse(primary ? "#137C83" : "#FFFFFF"),
            Foreground = Brush.Parse(primary ? "#FFFFFF" : "#193750")
        };

        // Overrides the hover and pressed brushes for this button only, so both states keep its
        // primary or secondary colours.
        foreach (var suffix in new[] { "PointerOver", "Pressed" })
        {
            result.Resources["ButtonBackground" + suffix] = Brush.Parse(primary ? "#0F6268" : "#DCEAF5");
            result.Resources["ButtonForeground" + suffix] = Brush.Parse(primary ? "#FFFFFF" : "#193750");
        }
        return result;
    }

    private async Task ShowNotice(string title, string text)
    {
        await UserNotifications.Show(this, title, text, false);
    }

    private void Error(Exception e)
    {
        var text = UserNotifications.ErrorText(e.Message);
        status.Text = "処理を停止しました：" + text;
        // The notification is started without being awaited, so Error returns at once and the
        // status text is set right away.
        _ = UserNotifications.Show(this, "処理を完了できませんでした", text, true);
    }

    private void RequireClean()
    {
        // In the free edition, pending edits are applied automatically. In the other editions, a
        // still-dirty form blocks the action.
        if (dirty && workspace.Edition == MasterNoteLicenseProbe.Edition.Free) Apply();
        if (dirty) throw new InvalidDataException("入力中の変更があります。保存してから実行してください。");
    }

    private void RequireSaved()
    {
        // Also needs every draft change to be written to the management file.
        RequireClean();
        if (unsaved) throw new InvalidDataException("未保存の下書きがあります。先に保存してください。");
    }

    private void SetDirty(bool value)
    {
        dirty = value;
        // Any new edit makes a previous comparison stale, so compared is cleared. Clearing the
        // dirty flag only resets the flag.
        if (value) { compared = null;
            status.Text = workspace.Edition == MasterNoteLicenseProbe.Edition.Free ? "サンプルを編集中 · 切替・比較時に入力を検査します。無料版の編集内容は保存されません。" : "入力中 · 切替・保存時に検査して下書きへ反映します。"; }
    }

    private void Refresh()
    {
        // refreshing stays set while the item sources and indices are replaced, so SwitchSelection
        // ignores the selection events this causes. Index 0 selects the confirmed data rather than
        // a case.
        refreshing = true;
        compared = null;
        resolutions = null;
        var d = workspace.Read();
        cases.ItemsSource = new[] { "確定済みデータ" }.Concat(d.Cases.Select(c => c.Name)).ToArray();
        cases.SelectedIndex = 0;
        UpdateTables(null);
        refreshing = false;
        status.Text = $"{workspace.Edition}版 · {file ?? "サンプル（保存・出力にはライセンスが必要）"}";
        Render();
    }

    /// <summary>
    /// Rebuilds the table list for the current case. The label suffixes show whether a table is
    /// marked for deletion or planned as an addition, and a deletion mark takes precedence.
    /// </summary>
    private void UpdateTables(string? preferred = null)
    {
        masterChoices = workspace.CaseMasters(Case?.Id);
        masters.ItemsSource = masterChoices.Select(m => m.Table +
            ((Case?.DeletedMasterIds ?? []).Contains(m.Id) ? "（削除予定）" :
            (Case?.AddedMasters ?? []).Any(a => a.Id == m.Id) ? "（追加予定）" : "")).ToArray();
        var selected = Array.FindIndex(masterChoices, m => m.Id == preferred);
        // Selects the preferred table if it is in the list, otherwise the first table, otherwise
        // nothing (-1) when the list is empty.
        masters.SelectedIndex = selected >= 0 ? selected : masterChoices.Length > 0 ? 0 : -1;
    }

    private void RefreshCase(string? caseId, string? masterId = null)
    {
        refreshing = true;
        var d = workspace.Read();
        cases.ItemsSource = new[] { "確定済みデータ" }.Concat(d.Cases.Select(c => c.Name)).ToArray();
        // A case id that is missing or null gives FindIndex -1, which becomes 0, the
        // confirmed-data entry. A case at array index 2 becomes index 3.
        cases.SelectedIndex = Array.FindIndex(d.Cases, c => c.Id == caseId) + 1;
        UpdateTables(masterId);
        refreshing = false;
        compared = null;
        Render();
    }

    private void Render() => RenderData(null);

    /// <summary>
    /// Row deletion is refused on tables marked for deletion. Selected ids are put into a set so
    /// that each row counts once in the message.
    /// </summary>
    private async Task DeleteSelectedRows()
    {
        if ((Case ?? throw new InvalidDataException("編集する案件を選択してください。"))
            .DeletedMasterIds?.Contains(Master.Id) == true)
            throw new InvalidDataException("削除予定のTBLは編集できません。");
        var ids = selectedRows.ToHashSet();
        if (ids.Count == 0)
            throw new InvalidDataException("削除する行を選択してください。");
        if (!await ConfirmAction("選択行を削除", $"選択した{ids.Count}行を削除します。統合確定までは正式データを変更しません。"))
            return;
        DeleteRowsConfirmed(ids);
    }

    /// <summary>
    /// Checks the deletion mark again because it can be called without the confirmation step. The
    /// rows are removed only from the form's captured input and the form is marked dirty, so the
    /// workspace changes only when Apply runs later.
    /// </summary>
    private void DeleteRowsConfirmed(HashSet<string> ids)
    {
        if ((Case ?? throw new InvalidDataException("編集する案件を選択してください。"))
            .DeletedMasterIds?.Contains(Master.Id) == true)
            throw new InvalidDataException("削除予定のTBLは編集できません。");
        var captured = CaptureInput();
        RenderData(captured with { Rows = captured.Rows.Where(row => !ids.Contains(row.Id)).ToArray() });
        SetDirty(true);
    }
}
