/*
 * Builds the window's modal prompts, records apply results as notes, and exports full or
 * per-revision SQL to paths supplied by the catalog. It also routes explorer, case and master
 * selection changes, handles window closing and reports auto-save status. Prompt and the revision
 * picker each build a throwaway dialog that returns its value on button press, so callers treat
 * null as cancellation and stop. FullSql and RevisionSql call RequireClean before exporting.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MasterNote.Core;
using MasterNoteDiffSpike;
using MasterNoteLicenseProbe;
using MasterNoteSchemaSpike;
using MasterNoteSqlSpike;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace MasterNote.Desktop;
public sealed partial class MainWindow : Window
{
/// <summary>
/// Returns the text box content when the button is pressed, or null if the dialog is closed any
/// other way; the owner defaults to this window.
/// </summary>
async Task<string?> Prompt(string title,string explanation,string initial="",Window? owner=null)
{var dialog=new Window{Title=title,Width=600,Height=260};
var box=new StackPanel{Margin=new(16),Spacing=12};
box.Children.Add(new TextBlock{Text=explanation,TextWrapping=TextWrapping.Wrap});
var value=new TextBox{Text=initial};
box.Children.Add(value);
var ok=new Button{Content="決定"};
ok.Click+=(_,_)=>dialog.Close(value.Text);
box.Children.Add(ok);
dialog.Content=box;
return await dialog.ShowDialog<string?>(owner??this);}
async Task Note(bool failed,Revision? revision=null,Window? owner=null)
{if(revision is null)RequireClean();
var author=await Prompt("記録者","記録者名を入力してください。","",owner);
if(author is null)return;
var text=await Prompt("反映結果の記録","成功・失敗の結果や確認した内容を記録してください。アプリがDB状態を確認する機能ではありません。","",owner);
if(text is null)return;
// The note carries the current case id only when no revision is given, otherwise only the revision
// id.
workspace.AddNote(failed?"apply-failed":"applied",author,text,revision is null?Case?.Id:null,revision?.Id);
unsaved=true;status.Text="反映結果を記録しました。";}
async Task FullSql()
{RequireClean();
await Task.CompletedTask;
var path=catalog.NewOutput(currentSystem!,"正式マスタ",Database+"_構築SQL");
workspace.ExportFull(Database,path);
status.Text="全量作成SQLを出力しました："+path;}
async Task RevisionSql()
{RequireClean();
// An empty history is an error rather than an empty picker.
var revisions=workspace.Read().History;if(revisions.Length==0)throw new InvalidDataException("出力できる履歴がありません。履歴の利用はチーム版です。");
var dialog=new Window{Title="SQLを出力する確定履歴",Width=650,Height=240};
// Preselects the newest entry, e.g. three revisions give index 2.
var picker=new ComboBox{ItemsSource=revisions.Select(r=>r.CaseName+" / "+r.Id).ToArray(),SelectedIndex=revisions.Length-1};
var box=new StackPanel{Margin=new(16),Spacing=12};
box.Children.Add(picker);
var ok=new Button{Content="この履歴を出力"};
ok.Click+=(_,_)=>dialog.Close(picker.SelectedIndex);
box.Children.Add(ok);
dialog.Content=box;
// Closing the picker without the button yields null and exports nothing.
var selected=await dialog.ShowDialog<int?>(this);if(selected is null)return;
await ExportHistory(revisions[selected.Value]);}
async Task ExportHistory(Revision revision)
{try{var path=catalog.NewOutput(currentSystem!,revision.CaseName??"",Database+"_履歴SQL");
workspace.ExportRevision(revision.Id,Database,path);
status.Text="履歴のSQLを出力しました："+path;}catch(Exception ex){Error(ex);}}
string OutputFile(string subject,string role,string name)
{var folder=catalog.NewOutput(currentSystem!,subject,role);
// Creates the folder before combining, so the returned file path always has an existing parent.
Directory.CreateDirectory(folder);
return Path.Combine(folder,name);}
void ExplorerSelectionChanged(object? s,SelectionChangedEventArgs e)
{if(rebuildingExplorer)return;
// Explorer items tag a tuple of case index and optional master id; other items are ignored.
if(explorer.SelectedItem is not TreeViewItem{Tag:ValueTuple<int,string?>{} choice})return;
cases.SelectedIndex=choice.Item1;
// If the case list rejected the index, the master lookup is skipped.
if(cases.SelectedIndex!=choice.Item1)return;
if(choice.Item2 is {} masterId)
masters.SelectedIndex=Array.FindIndex(masterChoices,m=>m.Id==masterId);}
void MasterSelectionChanged(object? s,SelectionChangedEventArgs e)=>SwitchSelection();
void CaseSelectionChanged(object? s,SelectionChangedEventArgs e)=>SwitchSelection();
void WindowClosing(object? sender,WindowClosingEventArgs e)
{if(isProcessing){e.Cancel=true;return;}
// In the free edition with no saved system, closing with pending changes is cancelled until the
// user confirms, and the confirmation is only opened once.
if(workspace.Edition==Edition.Free&&currentSystem is null&&(dirty||unsaved)){if(freeCloseConfirmed)return;e.Cancel=true;if(!freeClosePrompt)ConfirmFreeClose();return;}
// Any failure while saving cancels the close and reports the error.
try{if(currentSystem is not null){if(dirty)Apply();if(unsaved)WriteManagement(catalog.ManagementPath(currentSystem));RememberSelection();}else if(dirty||unsaved)throw new InvalidDataException("未保存の変更があります。先にシステムとして保存してください。");}catch(Exception ex){e.Cancel=true;Error(ex);}}
void SaveTimerTick(object? sender,EventArgs e)
{if(autoSave is null)return;
// Status text is only changed when no unsaved edits remain.
if(autoSave.IsCurrentSaved){unsaved=false;if(!dirty)status.Text="自動保存済み："+file;}else if(autoSave.LastResult is SaveResult.PermissionDenied or SaveResult.Failed)status.Text="自動保存を停止しています："+autoSave.Error;}
async void WindowClosed(object? sender,EventArgs e)=>await StopAutoSave();
async void SystemSelectionChanged(object? sender,SelectionChangedEventArgs e)=>await SwitchSystem();
bool IsSelected(RegisteredSystem x)=>x.Id==catalog.Navigation().LastSystemId;
/// <summary>
/// Produces "label=value" pairs joined by " / ", falling back to the value's Kind when Raw is null.
/// </summary>
internal static string HistoryLabel(Master master,MasterNoteDiffSpike.Row? row)=>row is null?"なし":string.Join(" / ",master.Data.Columns.Select(c=>c.DisplayLabel+"="+(row.Values[c.Id].Raw??row.Values[c.Id].Kind)));
}
