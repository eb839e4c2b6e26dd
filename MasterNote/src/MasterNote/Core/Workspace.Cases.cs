/*
 * Keeps a workspace's state as one immutable record and changes it by replacing it. Each public
 * member takes the same lock, and each edit builds a candidate state with `with`, runs Validate on
 * it, and assigns it only if that passes, so a failed edit leaves state unchanged. The edition
 * gate checks edits, imports and exports, but the built-in sample skips the edit check.
 * ImportHandoff does a three-way merge of the local case, the incoming case and the last receipt.
 * ExportReview writes an HTML review through a temporary file. Copy and Token serialize to JSON
 * for deep copies and content hashes.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using MasterNoteDiffSpike;
using MasterNoteIntegrationSpike;
using MasterNoteLicenseProbe;
using MasterNoteSchemaSpike;
using MasterNoteSqlSpike;

namespace MasterNote.Core;

public sealed partial class Workspace
{
    /// <summary>
    /// Guards state and gate. It is a Monitor lock, so it can be re-entered, which lets AddMasters
    /// call AddMaster while already holding it.
    /// </summary>
    private readonly object sync = new();
    private readonly EditionGate gate = new();
    /// <summary>
    /// Path keys match case-insensitively on Windows and case-sensitively elsewhere.
    /// </summary>
    private readonly Dictionary<string, string> files = new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    public Workspace(WorkspaceDocument document, string trustedPublicKey) : this(document, trustedPublicKey, false) { }
    /// <summary>
    /// The document is validated and then deep-copied, so later changes to the caller's object
    /// cannot reach state.
    /// </summary>
    private Workspace(WorkspaceDocument document, string trustedPublicKey, bool builtInSample)
    { Validate(document); state = Copy(document); trustedKey = trustedPublicKey; sample = builtInSample; }
    /// <summary>
    /// The sample workspace can be edited without a licence. Every other workspace needs the gate
    /// to allow editing.
    /// </summary>
    private void AllowEdit() { if (!sample) gate.RequireEdit(); }
    public static Workspace OpenSample(string trustedPublicKey)
    {
        // One table with a "key" and a "name" column and one record, keyed on "key".
        var schema = new Snapshot([new Column("key", "code", "text", 20, Default: new Cell("text", "01")), new Column("name", "name", "text", 100, Nullable: false, Default: new Cell("text", "01"))], [new("sample-1", new() { ["key"] = new("text", "001"), ["name"] = new("text", "サンプル商品") })]);
        return new(new(1, "built-in-sample", [new("sample", "mn_sample", ["key"], schema, new())], [], [], null, null, null, 10, null, "workspace", null, null, null), trustedPublicKey, true);
    }
    /// <summary>
    /// If a latest file was recorded, it must still exist and its token must match the one stored.
    /// Otherwise exports stop until the file is imported again.
    /// </summary>
    private void CheckReceived()
    { var r = state.Latest; if (r is not null && (!File.Exists(r.Path) || Storage.FileToken(r.Path) != r.FileToken)) throw new IOException("最新版ファイルが変更されています。再取込が必要です"); }
    public void Activate(byte[] license)
    { lock (sync) gate.Activate(license, trustedKey); }
    public void ClearLicense()
    { lock (sync) gate.Clear(); }

    public Edition Edition { get { lock (sync) return gate.Edition; } }
    /// <summary>
    /// Comparison must come from an earlier compare of this same state and these same handoff
    /// bytes. Any change to either since then makes the import throw.
    /// </summary>
    public void ImportHandoff(string path, Comparison comparison, Dictionary<string, ConflictResolution>? resolutions = null)
    {
        lock (sync)
        {
            gate.RequireHistory();
            // Single() throws unless the handoff holds exactly one case.
            var beforeBytes = Storage.ReadRaw(path); var incoming = ReadHandoff(path); var selected = incoming.Cases.Single();
            // The expected token is the state hash with the file's byte hash appended. Reading the
            // file a second time also catches a write that happened during this import.
            if (comparison.CaseId != selected.Id || comparison.Token != Token(state) + Storage.BytesToken(beforeBytes) || !beforeBytes.SequenceEqual(Storage.ReadRaw(path)))
                throw new InvalidDataException("案件または引継ぎファイルが変更されています。再比較してください");
            var compare = HandoffComparison(incoming);
            // A stop on a table that the incoming case adds or deletes cannot be settled by
            // resolutions, so the import refuses it.
            if (compare.Compare(selected.Id).Masters.Any(m => m.Stop is not null && ((selected.AddedMasters ?? []).Any(a => a.Id == m.MasterId) || (selected.DeletedMasterIds ?? []).Contains(m.MasterId))))
                throw new InvalidDataException("TBL追加・削除の競合を確認してください。");
            // Resolutions may only name tables that the incoming case touches, either as a part or
            // as an added table.
            if (resolutions is not null && resolutions.Keys.Any(k => !selected.Parts.Any(p => p.MasterId == k) && !(selected.AddedMasters ?? []).Any(m => m.Id == k)))
                throw new InvalidDataException("案件外の解決指定");
            var local = state.Cases.SingleOrDefault(c => c.Id == selected.Id);
            // A case not seen before is taken as-is. For a known case, each part's draft is merged
            // against the comparison state, with the resolution for that table if one was given.
            var parts = local is null ? Copy(selected.Parts) : compare.state.Cases.Single().Parts.Select(p =>
            {
                var master = compare.state.Masters.Single(m => m.Id == p.MasterId); var resolution = resolutions?.GetValueOrDefault(master.Id);
                var draft = MergeData(master, p, Token(compare.state), resolution);
                var remote = state.Receipts.Single(r => r.CaseId == selected.Id).Parts.Single(x => x.MasterId == p.MasterId);
                var localPart = local.Parts.Single(x => x.MasterId == p.MasterId);
                // Three-way choice using the last receipt as the base. If local and incoming
                // agree, local is kept. If local still equals the receipt, only the incoming side
                // changed, so incoming wins. If incoming equals the receipt, local wins. If all
                // three differ, the import throws.
                var jsonStorage = Token(localPart.JsonStorage) == Token(p.JsonStorage) ? localPart.JsonStorage
                    : Token(remote.JsonStorage) == Token(localPart.JsonStorage) ? p.JsonStorage
                    : Token(remote.JsonStorage) == Token(p.JsonStorage) ? localPart.JsonStorage
                    : throw new InvalidDataException("JSON保存型が双方で変更されています。設定を揃えて再受取してください");
                return localPart with { Draft = draft, JsonStorage = Copy(jsonStorage) };
            }).ToArray();
            var incomingName = selected.Name; var receipt = state.Receipts?.SingleOrDefault(r => r.CaseId == selected.Id); var name = incomingName;
            if (local is not null && receipt is not null)
            {
                // Same three-way rule for the name. For example, with receipt "A", local "B" and
                // incoming "A", the result is "B".
                name = local.Name == incomingName ? local.Name : local.Name == receipt.Name ? incomingName : incomingName == receipt.Name ? local.Name : throw new InvalidDataException("案件名が双方で変更されています");
            }
            // The receipt is replaced with the incoming name and a copy of its parts. That becomes
            // the base for the next three-way merge.
            var next = state with
            {
                Cases = local is null ? state.Cases.Append(selected with { Name = name, Parts = parts }).ToArray() : state.Cases.Select(c => c.Id != selected.Id ? c : selected with { Name = name, Parts = parts }).ToArray(),
                Receipts = (state.Receipts ?? []).Where(r => r.CaseId != selected.Id).Append(new(selected.Id, selected.Name, Copy(selected.Parts))).ToArray()
            };
            Validate(next); state = next;
        }
    }
    public void ExportReview(string caseId, Db db, string path)
    {
        lock (sync)
        {
            // Needs the export licence, and needs the latest received file to be unchanged.
            gate.RequireExport(); CheckReceived();
            var c = state.Cases.Single(x => x.Id == caseId);
            var comparison = Compare(caseId);
            // Any text that comes from the workspace goes through HtmlText before it is appended.
            // The later style blocks override earlier rules because they come after them.
            var html = new StringBuilder("<!doctype html><html lang=\"ja\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\"><title>案件レビュー</title><style>body{font:16px sans-serif;margin:32px;padding:0 20px;color:#182235}table{border-collapse:collapse;width:max-content;min-width:100%;margin:12px 0}td,th{border:1px solid #ccd3df;padding:10px;text-align:left;white-space:pre;min-width:90px}th{background:#edf3f9}pre{white-space:pre;overflow:auto;background:#f0f3f8;padding:16px}.scroll{overflow:auto}.snapshots{display:flex;gap:20px;overflow:auto}.snapshot{flex:1;min-width:320px}h2{margin-top:36px}</style><h1>")
                .Append(HtmlText(c.Name)).Append("</h1><p>案件の編集内容を確認する資料です。DBへの反映は行いません。</p><p>SQLの出力先DB：").Append(HtmlText(db.ToString())).Append("</p>")
                .Append("<style>body{max-width:1200px;margin:32px auto}.changed{background:#fff0c2}.added{background:#e3f4eb}.removed{background:#fde6e7}.comparison{width:100%;table-layout:fixed}.comparison td{white-space:pre-wrap;overflow-wrap:break-word}.comparison th{white-space:normal}.comparison th:first-child{width:18%}</style><p>色：追加＝緑、変更＝黄色、削除＝赤</p>")
                .Append("<style>.definitions{table-layout:auto;width:max-content;min-width:100%}.definitions td{white-space:pre}.definitions th:first-child{width:auto}</style>")
                .Append("<style>summary{cursor:pointer;padding:12px;background:#edf3f9;font-weight:bold}details{margin:10px 0}.record-list td{vertical-align:top}.record-list details{margin:0}.record-list{width:100%;table-layout:auto}.record-list td{white-space:pre-wrap;overflow-wrap:anywhere}.comparison{min-width:0}.record-list .comparison td{white-space:pre-wrap} .initial-records th{position:sticky;top:0}</style>");
            // Passed by ref, so one counter runs through every call to AppendMasterChanges in this
            // report.
            var detailNumber = 0;
            foreach (var p in c.Parts)
            {
                var master = state.Masters.Single(m => m.Id == p.MasterId);
                html.Append("<h2>").Append(HtmlText(master.Table)).Append("</h2>");
                if ((c.DeletedMasterIds ?? []).Contains(master.Id)) html.Append("<p>このTBLは削除予定です。</p>");
                // For a table marked for deletion, null is passed as the after side instead of the
                // draft.
                AppendMasterChanges(p.Baseline, master.Data, (c.DeletedMasterIds ?? []).Contains(master.Id) ? null : p.Draft, master.Keys, html, ref detailNumber);
                // Shows how many columns and rows this case's changes overlap with other cases,
                // plus the stop message if there is one.
                var comparisonResult = comparison.Masters.Single(m => m.MasterId == master.Id); html.Append("<p>他の案件との変更の重なり：列 ").Append(comparisonResult.Columns.Length).Append("件、レコード ").Append(comparisonResult.Rows.Length).Append("件</p>"); if (comparisonResult.Stop is not null) html.Append("<p>確認が必要です：").Append(HtmlText(comparisonResult.Stop)).Append("</p>");
            }
            var addedTables = (c.AddedMasters ?? []).ToArray();
            var imported = c.ImportedBaselines ?? [];
            foreach (var added in addedTables)
            {
                // An added table that is also in ImportedBaselines is labelled as registering an
                // existing table. Otherwise it is labelled as a new table.
                html.Append("<h2>").Append(HtmlText(added.Table)).Append("</h2><p>").Append(imported.Any(m => m.Id == added.Id) ? "既存TBLの登録予定" : "新規TBLの作成予定").Append("</p>");
                // The before side is the imported data for existing tables, or null for new ones.
                AppendMasterChanges(null, imported.SingleOrDefault(m => m.Id == added.Id)?.Data, added.Data, added.Keys, html, ref detailNumber);
            }
            html.Append("<h2>生成SQL</h2>");
            // If SQL generation throws InvalidDataException, the message is written into the
            // report and the report is still saved. Other exceptions escape.
            try
            {
                var generatedPlans = GenerateCase(caseId, db);
                foreach (var plan in generatedPlans)
                {
                    // Looks up the name among the shared tables and this case's added tables,
                    // because plans can cover either.
                    var name = state.Masters.Concat(c.AddedMasters ?? []).First(m => m.Id == plan.MasterId).Table;
                    string Show(string sql) => string.IsNullOrWhiteSpace(sql) ? "なし" : sql;
                    html.Append("<details><summary>").Append(HtmlText(name)).Append("の生成SQL</summary>")
                        .Append("<h4>1. データ変更前の列定義変更（DDL）</h4><pre>").Append(HtmlText(Show(plan.BeforeDdl))).Append("</pre>")
                        .Append("<h4>2. レコードの追加・変更・削除（DML）</h4><pre>").Append(HtmlText(Show(plan.Dml))).Append("</pre>")
                        .Append("<h4>3. データ変更後の列定義変更（DDL）</h4><pre>").Append(HtmlText(Show(plan.AfterDdl))).Append("</pre></details>");
                }
                if (!generatedPlans.Any()) html.Append("<p>生成するSQL：なし</p>");
            }
            catch (InvalidDataException ex) { html.Append("<p>SQLは生成できません：").Append(HtmlText(ex.Message)).Append("</p>"); }
            html.Append("</html>");
            // The temporary file sits beside the target, with a GUID suffix so names do not
            // collide.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // Existing files and directories are never overwritten. This check runs after the
            // whole HTML has been built.
            if (File.Exists(path) || Directory.Exists(path)) throw new IOException("既存出力先");
            // Writes UTF-8 without a BOM and flushes to disk before the move. File.Move without
            // overwrite throws if the path appears in the meantime. The finally block deletes the
            // temporary file if it is still there.
            try { using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(new UTF8Encoding(false).GetBytes(html.ToString())); stream.Flush(true); } File.Move(temporary, path); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }

    /// <summary>
    /// An empty workspace with a random identifier. No name or database is set yet.
    /// </summary>
    public static Workspace CreateSystem(string publicKey) => new(new(1, Guid.NewGuid().ToString("N"), [], [], [], null, null, null, 10, null, "workspace", null, null, null), publicKey);
    public void SetSystemMetadata(string name, Db database)
    { lock (sync) { AllowEdit(); if (string.IsNullOrWhiteSpace(name) || !Enum.IsDefined(database)) throw new InvalidDataException("システム名・対象DBを指定してください。"); if (state.Database is { } current && current != database && ((state.Masters.Length > 0) || state.Cases.Any(c => (c.AddedMasters ?? []).Length > 0))) throw new InvalidDataException("TBL登録後の対象DBは変更できません。"); state = state with { SystemName = name.Trim(), Database = database }; } }
    /// <summary>
    /// Returns copies of the shared tables plus the case's added tables. A null caseId returns only
    /// the shared tables.
    /// </summary>
    public Master[] CaseMasters(string? caseId) { lock (sync) { var selected = caseId is null ? null : state.Cases.Single(x => x.Id == caseId); return Copy(state.Masters.Concat(selected?.AddedMasters ?? []).ToArray()); } }
    public void AddMaster(string caseId, Master master, CsvInputSettings? csv = null, bool existingDatabaseTable = false)
    {
        lock (sync)
        {
            AllowEdit(); var c = state.Cases.Single(x => x.Id == caseId);
            // The id and the table name must each be unique across the shared tables and this
            // case's added tables.
            if (state.Masters.Concat(c.AddedMasters ?? []).Any(x => x.Id == master.Id || x.Table == master.Table)) throw new InvalidDataException("TBL名または識別子が重複しています。");
            // CSV settings are copied and stored under the table id. With no csv given, earlier
            // settings stay as they were.
            var added = (c.AddedMasters ?? []).Append(Copy(master)).ToArray(); var settings = Copy(c.AddedCsvInputs ?? []); if (csv is not null) settings[master.Id] = Copy(csv);
            // For a table that already exists in the database, a copy is also kept as its imported
            // baseline.
            var baselines = c.ImportedBaselines ?? []; if (existingDatabaseTable) baselines = baselines.Append(Copy(master)).ToArray();
            var next = state with { Cases = state.Cases.Select(x => x.Id != caseId ? x : x with { AddedMasters = added, AddedCsvInputs = settings, ImportedBaselines = baselines }).ToArray() };
            Validate(next); state = next;
        }
    }
    public void AddMasters(string caseId, Master[] masters, Dictionary<string, CsvInputSettings> csv, bool existingDatabaseTables)
    {
        lock (sync)
        {
            AllowEdit(); var before = state;
            // All or nothing. If any table fails, state returns to its value before the loop and
            // the exception is rethrown. A null csv map is allowed.
            try { foreach (var master in masters) AddMaster(caseId, master, csv?.GetValueOrDefault(master.Id), existingDatabaseTables); }
            catch { state = before; throw; }
        }
    }
    public void SetMasterDeleted(string caseId, string masterId, bool deleted)
    {
        lock (sync)
        {
            // Before a table can be marked deleted it is first included in the case, so the case
            // has a part for it.
            AllowEdit(); var beforeCase = state.Cases.Single(x => x.Id == caseId); if (deleted && !beforeCase.Parts.Any(x => x.MasterId == masterId)) IncludeMaster(caseId, masterId);
            var c = state.Cases.Single(x => x.Id == caseId);
            // The id is filtered out first and then appended again, so it never appears twice, and
            // clearing the flag just drops it.
            var targets = (c.DeletedMasterIds ?? []).Where(x => x != masterId).ToArray(); if (deleted) targets = targets.Append(masterId).ToArray();
            var next = state with { Cases = state.Cases.Select(x => x.Id != caseId ? x : x with { DeletedMasterIds = targets }).ToArray() }; Validate(next); state = next;
        }
    }
    public void RemoveCaseMaster(string caseId, string masterId)
    {
        lock (sync)
        {
            // Removes the table from every collection of the case: parts, added tables, CSV
            // settings, baselines and delete marks.
            AllowEdit(); var next = state with { Cases = state.Cases.Select(c => c.Id != caseId ? c : c with { Parts = c.Parts.Where(p => p.MasterId != masterId).ToArray(), AddedMasters = (c.AddedMasters ?? []).Where(m => m.Id != masterId).ToArray(), AddedCsvInputs = c.AddedCsvInputs is null ? null : c.AddedCsvInputs.Where(kvp => kvp.Key != masterId).ToDictionary(kvp => kvp.Key, kvp => kvp.Value), ImportedBaselines = c.ImportedBaselines?.Where(m => m.Id != masterId).ToArray(), DeletedMasterIds = c.DeletedMasterIds?.Where(id => id != masterId).ToArray() }).ToArray() }; Validate(next); state = next;
        }
    }
    /// <summary>
    /// The name is trimmed. An unknown case throws.
    /// </summary>
    public void RenameCase(string caseId, string name) { lock (sync) { AllowEdit(); if (string.IsNullOrWhiteSpace(name)) throw new InvalidDataException("案件名を入力してください。"); if (!state.Cases.Any(x => x.Id == caseId)) throw new InvalidDataException("不明案件"); state = state with { Cases = state.Cases.Select(x => x.Id != caseId ? x : x with { Name = name.Trim() }).ToArray() }; } }
    public void DiscardCase(string caseId) { lock (sync) { AllowEdit(); if (!state.Cases.Any(x => x.Id == caseId)) throw new InvalidDataException("不明案件"); state = state with { Cases = state.Cases.Where(x => x.Id != caseId).ToArray() }; } }

    private static SqlPlan[] PlansBetween(Master[] before, Master[] after, Db db)
    {
        // A table gets a plan if it is new, or if its content hash changed. Changed tables get a
        // diff plan and new ones get a full plan. Tables missing from after get a DROP TABLE plan.
        // For example, if before holds X and Y and after holds X changed plus Z, the plans are
        // diff(X), full(Z) and drop(Y).
        return after.Where(m => before.SingleOrDefault(b => b.Id == m.Id) is not { } b || Token(b) != Token(m)).Select(m =>
            before.SingleOrDefault(b => b.Id == m.Id) is { } previous ? SqlPlanner.Generate(previous, m, db) : SqlPlanner.Full(m, db)).Concat(
            before.Where(m => !after.Any(a => a.Id == m.Id)).Select(m => new SqlPlan(m.Id, "", "", "DROP TABLE " + Sql.Id(db, m.Table) + ";"))).ToArray();
    }

    /// <summary>
    /// Deep copy by a JSON round trip with the shared Options. Anything those options do not
    /// serialize is lost.
    /// </summary>
    internal static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Options), Options)!;
    /// <summary>
    /// Uppercase hex SHA-256 of the JSON bytes. Equal tokens mean equal serialized content under
    /// Options.
    /// </summary>
    internal static string Token<T>(T value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Options)));
}
