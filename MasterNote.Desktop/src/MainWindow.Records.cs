/*
 * Draws the record grid for the selected case and table, and keeps the per-cell editors that input
 * capture later reads. RenderData picks the rows' source and applies the stored filter and sort.
 * It then builds a mode combo box and a text box for each cell, plus a check box for flags or a
 * dialog button for JSON and dates. A mode change on an editable cell redraws the grid from
 * captured input. ChangeCell, EditCellValue and the filter dialog write into those editors or view
 * settings and then rely on that redraw. The filter and sort survive redraws until the case or
 * table changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using MasterNote.Core;
using MasterNoteDiffSpike;
using MasterNoteSchemaSpike;
using System.Text.Json;

namespace MasterNote.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the whole grid; pending is input captured from the old editors, or null to read
    /// stored data. Nothing is drawn while refreshing or when no case row is selected.
    /// </summary>
    private void RenderData(MasterNoteIntegrationSpike.Snapshot pending)
    {
        // Case action visibility is set before the early return, so it follows the case even
        // during a refresh.
        caseActions.IsVisible = Case is not null;
        if (refreshing || cases.SelectedIndex < 0) return;
        licenseBadge.Text = $"{workspace.Edition}版";
        RebuildExplorer();
        // With no table selected the grid, editor map and rendered data are emptied, so capture
        // finds nothing stale; lastMasterIndex -1 records that no table is shown.
        if (masters.SelectedIndex < 0)
        {
            recordToolbar.Children.Clear();
            table.Children.Clear();
            editors.Clear();
            rendered = null;
            lastMasterIndex = -1;
            lastCaseIndex = cases.SelectedIndex;
            table.Children.Add(new TextBlock{ Text = workspace.Edition == MasterNoteLicenseProbe.Edition.Free ? "無料版ではサンプルデータの閲覧・編集をご利用いただけます。" : Case is null ? "システムを登録し、初期構築案件でTBLを作成してください。" : "この案件で新規TBLを作成、またはCSVから既存TBLを取り込んでください。", TextWrapping=TextWrapping.Wrap });
            if (workspace.Edition == MasterNoteLicenseProbe.Edition.Free) table.Children.Add(Button("サンプルを開く", Sample));
            return;
        }
        lastMasterIndex = masters.SelectedIndex; lastCaseIndex = cases.SelectedIndex;
        // The selection is cleared because the rebuilt row check boxes all start unchecked.
        table.Children.Clear(); editors.Clear(); selectedRows.Clear();
        var master = Master;
        // Data source order is pending input, then this case's draft, then formal data.
        // SingleOrDefault throws if a case holds two parts for one table.
        var schema = pending ?? Case?.Parts.SingleOrDefault(p => p.MasterId == master.Id)?.Draft ?? master.Data;
        rendered = schema;
        // The key ties view settings to one case and table: going from "formal:M1" to "C3:M1"
        // clears the filters and sort.
        var scope = $"{Case?.Id ?? "formal"}:{master.Id}";
        if (recordViewScope != scope) { recordFilters.Clear(); recordSort = null; recordDescending = false; recordViewScope = scope; }
        // Only visible rows, filtered and sorted, are drawn; the count and row numbers follow this
        // order, not the source order.
        var rows = RecordView.Select(schema, recordFilters, recordSort, recordDescending);
        // Clearing the conditions redraws from captured input, so unsaved edits survive.
        var recordBar = Bar(Button("フィルタ・並び替え", ConfigureRecordView), Button("表示条件を解除", () => { recordFilters.Clear(); recordSort = null; recordDescending = false; RenderData(CaptureInput()); }));
        recordBar.Children.Add(new TextBlock { Name = "VisibleRecordCount", Text = $"{rows.Length}件", VerticalAlignment = VerticalAlignment.Center });
        recordToolbar.Children.Clear();
        recordToolbar.Children.Add(recordBar);
        var current = Case;
        // Rows are editable only inside a case that hasn't deleted this table and either holds a part
        // for it or added it.
        var editable = current is not null && !(current.DeletedMasterIds ?? Array.Empty<string>()).Contains(master.Id) && (current.Parts.Any(p => p.MasterId == master.Id) || (current.AddedMasters ?? Array.Empty<Master>()).Any(m => m.Id == master.Id));
        table.Children.Add(new Border { Background=Brush.Parse("#E9EFF5"), Padding=new(10,6), Child=new TextBlock { Text=$"{master.Table}  /  {Case?.Name ?? "正式マスタ · 閲覧専用"}", FontWeight=FontWeight.SemiBold, MaxWidth=760, TextWrapping=TextWrapping.Wrap }});
        var header=Bar(); header.Children.Add(new TextBlock{Text="選択",Width=48}); header.Children.Add(new TextBlock{Text="行",Width=40});
        foreach(var c in schema.Columns)
        {
            // Unknown types show their raw type name.
            var type=c.Type switch{"text"=>"文字列","longtext"=>"長文","decimal"=>"数値","flag"=>"フラグ","date"=>"日付","datetime"=>"日時","json"=>"JSON",_=>c.Type};
            header.Children.Add(new TextBlock{Text=$"{c.DisplayName}\n{(string.IsNullOrWhiteSpace(c.LogicalName) ? "" : $"{c.Name} · ")}{type}{(master.Keys.Contains(c.Id)?" · 主キー":"")}{(c.Computed?" · 閲覧専用":"")}",Width=230,Foreground=Brush.Parse("#52677D")});
        }
        table.Children.Add(header);
        // n numbers the visible rows from 1 and also picks the stripe: even numbers get the shaded
        // background.
        var n=0;
        // One handler instance is shared by every mode combo in this pass, created on the first
        // editable cell.
        EventHandler<SelectionChangedEventArgs>? modeChanged = null;
        foreach(var row in rows)
        {
            var rowBar=Bar();
            var select=new CheckBox { Width=48, IsEnabled=editable, VerticalAlignment=VerticalAlignment.Center };
            select.IsCheckedChanged += (_,_) => ToggleRow(row.Id, select.IsChecked == true);
            rowBar.Children.Add(select);
            rowBar.Children.Add(new TextBlock{Text=(++n).ToString(), Width=40, VerticalAlignment=VerticalAlignment.Center});
            foreach(var c in schema.Columns)
            {
                // The indexer throws when a row has no value for a schema column.
                var cell = row.Values[c.Id];
                // The labels set which modes a cell offers: DB default only when the column has a
                // default, and a computed cell offers only its pending label at index 0.
                var labels = cell.Kind=="computed" ? new[]{"計算結果待ち"} : c.Default == null ? new[]{"値","NULL"} : new[]{"値","NULL","DB既定値"};
                var mode = new ComboBox{ ItemsSource=labels, SelectedIndex= cell.Kind=="default" ? 2 : cell.Kind=="null" ? 1 : 0, Width=230, IsEnabled=editable && !c.Computed };
                var value = new TextBox{ Text=cell.Raw ?? "", Width=230, IsReadOnly=!editable || c.Computed, PlaceholderText = cell.Kind=="null" ? "NULL" : cell.Kind=="default" ? "DB既定値" : cell.Kind=="computed" ? "計算結果待ち" : "", MinHeight=34 };
                // CaptureInput reads this map, so each cell is registered, including flag cells
                // whose text box is never shown.
                editors[(row.Id,c.Id)]=(mode,value);
                if(editable && !c.Computed)
                {
                    // Handlers are attached after the initial Text is set, so building the grid
                    // doesn't mark it dirty.
                    value.PropertyChanged += (_,e)=> { if(e.Property==TextBox.TextProperty) ChangeCell(row, c); };
                    // Any mode change marks the grid as edited and rebuilds it so the placeholders
                    // and flag content follow the new kind.
                    mode.SelectionChanged += modeChanged ??= (_,_) => { SetDirty(true); RenderData(CaptureInput()); };
                    var setNull = new MenuItem { Header="NULLにする" };
                    // Setting the index raises SelectionChanged, so each menu item ends in a
                    // redraw.
                    setNull.Click += (_,_) => mode.SelectedIndex = 1;
                    var setEmpty = new MenuItem { Header="空文字にする" };
                    setEmpty.Click += (_,_) => { mode.SelectedIndex = 0; value.Text = ""; };
                    var menu = new List<MenuItem>{ setNull, setEmpty };
                    if(c.Default is not null)
                    {
                        var useDefault = new MenuItem { Header="DB既定値を使う" };
                        useDefault.Click += (_,_) => mode.SelectedIndex = 2;
                        menu.Add(useDefault);
                    }
                    value.ContextMenu=new ContextMenu{ItemsSource=menu};
                }
                if(c.Type=="flag")
                {
                    // Three states only for nullable columns; a NULL or default cell starts
                    // indeterminate, otherwise it's checked when the raw text is Y for YN flags,
                    // or 1 for others. ChangeCell finds the box again by this name.
                    var flag = new CheckBox { Name="Flag"+row.Id+c.Id, Width=230, IsEnabled=editable && !c.Computed, IsThreeState=c.Nullable, IsChecked= cell.Kind=="null" || cell.Kind=="default" ? null : cell.Raw==(c.FlagValues=="YN"?"Y":"1"), Content= cell.Kind=="default" ? "DB既定値" : cell.Kind=="null" ? "NULL" : "" };
                    // The label shows Y, N or NULL even for 1/0 flags; ChangeCell writes the
                    // stored form into the editors.
                    flag.IsCheckedChanged += (_,_) => { flag.Content = flag.IsChecked == true ? "Y" : flag.IsChecked == false ? "N" : "NULL"; ChangeCell(row, c); };
                    rowBar.Children.Add(flag);
                }
                else if(c.Type=="json" || c.Type=="date" || c.Type=="datetime")
                {
                    // The text box drops its fixed width so it fills the 230-wide slot beside the
                    // button docked on the right.
                    var dock=new DockPanel{Width=230}; value.Width=double.NaN; var edit=new Button { Content=c.Type=="json" ? "…" : "📅", IsEnabled=editable && !c.Computed, 
                        MinWidth=34, Name=$"EditValue{row.Id}{c.Id}" }; ToolTip.SetTip(edit, c.Type=="json" ? "JSONを項目ごとに編集" : "カレンダーから選択"); edit.Click += (_,_) => { if(c.Type=="json") ViewJson(row,c); else ChooseDate(row,c); }; DockPanel.SetDock(edit, Dock.Right); dock.Children.Add(edit); dock.Children.Add(value); rowBar.Children.Add(dock);
                }
                else rowBar.Children.Add(value);
            }
            table.Children.Add(new Border{ Child=rowBar, BorderBrush=Brush.Parse("#DFE6ED"), BorderThickness=new(0,0,0,1), Background=Brush.Parse(n%2==0?"#F4F7FA":"#FFFFFF")});
        }
    }
    private void CancelEdit()
    {
        // Pending grid input is dropped and the table is drawn again from the draft or the
        // official data.
        SetDirty(false);
        Render();
        status.Text = "入力を取り消しました。";
    }
    private void ToggleRow(string rowId, bool selected)
    {
        // Selection keys on row ids, not positions, and any redraw empties it.
        if (selected) selectedRows.Add(rowId); else selectedRows.Remove(rowId);
    }
    /// <summary>
    /// CaptureInput and Apply read only the editors. Text typed into a NULL or DB default cell
    /// sets its mode to value, and a flag's check box state is copied into the editors: checked
    /// is Y or 1, unchecked N or 0, indeterminate NULL.
    /// </summary>
    private void ChangeCell(Row row, Column column)
    {
        SetDirty(true);
        // A cell with no registered editor only gets the dirty mark.
        if (!editors.TryGetValue((row.Id, column.Id), out var editor)) return;
        if (column.Type != "flag")
        {
            // Typing into a value cell, or emptying a NULL or default cell, leaves the mode as it
            // is.
            if (editor.Mode.SelectedIndex == 0 || string.IsNullOrEmpty(editor.Value.Text)) return;
            // The mode change redraws the grid, so the cell's new box takes the focus and the
            // caret, and the next keystrokes go on into it.
            editor.Mode.SelectedIndex = 0;
            if (editors.TryGetValue((row.Id, column.Id), out var redrawn)) { redrawn.Value.Focus(); redrawn.Value.CaretIndex = redrawn.Value.Text?.Length ?? 0; }
            return;
        }
        // Single throws unless exactly one check box carries the name built in RenderData.
        var flag = table.GetLogicalDescendants().OfType<CheckBox>().Single(box => box.Name == "Flag" + row.Id + column.Id);
        // Checking a YN flag writes Y and sets mode 0; an indeterminate box keeps the old text and
        // only sets mode NULL, which redraws when the index changes.
        if (flag.IsChecked is { } isChecked) editor.Value.Text = isChecked ? (column.FlagValues == "YN" ? "Y" : "1") : (column.FlagValues == "YN" ? "N" : "0");
        editor.Mode.SelectedIndex = flag.IsChecked is null ? 1 : 0;
    }
    private Task ViewJson(Row row, Column column) => EditCellValue(row, column, (text, apply) => new JsonValueWindow(text, apply));
    private Task ChooseDate(Row row, Column column) => EditCellValue(row, column, (text, apply) => new DateValueWindow(text, column.Type == "datetime", apply));
    /// <summary>
    /// Opens the value dialog on the cell's text and puts what it returns back into the cell's
    /// editors; null means NULL.
    /// </summary>
    private async Task EditCellValue(Row row, Column column, Func<string, Action<string?>, Window> open)
    {
        // The click handler drops the returned task, so failures, such as a missing editor key,
        // are reported here.
        try
        {
            var editor = editors[(row.Id, column.Id)];
            var applied = false; string? result = null;
            // A NULL or default cell opens on empty text; the dialog answers through the callback,
            // and closing without it leaves the cell unchanged.
            await open(editor.Mode.SelectedIndex == 0 ? editor.Value.Text ?? "" : "", value => { applied = true; result = value; }).ShowDialog(this);
            if (!applied) return;
            // Writing the text can already switch a NULL or default cell to value through
            // ChangeCell.
            editor.Value.Text = result ?? "";
            SetDirty(true);
            // A changed mode redraws the grid from the captured input.
            editor.Mode.SelectedIndex = result is null ? 1 : 0;
        }
        catch (Exception ex) { Error(ex); }
    }
    async Task ConfigureRecordView()
    {
        // Input is captured first so the redraw after applying keeps unsaved edits; the dialog
        // lists this data's columns.
        var data = CaptureInput();
        var dialog = new Window{ Title="フィルタ・並び替え", Width=650, Height=580 };
        var root=new DockPanel{ Margin=new(18)};
        var page=new StackPanel{Spacing=12};
        page.Children.Add(new TextBlock{Text="表示する行を絞り込みます。保存・SQL出力の対象は変わりません。",TextWrapping=TextWrapping.Wrap});
        var controls=new Dictionary<string,(ComboBox Mode, TextBox Value)>();
        foreach(var c in data.Columns)
        {
            page.Children.Add(new TextBlock{Text=c.DisplayLabel});var f=recordFilters.GetValueOrDefault(c.Id);
            // Mode indexes are kept as they are (0 all, 1 contains, 2 equals, 3 NULL only, 4 not
            // NULL) and passed on to RecordView.Select.
            var mode=new ComboBox{Name="FilterMode"+c.Id,ItemsSource=new[]{"すべて","含む","一致する","NULLのみ","NULL以外"},SelectedIndex=f?.Mode??0,Width=140};
            var value=new TextBox{Name="FilterValue"+c.Id,Text=f?.Value,PlaceholderText="検索する値",Width=340};value.IsVisible=mode.SelectedIndex is 1 or 2;mode.SelectionChanged+=(_,_)=>value.IsVisible=mode.SelectedIndex is 1 or 2;
            page.Children.Add(Bar(mode,value));controls[c.Id]=(mode,value);
        }
        // Index 0 is the original order; a sort column missing from this schema makes FindIndex
        // return -1, which also lands on 0.
        page.Children.Add(new TextBlock{Text="並び替え"});var sort=new ComboBox{Name="SortColumn",ItemsSource=new[]{"元の順序"}.Concat(data.Columns.Select(c=>c.DisplayLabel)).ToArray(),SelectedIndex=Array.FindIndex(data.Columns,c=>c.Id==recordSort)+1,Width=340};
        var direction=new ComboBox{Name="SortDirection",ItemsSource=new[]{"昇順","降順"},SelectedIndex=recordDescending?1:0,Width=140};
        page.Children.Add(Bar(sort,direction));
        var apply=new Button{Name="ApplyRecordView",Content="表示に反映"};apply.Click+=(_,_)=>dialog.Close(true);var cancel=new Button{Content="取消"};cancel.Click+=(_,_)=>dialog.Close(false);
        // Closing the window without a button yields false, so the view stays as it was.
        var bar=Bar(apply,cancel);DockPanel.SetDock(bar,Dock.Bottom);root.Children.Add(bar);root.Children.Add(new ScrollViewer{Content=page});dialog.Content=root;if(!await dialog.ShowDialog<bool>(this))return;
        // Only columns with a mode above 0 keep a filter; the value text is stored even for the
        // NULL modes, which hide it.
        recordFilters.Clear();foreach(var p in controls.Where(p=>p.Value.Mode.SelectedIndex>0))recordFilters[p.Key]=new RecordFilter(p.Value.Mode.SelectedIndex,p.Value.Value.Text??"");
        // Sort index 1 maps to column 0; the redraw uses the captured data.
        recordSort=sort.SelectedIndex<=0?null:data.Columns[sort.SelectedIndex-1].Id;recordDescending=direction.SelectedIndex==1;RenderData(data);
    }
}
