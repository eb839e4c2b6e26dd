/*
 * Main window of the desktop tool for managing database masters. It loads the embedded issuer key,
 * opens a workspace, restores a stored license and lists registered systems, reselecting the last
 * one used. The explorer tree drives the case and master combo boxes, and both of those feed
 * SwitchSelection. Closing guards pending edits, and a one-second timer mirrors auto-save state
 * into the status line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using MasterNote.Core;
using MasterNoteIntegrationSpike;
using MasterNoteLicenseProbe;
using MasterNoteSqlSpike;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
namespace MasterNote.Desktop;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns an empty string when the resource is absent; the constructor treats a zero-length
    /// key as "no key" and skips system creation and license loading.
    /// </summary>
    static string LoadIssuerKey()
    {
        using Stream? stream = typeof(MainWindow).Assembly.GetManifestResourceStream("MasterNote.Issuer.public.pem");
        if (stream is null) return "";
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }
    /// <summary>
    /// Static initialization finishes before any instance field initializer, so the workspace
    /// initializer below can use this key.
    /// </summary>
    static readonly string IssuerKey = LoadIssuerKey();
    /// <summary>
    /// Starts as the sample workspace; the constructor replaces it with a new system workspace when
    /// a key exists.
    /// </summary>
    Workspace workspace = Workspace.OpenSample(IssuerKey); string? file; byte[]? activeLicense; readonly LocalLicenseStore licenseStore;
    readonly SystemCatalog catalog;
    readonly ComboBox systems = new() { HorizontalAlignment = HorizontalAlignment.Left };
    RegisteredSystem? currentSystem;
    bool switchingSystem;
    bool switchingSelection;
    int lastMasterIndex;
    int lastCaseIndex;
    AutoSave? autoSave;
    readonly DispatcherTimer saveTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    Comparison? compared;
    Dictionary<string, ConflictResolution> resolutions = [];
    /// <summary>
    /// On close, dirty triggers Apply and unsaved triggers WriteManagement, so dirty covers edits
    /// not yet applied and unsaved covers an unwritten management file.
    /// </summary>
    bool dirty, unsaved, refreshing;
    /// <summary>
    /// freeCloseConfirmed lets the next Closing pass through; freeClosePrompt keeps repeated close
    /// attempts from opening another prompt.
    /// </summary>
    bool freeCloseConfirmed;
    bool freeClosePrompt;
    Snapshot rendered;
    readonly ComboBox masters = new() { MinWidth = 220 };
    readonly ComboBox cases = new() { MinWidth = 220 };
    readonly ComboBox databases = new() { ItemsSource = Enum.GetValues<Db>(), SelectedIndex = 0, MinWidth = 150 };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBox detail = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 130 };
    readonly StackPanel table = new() { Spacing = 6 };
    readonly StackPanel recordToolbar = new() { Spacing = 6, Name = "RecordToolbar" };
    readonly TextBox caseName = new() { PlaceholderText = "案件名", Width = 200 };
    readonly Dictionary<(string Record, string Column), (ComboBox Mode, TextBox Value)> editors = [];
    Master[] masterChoices = [];
    readonly HashSet<string> selectedRows = [];
    readonly TextBlock licenseBadge = new() { Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0) };
    readonly TreeView explorer = new();
    readonly Expander caseActions = new() { Name = "CaseActions", Header = "案件の出力・引継ぎ・DB反映確認" };
    readonly Dictionary<string, RecordFilter> recordFilters = [];
    string recordSort = "", recordViewScope = "";
    bool recordDescending;
    bool rebuildingExplorer;
    bool isProcessing;
    public MainWindow()
    {
        Title = $"Master Note {AppVersion.Display} — DBマスタ管理"; Width = 1200; Height = 820; MinWidth = 800; MinHeight = 600;
        Background = Brush.Parse("#EEF3F8");
        RequestedThemeVariant = ThemeVariant.Light;
        licenseStore = new LocalLicenseStore(PortableFolders.Root);
        catalog = new SystemCatalog(PortableFolders.Root);
        Content = BuildShell();
        explorer.SelectionChanged += (_, _) =>
        {
            // Each tree item's Tag holds the case combo index and a master id; rebuildingExplorer
            // suppresses reactions while the tree is being rebuilt.
            if (!rebuildingExplorer && explorer.SelectedItem is TreeViewItem { Tag: ValueTuple<int, string> selection })
            {
                cases.SelectedIndex = selection.Item1;
                // If the case combo did not take the index, stop so that no master is chosen under
                // a different case.
                if (cases.SelectedIndex != selection.Item1) return;
                if (selection.Item2 is { } masterId)
                    masters.SelectedIndex = Array.FindIndex(masterChoices, m => m.Id == masterId);
            }
        };
        masters.SelectionChanged += (_, _) => SwitchSelection();
        cases.SelectionChanged += (_, _) => SwitchSelection();
        Closing += (_, e) =>
        {
            if (isProcessing) { e.Cancel = true; return; }
            // A Free workspace with no registered system has nowhere to save, so closing is
            // cancelled until the confirmation sets freeCloseConfirmed.
            if (workspace.Edition == Edition.Free && currentSystem is null && (dirty || unsaved))
            {
                if (freeCloseConfirmed) return;
                e.Cancel = true;
                if (!freeClosePrompt) ConfirmFreeClose();
                return;
            }
            try
            {
                // Pending edits are applied before the management file is written, then the
                // selection is remembered; any failure cancels the close and shows the error.
                if (currentSystem is not null)
                {
                    if (dirty) Apply();
                    if (unsaved) WriteManagement(catalog.ManagementPath(currentSystem));
                    RememberSelection();
                }
                else if (dirty || unsaved)
                    throw new InvalidDataException("未保存の変更があります。先にシステムとして保存してください。");
            }
            catch (Exception ex) { e.Cancel = true; Error(ex); }
        };
        saveTimer.Tick += (_, _) =>
        {
            if (autoSave is null) return;
            if (autoSave.IsCurrentSaved)
            {
                unsaved = false;
                // The status line is only overwritten when no unapplied edits remain.
                if (!dirty) status.Text = $"自動保存済み：{file}";
            }
            else if (autoSave.LastResult is SaveResult.Failed or SaveResult.PermissionDenied)
                status.Text = $"自動保存を停止しています：{autoSave.Error}";
        };
        Closed += async (_, _) => await StopAutoSave();
        // Refresh below renders whichever workspace is current.
        if (IssuerKey.Length > 0) workspace = Workspace.CreateSystem(IssuerKey);
        Refresh();
        if (IssuerKey.Length > 0)
        {
            try
            {
                byte[]? saved = licenseStore.Read();
                if (saved is not null)
                {
                    // The workspace is refreshed after the license is applied, so the edition
                    // shown matches it.
                    ApplyLicense(saved);
                    Refresh();
                    status.Text = $"{workspace.Edition}版 · 保存済みライセンスを読み込みました。";
                }
            }
            catch (Exception ex) { status.Text = $"保存済みライセンスを読み込めませんでした。再選択してください：{ex.Message}"; }
        }
        try
        {
            systems.ItemsSource = catalog.Read().Where(x => !x.Excluded).ToArray();
            // The handler is attached before the last system is selected, so restoring the
            // selection runs SwitchSystem. SingleOrDefault gives null for an unknown id and throws
            // on duplicate ids, which the catch reports.
            systems.SelectionChanged += async (_, _) => await SwitchSystem();
            systems.SelectedItem = ((RegisteredSystem[])systems.ItemsSource).SingleOrDefault(x => x.Id == catalog.Navigation().LastSystemId);
        }
        catch (Exception ex) { Error(ex); }
    }
    /// <summary>
    /// Takes the chosen master's id and finds the matching master among the selected case's
    /// masters.
    /// </summary>
    Master Master => workspace.CaseMasters(Case?.Id).Single(m => m.Id == masterChoices[masters.SelectedIndex].Id);
    /// <summary>
    /// Index 0 means no case; index 3, for example, maps to Cases element 2.
    /// </summary>
    ChangeCase? Case => cases.SelectedIndex > 0 ? workspace.Read().Cases.ElementAtOrDefault(cases.SelectedIndex - 1) : null;
    /// <summary>
    /// A registered system's database takes precedence over the combo selection.
    /// </summary>
    Db Database => currentSystem?.Database ?? (Db)databases.SelectedItem!;
}
