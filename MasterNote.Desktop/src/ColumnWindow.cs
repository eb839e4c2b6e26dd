/*
 * Builds a column-settings window that edits a snapshot's column list and hands the result to a
 * caller-supplied callback. For every existing column, and for each column added with the add
 * button, the constructor builds a tab of controls and appends a reader closure that turns those
 * controls back into a Column, or into null when the column is marked for removal. On apply, the
 * readers run in tab order and each row is rebuilt to hold exactly the resulting columns. JSON
 * storage types are then collected per database from the editors that JsonStorageEditor
 * registered. The callback receives the snapshot and storage map before the window closes with the
 * snapshot as its result; failures stay in the window as an error message.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using MasterNoteDiffSpike;
using MasterNoteIntegrationSpike;
using MasterNoteSchemaSpike;
using MasterNoteSqlSpike;

namespace MasterNote.Desktop;

public sealed class ColumnWindow : Window
{
    /// <summary>
    /// This overload passes an empty storage map, so each JSON column starts at its database's
    /// first listed type, and it discards the storage map when calling back.
    /// </summary>
    public ColumnWindow(Snapshot data, string[] keys, Action<Snapshot> apply)
        : this(data,keys,new(),(value,_)=>apply(value)) { }
    public ColumnWindow(Snapshot data, string[] keys, Dictionary<Db,Dictionary<string,string>> storage,
        Action<Snapshot,Dictionary<Db,Dictionary<string,string>>> apply)
    {
        Title="列設定";Width=1100;Height=650;
        var root=new DockPanel{Margin=new(18)};
        root.Children.Add(new TextBlock{Text="名前・桁数・必須設定・固定既定値を変更できます。既存列の型変換と計算生成列の変更は初版対象外です。",TextWrapping=TextWrapping.Wrap,[DockPanel.DockProperty]=Dock.Top});
        // One reader per tab, in tab order, so the applied column order follows the tabs, with
        // added columns last.
        var controls=new List<Func<Column>>();
        // Keyed by column id, then by database; JsonStorageEditor fills it and the apply handler
        // reads it.
        var jsonEditors=new Dictionary<string,Dictionary<Db,ComboBox>>();
        var tabs=new TabControl();
        var items=new ObservableCollection<TabItem>();
        foreach(var column in data.Columns)
        {
            var name=new TextBox{Name="ColumnName"+column.Id,Text=column.Name,IsReadOnly=column.Computed};
            var logicalName=new TextBox{Name="ColumnLogicalName"+column.Id,Text=column.LogicalName,PlaceholderText="表示名（任意）"};
            var size=new NumericUpDown{Name="ColumnSize"+column.Id,Value=column.Size,Minimum=1,Maximum=100000000,IsEnabled=!column.Computed};
            var scale=new NumericUpDown{Value=column.Scale,Minimum=0,Maximum=38,IsEnabled=!column.Computed&&column.Type=="decimal"};
            // Key columns and computed columns cannot have their nullability changed here.
            var required=new CheckBox{Content="必須（NULLを許可しない）",IsChecked=!column.Nullable,IsEnabled=!column.Computed&&!keys.Contains(column.Id)};
            // Index 0 means no default, 1 a fixed value, 2 an explicit NULL; a Default whose Kind
            // is "null" maps to 2, and any other kind maps to 1.
            var defaultMode=new ComboBox{ItemsSource=new[]{"既定値なし","固定値","NULL"},SelectedIndex=column.Default is null?0:column.Default.Kind=="null"?2:1,IsEnabled=!column.Computed};
            var defaultValue=new TextBox{Text=column.Default?.Raw??"",IsReadOnly=column.Computed};
            // Index 0 in each of these boxes is the logical-type standard entry, which is read
            // back as null.
            var my=Types(column,"MySQL",column.Physical?.MySQL);
            var pg=Types(column,"PostgreSQL",column.Physical?.PostgreSQL);
            var oracle=Types(column,"Oracle",column.Physical?.Oracle);
            // The CHAR/BYTE box appears only for text columns, but its selection is still written
            // into Physical for any column that has a non-standard storage type.
            var length=new ComboBox{ItemsSource=new[]{"CHAR","BYTE"},SelectedIndex=column.Physical?.OracleLength=="BYTE"?1:0,IsEnabled=!column.Computed};
            var flags=new ComboBox{ItemsSource=new[]{"01","YN"},SelectedIndex=column.FlagValues=="YN"?1:0,IsEnabled=!column.Computed&&column.Type=="flag"};
            var panel=new StackPanel{Spacing=8,Margin=new(12)};
            var remove=new CheckBox{Content="この列を削除する",IsEnabled=!column.Computed&&!keys.Contains(column.Id)};
            var typeName=column.Type switch{"text"=>"文字列","decimal"=>"数値","longtext"=>"長文","flag"=>"フラグ","date"=>"日付","datetime"=>"日時","json"=>"JSON",_=>column.Type};
            panel.Children.Add(new TextBlock{Text=$"型：{typeName}（{(column.Computed?"計算生成列・閲覧専用":"既存列の型は変更できません")}）"});
            void Line(string label,Control input){panel.Children.Add(new TextBlock{Text=label});panel.Children.Add(input);}
            Line("物理名（SQLで使う列名）",name);
            Line("論理名（画面に表示する名前・任意）",logicalName);
            if(column.Type is "text" or "decimal")Line("長さ／精度",size);
            if(column.Type=="decimal")Line("小数桁数",scale);
            panel.Children.Add(required);
            Line("固定既定値",defaultMode);panel.Children.Add(defaultValue);
            if(column.Type=="json")panel.Children.Add(new Expander{Header="詳細設定（JSONを格納するDB型）",Content=JsonStorageEditor(column.Id)});
            else
            {
                var advanced=new StackPanel{Spacing=8};
                foreach(var (label,box) in new[]{("MySQLの保存型",my),("PostgreSQLの保存型",pg),("Oracleの保存型",oracle)})
                {advanced.Children.Add(new TextBlock{Text=label});advanced.Children.Add(box);}
                if(column.Type=="text")
                {
                    advanced.Children.Add(new TextBlock{Text="Oracleの文字数／バイト数"});
                    advanced.Children.Add(length);
                }
                panel.Children.Add(new Expander{Header="詳細設定（DBの保存型）",Content=advanced});
            }
            if(column.Type=="flag")Line("チェック時／未チェック時の値",flags);
            // Sets the initial visibility here because the handler below only runs when the
            // selection changes.
            defaultValue.IsVisible=defaultMode.SelectedIndex==1;
            defaultMode.SelectionChanged+=(_,_)=>defaultValue.IsVisible=defaultMode.SelectedIndex==1;
            panel.Children.Add(remove);
            items.Add(new TabItem{Header=column.DisplayLabel,Content=new ScrollViewer{Content=panel}});
            // A removed column yields null, which the apply handler filters out. A computed column
            // keeps everything except its logical name. For decimal, the default kind becomes
            // "number". Physical is null only when all three boxes are on the standard entry; for
            // example, MySQL INT with the others standard gives ("INT", null, null, and the Oracle
            // length).
            controls.Add(()=>remove.IsChecked==true?null:column.Computed?column with{LogicalName=string.IsNullOrWhiteSpace(logicalName.Text)?null:logicalName.Text.Trim()}:column with
            {
                LogicalName=string.IsNullOrWhiteSpace(logicalName.Text)?null:logicalName.Text.Trim(),
                Name=name.Text??"",
                Size=(int)(size.Value??0),
                Scale=(int)(scale.Value??0),
                Nullable=required.IsChecked!=true,
                Default=defaultMode.SelectedIndex switch{0=>null,2=>new("null",null),_=>new(column.Type=="decimal"?"number":column.Type,defaultValue.Text??"")},
                Physical=my.SelectedIndex==0&&pg.SelectedIndex==0&&oracle.SelectedIndex==0?null:new(Selected(my),Selected(pg),Selected(oracle),length.SelectedItem?.ToString()??"CHAR"),
                FlagValues=flags.SelectedItem?.ToString()??"01"
            });
        }
        tabs.ItemsSource=items;
        var actions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=10};
        var error=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=Brush.Parse("#B42318")};
        var add=new Button{Content="列を追加"};add.Click+=(_,_)=>
        {
            // Starting sizes for text and decimal; ApplyType swaps between them as the type
            // changes.
            const int textDefault=100,numericDefault=10;
            try
            {
                // A random 32-hex-digit id keys the new column, its JSON editors and every row's
                // new cell.
                var id=Guid.NewGuid().ToString("N");
                var name=new TextBox{PlaceholderText="物理名（SQLで使う列名）"};
                var logicalName=new TextBox{Name="NewColumnLogicalName"+id,PlaceholderText="論理名（表示名・任意）"};
                var type=new ComboBox{ItemsSource=new[]{"text","decimal","longtext","date","datetime","flag","json"},SelectedIndex=0};
                var size=new NumericUpDown{Value=textDefault,Minimum=1,Maximum=100000000};
                var scale=new NumericUpDown{Value=0,Minimum=0,Maximum=38};
                var panel=new StackPanel{Spacing=8,Margin=new(12)};
                foreach(var line in new Control[]
                {
                    new TextBlock{Text="新しい列はNULL許可で追加します。値を入力した後に必須設定を変更できます。"},name,logicalName,type,size,scale
                })panel.Children.Add(line);
                // A JSON editor is built for each new column whatever its type, so switching the
                // type to json later still finds entries in jsonEditors at apply time.
                var json=new Expander{Header="詳細設定（JSONを格納するDB型）",Content=JsonStorageEditor(id)};panel.Children.Add(json);
                string? lastKind=null;
                decimal? textSize=textDefault,numericSize=numericDefault;
                // Remembers the size separately for text and decimal. For example, text set to
                // 200, then decimal, shows 10; switching back to text shows 200 again. Other types
                // keep the last value but hide the box.
                void ApplyType()
                {
                    var kind=type.SelectedItem?.ToString();
                    if(lastKind=="text")textSize=size.Value;
                    if(lastKind=="decimal")numericSize=size.Value;
                    if(kind=="text")size.Value=textSize;
                    if(kind=="decimal")size.Value=numericSize;
                    lastKind=kind;
                    size.IsVisible=kind is "text" or "decimal";
                    scale.IsVisible=kind=="decimal";json.IsVisible=kind=="json";
                }
                // Runs once right away so the initial layout matches the default "text" selection.
                type.SelectionChanged+=(_,_)=>ApplyType();ApplyType();
                items.Add(new TabItem{Header="新しい列",Content=panel});tabs.SelectedIndex=items.Count-1;
                // Scale is taken only for decimal and is otherwise 0; the other settings are fixed
                // constants, with flag values "01".
                controls.Add(()=>new(id,name.Text??"",type.SelectedItem?.ToString()??"text",(int)(size.Value??0),
                    type.SelectedItem?.ToString()=="decimal"?(int)(scale.Value??0):0,true,null,false,null,"01",
                    string.IsNullOrWhiteSpace(logicalName.Text)?null:logicalName.Text.Trim()));
                // Clears any message left by an earlier failed add.
                error.Text="";
            }
            catch(Exception ex){error.Text="列を追加できませんでした："+ex.Message;}
        };
        var applyButton=new Button{Name="ApplyColumns",Content="下書きへ反映"};applyButton.Click+=(_,_)=>
        {
            try
            {
                // Runs every reader, dropping the nulls produced by removed columns.
                var columns=controls.Select(f=>f()).OfType<Column>().ToArray();
                // Rebuilds each row's values to contain only the surviving columns: cells of
                // removed columns are dropped, and columns with no cell, such as new ones, get a
                // null Cell.
                var rows=data.Rows.Select(r=>r with{Values=columns.ToDictionary(c=>c.Id,c=>r.Values.GetValueOrDefault(c.Id)??new Cell("null",null))}).ToArray();
                // Every database gets an entry for each json-typed column; a box with no selection
                // throws, which the catch below reports without closing.
                var newStorage=Enum.GetValues<Db>().ToDictionary(db=>db,db=>columns.Where(c=>c.Type=="json")
                    .ToDictionary(c=>c.Id,c=>jsonEditors[c.Id][db].SelectedItem?.ToString()??throw new InvalidDataException("JSON保存型を選択してください。")));
                var snapshot=data with{Columns=columns,Rows=rows};
                // The callback runs before Close, so an exception it throws keeps the window open
                // and is shown as an error.
                apply(snapshot,newStorage);Close(snapshot);
            }
            catch(Exception ex){error.Text=UserNotifications.ErrorText(ex.Message);UserNotifications.Show(this,"入力を確認してください",error.Text,true);}
        };
        // Closes with no result and without calling the callback.
        var cancel=new Button{Content="取消"};cancel.Click+=(_,_)=>Close();
        actions.Children.Add(add);actions.Children.Add(applyButton);actions.Children.Add(cancel);actions.Children.Add(error);
        // The actions bar is docked to the bottom before the tabs are added, so the tabs, as the
        // last child, fill the remaining space.
        DockPanel.SetDock(actions,Dock.Bottom);root.Children.Add(actions);
        root.Children.Add(tabs);
        Content=root;

        // A local function, so it can be called from the loop above and from the add handler while
        // sharing storage and jsonEditors.
        Control JsonStorageEditor(string id)
        {
            var panel=new StackPanel{Spacing=8};
            var editors=new Dictionary<Db,ComboBox>();
            foreach(var db in Enum.GetValues<Db>())
            {
                // MySQL offers only json, PostgreSQL jsonb then json, and any other database clob
                // then varchar2; the first entry is the fallback.
                var types=db switch{Db.MySQL=>new[]{"json"},Db.PostgreSQL=>new[] { "jsonb","json"},_=>new[]{"clob","varchar2"}};
                var current=storage.GetValueOrDefault(db)?.GetValueOrDefault(id)??types[0];
                // A stored type that is not in the list gives index -1 and no selection, which
                // makes apply fail until the user picks one.
                var box=new ComboBox{Name="JsonStorage"+db+id,ItemsSource=types,SelectedIndex=Array.IndexOf(types,current)};
                editors[db]=box;
                panel.Children.Add(new TextBlock{Text=$"{db}のJSON保存型"});panel.Children.Add(box);
            }
            jsonEditors[id]=editors;
            return panel;
        }
    }
    /// <summary>
    /// Maps the standard entry at index 0, and also an empty selection, to null.
    /// </summary>
    static string? Selected(ComboBox box)=>box.SelectedIndex==0?null:box.SelectedItem?.ToString();
    /// <summary>
    /// Builds a storage-type box for one column and database, listing the types allowed for that
    /// logical type. The current value is matched without regard to case, and an unknown value
    /// leaves nothing selected. The box is disabled for computed and JSON columns.
    /// </summary>
    static ComboBox Types(Column column,string db,string? current)
    {
        var types=column.Type switch
        {
            "text" when db=="Oracle"=>new[]{"CHAR","VARCHAR2","NCHAR","NVARCHAR2"},
            "text"=>new[]{"CHAR","VARCHAR"},
            "decimal" when db=="Oracle"=>(string[])["NUMBER"],
            "decimal" when db=="MySQL"=>new[]{"DECIMAL","NUMERIC","TINYINT","SMALLINT","MEDIUMINT","INT","BIGINT"},
            "decimal"=>new[]{"DECIMAL","NUMERIC","SMALLINT","INTEGER","BIGINT"},
            "longtext" when db=="Oracle"=>new[]{"CLOB","NCLOB"},
            "longtext" when db=="MySQL"=>new[]{"TINYTEXT","TEXT","MEDIUMTEXT","LONGTEXT"},
            "longtext"=>new[]{"TEXT"},
            "date"=>new[]{"DATE"},
            "datetime" when db=="MySQL"=>new[]{"DATETIME","TIMESTAMP"},
            "datetime" when db=="Oracle"=>new[]{"DATE","TIMESTAMP"},
            "datetime"=>new[]{"TIMESTAMP"},
            "flag" when db=="Oracle"=>new[]{"NUMBER","CHAR"},
            "flag" when db=="MySQL"=>new[]{"BOOLEAN","TINYINT","CHAR"},
            "flag"=>new[]{"BOOLEAN","CHAR"},
            _=>Array.Empty<string>()
        };
        // Puts the standard entry first, so a null current value selects index 0 and Selected maps
        // it back to null.
        var values=new[]{"論理型の標準"}.Concat(types).ToArray();
        return new()
        {
            ItemsSource=values,
            SelectedIndex=current is null?0:Array.FindIndex(values,x=>x.Equals(current,StringComparison.OrdinalIgnoreCase)),
            IsEnabled=!column.Computed&&column.Type!="json"
        };
    }
}
