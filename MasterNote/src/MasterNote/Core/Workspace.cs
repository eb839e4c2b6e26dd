/*
 * Workspace keeps one immutable WorkspaceDocument in state and changes it by building an edited
 * copy with a with expression, usually checking it with Validate, and then assigning it back, all
 * under a lock on sync. The methods here start a workspace from a first CSV import, store CSV
 * input settings, reimport CSV into a case, add masters to a case, and turn a diverged shared
 * workspace file into a case. Others compare a DB CSV export with official or case data, fold DB
 * values into the masters and replay cases on them, and write or compare single-case handoff
 * files. Files read twice are compared byte for byte, so a change during reading stops the
 * operation.
 */
using System.Buffers;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using MasterNoteSchemaSpike;
using MasterNoteDiffSpike;
using MasterNoteIntegrationSpike;

namespace MasterNote.Core;

public sealed partial class Workspace
{
    /// <summary>
    /// Passed unchanged to the Workspace instances that HandoffComparison builds.
    /// </summary>
    private readonly string trustedKey;
    /// <summary>
    /// Only ever replaced as a whole while holding the lock, so a method that reads it under the
    /// lock sees one consistent document.
    /// </summary>
    private WorkspaceDocument state;
    private readonly bool sample;
    /// <summary>
    /// Builds a case whose parts use the masters at the last shared revision as baseline and the
    /// incoming file's masters as draft, so the other branch's edits can be reviewed and merged
    /// like a normal case. The case id comes from the file's byte token, so integrating the same
    /// bytes again returns the existing id and leaves state unchanged.
    /// </summary>
    public string CreateBranchIntegration(string path, string name)
    {
        lock (sync)
        {
            gate.RequireHistory();
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidDataException("統合案件名が必要です");
            // The file is read, parsed from those bytes, and then read again; if the bytes differ,
            // the parsed document and the token stored in Latest would not describe the same file.
            var raw = Storage.ReadRaw(path);
            var incoming = Storage.ReadBytes(raw);
            if (!raw.SequenceEqual(Storage.ReadRaw(path)))
                throw new IOException("統合元ファイルが変更されました");
            // Only a workspace-purpose file of the same project that carries no cases is accepted.
            if (incoming.ProjectId != state.ProjectId || incoming.Purpose != "workspace" || incoming.Cases.Length != 0)
                throw new InvalidDataException("正式共有ファイル・プロジェクト不一致");
            // The starting point is the Before of the first revision, or the current masters when
            // there is no history; both sides must share it.
            var left = state.History.FirstOrDefault()?.Before ?? state.Masters;
            var right = incoming.History.FirstOrDefault()?.Before ?? incoming.Masters;
            if (Token(left) != Token(right))
                throw new InvalidDataException("共通の開始版がありません");
            // Counts the leading revisions whose tokens match. With local history A,B,C and
            // incoming A,B,D, common is 2 and the basis becomes B.After.
            var common = 0;
            while (common < Math.Min(state.History.Length, incoming.History.Length) &&
                Token(state.History[common]) == Token(incoming.History[common])) common++;
            // If one history is a prefix of the other (for example, incoming A,B against local
            // A,B,C), nothing has branched and integration is refused.
            if (common == state.History.Length || common == incoming.History.Length)
                throw new InvalidDataException("正式版は分岐していません。通常の最新版取込を使用してください");
            var basis = common == 0 ? left : state.History[common - 1].After;
            // Both sides must hold the same set of master ids, compared as sorted sequences.
            if (!state.Masters.Select(m => m.Id).Order().SequenceEqual(incoming.Masters.Select(m => m.Id).Order()))
                throw new InvalidDataException("分岐中のマスタ追加・削除は統合対象外");
            var parts = incoming.Masters.Select(m =>
            {
                var local = state.Masters.Single(x => x.Id == m.Id);
                var original = basis.Single(x => x.Id == m.Id);
                // Table, keys, generated columns and JSON storage must match on both sides by
                // token, so only row data differs between baseline and draft.
                if (local.Table != m.Table || !local.Keys.SequenceEqual(m.Keys) ||
                    Token(local.Generated) != Token(m.Generated) || Token(local.JsonStorage) != Token(m.JsonStorage))
                    throw new InvalidDataException("分岐したマスタ設定を揃えてから統合してください");
                return new CasePart(m.Id, Copy(original.Data), Copy(m.Data), null);
            }).ToArray();
            var id = "branch-" + Storage.BytesToken(raw);
            if (state.Cases.Any(c => c.Id == id))
                return id;
            var changed = state with
            {
                Cases = [.. state.Cases, new ChangeCase(id, name, parts, null, null, null, null)],
                Latest = new LatestSource(Path.GetFullPath(path), Storage.BytesToken(raw))
            };
            Validate(changed);
            state = changed;
            return id;
        }
    }

    /// <summary>
    /// Adds a part whose baseline and draft are both the current master data, so the case starts
    /// with no difference. It returns false without change when the master is already in the case,
    /// and it throws for an unknown case or master.
    /// </summary>
    public bool IncludeMaster(string caseId, string masterId)
    {
        lock (sync)
        {
            AllowEdit();
            var target = state.Cases.SingleOrDefault(x => x.Id == caseId)
                ?? throw new InvalidDataException("不明案件");
            if (target.Parts.Any(x => x.MasterId == masterId)) return false;
            var master = state.Masters.SingleOrDefault(x => x.Id == masterId)
                ?? throw new InvalidDataException("同じシステムのTBLを選択してください。");
            var part = new CasePart(masterId, Copy(master.Data), Copy(master.Data), null);
            var changed = state with
            {
                Cases = [.. state.Cases.Select(x => x.Id != caseId ? x
                    : x with { Parts = [.. x.Parts, part] })]
            };
            Validate(changed);
            state = changed;
            return true;
        }
    }
    /// <summary>
    /// The definition must have no rows. Each imported row gets a fresh GUID id in "N" format, and
    /// the settings used are stored under the master's id for later reimports.
    /// </summary>
    public static Workspace CreateFromCsv(string projectId, Master definition,
        byte[] bytes, CsvInputSettings settings, string publicKey)
    {
        if (definition.Data.Rows.Length != 0)
            throw new InvalidDataException("初回取込は空のマスタ定義を指定してください");
        var imported = CsvInput.Read(definition.Data, bytes,
                MergeKeys(definition), settings)
            .Select(r => r with { Id = Guid.NewGuid().ToString("N") }).ToArray();
        return new Workspace(new WorkspaceDocument(1, projectId,
            [definition with { Data = definition.Data with { Rows = imported } }], [], [],
            null, null, null, 10, null, "workspace",
            new() { [definition.Id] = Copy(settings) }, null, null),
            publicKey);
    }
    /// <summary>
    /// Checks the settings against the master's columns, then stores them in the map returned by
    /// Copy rather than in the map the current state holds.
    /// </summary>
    public void SetCsvInput(string masterId, CsvInputSettings settings)
    {
        lock (sync)
        {
            AllowEdit();
            var master = state.Masters.Single(m => m.Id == masterId);
            CsvInput.Validate(settings, master.Data);
            var values = Copy(state.CsvInputs ?? new());
            values[masterId] = Copy(settings);
            state = state with { CsvInputs = values };
        }
    }
    /// <summary>
    /// Settings are chosen in this order: the argument, then the case's AddedCsvInputs entry, then
    /// the workspace CsvInputs entry; if none exists, it throws. The rows are read against
    /// WorkingData, applied by key with Reimport.Apply, converted back with PhysicalData, and
    /// stored through Edit.
    /// </summary>
    public void ReimportConfiguredCsv(string caseId, string masterId, byte[] bytes,
        CsvInputSettings? inputSettings = null)
    {
        lock (sync)
        {
            AllowEdit();
            var changeCase = state.Cases.Single(c => c.Id == caseId);
            var definition = CaseMasters(caseId).Single(m => m.Id == masterId);
            // Starts from the case's draft when the master is already a part, otherwise from the
            // master data that CaseMasters gives for the case.
            var baseData = changeCase.Parts.SingleOrDefault(p => p.MasterId == masterId)?.Draft
                ?? definition.Data;
            var settings = inputSettings ?? changeCase.AddedCsvInputs?.GetValueOrDefault(masterId)
                ?? state.CsvInputs?.GetValueOrDefault(masterId)
                ?? throw new InvalidDataException("CSV取込設定がありません");
            settings = CsvInput.ForColumns(settings, baseData);
            var current = WorkingData(definition, baseData);
            var rows = CsvInput.Read(current, bytes, MergeKeys(definition), settings);
            Edit(caseId, masterId, PhysicalData(definition,
                Reimport.Apply(current, rows, MergeKeys(definition))));
        }
    }
    /// <summary>
    /// With a null caseId, the export is checked against the official master. Otherwise, it is
    /// checked against the data the case would produce, with added masters looked up first and the
    /// part merged onto it. Deleted masters and cases with any conflict stop are refused.
    /// </summary>
    public DbCsvComparison CompareDbCsv(string masterId, string? caseId, byte[] bytes,
        CsvInputSettings settings)
    {
        lock (sync)
        {
            gate.RequireExport();
            Master definition; string scope;
            if (caseId is null)
            {
                definition = state.Masters.Single(m => m.Id == masterId);
                scope = "正式マスタ";
            }
            else
            {
                var changeCase = state.Cases.Single(c => c.Id == caseId);
                scope = "案件『" + changeCase.Name + "』の反映予定データ";
                if ((changeCase.DeletedMasterIds ?? []).Contains(masterId))
                    throw new InvalidDataException("削除予定テーブルの不存在はCSVでは確認できません。DBでテーブルの有無を確認してください。");
                if (Compare(caseId).Masters.Any(m => m.Stop is not null))
                    throw new InvalidDataException("案件の競合を解決してから照合してください。");
                definition = (changeCase.AddedMasters ?? []).SingleOrDefault(m => m.Id == masterId)
                    ?? state.Masters.Single(m => m.Id == masterId);
                var part = changeCase.Parts.SingleOrDefault(p => p.MasterId == masterId);
                if (part is not null)
                    definition = definition with { Data = MergeData(definition, part, Token(state)) };
            }
            var keys = MergeKeys(definition);
            // DB exports spell flags and datetimes their own way, so keys compare by CompareSignature.
            string key(Row row) => JsonSerializer.Serialize(keys.Select(k => CompareSignature(row.Values[k])).ToArray());
            string Summary(Row row) => string.Join(" / ", keys.Select(k => definition.Data.Columns.Single(c => c.Id == k).DisplayLabel + "=" + Display(row.Values[k])));
            // The configured column order is cleared before the export is read.
            var compareSettings = settings with { ColumnOrder = null };
            var expectedData = definition.Data;
            var rows = CsvInput.Read(expectedData, bytes, keys, compareSettings);
            // ToDictionary throws ArgumentException if two expected rows share a key.
            var expected = expectedData.Rows.ToDictionary(key);
            var observed = new Dictionary<string, Row>();
            foreach (var row in rows)
                if (!observed.TryAdd(key(row), row))
                    throw new InvalidDataException("CSVの主キーが重複しています。");
            var differences = new List<DbCsvDifference>();
            var compared = 0; var fixedDefaults = 0;
            // A missing row gives one whole-row difference. In a present row, default or computed
            // cells are counted but not compared. A row counts as compared only with no difference
            // and no such cell. Example: three expected rows (one missing, one with one default
            // cell, one matching) give compared 1 and fixedDefaults 1.
            foreach (var (primaryKey, actual) in expected)
            {
                if (!observed.TryGetValue(primaryKey, out var live))
                {
                    differences.Add(new(Summary(actual), "行全体", "あり", "なし", "DBに不足"));
                    continue;
                }
                var before = differences.Count; var defaultsInRow = 0;
                foreach (var column in expectedData.Columns)
                {
                    var left = actual.Values[column.Id];
                    var right = live.Values[column.Id];
                    if (left.Kind is "default" or "computed")
                    {
                        fixedDefaults++; defaultsInRow++;
                    }
                    else
                        try
                        {
                            if (CompareSignature(left) != CompareSignature(right))
                                differences.Add(new(Summary(actual), column.DisplayLabel,
                                    Display(left), Display(right), "値の不一致"));
                        }
                        catch (InvalidDataException ex)
                        {
                            // Rethrows with the row's key summary and the column label, so the
                            // failing cell can be found in the export.
                            throw new InvalidDataException(
                                $"DB CSV：{Summary(actual)} / {column.DisplayLabel}：{ex.Message}", ex);
                        }
                }
                if (before == differences.Count && defaultsInRow == 0) compared++;
            }
            // Rows that only the export holds are reported as extra.
            foreach (var (primaryKey, extra) in observed)
                if (!expected.ContainsKey(primaryKey))
                    differences.Add(new(Summary(extra), "行全体", "なし", "あり", "DBに余分"));
            return new DbCsvComparison(scope + " / " + definition.Table,
                expected.Count, observed.Count, compared, fixedDefaults, [.. differences]);
        }

        // Keeps NULL, cells still waiting for a DB value, and the empty string visibly distinct in
        // the report.
        string Display(Cell cell) =>
            cell.Kind == "null" ? "NULL"
            : cell.Kind is "default" or "computed" ? "DBの値待ち"
            : cell.Raw == "" ? "空文字"
            : cell.Raw ?? "";
    }
    /// <summary>
    /// Takes a DB export of one master, replaces the matching local rows with the observed values,
    /// and replays every case on the result. Every observed row must match a local row by key, and
    /// every local row with a default or computed cell must be observed.
    /// </summary>
    public void ObserveDbValues(string masterId, byte[] csv, string? nullToken = null)
    {
        lock (sync)
        {
            AllowEdit();
            // The history check applies only once history exists.
            if (state.History.Length != 0) gate.RequireHistory();
            var master = state.Masters.Single(m => m.Id == masterId);
            var rows = CsvReimport.Read(master.Data, csv, MergeKeys(master), false, nullToken);
            string key(Row row) => JsonSerializer.Serialize(MergeKeys(master).Select(k => CompareSignature(row.Values[k])).ToArray());
            // The observed rows are validated as master data before any key is built from them.
            ValidateData(master, master.Data with { Rows = rows });
            var observed = rows.ToDictionary(key);
            var localKeys = master.Data.Rows.Select(key).ToHashSet();
            if (observed.Keys.Any(k => !localKeys.Contains(k)))
                throw new InvalidDataException("対応するローカル行のないDB実値です");
            if (master.Data.Rows.Any(r => r.Values.Values.Any(v => v.Kind is "default" or "computed")
                && !observed.ContainsKey(key(r))))
                throw new InvalidDataException("DB既定値使用行の実値が不足しています");
            // The observed rows take the local ids of the rows they match, and rows the export
            // omits stay as they are.
            var masters = state.Masters.Select(m => m.Id != masterId ? m
                : m with { Data = Reimport.Apply(master.Data, rows, MergeKeys(master)) }).ToArray();
            // Each case is replayed on the observed master, so case differences are measured
            // against real DB values and its unchanged rows take them too.
            var reconciled = masters.Single(m => m.Id == masterId);
            // Each case is rebuilt by ReplayCase against the reconciled master.
            var cases = state.Cases.Select(c => ReplayCase(c, reconciled)).ToArray();
            // The revision links to the last revision id, or null when history is empty, and keeps
            // the masters from before and after.
            var revision = new Revision(Guid.NewGuid().ToString("N"),
                state.History.LastOrDefault()?.Id, "DB実値照合",
                Copy(state.Masters), Copy(masters), "observation", null, DateTimeOffset.UtcNow);
            var changed = state with { Masters = masters, Cases = cases, OutputBaseline = Copy(masters),
                History = gate.Edition == MasterNoteLicenseProbe.Edition.Team ? [.. state.History, revision] : [] };
            Validate(changed); state = changed;
        }
    }
    /// <summary>
    /// Writes a document holding only the chosen case, with purpose "handoff" and no Latest or
    /// Receipts. Single throws for an unknown case id.
    /// </summary>
    public void ExportHandoff(string caseId, string path)
    {
        lock (sync)
        {
            gate.RequireHistory();
            var target = state.Cases.Single(c => c.Id == caseId);
            SaveDocument(path, state with { Cases = [target], Latest = null, Receipts = null,
                Purpose = "handoff" }, false);
        }
    }

    /// <summary>
    /// Accepts only a handoff file of this project with exactly one case and the same starting
    /// masters. Only the shared length of the two histories must match, so either side may be
    /// ahead. Example: with 3 local and 2 incoming revisions, the first 2 must be equal.
    /// </summary>
    private WorkspaceDocument ReadHandoff(string path)
    {
        var file = Storage.Read(path);
        if (file.Purpose != "handoff" || file.Cases.Length != 1 || file.ProjectId != state.ProjectId)
            throw new InvalidDataException("案件引継ぎファイル・プロジェクト不一致");
        var ownBeforeHistory = state.History.FirstOrDefault()?.Before ?? state.Masters;
        var otherHistory = file.History.FirstOrDefault()?.Before ?? file.Masters;
        if (Token(ownBeforeHistory) != Token(otherHistory))
            throw new InvalidDataException("共通の開始版を確認できません");
        var common = Math.Min(state.History.Length, file.History.Length);
        for (var i = 0; i < common; i++)
            if (Token(state.History[i]) != Token(file.History[i]))
                throw new InvalidDataException("正式版が分岐しています。先に正式版を統合してください");
        return file;
    }

    /// <summary>
    /// Builds a separate Workspace whose Compare shows the incoming case. A new case id is allowed
    /// only without a receipt, and it is compared against the current masters with empty history. A
    /// known case needs its receipt, no added or deleted masters, and the same part masters in the
    /// local case, the incoming case and the receipt.
    /// </summary>
    private Workspace HandoffComparison(WorkspaceDocument incoming)
    {
        var changed = incoming.Cases.Single();
        var older = state.Cases.SingleOrDefault(c => c.Id == changed.Id);
        var receipt = state.Receipts?.SingleOrDefault(r => r.CaseId == changed.Id);
        if (older is null)
        {
            if (receipt is not null)
                throw new InvalidDataException("受取済み案件は確定または終了しています。再登録できません");
            return new Workspace(state with { Cases = [changed], Receipts = null, History = [] }, trustedKey);
        }
        if (receipt is null)
            throw new InvalidDataException("同じ案件IDの共通受取内容がありません。自動上書きできません");
        if ((older.AddedMasters ?? []).Length != 0 || (changed.AddedMasters ?? []).Length != 0 ||
            (older.DeletedMasterIds ?? []).Length != 0 || (changed.DeletedMasterIds ?? []).Length != 0)
            throw new InvalidDataException("TBL追加・削除を含む同じ案件の再受取は自動上書きしません。現在の案件を確認してください。");
        if (!older.Parts.Select(p => p.MasterId).Order()
            .SequenceEqual(changed.Parts.Select(p => p.MasterId).Order()) ||
            !older.Parts.Select(p => p.MasterId).Order()
            .SequenceEqual(receipt.Parts.Select(p => p.MasterId).Order()))
            throw new InvalidDataException("引継ぎ後の対象マスタ変更は別案件として確認してください");
        var refreshedCase = changed.Parts.Select(p =>
        {
            var saved = receipt.Parts.Single(x => x.MasterId == p.MasterId);
            var local = older.Parts.Single(x => x.MasterId == p.MasterId);
            // The baselines of the receipt, the incoming part and the local part must be equal by
            // token.
            if (Token(saved.Baseline) != Token(p.Baseline) || Token(saved.Baseline) != Token(local.Baseline))
                throw new InvalidDataException("引継ぎ案件の開始基準が変更されています");
            // The incoming part is measured from what was last received rather than from its
            // original baseline.
            return p with { Baseline = saved.Draft };
        }).ToArray();
        var refreshedMasters = state.Masters.Select(m =>
        {
            var refreshed = older.Parts.SingleOrDefault(p => p.MasterId == m.Id);
            if (refreshed is null) return m;
            // The masters are set to the local drafts, so the comparison sets incoming changes
            // since receipt against local edits.
            return m with { Data = refreshed.Draft, JsonStorage = Maps(m, refreshed, refreshed.Draft) };
        }).ToArray();
        var cleared = state with
        {
            Masters = refreshedMasters,
            Cases = [changed with { Parts = refreshedCase }],
            History = [],
            OutputBaseline = null,
            Receipts = null
        };
        return new Workspace(cleared, trustedKey);
    }

    /// <summary>
    /// The result token joins the current state token with the file's byte token, tying the
    /// comparison to both. The file is re-read after ReadHandoff so that a change during reading is
    /// caught.
    /// </summary>
    public Comparison CompareHandoff(string path,
        Dictionary<string, Dictionary<string, Column>>? columns = null)
    {
        lock (sync)
        {
            gate.RequireHistory();
            var raw = Storage.ReadRaw(path);
            var incoming = ReadHandoff(path);
            if (!raw.SequenceEqual(Storage.ReadRaw(path)))
                throw new IOException("引継ぎファイルが読込中に変更されました");
            var baseline = HandoffComparison(incoming);
            var result = baseline.Compare(incoming.Cases.Single().Id, columns);
            return result with { Token = Token(state) + Storage.BytesToken(raw) };
        }
    }
}
