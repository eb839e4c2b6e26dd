/*
 * Turns the change from a latest column snapshot to a confirmed one into three SQL scripts, run in
 * order: a first DDL that widens columns to a bridge definition, the data DML, and a second DDL
 * that narrows them to the confirmed definition. GenerateCore rejects changes it cannot stage,
 * derives a bridge column for each confirmed column, and passes the two bridged snapshots to
 * Pipeline or JsonSql for the single-step DDL and DML. Alter then emits ALTER TABLE statements for
 * the latest-to-bridge and bridge-to-final steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MasterNoteDiffSpike;
using MasterNoteSchemaSpike;
using MasterNoteSqlSpike;
namespace MasterNoteIntegrationSpike;
public static class StagedSql
{
    /// <summary>
    /// 3段階のSQLを生成する。実行順は DDL1 → DML → DDL2。
    /// </summary>
    public static StagedOutput Generate(Db db, Snapshot latest, Snapshot confirmed, string key) => Generate(db, latest, confirmed, [key]);
    public static StagedOutput Generate(Db db, Snapshot latest, Snapshot confirmed, string[] keys) => GenerateCore(db, latest, confirmed, keys, null);
    public static StagedOutput Generate(Db db, Snapshot latest, Snapshot confirmed, string[] keys, IReadOnlyDictionary<string, string> jsonStorage) => GenerateCore(db, latest, confirmed, keys, jsonStorage);
    private static StagedOutput GenerateCore(Db db, Snapshot latest, Snapshot confirmed, string[] keys, IReadOnlyDictionary<string, string>? jsonStorage)
    {
        Pipeline.Validate(latest, keys);
        Pipeline.Validate(confirmed, keys);
        // A json column in either snapshot needs the storage map, because JsonSql takes the json
        // DDL type from it.
        if (jsonStorage is null && latest.Columns.Concat(confirmed.Columns).Any(static c => c.Type == "json")) throw new InvalidDataException("JSON保存型の指定が必要です");
        // Both maps are keyed by column Id, and ToDictionary throws if a snapshot repeats an Id.
        // Columns are matched across the two snapshots by Id, not by name.
        var old = latest.Columns.ToDictionary(static c => c.Id);
        var next = confirmed.Columns.ToDictionary(static c => c.Id);
        // フラグ表現変更と既存列で型/表現変更は破壊的変換として止める。
        foreach (var c in latest.Columns) if (next.TryGetValue(c.Id, out var n) && (c.Physical != n.Physical || c.FlagValues != n.FlagValues)) throw new InvalidDataException("既存列の物理型/フラグ表現変更は型変換のため対象外");
        // Upper bound on decimal precision: 38 for Oracle, 65 for MySQL and 1000 for any other
        // database.
        var limit = db == Db.Oracle ? 38 : db == Db.MySQL ? 65 : 1000;
        foreach (var c in latest.Columns.Concat(confirmed.Columns))
        {
            // Each declared precision in both snapshots is checked here, before any widened bridge
            // precision is derived and checked again.
            if (c.Type == "decimal" && c.Size > limit) throw new InvalidDataException($"列『{c.DisplayLabel}』：数値精度（全体の桁数）が{db}の上限を超えています。設定：{c.Size}桁／上限：{limit}桁。列設定で精度を変更してください。");
            if (c.Type == "decimal" && db == Db.MySQL && c.Scale > 30) throw new InvalidDataException("MySQL小数桁上限超過");
        }
        // 同一DDLに入れられない変更は、最終型を含まない主構造だけを先行適用する。
        if (keys.Any(key => !old[key].SamePhysicalDefinition(next[key]))) throw new InvalidDataException("キー列の定義変更は段階DDL対象外");
        // Holds one bridge definition per confirmed column Id, wide enough for values of both the
        // latest and the confirmed definition.
        var bridges = new Dictionary<string, Column>();
        foreach (var c in confirmed.Columns)
        {
            // A column absent from latest is bridged as nullable, so it can exist before the DML
            // fills it. Any NOT NULL comes only in the second DDL.
            if (!old.TryGetValue(c.Id, out var o)) { bridges[c.Id] = c with { Nullable = true }; continue; }
            if (o.Type != c.Type) throw new InvalidDataException("型間変換は対象外");
            var scale = Math.Max(o.Scale, c.Scale);
            // Text keeps the larger length. Decimal keeps the larger integer part plus the larger
            // scale. For example, latest (10,2) and confirmed (8,4) give integer digits max(8,4)=8
            // and scale 4, so the bridge is (12,4).
            var size = o.Type == "text" ? Math.Max(o.Size, c.Size) : Math.Max(o.Size - o.Scale, c.Size - c.Scale) + scale;
            if (o.Type == "decimal" && size > limit) throw new InvalidDataException("中間精度がDB上限を超過");
            if (db == Db.MySQL && scale > 30) throw new InvalidDataException("MySQL小数桁上限超過");
            // The bridge is nullable when either side is. This lets the DML run before the final
            // NOT NULL applies.
            bridges[c.Id] = c with { Size = size, Scale = scale, Nullable = o.Nullable || c.Nullable };
            // Oracle精度変更は確定値が必須。変更時の非NULLを検出して止める。
            if (db == Db.Oracle && o.Type == "decimal" && (size != c.Size || scale != c.Scale) && confirmed.Rows.Any(r => r.Values[c.Id].Kind != "null")) throw new InvalidDataException("Oracle数値精度縮小は非NULL値があるため対象外");
        }
        // 橋：最終主構造と、最終型へ置く前の橋型・NOT NULL制約から本データ投入。
        var latestBridge = latest with { Columns = latest.Columns.Select(c => bridges.TryGetValue(c.Id, out var b) ? b with { Name = c.Name, Default = c.Default } : c).ToArray() };
        // latestBridge keeps each old name and default over the bridge shape. The single-step diff
        // therefore sees no size, scale or nullability change on columns present in both
        // snapshots.
        var finalBridge = confirmed with { Columns = confirmed.Columns.Select(c => bridges[c.Id]).ToArray() };
        var oneStep = jsonStorage is null ? Pipeline.Generate(db, latestBridge, finalBridge, keys) : JsonSql.Generate(db, latestBridge, finalBridge, keys, jsonStorage);
        // The single-step DDL goes first in stage one because Alter addresses columns by their
        // final name.
        var ddl1 = new List<string>(); if (oneStep.Ddl.Length > 0) ddl1.Add(oneStep.Ddl);
        var ddl2 = new List<string>();
        // 型/長さ/NOT NULL、あとから足した列の物理メタと最終名
        foreach (var c in confirmed.Columns)
        {
            var need = bridges[c.Id];
            // Existing columns widen from latest to bridge under the final name. New columns
            // already get their bridge shape from the single-step DDL.
            if (old.TryGetValue(c.Id, out var prev)) ddl1.AddRange(Alter(db, prev with { Name = c.Name }, need, jsonStorage!));
            // After the DML, every confirmed column narrows from its bridge to its confirmed
            // definition.
            ddl2.AddRange(Alter(db, need, c, jsonStorage!));
        }
        string J(List<string> x) => string.Join('\n', x);
        // Each stage joins its statements with newlines, so a stage with nothing to do is an empty
        // string.
        return new(J(ddl1), oneStep.Dml, J(ddl2));
    }
    /// <summary>
    /// Yields nothing when neither the DDL type nor nullability changes. Otherwise it yields one
    /// statement for MySQL and other databases, and one or two for PostgreSQL.
    /// </summary>
    private static IEnumerable<string> Alter(Db db, Column from, Column to, IReadOnlyDictionary<string, string> jsonStorage)
    {
        // text_size/decimal_lengthは列サイズを保ち、表示用桁数はDDLに反映しない。
        var type = (from.Size != to.Size || from.Scale != to.Scale) && to.Type is not ("longtext" or "date" or "datetime" or "flag");
        // For json, the type is altered only when Oracle stores it as varchar2.
        if (to.Type == "json" && (db != Db.Oracle || jsonStorage[to.Id] != "varchar2")) type = false;
        var nullChange = from.Nullable != to.Nullable; if (!type && !nullChange) yield break;
        var t = Sql.Id(db, "mn_sql_spike"); var id = Sql.Id(db, to.Name);
        // Decimal becomes NUMBER or DECIMAL with precision and scale. Anything else becomes
        // VARCHAR2 in characters on Oracle or VARCHAR elsewhere. Json, fixed types and columns
        // with a Physical type take JsonSql's type instead.
        var typeText = to.Type == "decimal" ? $"{(db==Db.Oracle?"NUMBER":"DECIMAL")}({to.Size},{to.Scale})" : db == Db.Oracle ? $"VARCHAR2({to.Size} CHAR)" : $"VARCHAR({to.Size})";
        if (to.Type == "json") typeText = JsonSql.Type(db, to, jsonStorage);
        if (to.Type is "longtext" or "date" or "datetime" or "flag") typeText = JsonSql.Type(db, to, jsonStorage ?? new Dictionary<string,string>());
        if (to.Physical is not null) typeText = JsonSql.Type(db, to, jsonStorage ?? new Dictionary<string,string>());
        // MySQL restates type and nullability together even when only one changed. PostgreSQL
        // issues separate TYPE and NOT NULL statements, and other databases list only the changed
        // parts. The table is always mn_sql_spike.
        var notNull = to.Nullable ? "NULL" : "NOT NULL";
        // DDL1で増幅した橋型を、元の長さ・精度へ戻す。
        if (db == Db.MySQL) yield return $"ALTER TABLE {t} MODIFY COLUMN {id} {typeText} {notNull};";
        else if (db == Db.PostgreSQL) { if (type) yield return $"ALTER TABLE {t} ALTER COLUMN {id} TYPE {typeText};"; if (nullChange) yield return $"ALTER TABLE {t} ALTER COLUMN {id} {(to.Nullable ? "DROP" : "SET")} NOT NULL;"; }
        else yield return $"ALTER TABLE {t} MODIFY ({id} {(type ? typeText + " " : "")}{(nullChange ? notNull : "")});";
    }
}
