/*
 * Reads, checks and edits a file-based workspace while holding the shared `sync` lock. `MergeData`
 * checks a case part's baseline and draft, then runs a three-way confirm of baseline, current
 * master data and draft on loosened column definitions. It then restores the stored column
 * definitions, checks the result again and rejects changes to generated IDs that were already
 * assigned. `Validate(WorkspaceDocument)` checks a whole document: masters, CSV settings, notes,
 * cases, receipts, and the history chain, which must end at the current masters. The restore and
 * column-edit methods run the full check and keep the previous state if it fails.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using MasterNoteSqlSpike;
using MasterNoteIntegrationSpike;

namespace MasterNote.Core;

/// <summary>Local file-based workspace.</summary>
public sealed partial class Workspace
{
    public WorkspaceDocument Read()
    {
        lock (this.sync)
        {
            // 最新版は無印でも読めるが、復旧ポイントは未契約の UI 面へ後付漏洩させない。
            return Copy(this.state with { History = this.gate.Edition == MasterNoteLicenseProbe.Edition.Team ? this.state.History : [] });
        }
    }
    /// <summary>
    /// The token is computed under the same lock that edits take, so it reflects the state before
    /// or after an edit, never during one.
    /// </summary>
    internal string Checkpoint { get { lock (this.sync) return Token(this.state); } }

    /// <summary>
    /// With a generated column, `ValidateData` requires the key to be that column alone, so rows
    /// are matched by the match columns instead, because the ID may still be null.
    /// </summary>
    internal static string[] MergeKeys(Master master) => master.Generated?.MatchColumns ?? master.Keys;
    // 新規列（途中の行に null を含む）も、各行の計算列値を観測する統合処理へ安全に渡すため
    // 非 NULL 制約は一時的に外す。追加列は追加前行へ NULL を意味付けするので物理保存も nullable 側へ揃える。
    // ただし VERSION_NUMBER のように既存データに因果値があり、計算列である採番列は別途手で保持する。
    static Snapshot WorkingData(Master master, Snapshot data)
        => data with { Columns = data.Columns.Select(c => !c.Computed && c.Id != master.Generated?.ColumnId ? c : c with { Nullable = true }).ToArray() };
    /// <summary>
    /// Reverses `WorkingData` for computed and generated columns by taking their definitions from
    /// `master.Data`, keeping only the snapshot's `LogicalName`; `Single` throws if the master
    /// lacks that column.
    /// </summary>
    static Snapshot PhysicalData(Master master, Snapshot data)
        => data with
        {
            Columns = data.Columns.Select(c => c.Computed || c.Id == master.Generated?.ColumnId
                ? master.Data.Columns.Single(x => x.Id == c.Id) with { LogicalName = c.LogicalName } : c).ToArray()
        };

    /// <summary>
    /// Order matters: the inputs are checked first, the merge runs on nullable working views, the
    /// stored definitions are restored, and the merged result is checked again, since two valid
    /// inputs can combine into an invalid one.
    /// </summary>
    static Snapshot MergeData(Master master, CasePart part, string token, ConflictResolution? fix = null)
    {
        ValidateData(master, part.Baseline);
        ValidateData(master, part.Draft);
        // ValidateData 後は採番/計算の値が既に観測（検証済み snapshot）であることが保証される。
        Snapshot confirmed = Pipeline.Confirm(WorkingData(master, part.Baseline), WorkingData(master, master.Data), WorkingData(master, part.Draft), MergeKeys(master), token, token, fix?.Columns, fix?.Rows);
        Snapshot merged = PhysicalData(master, confirmed); // 採番停止中の NULL/未確定を物理値へ流さない。
        ValidateData(master, merged);
        // Compares against the current `master.Data`, not the case baseline, so an ID assigned
        // after the case was created is protected too.
        CheckGeneratedRows(master, master.Data, merged);
        return merged;
    }
    /// <summary>
    /// A row fails only if it existed before with a non-null generated value and that value's
    /// signature changed. For example, ID 5 becoming 6 throws, null becoming 7 is accepted, and
    /// rows absent from `before` are never checked.
    /// </summary>
    static void CheckGeneratedRows(Master master, Snapshot before, Snapshot after)
    {
        var g = master.Generated; if (g is null) return;
        foreach (MasterNoteDiffSpike.Row row in after.Rows)
        {
            MasterNoteDiffSpike.Row? old = before.Rows.SingleOrDefault(x => x.Id == row.Id);
            if (old is not null && old.Values[g.ColumnId].Kind != "null"
                && MasterNoteDiffSpike.Diff.Signature(old.Values[g.ColumnId]) != MasterNoteDiffSpike.Diff.Signature(row.Values[g.ColumnId]))
                throw new InvalidDataException("既存の採番IDは編集できません。返却CSVによる照合が必要です");
        }
    }

    /// <summary>
    /// Cell format errors are collected across all rows and columns and thrown together before any
    /// other rule runs, so the user sees every bad cell at once.
    /// </summary>
    internal static void ValidateData(Master master, Snapshot data)
    {
        var errors = new List<string>();
        for (int r = 0; r < data.Rows.Length; r++)
            foreach (var c in data.Columns)
                if (data.Rows[r].Values.TryGetValue(c.Id, out var v))
                {
                    // `Signature` is called only for its exception. Row numbers in the message are
                    // 1-based (r = 0 is reported as row 1), and one specific numeric-format
                    // message is swapped for a user-facing prompt.
                    try { MasterNoteDiffSpike.Diff.Signature(v); }
                    catch (InvalidDataException x) { errors.Add($"テーブル『{master.Table}』／行{r + 1}／列『{c.DisplayLabel}』：{(x.Message == "数値形式不正" ? "数値を入力してください。" : x.Message)}"); }
                }
        if (errors.Count > 0) throw new InvalidDataException(string.Join("\n", errors));
        if (data.Columns.Any(c => c.Computed && !c.Nullable && data.Rows.Any(r => r.Values[c.Id].Kind == "null")))
            throw new InvalidDataException("必須の計算生成列ではNULLと計算結果待ちを区別してください");
        // 本文セル候補・計算結果待ち（NULL）は合流前に編集中の筆者状態として受け入れる。
        MasterNoteIntegrationSpike.Pipeline.Validate(WorkingData(master, data), MergeKeys(master));
        // Every column with a physical definition, together with each row value and its default,
        // is checked against every `Db` value, so it must fit all supported databases, not just
        // the configured one.
        foreach (var c in data.Columns.Where(c => c.Physical is not null))
            foreach (Db db in Enum.GetValues<Db>())
            {
                PhysicalSql.Type(db, c);
                foreach (var r in data.Rows) PhysicalSql.ValidateValue(db, c, r.Values[c.Id]);
                if (c.Default is not null) PhysicalSql.ValidateValue(db, c, c.Default);
            }
        // Keys must be non-empty, unique and present as columns; for example, Keys ["a","a"] gives
        // a distinct count of 1 against a length of 2 and throws.
        if (master.Keys.Length == 0 || master.Keys.Distinct().Count() != master.Keys.Length || master.Keys.Any(k => !data.Columns.Any(c => c.Id == k)))
            throw new InvalidDataException("主キー指定不正");
        if (master.Generated is null)
        {
            // Without a generated column, the original snapshot is checked with its non-null
            // constraints intact.
            Pipeline.Validate(data, master.Keys);
            return;
        }
        var g = master.Generated;
        // Match columns must be non-empty, unique and exclude the generated column, and the key
        // must be exactly that column.
        if (g.MatchColumns.Length == 0 || g.MatchColumns.Distinct().Count() != g.MatchColumns.Length)
            throw new InvalidDataException("採番結果の照合列を重複なく明示してください");
        if (master.Keys.Length != 1 || master.Keys[0] != g.ColumnId || g.MatchColumns.Contains(g.ColumnId))
            throw new InvalidDataException("採番列・照合指定不正");
        // The generated column must be a non-computed decimal with scale 0 and no default, and its
        // physical definition must match `master.Data`. The final check then skips rows with a
        // null ID, so pending rows are not compared as duplicate keys.
        var col = data.Columns.Single(c => c.Id == g.ColumnId);
        if (col.Type != "decimal" || col.Scale != 0 || col.Computed || col.Default is not null
            || !col.SamePhysicalDefinition(master.Data.Columns.Single(x => x.Id == g.ColumnId)))
            throw new InvalidDataException("採番キーは整数の数値列とし、定義変更はできません");
        // 採番キーは整数の数値。NULL を「未確定」、観測済み整数を確定値とする。
        Pipeline.Validate(data with { Rows = data.Rows.Where(r => r.Values[g.ColumnId].Kind != "null").ToArray() }, master.Keys);
    }

    /// <summary>
    /// Masters are checked before CSV inputs and cases because those later steps look up
    /// `d.Masters` by id.
    /// </summary>
    internal static void Validate(WorkspaceDocument d)
    {
        if (d is null || d.Format != 1 || string.IsNullOrWhiteSpace(d.ProjectId) || d.Masters is null || d.Cases is null || d.History is null)
            throw new InvalidDataException("管理ファイル形式不正");
        // The range is inclusive: 1 and 100 pass, 0 and 101 throw.
        if (d.BackupGenerations is < 1 or > 100)
            throw new InvalidDataException("バックアップ世代数は1〜100を指定してください");
        // 管理者が初期化時に選んだ物理環境規約と、その物理型指定を復元後にも固定する。
        if (d.SystemName is not null && string.IsNullOrWhiteSpace(d.SystemName) || d.Database is { } database && !Enum.IsDefined(database))
            throw new InvalidDataException("システム設定不正");
        if (d.Purpose is not ("workspace" or "handoff")) throw new InvalidDataException("管理ファイル用途不正");
        if (d.Receipts is not null)
        {
            if (d.Receipts.Any(r => r is null || string.IsNullOrWhiteSpace(r.CaseId) || r.Parts is null) || d.Receipts.Select(r => r.CaseId).Distinct().Count() != d.Receipts.Length)
                throw new InvalidDataException("引継ぎ受取記録不正");
            // Each receipt is checked by re-running the whole check with `Receipts` cleared and a
            // single case built from the receipt. Clearing `Receipts` stops the recursion after
            // one level.
            foreach (var r in d.Receipts) Validate(d with { Receipts = null, Cases = [new ChangeCase(r.CaseId, r.Name, r.Parts)] });
        }
        // `FileToken` must be exactly 64 hexadecimal characters, and `Path` must be fully
        // qualified.
        if (d.Latest is { } latest && (string.IsNullOrWhiteSpace(latest.Path) || !Path.IsPathFullyQualified(latest.Path)
            || latest.FileToken is null || latest.FileToken.Length != 64 || latest.FileToken.Any(c => !Uri.IsHexDigit(c))))
            throw new InvalidDataException("最新版の参照情報不正");
        // Master ids and table names must each be unique. `Sql.Id` checks the table name, and each
        // master's data is checked against itself. Its JSON storage settings may name only json
        // columns, and every json column is resolved for each listed database.
        static void Masters(Master[] masters)
        {
            if (masters.Any(m => m is null || string.IsNullOrWhiteSpace(m.Id) || m.Keys is null || m.Data is null || m.JsonStorage is null)
                || masters.Select(m => m.Id).Distinct().Count() != masters.Length || masters.Select(m => m.Table).Distinct().Count() != masters.Length)
                throw new InvalidDataException("マスタ設定重複・不足");
            foreach (var m in masters)
            {
                Sql.Id(Db.PostgreSQL, m.Table);
                ValidateData(m, m.Data);
                foreach (var (db, encodings) in m.JsonStorage)
                {
                    if (!Enum.IsDefined(db) || encodings is null || encodings.Keys.Any(id => !m.Data.Columns.Any(c => c.Id == id && c.Type == "json")))
                        throw new InvalidDataException("JSON保存型指定不正");
                    foreach (var c in m.Data.Columns.Where(c => c.Type == "json")) JsonSql.Type(db, c, encodings);
                }
            }
        }
        Masters(d.Masters);
        if (d.CsvInputs is { } inputs)
            foreach (var (id, input) in inputs)
            {
                // Each CSV setting must name an existing master, and its input is checked against
                // that master's data.
                Master master = d.Masters.SingleOrDefault(m => m.Id == id) ?? throw new InvalidDataException("CSV設定の不明マスタ");
                if (input is null) throw new InvalidDataException("CSV取込設定不足");
                CsvInput.Validate(input, master.Data);
            }
        if (d.OutputBaseline is not null) Masters(d.OutputBaseline);
        // Note ids must be unique, and `Kind` must be one of the three listed values.
        if (d.Notes is not null
            && (d.Notes.Any(n => n is null || string.IsNullOrWhiteSpace(n.Id) || string.IsNullOrWhiteSpace(n.Author) || string.IsNullOrWhiteSpace(n.TargetToken) || n.Text is null || n.Kind is not ("review" or "applied" or "apply-failed"))
                || d.Notes.Select(n => n.Id).Distinct().Count() != d.Notes.Length)) throw new InvalidDataException("レビュー/反映記録不正");
        if (d.Cases.Any(c => c is null || string.IsNullOrWhiteSpace(c.Id) || string.IsNullOrWhiteSpace(c.Name) || c.Parts is null) || d.Cases.Select(c => c.Id).Distinct().Count() != d.Cases.Length)
            throw new InvalidDataException("案件指定不正");
        foreach (var c in d.Cases)
        {
            // Added masters and imported baselines are checked on their own. Each imported
            // baseline needs an added master with the same id, added ids must not reuse existing
            // master ids, and deleted ids must be unique and belong to the case's parts.
            Masters(c.AddedMasters ?? []);
            Masters(c.ImportedBaselines ?? []);
            if ((c.ImportedBaselines ?? []).Any(m => !(c.AddedMasters ?? []).Any(a => a.Id == m.Id))) throw new InvalidDataException("CSV取込の比較元TBLが案件にありません。");
            if ((c.AddedMasters ?? []).Any(m => d.Masters.Any(x => x.Id == m.Id))) throw new InvalidDataException("新規TBL識別子が既存TBLと重複しています。");
            if ((c.DeletedMasterIds ?? []).Distinct().Count() != (c.DeletedMasterIds ?? []).Length || (c.DeletedMasterIds ?? []).Any(id => !c.Parts.Any(p => p.MasterId == id)))
                throw new InvalidDataException("TBL削除対象が案件にありません。");
            // CSV settings for added masters are checked against that added master's data, not
            // against `d.Masters`.
            foreach (var (id, input) in c.AddedCsvInputs ?? [])
            {
                Snapshot? added = (c.AddedMasters ?? []).SingleOrDefault(m => m.Id == id)?.Data;
                if (added is null) throw new InvalidDataException("CSV設定の新規TBLがありません。");
                CsvInput.Validate(input, added);
            }
            if (c.Parts.Any(p => p is null || p.Baseline is null || p.Draft is null) || c.Parts.Select(p => p.MasterId).Distinct().Count() != c.Parts.Length)
                throw new InvalidDataException("案件マスタ不足・重複");
            foreach (var p in c.Parts)
            {
                // Parts are checked against definitions in `d.Masters`, so a part whose master
                // exists only in `AddedMasters` throws here.
                var m = d.Masters.SingleOrDefault(m => m.Id == p.MasterId) ?? throw new InvalidDataException("案件の不明マスタ");
                ValidateData(m, p.Baseline); ValidateData(m, p.Draft);
                if (p.JsonStorage is null) continue;
                foreach (var (db, encodings) in p.JsonStorage)
                {
                    if (!Enum.IsDefined(db) || encodings is null || encodings.Keys.Any(id => !p.Draft.Columns.Any(col => col.Id == id && col.Type == "json")))
                        throw new InvalidDataException("案件のJSON保存型指定不正");
                    foreach (var col in p.Draft.Columns.Where(c => c.Type == "json")) JsonSql.Type(db, col, encodings);
                }
            }
        }
        if (d.History.Any(r => r is null || string.IsNullOrWhiteSpace(r.Id) || r.Before is null || r.After is null || r.Kind is not ("case" or "observation"))
            || d.History.Select(r => r.Id).Distinct().Count() != d.History.Length)
            throw new InvalidDataException("履歴指定不正");
        // The history must form a chain. The first entry has a null `Parent`, each later `Parent`
        // is the previous `Id`, and each `Before` has the same token as the previous `After`. For
        // example, with [A, B], B's parent is A and B's Before matches A's After.
        for (int i = 0; i < d.History.Length; i++)
        {
            Revision r = d.History[i]; Masters(r.Before); Masters(r.After); if (r.SqlBaseline is not null) Masters(r.SqlBaseline);
            if (r.Parent != (i == 0 ? null : d.History[i - 1].Id) || (i > 0 && Token(r.Before) != Token(d.History[i - 1].After)))
                throw new InvalidDataException("履歴連鎖不正");
        }
        // The last `After` must have the same token as the current masters, so history cannot
        // drift from the latest version.
        if (d.History.Length > 0 && Token(d.History[^1].After) != Token(d.Masters)) throw new InvalidDataException("最新版と履歴不一致");
    }

    /// <summary>
    /// 指定したマスタの複製を比較元・下書きとして持つ案件を作成する。
    /// </summary>
    public string CreateCase(string name, string[] masterIds)
    {
        lock (this.sync)
        {
            AllowEdit();
            // Duplicate ids are rejected, but an empty list is accepted and creates a case with no
            // parts. The new state is not passed to `Validate` here.
            if (string.IsNullOrWhiteSpace(name) || masterIds.Distinct().Count() != masterIds.Length) throw new InvalidDataException("案件指定不正");
            CasePart[] parts = masterIds.Select(id =>
            {
                Master m = this.state.Masters.SingleOrDefault(m => m.Id == id) ?? throw new InvalidDataException("不明マスタ");
                // Baseline and draft come from two separate `Copy` calls on the same master data,
                // so both start out identical.
                return new CasePart(id, Copy(m.Data), Copy(m.Data));
            }).ToArray();
            // The "N" format gives 32 hex digits without hyphens.
            string id = Guid.NewGuid().ToString("N");
            this.state = this.state with { Cases = [.. this.state.Cases, new ChangeCase(id, name, parts)] };
            return id;
        }
    }

    /// <summary>旧世代バックアップから案件を復旧する。</summary>
    public string RestoreCaseDraft(WorkspaceDocument backup, string caseId)
    {
        lock (this.sync)
        {
            AllowEdit();
            if (backup.ProjectId != this.state.ProjectId) throw new InvalidDataException("別システムの案件は復旧できません。");
            // The case is sent through JSON and read back with the same `Options`, so the stored
            // case is a new object rather than the backup's instance.
            ChangeCase draft = JsonSerializer.Deserialize<ChangeCase>(JsonSerializer.Serialize(
                backup.Cases.SingleOrDefault(c => c.Id == caseId) ?? throw new InvalidDataException("復旧する案件がありません。"), Options), Options)!;
            // A current case with the same id is replaced, and the restored case is placed at the
            // end of the list.
            var next = this.state with { Cases = [.. this.state.Cases.Where(c => c.Id != caseId), draft] };
            // The full document is checked before assignment, so a failed check leaves
            // `this.state` unchanged.
            Validate(next); this.state = next; return draft.Id;
        }
    }

    public void EditColumns(string caseId, string masterId, Snapshot value, Dictionary<Db, Dictionary<string, string>> storage)
    {
        lock (this.sync)
        {
            // The catch puts this back when the edit fails.
            var old = this.state;
            try
            {
                AllowEdit();
                Edit(caseId, masterId, value);
                // Storage is set for every `Db` value, so a database missing from `storage` gets
                // an empty map rather than keeping its earlier setting.
                foreach (Db db in Enum.GetValues<Db>()) SetJsonStorage(caseId, masterId, db, storage.GetValueOrDefault(db) ?? []);
                Validate(this.state);
            }
            catch { this.state = old; throw; }
        }
    }
}
