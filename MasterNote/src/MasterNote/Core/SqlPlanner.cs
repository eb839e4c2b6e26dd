using System.Text;
namespace MasterNote.Core;
public static class SqlPlanner{static string DefaultLiteral(MasterNoteSqlSpike.Db db,MasterNoteSchemaSpike.Column column,IReadOnlyDictionary<string,string> storage){var d=column.Default??throw new InvalidDataException("固定既定値がありません");var v=MasterNoteIntegrationSpike.JsonSql.Literal(db,column,d,storage);if(db==MasterNoteSqlSpike.Db.MySQL&&d.Kind!="null"&&column.Type=="longtext")return "CONCAT("+v+", '')";if(db==MasterNoteSqlSpike.Db.MySQL&&d.Kind!="null"&&column.Type is "date" or "datetime")return MasterNoteSqlSpike.Sql.Text(db,d.Raw.Replace('T',' '));return v;}
/// <summary>
/// Rejects changes to the master ID, table, keys, numbering setting, any computed column's
/// definition, and any added computed column. PhysicalOnly strips logical names, so a rename of a
/// logical name alone never counts as a change.
/// </summary>
public static SqlPlan Generate(Master before,Master after,MasterNoteSqlSpike.Db db){static Master PhysicalOnly(Master master)=>master with{Data=master.Data with{Columns=master.Data.Columns.Select(column=>column with{LogicalName=null}).ToArray()}};static MasterNoteIntegrationSpike.Snapshot Writable(MasterNoteIntegrationSpike.Snapshot data)=>data with{Columns=data.Columns.Where(column=>!column.Computed).ToArray(),Rows=data.Rows.Select(row=>row with{Values=row.Values.Where(cell=>data.Columns.Any(column=>column.Id==cell.Key&&!column.Computed)).ToDictionary(k=>k.Key,k=>k.Value)}).ToArray()};Workspace.ValidateData(before,before.Data);Workspace.ValidateData(after,after.Data);if(before.Id!=after.Id||before.Table!=after.Table||!before.Keys.SequenceEqual(after.Keys)||Workspace.Token(before.Generated)!=Workspace.Token(after.Generated))throw new InvalidDataException("主キー・採番・マスタ設定変更は対象外");foreach(var c in before.Data.Columns.Where(c=>c.Computed)){var match=after.Data.Columns.SingleOrDefault(x=>x.Id==c.Id);if(!c.SamePhysicalDefinition(match))throw new InvalidDataException("既存計算生成列の定義変更は対象外");}if(after.Data.Columns.Any(c=>c.Computed&&!before.Data.Columns.Any(b=>b.Id==c.Id&&b.Computed)))throw new InvalidDataException("計算生成列の追加は対象外");
// When only logical names differ, the plan comes back with all three scripts empty, and Export
// then writes no SQL file for it.
if(Workspace.Token(PhysicalOnly(before))==Workspace.Token(PhysicalOnly(after)))return new(after.Id,"","","");
// For the same column ID, the after mapping overrides the before mapping.
var storage=new Dictionary<string,string>(before.JsonStorage.GetValueOrDefault(db)??[]);foreach(var p in after.JsonStorage.GetValueOrDefault(db)??[])storage[p.Key]=p.Value;
// A column that already had a JSON storage type for this database must keep it. Columns new to
// JSON may take the merged mapping.
foreach(var c in before.Data.Columns.Concat(after.Data.Columns).Where(c=>c.Type=="json")){MasterNoteIntegrationSpike.JsonSql.Type(db,c,storage);string? prev=before.JsonStorage.GetValueOrDefault(db)?.GetValueOrDefault(c.Id);if(prev is not null&&prev!=storage.GetValueOrDefault(c.Id))throw new InvalidDataException("JSON物理保存型変更は対象外");}
// Rows whose numbered column is null in after are left out of the staged diff and inserted later
// without that column, so the database assigns their IDs. The source must hold no unnumbered rows,
// and an existing row ID may not become unnumbered.
var placeholders=after.Generated is null?Array.Empty<MasterNoteDiffSpike.Row>():after.Data.Rows.Where(r=>r.Values[after.Generated.ColumnId].Kind=="null").ToArray();if(before.Generated is not null&&before.Data.Rows.Any(r=>r.Values[before.Generated.ColumnId].Kind=="null"))throw new InvalidDataException("生成元に採番待ちがあります。反映後CSVでIDを照合してください");if(placeholders.Any(r=>before.Data.Rows.Any(b=>b.Id==r.Id)))throw new InvalidDataException("既存行を採番待ちへ変更できません");var numbered=after.Data with{Rows=after.Data.Rows.Except(placeholders).ToArray()};MasterNoteIntegrationSpike.StagedOutput st;try{
st=MasterNoteIntegrationSpike.StagedSql.Generate(db,Writable(before.Data),Writable(numbered),after.Keys,storage);}catch(InvalidDataException e){throw new InvalidDataException($"テーブル『{after.Table}』："+e.Message,e);}
// Default changes are added to the before-data DDL. MySQL needs the default value in parentheses.
// Oracle resets a default with DEFAULT NULL instead of DROP DEFAULT.
var alters=new List<string>();foreach(var c in after.Data.Columns.Where(c=>!c.Computed)){var old=Workspace.Token(before.Data.Columns.SingleOrDefault(x=>x.Id==c.Id)?.Default);if(old!=Workspace.Token(c.Default)){string value=c.Default is null?"NULL":DefaultLiteral(db,c,storage),table=MasterNoteSqlSpike.Sql.Id(db,"mn_sql_spike"),col=MasterNoteSqlSpike.Sql.Id(db,c.Name);alters.Add(db switch{MasterNoteSqlSpike.Db.Oracle=>$"ALTER TABLE {table} MODIFY ({col} DEFAULT {value});",_=>c.Default is null?$"ALTER TABLE {table} ALTER COLUMN {col} DROP DEFAULT;":$"ALTER TABLE {table} ALTER COLUMN {col} SET DEFAULT {(db==MasterNoteSqlSpike.Db.MySQL?"("+value+")":value)};"});}}
// Statements target the quoted mn_sql_spike name, and Real later swaps it for the real table name.
// Inserts for unnumbered rows list every column except computed ones and the numbered one.
var dml=new List<string>();if(st.Dml.Length>0)dml.Add(st.Dml);string Real(string sql)=>sql.Replace(MasterNoteSqlSpike.Sql.Id(db,"mn_sql_spike"),MasterNoteSqlSpike.Sql.Id(db,after.Table),StringComparison.Ordinal);foreach(var r in placeholders){var insertColumns=after.Data.Columns.Where(c=>!c.Computed&&!(c.Id==after.Generated!.ColumnId)).ToArray();dml.Add($"INSERT INTO {MasterNoteSqlSpike.Sql.Id(db,"mn_sql_spike")} ({string.Join(",",insertColumns.Select(c=>MasterNoteSqlSpike.Sql.Id(db,c.Name)))}) VALUES ({string.Join(",",insertColumns.Select(c=>MasterNoteIntegrationSpike.JsonSql.Literal(db,c,r.Values[c.Id],storage)))});");}
return new(after.Id,Real(st.BeforeDdl+(alters.Count==0?"":"\n"+string.Join('\n',alters))),Real(MasterNoteIntegrationSpike.DmlTransaction.Script(db,string.Join('\n',dml))),Real(st.AfterDdl));}
public static void Export(string directory,SqlPlan[] plans){
if(Directory.Exists(directory)||File.Exists(directory))throw new IOException("既存出力先");
// Files are built in a sibling temp folder and moved into place only once complete. A failed run
// therefore leaves no partial output folder.
string temp=directory+"."+Guid.NewGuid().ToString("N")+".tmp";
try{Directory.CreateDirectory(temp);
for(int i=0;i<plans.Length;i++){var p=plans[i];string n=$"{i+1:000}";if(!string.IsNullOrWhiteSpace(p.BeforeDdl))File.WriteAllText(Path.Combine(temp,n+"_01_before_ddl.sql"),p.BeforeDdl+"\n");if(!string.IsNullOrWhiteSpace(p.Dml))File.WriteAllText(Path.Combine(temp,n+"_02_dml.sql"),p.Dml+"\n");if(!string.IsNullOrWhiteSpace(p.AfterDdl))File.WriteAllText(Path.Combine(temp,n+"_03_after_ddl.sql"),p.AfterDdl+"\n");}
// The file list is sorted by name, so each master's files appear in 01, 02, 03 order.
File.WriteAllText(Path.Combine(temp,"manifest.json"),System.Text.Json.JsonSerializer.Serialize(plans.Select((p,i)=>new{No=i+1,MasterId=p.MasterId,Files=Directory.GetFiles(temp,$"{i+1:000}_*.sql").Select(Path.GetFileName).OrderBy(n=>n).ToArray()}).ToArray()));
var note=new StringBuilder("Master Note / SQL出力の案内\n\nこのフォルダーはSQLの出力結果です。アプリはDBに接続・実行していません。\n\nファイル名の先頭3桁は対象マスタの番号です。同じ番号のファイルを01→02→03の順で確認・実行します。\n01_before_ddl.sql：データ変更前の列定義変更（列追加・容量拡張など）\n02_dml.sql：データの追加・更新・削除（全量作成出力では初期データ）\n03_after_ddl.sql：データ変更後の列定義変更（容量縮小・必須化など）\n変更のない工程のSQLファイルは作成しません。出力されたファイルだけを01→02→03の順に確認してください。\nmanifest.json：番号と内部マスタIDの対応表。SQLではなく、実行不要です。\n\n対象マスタと出力内容\n");for(int i=0;i<plans.Length;i++){var p=plans[i];note.AppendLine($"{i+1:000} / マスタID：{p.MasterId}");note.AppendLine($"  01 列定義（前）：{(string.IsNullOrWhiteSpace(p.BeforeDdl)?"変更なし（ファイルなし）":"SQLあり")} / 02 データ：{(string.IsNullOrWhiteSpace(p.Dml)?"変更なし（ファイルなし）":"SQLあり")} / 03 列定義（後）：{(string.IsNullOrWhiteSpace(p.AfterDdl)?"変更なし（ファイルなし）":"SQLあり")}");}File.WriteAllText(Path.Combine(temp,"はじめに_出力ファイルの説明.txt"),note.ToString());
// After a successful move the temp folder no longer exists, so this only removes leftovers from a
// failure.
Directory.Move(temp,directory);}finally{if(Directory.Exists(temp))Directory.Delete(temp,true);}}
/// <summary>
/// Full is create-and-load only. Computed columns are rejected because no creation expression is
/// available.
/// </summary>
public static SqlPlan Full(Master master,MasterNoteSqlSpike.Db db){Workspace.ValidateData(master,master.Data);if(master.Data.Columns.Any(c=>c.Computed))throw new InvalidDataException("計算生成列の作成式がないため新規作成用DDLは生成できません。既存テーブルへの差分出力を使用してください");var storage=master.JsonStorage.GetValueOrDefault(db)??new();string T(string name)=>MasterNoteSqlSpike.Sql.Id(db,name);if(master.Keys.Any(k=>{var t=master.Data.Columns.Single(c=>c.Id==k).Type;return t is "json" or "longtext";}))throw new InvalidDataException("JSON/長文主キーはSQL対象外");
// The identity starts one past the largest existing ID, and never below 1. For example, IDs 5 and
// 12 give 13. With Size 2 and a maximum of 99, the start would be 100, which has 3 digits, so it
// throws.
long identityStart=1;var generated=master.Generated;if(generated is not null){var gc=master.Data.Columns.Single(c=>c.Id==generated.ColumnId);if(gc.Size>18)throw new InvalidDataException("BIGINT採番範囲外");decimal max=master.Data.Rows.Where(r=>r.Values[generated.ColumnId].Kind!="null").Select(r=>decimal.Parse(r.Values[generated.ColumnId].Raw,System.Globalization.CultureInfo.InvariantCulture)).DefaultIfEmpty(0).Max();identityStart=Math.Max(1,checked((long)max+1));if(identityStart.ToString(System.Globalization.CultureInfo.InvariantCulture).Length>gc.Size)throw new InvalidDataException("既存IDの後に採番できる範囲がありません");}
// Decimal precision is capped per engine: Oracle 38, MySQL 65, otherwise 1000. For MySQL with
// numbering, the trailing semicolon is replaced by an AUTO_INCREMENT table option.
string ddl=$"CREATE TABLE {T(master.Table)} ({string.Join(",",master.Data.Columns.Select(c=>{string dt=MasterNoteIntegrationSpike.JsonSql.Type(db,c,storage);
if(c.Type=="decimal"){int limit=db==MasterNoteSqlSpike.Db.Oracle?38:db==MasterNoteSqlSpike.Db.MySQL?65:1000;if(c.Size>limit)throw new InvalidDataException($"テーブル『{master.Table}』／列『{c.Name}』：数値精度が{db}の上限を超えています。設定：{c.Size}桁／上限：{limit}桁。列設定で精度を変更してください。");}
if(c.Type=="decimal"&&db==MasterNoteSqlSpike.Db.MySQL&&c.Scale>30)throw new InvalidDataException("小数桁上限超過");
if(master.Generated?.ColumnId==c.Id){if(c.Size>18)throw new InvalidDataException("BIGINT採番範囲外");
dt=db switch{MasterNoteSqlSpike.Db.MySQL=>"BIGINT AUTO_INCREMENT",MasterNoteSqlSpike.Db.PostgreSQL=>$"BIGINT GENERATED BY DEFAULT AS IDENTITY (START WITH {identityStart})",_=>$"NUMBER({c.Size}) GENERATED BY DEFAULT AS IDENTITY (START WITH {identityStart})"};}
string def=c.Default is null?"":" DEFAULT "+DefaultLiteral(db,c,storage);if(c.Default is not null&&db==MasterNoteSqlSpike.Db.MySQL)def=" DEFAULT ("+DefaultLiteral(db,c,storage)+")";return T(c.Name)+" "+dt+def+(c.Nullable?"":" NOT NULL");}))}, PRIMARY KEY ({string.Join(",",master.Keys.Select(k=>T(master.Data.Columns.Single(c=>c.Id==k).Name)))}));";if(db==MasterNoteSqlSpike.Db.MySQL&&master.Generated is not null)ddl=ddl[..^1]+$" AUTO_INCREMENT={identityStart};";
// A null numbered value is left out so the database generates it. Given IDs are inserted as they
// are, which GENERATED BY DEFAULT allows.
var rows=new List<string>();foreach(var r in master.Data.Rows){var insertColumns=master.Data.Columns.Where(c=>master.Generated?.ColumnId!=c.Id||r.Values[c.Id].Kind!="null").ToArray();rows.Add($"INSERT INTO {T(master.Table)} ({string.Join(",",insertColumns.Select(c=>T(c.Name)))}) VALUES ({string.Join(",",insertColumns.Select(c=>MasterNoteIntegrationSpike.JsonSql.Literal(db,c,r.Values[c.Id],storage)))});");}
return new(master.Id,ddl,MasterNoteIntegrationSpike.DmlTransaction.Script(db,string.Join('\n',rows)),"");}}
