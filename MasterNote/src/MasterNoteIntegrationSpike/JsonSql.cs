/*
 * Turns two snapshots of a table's columns and rows into SQL text for Oracle, MySQL or PostgreSQL:
 * a DDL script of column drops, renames and additions, and a DML script of deletes, inserts and
 * updates. Generate checks both snapshots, types every column through Type, diffs the rows by key
 * and renders each value through Literal. Long text is split into pieces of at most 900 UTF-8
 * bytes, joined by the dialect's concatenation. JSON columns need a storage choice per column id
 * in the storage map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MasterNoteIntegrationSpike;
public static class JsonSql {
 /// <summary>
 /// A non-null PhysicalSql.Type result wins over every rule here. JSON is accepted only as Oracle
 /// CLOB, Oracle VARCHAR2 up to 1000 characters, MySQL JSON or PostgreSQL JSON/JSONB. For example,
 /// Oracle "varchar2" with Size 2000 throws.
 /// </summary>
 public static string Type(MasterNoteSqlSpike.Db db,MasterNoteSchemaSpike.Column c,IReadOnlyDictionary<string,string> storage){var p=PhysicalSql.Type(db,c);if(p is not null)return p;if(c.Type=="date")return"DATE";if(c.Type=="datetime")return db==MasterNoteSqlSpike.Db.Oracle?"TIMESTAMP(9)":db==MasterNoteSqlSpike.Db.MySQL?"DATETIME(6)":"TIMESTAMP(6)";if(c.Type=="flag")return c.FlagValues=="YN"?"CHAR(1)":db==MasterNoteSqlSpike.Db.Oracle?"NUMBER(1)":db==MasterNoteSqlSpike.Db.PostgreSQL?"BOOLEAN":"TINYINT";if(c.Type=="longtext")return db==MasterNoteSqlSpike.Db.Oracle?"CLOB":db==MasterNoteSqlSpike.Db.PostgreSQL?"TEXT":"LONGTEXT";if(c.Type!="json"){return c.Type=="decimal"?$"{(db==MasterNoteSqlSpike.Db.Oracle?"NUMBER":"DECIMAL")}({c.Size},{c.Scale})":db==MasterNoteSqlSpike.Db.Oracle?$"VARCHAR2({c.Size} CHAR)":$"VARCHAR({c.Size})";}if(!storage.TryGetValue(c.Id,out var s))throw new InvalidDataException("JSON保存型を明示してください");return db switch{
MasterNoteSqlSpike.Db.Oracle when s=="clob"=>"CLOB",
MasterNoteSqlSpike.Db.Oracle when s=="varchar2"&&c.Size<=1000=>$"VARCHAR2({c.Size} CHAR)",
MasterNoteSqlSpike.Db.MySQL when s=="json"=>"JSON",MasterNoteSqlSpike.Db.PostgreSQL when s=="jsonb"=>"JSONB",MasterNoteSqlSpike.Db.PostgreSQL when s=="json"=>"JSON",_=>throw new InvalidDataException("JSON保存型はDBと不一致・未検証範囲")};
}
 /// <summary>
 /// A "default" cell yields DEFAULT only when the column has a Default. Oracle VARCHAR2 JSON length
 /// is counted in runes, matching the CHAR-sized column, so a surrogate pair counts once.
 /// </summary>
 public static string Literal(MasterNoteSqlSpike.Db db,MasterNoteSchemaSpike.Column c,MasterNoteDiffSpike.Cell value,IReadOnlyDictionary<string,string> storage){PhysicalSql.ValidateValue(db,c,value);if(value.Kind=="default"){if(c.Default is null)throw new InvalidDataException("固定既定値指定が必要です");return"DEFAULT";}if(value.Kind=="null")return"NULL";if(c.Type=="json"&&db==MasterNoteSqlSpike.Db.Oracle&&storage.GetValueOrDefault(c.Id)=="varchar2"&&value.Raw.EnumerateRunes().Count()>c.Size)throw new InvalidDataException($"列『{c.DisplayLabel}』：JSONがOracle VARCHAR2の保存容量（{c.Size}文字）を超えています。CLOBへの保存を検討してください。");if(c.Type=="longtext"&&value.Raw=="")return MasterNoteSqlSpike.Sql.Text(db,"");
// Date, datetime and flag values are checked by a one-column schema comparison against themselves.
// Any stop messages become the thrown error.
if(c.Type=="date"||c.Type=="datetime"||c.Type=="flag"){var canon=MasterNoteSchemaSpike.Schema.Compare([c],[c],[new Dictionary<string,string>{[c.Id]=value.Raw}]);if(canon.Stops.Count>0)throw new InvalidDataException(string.Join(" / ",canon.Stops));}
// For Oracle columns whose physical type is DATE, the fraction is dropped only if all its digits
// are zero: ".000" passes and ".500" throws. Other databases reject more than six fractional
// digits rather than round. Flags are quoted for YN or physical CHAR, become TRUE/FALSE on
// PostgreSQL, and stay bare digits elsewhere.
if(c.Type=="date")return$"DATE '{value.Raw}'";if(c.Type=="datetime"){if(db==MasterNoteSqlSpike.Db.Oracle&&PhysicalSql.Name(db,c)?.ToUpperInvariant()=="DATE"){var dp=value.Raw.Split('.');if(dp.Length>1&&dp[1].Any(ch=>ch!='0'))throw new InvalidDataException("Oracle DATEには小数秒を保存できません");return$"TO_DATE('{dp[0].Replace('T',' ')}','YYYY-MM-DD HH24:MI:SS')";}if(db!=MasterNoteSqlSpike.Db.Oracle&&value.Raw.Split('.').Last().Length>6&&value.Raw.Contains('.'))throw new InvalidDataException("対象DBの小数秒上限6桁を超過（丸め不可）");return$"TIMESTAMP '{value.Raw.Replace('T',' ')}'";}if(c.Type=="flag")return(c.FlagValues=="YN"||PhysicalSql.Name(db,c)?.ToUpperInvariant()=="CHAR")?MasterNoteSqlSpike.Sql.Text(db,value.Raw):db==MasterNoteSqlSpike.Db.PostgreSQL?(value.Raw=="1"?"TRUE":"FALSE"):value.Raw;if(c.Type!="json"&&c.Type!="longtext")return value.Kind=="number"?MasterNoteSqlSpike.Sql.Number(value.Raw):TextLiteral(db,value.Raw);
// Only json and longtext reach here, and calling Type again makes bad storage throw. Pieces break
// at rune boundaries, so 2000 ASCII characters become 900, 900 and 200. Oracle VARCHAR2 JSON uses
// one whole literal, and other Oracle columns wrap each piece in TO_CLOB or TO_NCLOB. JSON is CAST
// to JSON on MySQL and to the storage name on PostgreSQL.
Type(db,c,storage);MasterNoteDiffSpike.Diff.Signature(value);var parts=new List<string>();var bytes=new StringBuilder();var size=0;foreach(System.Text.Rune r in value.Raw.EnumerateRunes()){if(size+r.Utf8SequenceLength>900){parts.Add(MasterNoteSqlSpike.Sql.Text(db,bytes.ToString()));bytes.Clear();size=0;}bytes.Append(r.ToString());size+=r.Utf8SequenceLength;}if(bytes.Length>0)parts.Add(MasterNoteSqlSpike.Sql.Text(db,bytes.ToString()));if(db==MasterNoteSqlSpike.Db.Oracle&&c.Type=="json"&&storage[c.Id]=="varchar2")return MasterNoteSqlSpike.Sql.Text(db,value.Raw);if(db==MasterNoteSqlSpike.Db.Oracle)return"("+string.Join("\n || ",parts.Select(s=>(PhysicalSql.Name(db,c)?.ToUpperInvariant()=="NCLOB"?"TO_NCLOB(":"TO_CLOB(")+s+")"))+")";string joined=db==MasterNoteSqlSpike.Db.MySQL?(parts.Count==1?parts[0]:"CONCAT("+string.Join(",",parts)+")"):"("+string.Join(" || ",parts)+")";return c.Type=="longtext"?(parts.Count==0?MasterNoteSqlSpike.Sql.Text(db,""):joined):$"CAST({joined} AS {(db==MasterNoteSqlSpike.Db.MySQL?"JSON":storage[c.Id].ToUpperInvariant())})";}
 /// <summary>
 /// Null or text of at most 1000 bytes becomes a single literal. Longer text is chunked as in
 /// Literal, so 1500 ASCII bytes become 900 and 600.
 /// </summary>
 static string TextLiteral(MasterNoteSqlSpike.Db db,string raw){if(raw is null||System.Text.Encoding.UTF8.GetByteCount(raw)<=1000)return MasterNoteSqlSpike.Sql.Text(db,raw);var parts=new List<string>();var bytes=new StringBuilder();var size=0;foreach(System.Text.Rune r in raw.EnumerateRunes()){if(size+r.Utf8SequenceLength>900){parts.Add(MasterNoteSqlSpike.Sql.Text(db,bytes.ToString()));bytes.Clear();size=0;}bytes.Append(r.ToString());size+=r.Utf8SequenceLength;}if(bytes.Length>0)parts.Add(MasterNoteSqlSpike.Sql.Text(db,bytes.ToString()));return db==MasterNoteSqlSpike.Db.MySQL?"CONCAT("+string.Join(",",parts)+")":"("+string.Join(" || ",parts)+")";}
 /// <summary>
 /// Each key must exist exactly once in both snapshots, or Single throws, and must not be json or
 /// longtext. Typing every column first makes storage errors throw before any SQL is built.
 /// </summary>
 public static Output Generate(MasterNoteSqlSpike.Db db,Snapshot latest,Snapshot target,string[] keys,IReadOnlyDictionary<string,string> storage){Pipeline.Validate(latest,keys);Pipeline.Validate(target,keys);if(keys.Any(k=>latest.Columns.Single(c=>c.Id==k).Type is "json" or "longtext" || target.Columns.Single(c=>c.Id==k).Type is "json" or "longtext"))throw new InvalidDataException("JSON/長文キーSQL対象外");foreach(var c in latest.Columns.Concat(target.Columns))Type(db,c,storage);
string table=MasterNoteSqlSpike.Sql.Id(db,"mn_sql_spike");string Quote(string s)=>MasterNoteSqlSpike.Sql.Id(db,s);var old=latest.Columns.ToDictionary(c=>c.Id);var after=target.Columns.ToDictionary(c=>c.Id);var ddl=new List<string>();
// Kept columns may only be renamed, and any other definition change throws. A rename onto a name
// still held by another old column throws, since the sequential renames would collide.
foreach(MasterNoteSchemaSpike.Column c in latest.Columns){if(!after.TryGetValue(c.Id,out MasterNoteSchemaSpike.Column n)){ddl.Add($"ALTER TABLE {table} DROP COLUMN {Quote(c.Name)};");continue;}if(c.Type!=n.Type||c.Size!=n.Size||c.Scale!=n.Scale||c.Nullable!=n.Nullable||c.FlagValues!=n.FlagValues)throw new InvalidDataException("JSON SQLの定義変更は改名/追加/削除のみ");if(c.Name!=n.Name){if(old.Values.Any(x=>x.Id!=c.Id&&x.Name==n.Name))throw new InvalidDataException("列名入替対象外");ddl.Add($"ALTER TABLE {table} RENAME COLUMN {Quote(c.Name)} TO {Quote(n.Name)};");}}
// New columns must be nullable so that existing rows can take NULL.
foreach(var c in target.Columns.Where(c=>!old.ContainsKey(c.Id))){if(!c.Nullable)throw new InvalidDataException("必須列追加は段階処理が必要");ddl.Add(db==MasterNoteSqlSpike.Db.Oracle?$"ALTER TABLE {table} ADD ({Quote(c.Name)} {Type(db,c,storage)});":$"ALTER TABLE {table} ADD COLUMN {Quote(c.Name)} {Type(db,c,storage)} NULL;");}
// Old rows are reprojected onto the target columns: added columns read as null and dropped ones
// vanish. Keys match by the serialized array of key signatures, and ToDictionary throws if two old
// rows share one. A row whose key belongs to a different old row throws.
var latestRows=latest.Rows.Select(r=>new MasterNoteDiffSpike.Row(r.Id,target.Columns.ToDictionary(c=>c.Id,c=>r.Values.TryGetValue(c.Id,out var v)?v:new("null",null))))
 .ToArray();var diff=MasterNoteDiffSpike.Diff.Compare(latestRows,target.Rows,target.Columns.Select(c=>c.Id).ToArray(),keys);var oldKeys=latestRows.ToDictionary(r=>System.Text.Json.JsonSerializer.Serialize(keys.Select(k=>MasterNoteDiffSpike.Diff.Signature(r.Values[k])).ToArray()),r=>r.Id);foreach(var ch in diff.Where(c=>c.After is not null)){if(oldKeys.TryGetValue(System.Text.Json.JsonSerializer.Serialize(keys.Select(k=>MasterNoteDiffSpike.Diff.Signature(ch.After.Values[k])).ToArray()),out var other)&&other!=ch.After.Id)throw new InvalidDataException("既存キーへの入替停止");}
// Literals use the target column definitions. DELETE and UPDATE match on Before key values. UPDATE
// sets only the changed columns, while INSERT writes every target column.
var rows=new List<string>();foreach(var change in diff){string ValueLiteral(string id,MasterNoteDiffSpike.Row r)=>JsonSql.Literal(db,after[id],r.Values[id],storage);if(change.Action=="削除"){rows.Add($"DELETE FROM {table} WHERE {string.Join(" AND ",keys.Select(k=>Quote(after[k].Name)+" = "+ValueLiteral(k,change.Before)))};");continue;}if(change.Action=="追加"){rows.Add($"INSERT INTO {table} ({string.Join(",",target.Columns.Select(c=>Quote(c.Name)))}) VALUES ({string.Join(",",target.Columns.Select(c=>ValueLiteral(c.Id,change.After)))});");continue;}rows.Add($"UPDATE {table} SET {string.Join(",",change.Columns.Select(k=>Quote(after[k].Name)+" = "+ValueLiteral(k,change.After)))} WHERE {string.Join(" AND ",keys.Select(k=>Quote(after[k].Name)+" = "+ValueLiteral(k,change.Before)))};");}return new(string.Join('\n',ddl),string.Join('\n',rows));}}
