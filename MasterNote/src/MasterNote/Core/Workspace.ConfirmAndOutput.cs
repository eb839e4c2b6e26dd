/*
 * Confirms a case into the master set and history, pulls a newer shared file, saves and opens
 * workspace files and backups, and builds SQL plans, CSV output and workflow notes from the state.
 * Each public member takes the sync lock and checks gate permissions before touching the state
 * record. Members that change state build a new record with `with`, pass it to Validate and only
 * then assign it, so a failed check leaves the workspace unchanged. Comparisons and notes are tied
 * to the state through Token values. File reads compare the raw bytes of two reads to detect a
 * file changing mid-read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using System.Security.Cryptography;
using MasterNoteDiffSpike;

namespace MasterNote.Core;

public sealed partial class Workspace
{
    /// <summary>
    /// Disallowing unmapped members makes deserialization fail on any JSON property the target type
    /// lacks, instead of silently dropping it.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new() { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// Merges each edited master of the case, drops deleted masters, appends added ones, removes
    /// the case and records a "case" revision. The revision holds the masters before and after the
    /// merge.
    /// </summary>
    public Revision Confirm(Comparison comparison, Dictionary<string, ConflictResolution>? resolutions = null)
    { lock (sync) {
        // History permission is demanded only once history exists, so a workspace with no
        // revisions can still confirm.
        AllowEdit(); if (state.History.Length != 0) gate.RequireHistory();
        CheckReceived();
        // The token is taken over the whole state but its notes, so any edit made after the
        // comparison, in any case, forces a new comparison, while a deployment note does not.
        if (comparison.Token != Token(state with { Notes = null })) throw new InvalidDataException("比較後に変更されています。再比較が必要です");
        // Single throws when the case id is absent or duplicated.
        var c = state.Cases.Single(x => x.Id == comparison.CaseId);
        // Deletions are not counted here, so a case that only deletes masters is rejected as
        // empty.
        if (c.Parts.Length == 0 && (c.AddedMasters ?? []).Length == 0)
            throw new InvalidDataException("確定するTBLがありません。");
        // Only stops on masters this case deletes or adds block here; stops on other masters do
        // not stop this check.
        if (Compare(c.Id).Masters.Any(m => m.Stop != null && ((c.DeletedMasterIds ?? []).Contains(m.MasterId) ||
            (c.AddedMasters ?? []).Any(a => a.Id == m.MasterId))))
            throw new InvalidDataException("TBL追加・削除の競合を解決してください。");
        // Resolutions may only name masters that the case edits or adds, as ImportHandoff requires.
        if (resolutions is not null && resolutions.Keys.Any(k => !c.Parts.Any(p => p.MasterId == k) && !(c.AddedMasters ?? []).Any(m => m.Id == k)))
            throw new InvalidDataException("案件外解決指定");
        // Maps master id to its merged snapshot; parts of masters the case also deletes are
        // skipped below.
        var changes = new Dictionary<string, MasterNoteIntegrationSpike.Snapshot>();
        foreach (var p in c.Parts) {
            if ((c.DeletedMasterIds ?? []).Contains(p.MasterId)) continue;
            // Single throws if a part refers to a master missing from the state.
            var m = state.Masters.Single(m => m.Id == p.MasterId);
            ConflictResolution? resolution = resolutions?.GetValueOrDefault(m.Id);
            // Each merge uses the comparison's token and is validated against its master before it
            // is recorded.
            var merged = MergeData(m, p, comparison.Token, resolution); ValidateData(m, merged); changes[m.Id] = merged;
        }
        // Keeps the order of state.Masters and replaces Data and JsonStorage only for merged
        // masters. Copies of added masters go at the end.
        var masters = state.Masters.Where(m => !(c.DeletedMasterIds ?? []).Contains(m.Id)).Select(m =>
            changes.TryGetValue(m.Id, out var d) ? m with { Data = Copy(d), JsonStorage = Maps(m, c.Parts.Single(p => p.MasterId == m.Id), d) } : m
        ).Concat(Copy(c.AddedMasters ?? [])).ToArray();
        // This runs after merging, so merge or validation errors surface before a deletion clash
        // with another case.
        if (state.Cases.Where(x => x.Id != c.Id).Any(x => x.Parts.Any(p => (c.DeletedMasterIds ?? []).Contains(p.MasterId))))
            throw new InvalidDataException("削除予定TBLを別の作業中案件が参照しています。");
        // The previous masters plus the case's imported baselines become OutputBaseline, which
        // GenerateCurrent and GenerateCsv diff against.
        var baseline = Copy((state.Masters.Concat(c.ImportedBaselines ?? [])).ToArray());
        // The parent revision id is filled only in the Team edition; other editions get null.
        var r = new Revision(Guid.NewGuid().ToString("N"), gate.Edition == MasterNoteLicenseProbe.Edition.Team ? state.History.LastOrDefault()?.Id : null, c.Name, Copy(state.Masters), Copy(masters), "case", baseline, DateTimeOffset.UtcNow);
        // Non-Team editions clear History. Notes on this case whose TargetToken still equals
        // Token(c) are linked to the new revision. CSV inputs of deleted masters are dropped and
        // the case's added inputs are joined. Each input is refitted to its master's new columns;
        // Single throws if a key has no master, and ToDictionary throws if an added key already
        // exists.
        var next = state with { Masters = masters, Cases = state.Cases.Where(x => x.Id != c.Id).ToArray(),
            History = gate.Edition == MasterNoteLicenseProbe.Edition.Team ? [.. state.History, r] : [], OutputBaseline = baseline,
            Notes = state.Notes?.Select(note => note.CaseId == c.Id && note.TargetToken == Token(c) ? note with { RevisionId = r.Id } : note).ToArray(),
            CsvInputs = (state.CsvInputs ?? []).Where(p => !(c.DeletedMasterIds ?? []).Contains(p.Key))
                .Concat(c.AddedCsvInputs ?? []).ToDictionary(p => p.Key, p => Copy(CsvInput.ForColumns(p.Value, masters.Single(m => m.Id == p.Key).Data))),
            Receipts = state.Receipts?.Select(receipt => receipt with
            {
                Parts = receipt.Parts.Where(part => !(c.DeletedMasterIds ?? []).Contains(part.MasterId)).ToArray()
            }).ToArray()
        };
        // The caller receives Copy(r), not the instance stored in History.
        Validate(next); state = next; return Copy(r);
    }}
    /// <summary>
    /// Adopts masters, history and output baseline from a file whose history extends the local one.
    /// Cases and notes stay as they are. Latest then records the path and byte token, which
    /// SaveDocument refuses to overwrite.
    /// </summary>
    public void Pull(string path) { lock (sync) {
        gate.RequireHistory();
        var raw = Storage.ReadRaw(path); var incoming = Storage.ReadBytes(raw);
        // The file is read twice and the bytes compared, so a write during the read aborts the
        // pull.
        if (!raw.SequenceEqual(Storage.ReadRaw(path))) throw new IOException("取込中に最新版ファイルが変更されました");
        if (incoming.ProjectId != state.ProjectId || incoming.History.Length < state.History.Length)
            throw new InvalidDataException("プロジェクト不一致・古い履歴");
        // Every local revision must match the incoming one at the same index, so the incoming
        // history is a strict extension.
        for (int i = 0; i < state.History.Length; i++)
            if (Token(state.History[i]) != Token(incoming.History[i]))
                throw new InvalidDataException("履歴分岐・共通履歴不一致");
        // With no local history, the incoming first revision must start from exactly the local
        // masters.
        if (state.History.Length == 0 && incoming.History.Length != 0 && Token(state.Masters) != Token(incoming.History[0].Before))
            throw new InvalidDataException("初期マスタ不一致");
        // Example: both sides hold three matching revisions but different masters; that divergence
        // is rejected.
        if (incoming.History.Length == state.History.Length && Token(state.Masters) != Token(incoming.Masters))
            throw new InvalidDataException("同じ履歴に異なる最新版");
        var next = state with { Masters = Copy(incoming.Masters), History = Copy(incoming.History),
            OutputBaseline = Copy(incoming.OutputBaseline),
            Latest = new(Path.GetFullPath(path), Storage.BytesToken(raw)) };
        Validate(next); state = next;
    }}
    /// <summary>
    /// Without teamFile the saved document has History emptied. failBeforeReplace is passed
    /// straight to Storage.Save.
    /// </summary>
    public void Save(string path, bool teamFile = false, bool failBeforeReplace = false) { lock (sync) {
        gate.RequireExport();
        if (teamFile) gate.RequireHistory();
        SaveDocument(path, teamFile ? state : state with { History = [] }, failBeforeReplace);
    }}
    /// <summary>
    /// The shared file keeps masters and history but drops cases, receipts and Latest, and is
    /// marked with Purpose "workspace".
    /// </summary>
    public void SaveShared(string path) { lock (sync) {
        gate.RequireHistory();
        SaveDocument(path,
            state with { Cases = [], Latest = null, Receipts = null, Purpose = "workspace" }, false);
    }}
    /// <summary>
    /// files maps each full path to the token last read or written there. Storage.Save receives it
    /// as the expected token, and it is refreshed after a successful save.
    /// </summary>
    private void SaveDocument(string path, WorkspaceDocument document, bool failBeforeReplace)
    {
        string full = Path.GetFullPath(path);
        // Path equality follows the files dictionary's comparer, so a pulled source cannot be
        // overwritten by a draft.
        if (state.Latest is not null && files.Comparer.Equals(full, state.Latest.Path))
            throw new IOException("取込元の最新版へ下書きを上書きできません。別の保存先を指定してください");
        Storage.Save(full, document, files.GetValueOrDefault(full), failBeforeReplace);
        files[full] = Storage.FileToken(full);
    }
    /// <summary>
    /// Registers the token of the bytes actually read, so a later save to the same path can detect
    /// outside changes.
    /// </summary>
    public static Workspace Open(string path, string publicKey) {
        string full = Path.GetFullPath(path); var raw = Storage.ReadRaw(full); var doc = Storage.ReadBytes(raw);
        if (!raw.SequenceEqual(Storage.ReadRaw(full))) throw new IOException("読込中にファイルが更新されました");
        return new(doc, publicKey) { files = { [full] = Storage.BytesToken(raw) } };
    }
    /// <summary>
    /// Opens the single backup stored beside the file with a ".bak" suffix.
    /// </summary>
    public static Workspace OpenBackup(string path, string publicKey) => Open(path + ".bak", publicKey);
    public void SetBackupGenerations(int count)
    {
        // Accepts 1 to 100 generations inclusive; the check runs after AllowEdit.
        lock (sync) { AllowEdit(); if (count is < 1 or > 100) throw new InvalidDataException("バックアップ世代数は1〜100を指定してください"); state = state with { BackupGenerations = count }; }
    }
    public static BackupEntry[] ListBackups(string path) => Backups.List(path);
    public static Workspace OpenBackupGeneration(string path, string id, string publicKey)
    {
        // The main file's current token is captured before opening the generation, if the file
        // exists.
        string full = Path.GetFullPath(path); string? previous = File.Exists(full) ? Storage.FileToken(full) : null;
        var opened = Open(Backups.Resolve(full, id), publicKey);
        // Registering the main file's token lets a save back to the main path be checked against
        // that file's current contents.
        if (previous is not null) opened.files[full] = previous; return opened;
    }
    public SqlPlan[] GenerateRevision(string revisionId, MasterNoteSqlSpike.Db db) { lock (sync)
    {
        gate.RequireHistory();
        var r = state.History.Single(r => r.Id == revisionId);
        // Observation revisions from IdentifyGeneratedIds produce no SQL. Other revisions diff
        // from SqlBaseline when set, else from Before.
        if (r.Kind == "observation") throw new InvalidOperationException("採番ID照合記録はDB反映用SQLを生成しません");
        return PlansBetween(r.SqlBaseline ?? r.Before, r.After, db);
    }}
    /// <summary>
    /// When OutputBaseline is null, the current masters are compared with themselves.
    /// </summary>
    public SqlPlan[] GenerateCurrent(MasterNoteSqlSpike.Db db) { lock (sync)
    { gate.RequireExport(); return PlansBetween(state.OutputBaseline ?? state.Masters, state.Masters, db); }}
    /// <summary>
    /// C# lock is reentrant, so the nested call to GenerateCase can take the same lock again.
    /// </summary>
    public void ExportCase(string caseId, MasterNoteSqlSpike.Db db, string directory) { lock (sync)
    { gate.RequireExport(); SqlPlanner.Export(directory, GenerateCase(caseId, db)); }}
    public void ExportCurrent(MasterNoteSqlSpike.Db db, string directory) {
        lock (sync) { gate.RequireExport(); SqlPlanner.Export(directory, GenerateCurrent(db)); } }
    public SqlPlan[] GenerateFull(MasterNoteSqlSpike.Db db) {
        // Produces one full-data plan per current master, with no baseline involved.
        lock (sync) { gate.RequireExport(); return state.Masters.Select(m => SqlPlanner.Full(m, db)).ToArray(); } }
    public void ExportFull(MasterNoteSqlSpike.Db db, string directory) {
        lock (sync) { gate.RequireExport(); SqlPlanner.Export(directory, GenerateFull(db)); } }
    public void ExportRevision(string revisionId, MasterNoteSqlSpike.Db db, string directory) {
        lock (sync) { gate.RequireHistory(); SqlPlanner.Export(directory, GenerateRevision(revisionId, db)); } }
    /// <summary>
    /// Chooses the before and after snapshots, then writes either a difference or the full after
    /// data.
    /// </summary>
    public byte[] GenerateCsv(string masterId, bool difference, string nullToken, string? caseId = null) { lock (sync)
    {
        gate.RequireExport();
        var updated = CaseMasters(caseId).Single(m => m.Id == masterId);
        var baseMaster = (state.OutputBaseline ?? state.Masters).SingleOrDefault(m => m.Id == masterId);
        // A master absent from the baseline gets an empty-rows copy of its own data, so both sides
        // share columns.
        MasterNoteIntegrationSpike.Snapshot before = baseMaster?.Data ?? updated.Data with { Rows = [] };
        MasterNoteIntegrationSpike.Snapshot after = updated.Data;
        if (caseId is not null)
        {
            CheckReceived();
            var c = state.Cases.Single(c => c.Id == caseId);
            var part = c.Parts.SingleOrDefault(p => p.MasterId == masterId);
            // An edited master diffs current data against the merged draft, using Token(state)
            // rather than a comparison token. A master the case only adds diffs from its imported
            // baseline, or from empty rows.
            if (part is not null) { before = updated.Data; after = MergeData(updated, part, Token(state)); }
            else { before = (c.ImportedBaselines?.SingleOrDefault(m => m.Id == masterId)?.Data) ?? updated.Data with { Rows = [] }; }
        }
        // Difference rows are matched by the keys MergeKeys gives for the updated master.
        return difference ? CsvExport.Difference(before, after, MergeKeys(updated), nullToken) : CsvExport.Full(after, nullToken);
    }}
    public void ExportCsv(string masterId, bool difference, string nullToken, string path, string? caseId = null) {
        lock (sync)
        {
            gate.RequireExport();
            var data = GenerateCsv(masterId, difference, nullToken, caseId);
            // Refuses any existing file or directory at the target.
            if (File.Exists(path) || Directory.Exists(path)) throw new IOException("既存出力先");
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The data is written and flushed to disk in a uniquely named temporary file, then
            // moved into place. The finally block removes the temporary file if the move did not
            // happen.
            try { using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(data); stream.Flush(true); } File.Move(temp, path); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        } }
    public void AddNote(string kind, string author, string text, string? caseId = null, string? revisionId = null) {
        lock (sync)
        {
            // "review" notes need no edit rights; the only other kinds accepted are "applied" and
            // "apply-failed", and they require AllowEdit.
            if (kind != "review") { AllowEdit(); if (kind is not ("applied" or "apply-failed")) throw new InvalidDataException("不明な記録種別"); }
            if (string.IsNullOrWhiteSpace(author) || text.Length > 10000) throw new InvalidDataException("記録入力不正");
            if (caseId is not null && revisionId is not null) throw new InvalidDataException("反映記録の対象は案件または履歴のどちらかを選択してください。");
            // The note targets the case, a revision's After masters, or the current masters when
            // neither is given.
            string target = caseId is not null ? Token(state.Cases.Single(c => c.Id == caseId))
                : revisionId is not null ? Token(state.History.Single(r => r.Id == revisionId).After)
                : Token(state.Masters);
            var note = new WorkflowNote(Guid.NewGuid().ToString("N"), kind, target, author, text, DateTimeOffset.UtcNow, caseId, revisionId);
            state = state with { Notes = [.. state.Notes ?? [], note] };
        } }
    public WorkflowNote[] RevisionNotes(string revisionId) {
        lock (sync)
        {
            gate.RequireHistory();
            var revision = state.History.Single(r => r.Id == revisionId);
            // A note counts for the revision if it is linked by RevisionId. An unlinked note with
            // no case also counts when its target token equals the revision's After masters, for
            // example one recorded while the masters were exactly that state. Results are ordered
            // by time.
            return Copy((state.Notes ?? []).Where(n => n.Kind is "applied" or "apply-failed" &&
                (n.RevisionId == revisionId || (n.RevisionId is null && n.CaseId is null && n.TargetToken == Token(revision.After))))
                .OrderBy(n => n.RecordedAt).ToArray());
        } }
    /// <summary>
    /// Fills DB-assigned ids from a CSV into rows still waiting for them, then rebases cases and
    /// records an "observation" revision.
    /// </summary>
    public void IdentifyGeneratedIds(string masterId, byte[] csv, string? nullToken = null) {
        lock (sync)
        {
            AllowEdit(); if (state.History.Length != 0) gate.RequireHistory();
            var master = state.Masters.Single(m => m.Id == masterId);
            var generated = master.Generated ?? throw new InvalidDataException("採番列の指定がありません");
            // Rows waiting for a DB-assigned id are those whose key cells are null, as
            // GeneratedIdImport.Apply demands of its pending rows.
            var targetKeys = master.Data.Rows.Where(r => master.Keys.All(k => r.Values[k].Kind == "null")).Select(r => r.Id).ToArray();
            // Matching runs on the working form of the data, and the result is turned back into
            // physical data.
            var identified = PhysicalData(master, MasterNoteIntegrationSpike.GeneratedIdImport.ApplyCsv(WorkingData(master, master.Data), csv, master.Keys, generated.MatchColumns, targetKeys, false, nullToken));
            var masters = state.Masters.Select(m => m.Id == masterId ? m with { Data = identified } : m).ToArray();
            // Each case is replayed on the reconciled master, which also replaces an imported
            // baseline in a case that already holds one for it.
            var reconciled = masters.Single(m => m.Id == masterId);
            var cases = state.Cases.Select(c => ReplayCase(c with { ImportedBaselines = c.ImportedBaselines?.Select(m => m.Id == masterId ? reconciled : m).ToArray() }, reconciled)).ToArray();
            var r = new Revision(Guid.NewGuid().ToString("N"), gate.Edition == MasterNoteLicenseProbe.Edition.Team ? state.History.LastOrDefault()?.Id : null, "採番ID照合", Copy(state.Masters), Copy(masters), "observation", null, DateTimeOffset.UtcNow);
            // OutputBaseline becomes the reconciled masters, so current-state SQL does not include
            // the identified ids.
            var next = state with { Masters = masters, Cases = cases, OutputBaseline = Copy(masters), History = gate.Edition == MasterNoteLicenseProbe.Edition.Team ? [.. state.History, r] : [] };
            Validate(next); state = next;
        } }

    /// <summary>
    /// Rebases the case's part of the reconciled master: its data becomes the baseline, and the
    /// case's edits are merged onto it as Confirm merges them.
    /// </summary>
    static ChangeCase ReplayCase(ChangeCase changeCase, Master reconciled) => changeCase with
    {
        Parts = [.. changeCase.Parts.Select(p => p.MasterId != reconciled.Id ? p
            : p with { Baseline = Copy(reconciled.Data), Draft = MergeData(reconciled, p, Token(reconciled)) })]
    };

    /// <summary>
    /// Builds SQL for one case from an in-memory merge of the case, while any unresolved stop on
    /// the comparison blocks generation.
    /// </summary>
    public SqlPlan[] GenerateCase(string caseId, MasterNoteSqlSpike.Db db) { lock (sync)
    {
        gate.RequireExport(); CheckReceived(); var c = state.Cases.Single(c => c.Id == caseId);
        if (Compare(caseId).Masters.Any(m => m.Stop != null)) throw new InvalidDataException("未解決のTBL競合があります。");
        // Rebuild the aggregate document in memory only; never persist it or change the open workspace.
        var masters = state.Masters.Where(m => !(c.DeletedMasterIds ?? []).Contains(m.Id)).Select(m =>
        {
            // Masters the case does not edit pass through unchanged.
            var p = c.Parts.SingleOrDefault(p => p.MasterId == m.Id); if (p is null) return m;
            var merged = MergeData(m, p, Token(state)); return m with { Data = merged, JsonStorage = Maps(m, p, merged) };
        }).Concat(c.AddedMasters ?? []).ToArray();
        // Before holds the current versions of edited masters plus imported baselines. After holds
        // only edited or added masters, so a deleted master appears only on the before side.
        return PlansBetween([.. state.Masters.Where(m => c.Parts.Any(p => p.MasterId == m.Id)), .. c.ImportedBaselines ?? []],
                            [.. masters.Where(m => c.Parts.Any(p => p.MasterId == m.Id) || (c.AddedMasters ?? []).Any(a => a.Id == m.Id))], db);
    }}

    /// <summary>
    /// Normalises cells for comparison. Boolean spellings "true"/"t" become F1 and "false"/"f"
    /// become F0. For datetimes, T becomes a space and trailing fractional zeros are cut, so
    /// "12:00:00.1200" gives "DT12:00:00.12" and "12:00:00.000" gives "DT12:00:00". Other cells use
    /// Diff.Signature.
    /// </summary>
    internal static string CompareSignature(Cell c)
    {
        if (c.Kind == "flag" && c.Raw is "true" or "t" or "false" or "f") return c.Raw is "true" or "t" ? "F1" : "F0";
        if (c.Kind == "datetime" && c.Raw is not null)
        {
            string text = c.Raw.Replace('T', ' ');
            return "DT" + (text.Contains('.') ? text.TrimEnd('0').TrimEnd('.') : text);
        }
        return Diff.Signature(c);
    }
    /// <summary>
    /// A null text is shown as the literal "NULL" before HTML encoding.
    /// </summary>
    internal static string HtmlText(string? text) { return System.Net.WebUtility.HtmlEncode(text ?? "NULL"); }
    /// <summary>
    /// A missing cell shows a dash, and the default, computed and null kinds show fixed labels. Any
    /// other kind shows Raw, or an empty string when Raw is null.
    /// </summary>
    internal static string DisplayCell(Cell? c) => c is null ? "—" : c.Kind switch { "default" => "DB既定値を使用", "computed" => "DB計算結果待ち", "null" => "NULL", _ => c.Raw ?? "" };
}
