/*
 * Builds the main window's layout in code and handles two commands: registering a new system and
 * creating a case. BuildShell puts the window's shared controls into one DockPanel tree:
 * licenseBadge, systems, cases, explorer, masters, status, detail, table, recordToolbar,
 * caseActions and databases. It wires each button to its command. NewSystem finishes pending work,
 * asks for a name and database, and saves a fresh workspace to the catalog's management path. It
 * then stops autosave before replacing workspace, currentSystem and file, and restarts it. NewCase
 * applies pending edits, creates the case in the current workspace and writes the management file
 * when a system is open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using MasterNote.Core;
using MasterNoteLicenseProbe;
using MasterNoteSqlSpike;
using System.Security.Cryptography;

namespace MasterNote.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Places the window's shared controls into a new tree. An Avalonia control can have only one
    /// parent, so these controls are added here and nowhere else in this method.
    /// </summary>
    private Control BuildShell()
    {
        // The root DockPanel keeps its default last-child fill, so main, added last, takes
        // whatever space the title bar and sidebar leave.
        var root = new DockPanel { Margin = new Thickness(12) };

        // Top bar. System management buttons are in the left column.
        var title = new Border { Background = Brush.Parse("#193750"), CornerRadius = new CornerRadius(12), Padding = new Thickness(20, 14), Margin = new Thickness(0, 0, 0, 14) };
        title.Child = new TextBlock { Text = "Master Note  /  システムのマスタ管理", Foreground = Brushes.White, FontSize = 24, FontWeight = FontWeight.Bold };

        // This inner DockPanel replaces the title Border's child, so one bar can hold the menu
        // button, the heading, the license badge and the license button.
        var dock = new DockPanel();
        var license = Button("ライセンスを読み込む", ActivateLicense);
        license.HorizontalAlignment = HorizontalAlignment.Right;
        // Right-docked children stack inward from the right edge in the order they are added, so
        // the license button ends at the far right with licenseBadge just left of it.
        DockPanel.SetDock(license, Dock.Right);
        dock.Children.Add(license);
        DockPanel.SetDock(licenseBadge, Dock.Right);
        dock.Children.Add(licenseBadge);
        // The heading TextBlock is detached from the Border before it joins dock, because a
        // control cannot have two parents. As dock's last child it fills the space between the
        // left and right items.
        var titleChild = title.Child; title.Child = null; dock.Children.Add(titleChild); title.Child = dock;
        DockPanel.SetDock(title, Dock.Top);
        root.Children.Add(title);

        // Left column: system level group, then case level group.
        var navigation = new StackPanel { Spacing = 12, Width = 280 };
        // Adds a bold heading to the navigation column. Its parameter shadows the outer title
        // Border.
        void Section(string title) => navigation.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.Bold });

        Section("システム");
        navigation.Children.Add(systems);
        navigation.Children.Add(Bar(Button("システムを登録", NewSystem), Button("管理ファイルを開く", Open)));

        Section("案件・テーブル");
        // Hidden controls stay in the tree, so other code can show them later without rebuilding
        // the column.
        cases.IsVisible = false;
        masters.IsVisible = false;
        caseName.IsVisible = false;
        navigation.Children.Add(cases);
        navigation.Children.Add(caseName);
        // Turning off the horizontal scrollbar keeps explorer from showing one inside the fixed
        // 280-wide column.
        ScrollViewer.SetHorizontalScrollBarVisibility(explorer, ScrollBarVisibility.Disabled);
        navigation.Children.Add(explorer);
        navigation.Children.Add(Button("案件を作る", NewCase));
        navigation.Children.Add(Bar(Button("案件名を変更", RenameCurrentCase), Button("案件を破棄", DiscardCurrentCase)));
        navigation.Children.Add(masters);
        var systemActions = new StackPanel { Spacing = 8 };
        systemActions.Children.Add(Button("正式マスタの全量作成SQL", FullSql));
        systemActions.Children.Add(Button("正式マスタを共有", Shared));
        systemActions.Children.Add(Button("共有された正式マスタを統合", Branch));
        systemActions.Children.Add(Button("案件を引継ぎ受取", Receive));
        systemActions.Children.Add(Button("正式マスタのDB既定値・計算結果を取込", Observe));
        // Passing false makes this the system-wide comparison against the official masters. The
        // case-level button passes true.
        systemActions.Children.Add(Button("正式マスタと実DBのCSVを照合", () => CompareDbCsv(false)));

        var systemPanel = new StackPanel { Width = 280, Spacing = 14 };
        systemPanel.Children.Add(new TextBlock { Text = "システム全体の操作", FontWeight = FontWeight.Bold });
        systemPanel.Children.Add(systemActions);
        systemPanel.Children.Add(new TextBlock { Text = "復旧", FontWeight = FontWeight.Bold });
        systemPanel.Children.Add(Button("世代バックアップから開く", Restore));
        var utilityActions = new StackPanel { Spacing = 8 };
        utilityActions.Children.Add(Button("サンプル", Sample));
        utilityActions.Children.Add(Bar(Button("バックアップ世代数", BackupCount), Button("未保存の作業を破棄", Discard)));
        utilityActions.Children.Add(Button("アプリを初期化（ライセンスを含む）", ResetApplication));
        systemPanel.Children.Add(new TextBlock { Text = "利用設定", FontWeight = FontWeight.Bold });
        systemPanel.Children.Add(utilityActions);
        systemPanel.Children.Add(new TextBlock { Name = "AppVersion", Text = "Master Note\n" + AppVersion.Display, TextWrapping = TextWrapping.Wrap });
        StackPanel historyItems = new() { Name = "HistoryList", Spacing = 10, Width = 280 };

        var sideTabs = new TabControl
        {
            ItemsSource = new[]
            {
                // Each page now carries a scroll, so the side panel scrolls
                // as a whole instead of hiding the lower levels.
                new TabItem { Header = "システム", FontSize = 14, Content = new ScrollViewer { Content = navigation } },
                new TabItem { Header = "履歴", FontSize = 14, Content = new ScrollViewer { Content = historyItems } },
                new TabItem { Header = "設定", FontSize = 14, Content = new ScrollViewer { Content = systemPanel } },
            },
        };
        // Every tab switch rebuilds the history list, not only a switch to 履歴, so the list
        // reflects the workspace as it stands at that moment.
        sideTabs.SelectionChanged += (_, _) => SyncAdministratorTabs();
        // The 履歴 tab lists each revision the workspace shows, which is none outside the Team
        // edition.
        void SyncAdministratorTabs()
        {
            // Clearing first keeps repeated rebuilds from stacking duplicate buttons.
            historyItems.Children.Clear();
            var revisions = workspace.Read().History;
            if (revisions.Length == 0) historyItems.Children.Add(new TextBlock { Text = "表示できる確定履歴はありません。履歴の保持と閲覧はチーム版です。", TextWrapping = TextWrapping.Wrap });
            foreach (var revision in revisions)
                historyItems.Children.Add(Button((revision.CaseName ?? revision.Kind) + "\n" + HistoryDate(revision) + "\n" + HistoryApplyStatus(revision), () => ShowHistory(revision)));
        }
        Border sidebar = new()
        {
            Name = "Sidebar",
            Background = Brushes.White,
            CornerRadius = new CornerRadius(12),
            Padding = new(16),
            Margin = new(0, 0, 14, 0),
            Child = sideTabs,
        };
        // The sidebar is docked left before main is added, so main fills the remaining width.
        DockPanel.SetDock(sidebar, Dock.Left);
        root.Children.Add(sidebar);

        void SetSidebarVisible(bool visible) => sidebar.IsVisible = visible;
        // This button only sets the sidebar visible. Nothing in this method hides it.
        var menuButton = Button("☰ メニュー", () => SetSidebarVisible(true));
        menuButton.Margin = new Thickness(0, 0, 20, 0);
        DockPanel.SetDock(menuButton, Dock.Left);
        // Inserting at index 0 docks the menu button at the far left and keeps the heading as
        // dock's last, filling child.
        dock.Children.Insert(0, menuButton);

        var main = new DockPanel();
        var actions = new StackPanel { Spacing = 10 };
        actions.Children.Add(Bar(Button("保存", Save), Button("比較", ShowComparison)));
        var recordActions = new StackPanel { Spacing = 8 };
        recordActions.Children.Add(Bar(Button("列設定", Columns), Button("CSVでレコードを更新", Reimport), Button("入力を取り消す", CancelEdit)));
        recordActions.Children.Add(Bar(Button("新規TBLを作成", ChooseCreateTable), Button("TBLを削除・取消", DeleteTable), Button("案件の対象から外す", RemoveTable)));
        // The table commands sit in a collapsed Expander to save vertical space.
        actions.Children.Add(new Expander { Header = "テーブル操作", Content = recordActions });
        actions.Children.Add(Bar(Button("行を追加", AddRow), Button("選択行を削除", DeleteSelectedRows)));
        actions.Children.Add(status);

        var other = new StackPanel { Spacing = 8 };
        void AddCaseActionGroup(string title, Control content)
        {
            other.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.Bold });
            other.Children.Add(content);
        }
        // The database selector shares a row with the output buttons. CsvOutput(false) writes the
        // full CSV and CsvOutput(true) writes only the differences.
        AddCaseActionGroup("案件の出力", Bar(databases, Button("レビューを出力", Review), Button("全量CSVを出力", () => CsvOutput(false)), Button("差分CSVを出力", () => CsvOutput(true))));
        AddCaseActionGroup("案件の統合・引継ぎ", Bar(Button("競合を解決", Resolve), Button("最新版を取込", Pull), Button("案件を引継ぎ出力", Handoff)));
        // Note(false) records a successful apply and Note(true) records a failed one.
        AddCaseActionGroup("DBとの一致確認・反映記録", Bar(Button("案件の反映予定データと実DBのCSVを照合", () => CompareDbCsv(true)), Button("反映成功を記録", () => Note(false)), Button("反映失敗を記録", () => Note(true))));
        caseActions.Content = other;
        actions.Children.Add(caseActions);
        DockPanel.SetDock(actions, Dock.Top);
        main.Children.Add(actions);
        // The grid is inside a ScrollViewer so a large table — like system
        // logs — scrolls both ways instead of spilling past the window edge
        // Its content still stretches to the viewport.
        detail.Background = Brushes.White;
        detail.Margin = new Thickness(0, 12, 0, 0);
        // The operation log collapses like the context guide, so the record grid
        // keeps the vertical space; one click shows the concrete path.
        var log = new Expander
        {
            Header = "操作ログ",
            IsExpanded = false,
            Content = detail,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 10, 0, 0),
        };
        // Docking the log at the bottom before the record area is added keeps the log below and
        // lets the records take the middle.
        DockPanel.SetDock(log, Dock.Bottom);
        main.Children.Add(log);
        var body = new DockPanel();
        DockPanel.SetDock(recordToolbar, Dock.Top);
        body.Children.Add(recordToolbar);
        // Horizontal scrolling is Auto, so a wide table scrolls sideways instead of running past
        // the window edge.
        body.Children.Add(new ScrollViewer
        {
            Name = "RecordScroll",
            Content = table,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        // Added last without a dock, this Border fills the rest of main.
        main.Children.Add(new Border { Background = Brushes.White, CornerRadius = new CornerRadius(12), Padding = new Thickness(16), Margin = new Thickness(0, 10, 0, 0), Child = body });
        root.Children.Add(main);
        return root;
    }

    private async Task NewSystem()
    {
        // The free edition cannot register systems, so nothing is touched before the notice.
        if (workspace.Edition == Edition.Free)
        {
            await ShowNotice("無料版で利用できる機能", "無料版では、サンプルデータの閲覧・編集をご利用いただけます。実際のマスタの登録・保存・出力は対象外です。ご購入済みの場合は、右上の『ライセンスを読み込む』から、お持ちのライセンスを読み込んでください。");
            return;
        }
        // Apply runs before Save so grid edits not yet committed reach the workspace before it is
        // written. RequireSaved then checks that the save succeeded before the dialog opens.
        if (dirty) Apply();
        if (unsaved) await Save();
        RequireSaved();
        var dialog = new Window { Title = "システムを登録", Width = 560, Height = 290 };
        var name = new TextBox { PlaceholderText = "システム名" };
        var database = new ComboBox { ItemsSource = Enum.GetValues<Db>(), SelectedIndex = 0 };
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = "システム名と対象DBを設定します。保存場所はアプリが管理します。", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(name);
        panel.Children.Add(database);
        panel.Children.Add(error);
        var create = new Button { Content = "登録して初期構築を始める" };
        create.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(name.Text))
            {
                error.Text = "システム名を入力してください。";
                return;
            }
            // The dialog returns a trimmed name and the chosen database. Closing the window
            // another way returns null, which the caller treats as a cancel.
            dialog.Close((name.Text.Trim(), (Db)database.SelectedItem!));
        };
        panel.Children.Add(create);
        dialog.Content = panel;
        var result = await dialog.ShowDialog<(string Name, Db Database)?>(this);
        if (result is null) return;
        // The new workspace is built and saved before the open one is touched. Until the swap
        // below, the current system keeps running.
        var next = MasterNote.Core.Workspace.CreateSystem(IssuerKey);
        // Carrying the loaded license over gives the new workspace the same edition as the current
        // one.
        if (activeLicense is not null) next.Activate(activeLicense);
        next.SetSystemMetadata(result.Value.Name, result.Value.Database);
        // The first case starts with an empty table list, and its id is kept so the view can open
        // it directly.
        var initialCase = next.CreateCase("初期構築", []);
        // The registration reuses the project id of the new workspace, so the catalog and the
        // saved file refer to the same system.
        var system = new RegisteredSystem(next.Read().ProjectId, result.Value.Name, result.Value.Database, false);
        var path = catalog.ManagementPath(system);
        // The management folder may not exist yet for a new system, so it is created before the
        // save.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A team file is written only for the Team edition.
        next.Save(path, teamFile: next.Edition == Edition.Team);
        catalog.Register(system.Id, system.Name, system.Database);
        // Do not overwrite work in an already open system.
        await StopAutoSave();
        workspace = next;
        currentSystem = system;
        file = path;
        databases.SelectedItem = system.Database;
        // The file was just saved, so there is no unsaved work to report.
        unsaved = false;
        RefreshSystems();
        RefreshCase(initialCase);
        RememberSelection();
        // Autosave restarts only after workspace, currentSystem and file all point to the new
        // system, so it writes to the right path.
        StartAutoSave();
        status.Text = "初期構築案件でTBLを作成、または既存TBLを取り込んでください。";
    }

    private async Task NewCase()
    {
        if (dirty) Apply();
        var name = await Prompt("案件を登録", "案件名", "");
        if (name is null) return;
        // When a master is selected, the new case starts with Master.Id. With no selection,
        // SelectedIndex is -1 and the case starts with no tables.
        var id = workspace.CreateCase(name, masters.SelectedIndex < 0 ? [] : [Master.Id]);
        // The case exists only in memory at this point, so the window is marked unsaved.
        unsaved = true;
        RefreshCase(id);
        // Without a registered system there is no catalog path, so the management file is written
        // only when currentSystem is set.
        if (currentSystem is not null) WriteManagement(catalog.ManagementPath(currentSystem));
    }
}
