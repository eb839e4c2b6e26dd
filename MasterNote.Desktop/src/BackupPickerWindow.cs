/*
 * Two restore dialogs. BackupPickerWindow lists backup choices and closes with the selected index
 * as its result. BackupReviewWindow gathers each case's tables from a backup workspace, draws the
 * chosen table as a grid, and closes with that case's id to restore. Cancelling or discarding
 * closes either window with no result.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace MasterNote.Desktop;

/// <summary>
/// With CanOpen false, the choice is still listed, but the open button is disabled for it and a
/// click on it is ignored.
/// </summary>
public record BackupChoice(string Label,string Details,bool CanOpen = true);

/// <summary>復旧前に、どの世代の何を戻すかを明示する確認窓。</summary>
public sealed class BackupPickerWindow:Window
{
    public BackupPickerWindow(string system,BackupChoice[] choices)
    {
        Title="バックアップの内容を確認";Width=900;Height=620;MinWidth=650;MinHeight=450;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        var panel=new DockPanel{Margin=new(20)};
        var description=new TextBlock{Text=$"対象システム：{system}\n新しいバックアップから表示しています。作成日時は保存直前に退避した日時です。",TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,16)};
        DockPanel.SetDock(description,Dock.Top);panel.Children.Add(description);
        var details=new TextBlock{Name="BackupDetails",TextWrapping=TextWrapping.Wrap};
        var open=new Button{Name="OpenBackup",Content="確認用案件を開く"};
        var cancel=new Button{Content="取消"};
        cancel.Click+=(_,_)=>Close();
        var buttons=new StackPanel{Spacing=12,Margin=new(0,16,0,0),Children={new ScrollViewer{Content=details,MaxHeight=180},new TextBlock{Text="確認用案件でレコード・列定義を確認し、破棄するか復旧するか選べます。",TextWrapping=TextWrapping.Wrap},new StackPanel{Orientation=Orientation.Horizontal,Spacing=10,Children={open,cancel}}}};
        DockPanel.SetDock(buttons,Dock.Bottom);panel.Children.Add(buttons);
        var list=new ListBox{Name="BackupChoices",ItemsSource=choices.Select(c=>c.Label).ToArray()};
        // List positions match choices positions because ItemsSource is built from choices in
        // order; clearing the selection empties the details and disables opening.
        list.SelectionChanged+=(_,_)=>{int i=list.SelectedIndex;details.Text=i<0?"":choices[i].Details;open.IsEnabled=i>=0&&choices[i].CanOpen;};
        open.Click+=(_,_)=>{if(list.SelectedIndex>=0&&choices[list.SelectedIndex].CanOpen)Close(list.SelectedIndex);};
        panel.Children.Add(list);
        // Setting the index after the handlers are attached fires SelectionChanged once, which
        // fills the details for the first choice; an empty array leaves nothing selected, so a
        // click on open does nothing.
        Content=panel;list.SelectedIndex=choices.Length is 0?-1:0;
    }
}

public sealed class BackupReviewWindow:Window
{
    public string? SelectedMasterId{get;private set;}
    public BackupReviewWindow(Core.Workspace backup,string generation)
    {
        Title="確認用案件 — 世代バックアップ";Width=1200;Height=800;MinWidth=800;MinHeight=500;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        var panel=new DockPanel{Margin=new(20)};
        var description=new TextBlock{Text=$"確認用案件：{generation}\nレコードと列定義を確認できます。正式マスタはまだ変更していません。",TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,12)};
        DockPanel.SetDock(description,Dock.Top);panel.Children.Add(description);
        var options=new List<(string Label,Core.Master Master,string CaseId)>();
        // Only masters that a case has a part for or has added are listed; masters marked as
        // deleted stay listed, with a suffix on their label.
        foreach(var c in backup.Read().Cases)
            options.AddRange(backup.CaseMasters(c.Id).Where(m=>c.Parts.Any(p=>p.MasterId==m.Id)||(c.AddedMasters??[]).Any(a=>a.Id==m.Id))
                .Select(m=>{string label=$"案件『{c.Name}』 / {m.Table}{((c.DeletedMasterIds??[]).Contains(m.Id)?"（削除予定）":"")}";
                    // A part's Draft replaces the master's data, so the case's edited copy is
                    // shown, and an added master without a part shows as stored; more than one
                    // part with the same master id throws here.
                    var part=c.Parts.SingleOrDefault(p=>p.MasterId==m.Id);
                    return (label,part is null?m:m with{Data=part.Draft},c.Id);}));
        var selector=new ComboBox{Name="ReviewBackupTable",ItemsSource=options.Select(x=>x.Label).ToArray(),HorizontalAlignment=HorizontalAlignment.Stretch,Margin=new(0,0,0,12)};
        DockPanel.SetDock(selector,Dock.Top);panel.Children.Add(selector);
        var content=new StackPanel{Spacing=12};

        var restore=new Button{Name="RestoreReviewedBackup",Content="表示中の案件を復旧する",IsEnabled=options.Count>0};
        // The result is the case id, not the master id, so every table from one case restores the
        // same case.
        restore.Click+=(_,_)=>{if(selector.SelectedIndex>=0)Close(options[selector.SelectedIndex].CaseId);};
        var close=new Button{Name="DiscardBackupReview",Content="確認用案件を破棄して戻る"};close.Click+=(_,_)=>Close();
        var buttons=new StackPanel{Orientation=Orientation.Horizontal,Spacing=12,Margin=new(0,16,0,0),Children={restore,close}};
        DockPanel.SetDock(buttons,Dock.Bottom);panel.Children.Add(buttons);panel.Children.Add(new ScrollViewer{Content=content,HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Auto});
        selector.SelectionChanged+=(_,_)=>{
            content.Children.Clear();if(selector.SelectedIndex<0)return;
            var master=options[selector.SelectedIndex].Master;SelectedMasterId=master.Id;
            content.Children.Add(new TextBlock{Name="BackupReviewCount",Text=$"{master.Data.Rows.Length}件 / {master.Data.Columns.Length}列"});
            var grid=new Grid();for(int c=0;c<master.Data.Columns.Length;c++)grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(240)));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            for(int c=0;c<master.Data.Columns.Length;c++){var col=master.Data.Columns[c];Cell($"{col.DisplayLabel}\n型：{col.Type} / 必須：{(col.Nullable?"いいえ":"はい")}\n長さ・精度：{col.Size}",0,c,true);}
            // Record r sits at grid row r+1 below the header; values are looked up by column id,
            // and a null raw value shows as NULL.
            for(int r=0;r<master.Data.Rows.Length;r++){grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));for(int c=0;c<master.Data.Columns.Length;c++)Cell(master.Data.Rows[r].Values[master.Data.Columns[c].Id].Raw??"NULL",r+1,c,false);}
            content.Children.Add(grid);
            // The header has its own colour; body rows alternate, and because the header is row 0,
            // the first record (row 1) is white.
            void Cell(string text,int row,int col,bool header)
            {var border=new Border{Padding=new(8),Background=Brush.Parse(header?"#E8EFF5":row%2==0?"#F5F7F9":"#FFFFFF"),Child=new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap}};Grid.SetRow(border,row);Grid.SetColumn(border,col);grid.Children.Add(border);}};
        // Selecting index 0 fires the handler that draws the first table; with no options, the
        // message is added afterwards, since no handler runs to clear it.
        Content=panel;selector.SelectedIndex=options.Count>0?0:-1;
        if(options.Count==0)content.Children.Add(new TextBlock{Text="この世代には復旧できる案件がありません。正式マスタは変更しません。"});
    }
}
