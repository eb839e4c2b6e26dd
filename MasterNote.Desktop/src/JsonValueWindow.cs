/*
 * Builds an Avalonia window that turns JSON text into a tree of editable controls and hands the
 * edited JSON back through the apply callback. The constructor parses the text into a mutable
 * draft node. Render rebuilds every control from that draft by calling Editor recursively. Each
 * value editor and each object-key box adds a closure to the shared capture list, and Capture runs
 * them all to copy on-screen text into the draft. Any structural change first calls Capture and
 * then Render, so pending edits survive the rebuild.
 */
using System; using System.IO; using System.Collections; using System.Collections.Generic; using System.Linq; using System.Text.Json.Nodes; using System.Text.Json;
using Avalonia.Controls; using Avalonia.Interactivity; using Avalonia.Layout; using Avalonia.Media; namespace MasterNote.Desktop;
public sealed class JsonValueWindow : Window {
 /// <summary>
 /// The capture list always matches the controls currently shown, because Render clears both
 /// together.
 /// </summary>
 private JsonNode? draft; readonly StackPanel fields = new() { Spacing = 10 }; readonly List<Action> capture = [];
 /// <summary>
 /// Empty or whitespace input starts as an empty object; malformed text makes JsonNode.Parse throw
 /// out of the constructor.
 /// </summary>
 public JsonValueWindow(string json, Action<string?> apply) { Title="JSONの項目を編集"; Width=1080; Height=720; MinWidth=800; MinHeight=500; WindowStartupLocation=WindowStartupLocation.CenterOwner; draft=string.IsNullOrWhiteSpace(json)?new JsonObject():JsonNode.Parse(json)!;
  var panel=new DockPanel{ Margin=new(20)}; var bar=new StackPanel{ Orientation=Orientation.Horizontal, Spacing=10, Margin=new(0,12,0,0)};
   // Capture throws on a duplicate or empty key or a non-numeric number, so the catch keeps the
   // window open and neither apply nor Close runs.
   var applyButton=new Button{ Name="ApplyJson", Content="反映"}; applyButton.Click += (_,_)=>{ try{Capture();apply(draft?.ToJsonString()??"null");Close();}catch(Exception ex){UserNotifications.Show(this,"入力を確認してください",ex.Message,true);} };
   // Passes null instead of any JSON text, unlike the JSON-null type choice, which serializes as
   // "null".
   var nullButton=new Button{ Content="SQLのNULLにする"}; nullButton.Click += (_,_)=>{ apply(null); Close(); }; var cancel=new Button{Content="取消"}; cancel.Click+=(_,_)=>Close();
   bar.Children.Add(applyButton); bar.Children.Add(nullButton); bar.Children.Add(cancel); DockPanel.SetDock(bar,Dock.Bottom); panel.Children.Add(bar);
  panel.Children.Add(new ScrollViewer{ Content=fields, HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Auto}); Content=panel; Render();
 }
 /// <summary>
 /// Gives the nesting level, with scalars at 0 and empty containers at 1; for example {"a":[1]}
 /// gives 1 + (1 + 0) = 2.
 /// </summary>
 private static int Depth(JsonNode n)=>n switch { JsonObject o=>1+(o.Select(p=>Depth(p.Value)).DefaultIfEmpty(0).Max()), JsonArray a=>1+(a.Select(Depth).DefaultIfEmpty(0).Max()), _=>0 };
 private void Capture(){ foreach(var f in capture) f(); }
 /// <summary>
 /// Widens the editor by 260 per nesting level with a floor of 920, so depth 3 gives 1180.
 /// </summary>
 private void Render(){ capture.Clear(); fields.Children.Clear(); fields.MinWidth=Math.Max(920,Depth(draft!)*260+400);
  fields.Children.Add(new TextBlock{Text="左に項目名、右に値を入力します。オブジェクトや配列は展開できます。",TextWrapping=TextWrapping.Wrap}); fields.Children.Add(Editor("JSON",draft!,n=>draft=n));
 }
 private Control Editor(string label,JsonNode node,Action<JsonNode> set){
  // The index follows the ComboBox order. A scalar whose serialized form starts with a quote is a
  // string, the literal true or false is a boolean, and anything else is a number.
  var panel=new StackPanel{Spacing=8,Margin=new(12,4)}; var kind=node switch{JsonObject=>4,JsonArray=>5,null=>3,_=>node.ToJsonString().StartsWith('"')?0:(node.ToJsonString()=="true"||node.ToJsonString()=="false"?2:1)};
  var type=new ComboBox{ Name="JsonKind", ItemsSource=new[]{"文字列","数値","真偽値","JSONのnull","オブジェクト","配列"},SelectedIndex=kind}; panel.Children.Add(type);
  // Replaces the node with a default of the chosen kind. Capture runs first so that Render does
  // not discard edits elsewhere.
  type.SelectionChanged += (_,_)=>{ try{Capture();set(type.SelectedIndex switch{0=>JsonValue.Create(""),1=>JsonValue.Create(0),2=>JsonValue.Create(false),3=>null,4=>new JsonObject(),_=>new JsonArray()});Render();}catch(Exception ex){UserNotifications.Show(this,"入力を確認してください",ex.Message,true);} };
  if(node is JsonObject obj){ var head=new Grid{ColumnDefinitions=new("180,*"),Margin=new(0,8)}; head.Children.Add(new TextBlock{Text="項目名",FontWeight=FontWeight.Bold}); var valueHead=new TextBlock{Text="値",FontWeight=FontWeight.Bold}; Grid.SetColumn(valueHead,1); head.Children.Add(valueHead); panel.Children.Add(head);
   // childCapture marks where this row's closures begin in the list. The set lambda captures key,
   // which the rename closure updates.
   foreach(var item in obj.ToArray()){ var key=item.Key; var name=new TextBox{Text=key,PlaceholderText="項目名",VerticalAlignment=VerticalAlignment.Top}; var row=new Grid{ColumnDefinitions=new("180,*,Auto")}; name.Margin=new(0,0,8,0); row.Children.Add(name); var childCapture=capture.Count; var child=Editor(key,item.Value!,value=>obj[key]=value); Grid.SetColumn(child,1); row.Children.Add(child);
    // The child's closure is registered earlier, so it writes under the old key before this
    // closure moves the value. Only then is key updated to the new name.
    capture.Add(()=>{var next=name.Text??""; if(next==key)return;if(next.Length==0||obj.ContainsKey(next))throw new InvalidDataException("項目名は空欄・重複にできません。");var value=obj[key];obj.Remove(key);obj[next]=value;key=next;});
    // Deleting removes the row's closures and controls without calling Render. As a result,
    // Capture never writes to the removed key.
    var rowCapture=capture.Skip(childCapture).ToArray(); var remove=new Button{Content="削除",VerticalAlignment=VerticalAlignment.Top,Margin=new(8,0,0,0)}; remove.Click+=(_,_)=>{obj.Remove(key);foreach(var f in rowCapture)capture.Remove(f);panel.Children.Remove(row);};
    Grid.SetColumn(remove,2);row.Children.Add(remove);panel.Children.Add(row); }
   // Picks the first free name among item, item1, item2 and so on, and gives it an empty-string
   // value.
   var add=new Button{ Content="項目を追加"}; add.Click += (_,_)=>{try{Capture();var name="item";for(var i=1;obj.ContainsKey(name);i++)name="item"+i;obj[name]="";Render();}catch(Exception ex){UserNotifications.Show(this,"入力を確認してください",ex.Message,true);}};panel.Children.Add(add); }
  else if(node is JsonArray array){ var positions=Enumerable.Range(0,array.Count).Select(i=>new[]{i}).ToArray();
   // Each one-slot array is shared with that element's closures, so its index can shift after a
   // deletion without a rebuild.
   for(var i=0;i<array.Count;i++){ var index=positions[i]; var row=new Grid{ColumnDefinitions=new("90,*")}; row.Children.Add(new TextBlock{Text="要素 "+(i+1),VerticalAlignment=VerticalAlignment.Center}); var childCapture=capture.Count; var child=Editor("要素 "+(i+1),array[i]!,value=>array[index[0]]=value); Grid.SetColumn(child,1); row.Children.Add(child); panel.Children.Add(row); var rowCapture=capture.Skip(childCapture).ToArray();
    // Shifts every later index down by one. For example, deleting index 0 of three elements makes
    // the old index 2 write to 1.
    var remove=new Button{Content="この要素を削除"}; remove.Click+=(_,_)=>{ var deleted=index[0]; array.RemoveAt(deleted); foreach(var p in positions)if(p[0]>deleted)p[0]--; foreach(var f in rowCapture)capture.Remove(f); panel.Children.Remove(row); panel.Children.Remove(remove);
     // Renumbers labels by each row's position among the Grid children.
     foreach(var grid in panel.Children.OfType<Grid>()) if(grid.Children[0] is TextBlock t) t.Text="要素 "+(panel.Children.OfType<Grid>().ToList().IndexOf(grid)+1); }; panel.Children.Add(remove);}
   var add=new Button{Content="要素を追加"}; add.Click+=(_,_)=>{try{Capture();array.Add("");Render();}catch(Exception ex){UserNotifications.Show(this,"入力を確認してください",ex.Message,true);}};panel.Children.Add(add); }
  else if(kind==2){var box=new CheckBox{Content="true",IsChecked=node.GetValue<bool>()};panel.Children.Add(box);capture.Add(()=>set(JsonValue.Create(box.IsChecked==true)!));}
  else if(kind!=3){var input=new TextBox{ Name="JsonItemValue",Text=kind==0?node.GetValue<string>():node.ToJsonString(),AcceptsReturn=kind==0,TextWrapping=Avalonia.Media.TextWrapping.Wrap};panel.Children.Add(input);capture.Add(()=>{if(kind==0)set(JsonValue.Create(input.Text??"")!);else{var parsed=JsonNode.Parse(input.Text??"")!;if(parsed is not JsonValue||parsed.ToJsonString().StartsWith('"')||parsed.ToJsonString()=="true"||parsed.ToJsonString()=="false")throw new InvalidDataException("数値を入力してください。");set(parsed);}});}
  // Scalars put the type box and value control side by side; JSON null has only the type box.
  if(node is not JsonObject and not JsonArray){ var inline=new Grid{ColumnDefinitions=new("100,*"),MinWidth=280};var controls=panel.Children.ToArray();panel.Children.Clear();for(var i=0;i<controls.Length;i++){Grid.SetColumn(controls[i],i==0?0:1);controls[i].Margin=new(i==0?0:8,0,0,0);inline.Children.Add(controls[i]);}type.HorizontalAlignment=HorizontalAlignment.Stretch;return inline;}
  // Objects and arrays are wrapped in an expanded Expander headed by the label.
  return new Expander{Header=label,Content=panel,IsExpanded=true,HorizontalAlignment=HorizontalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Stretch};
 }
}
