/*
 * Handles editing a case's masters and comparing them with the current workspace. Every public
 * method takes the sync lock and first checks that the operation is allowed. None of them edit a
 * case in place; each builds a new state record and assigns it. Edit stores a snapshot as the data
 * of a master the case adds, or as the draft of an existing master's part, and it enforces rules
 * on computed columns first. ReimportCsv and SetJsonStorage feed into the same per-part
 * structures, and Compare runs a three-way schema and row merge of baseline, current master and
 * draft.
 */
namespace MasterNote.Core;
using System.Security.Cryptography;
using System.Text.Json;
using Snapshot=MasterNoteIntegrationSpike.Snapshot;

public sealed partial class Workspace
{
    public void Edit(string caseId,string masterId,Snapshot value)
    {
        lock(sync)
        {
            AllowEdit();
            var c=state.Cases.SingleOrDefault(c=>c.Id==caseId) ?? throw new InvalidDataException("不明案件");
            // A master the case plans to delete is rejected before any lookup, so its data cannot
            // drift while the delete is pending.
            if((c.DeletedMasterIds??[]).Contains(masterId))throw new InvalidDataException("削除予定TBLは編集できません。先に削除を取り消してください。");
            var added=(c.AddedMasters??[]).SingleOrDefault(m=>m.Id==masterId);
            // A master the case adds has no baseline, so its checks compare only against its own
            // stored data.
            if(added is not null)
            {ValidateData(added,value);CheckGeneratedRows(added,added.Data,value);
            // For each computed column, the new snapshot must keep the same physical definition.
            // Existing rows must keep the same value signature. New rows may hold only "computed"
            // or "null".
            foreach(var col in added.Data.Columns.Where(c=>c.Computed))
            {if(!col.SamePhysicalDefinition(value.Columns.SingleOrDefault(d=>d.Id==col.Id)))throw new InvalidDataException("既存計算生成列は閲覧専用です。");
                foreach(var row in value.Rows)
                {var src=added.Data.Rows.SingleOrDefault(r=>r.Id==row.Id);
                    if(src is not null && MasterNoteDiffSpike.Diff.Signature(src.Values[col.Id])!=MasterNoteDiffSpike.Diff.Signature(row.Values[col.Id]))throw new InvalidDataException("既存計算生成列は閲覧専用です。");
                    if(src is null && row.Values[col.Id].Kind is not "computed" and not "null")throw new InvalidDataException("計算結果待ちを指定してください。");}}
            // Validate runs on the rebuilt state before it is assigned, so a failing check leaves
            // the state untouched.
            var next=state with{Cases=[.. state.Cases.Select(c=>c.Id!=caseId ? c : c with{AddedMasters=[.. c.AddedMasters.Select(m=>m.Id==masterId?m with{Data=value}:m)]})]};Validate(next);state=next;return;}
            // A master must already be one of the case's parts here; otherwise the edit is
            // refused.
            if(!c.Parts.Any(p=>p.MasterId==masterId))throw new InvalidDataException("案件外マスタ");
            {var oldTopMaster=state.Masters.Single(m=>m.Id==masterId);
                var oldPart=c.Parts.Single(p=>p.MasterId==masterId);
                ValidateData(oldTopMaster,value);
                // Generated rows are checked against both the case baseline and the master's
                // current data.
                CheckGeneratedRows(oldTopMaster,oldPart.Baseline,value);
                CheckGeneratedRows(oldTopMaster,oldTopMaster.Data,value);
                // These are the same computed-column rules as for added masters, but existing rows
                // are matched against the master's current data, not the part's baseline.
                foreach(var col in oldTopMaster.Data.Columns.Where(c=>c.Computed))
                {if(!col.SamePhysicalDefinition(value.Columns.SingleOrDefault(d=>d.Id==col.Id)))throw new InvalidDataException("既存計算生成列の定義は変更できません");
                    foreach(var row in value.Rows)
                    {var src=oldTopMaster.Data.Rows.SingleOrDefault(r=>r.Id==row.Id);
                        if(src is not null && MasterNoteDiffSpike.Diff.Signature(src.Values[col.Id])!=MasterNoteDiffSpike.Diff.Signature(row.Values[col.Id]))throw new InvalidDataException("既存計算生成列は閲覧専用です");
                        if(src is null && row.Values[col.Id].Kind is not "computed" and not "null")throw new InvalidDataException("新規行の計算生成列には計算結果待ちを指定してください");}}}
            // Only the part's Draft is replaced; the master record in state.Masters keeps its
            // data.
            state=state with{Cases=[.. state.Cases.Select(c=>c.Id!=caseId ? c : c with{Parts=[.. c.Parts.Select(p=>p.MasterId==masterId ? p with{Draft=value} : p)]})]};
        }
    }
    public void ReimportCsv(string caseId,string masterId,byte[] bytes,bool cp932=false,string? nullToken=null)
    {
        lock(sync)
        {
            AllowEdit();
            // Single throws unless the master is in state.Masters and is a part of the case, so
            // masters the case only adds cannot be reimported here.
            var master=state.Masters.Single(m=>m.Id==masterId);
            var part=state.Cases.Single(c=>c.Id==caseId).Parts.Single(p=>p.MasterId==masterId);
            // The CSV is merged into the working view of the current draft, with rows matched by
            // the master's merge keys.
            var reimported=MasterNoteIntegrationSpike.CsvReimport.Apply(WorkingData(master,part.Draft),bytes,MergeKeys(master),cp932,nullToken);
            // The merged result is converted back to physical data and goes through Edit. The edit
            // therefore gets every computed-column check while this lock is still held.
            Edit(caseId,masterId,PhysicalData(master,reimported));
        }
    }
    static Dictionary<MasterNoteSqlSpike.Db,Dictionary<string,string>> Maps(Master master,CasePart part,Snapshot data)
    {var r=Copy(master.JsonStorage);
        // A part's mapping replaces the master's whole mapping for that database rather than
        // merging key by key. For example, master {Pg: {a, b}} with part {Pg: {a}} gives {Pg:
        // {a}}.
        if(part.JsonStorage is not null)foreach(var kv in part.JsonStorage)r[kv.Key]=Copy(kv.Value);
        // Entries are then kept only for columns of the given data whose type is json.
        foreach(var db in r.Keys.ToArray())r[db]=r[db].Where(item=>data.Columns.Any(c=>c.Id==item.Key && c.Type=="json")).ToDictionary(x=>x.Key,x=>x.Value);
        return r;
    }
    public void SetJsonStorage(string caseId,string masterId,MasterNoteSqlSpike.Db db,Dictionary<string,string> mapping)
    {
        lock(sync)
        {
            AllowEdit();
            // Values cast from integers that name no Db member are refused.
            if(!Enum.IsDefined(db))throw new InvalidDataException("不明DB");
            var changeCase=state.Cases.Single(c=>c.Id==caseId);
            if((changeCase.DeletedMasterIds??[]).Contains(masterId))throw new InvalidDataException("削除予定TBLは編集できません。");
            var added=(changeCase.AddedMasters??[]).SingleOrDefault(m=>m.Id==masterId);
            if(added is not null)
            {if(mapping.Keys.Any(k=>!added.Data.Columns.Any(col=>col.Id==k && col.Type=="json")))throw new InvalidDataException("不明JSON列");
                // Each json column is passed through JsonSql.Type with this database and mapping;
                // the result is not kept.
                foreach(var c in added.Data.Columns.Where(col=>col.Type=="json"))MasterNoteIntegrationSpike.JsonSql.Type(db,c,mapping);
                var addedMaps=Copy(added.JsonStorage);addedMaps[db]=Copy(mapping);
                var next=state with{Cases=[.. state.Cases.Select(x=>x.Id==caseId ? x with{AddedMasters=[.. x.AddedMasters.Select(m=>m.Id==masterId ? m with{JsonStorage=addedMaps} : m)]} : x)]};Validate(next);state=next;return;
            }
            var part=changeCase.Parts.Single(p=>p.MasterId==masterId);
            // For an existing master, keys are checked against the draft's columns, so JSON
            // columns added in the draft can be mapped.
            if(mapping.Keys.Any(k=>!part.Draft.Columns.Any(d=>d.Id==k && d.Type=="json")))throw new InvalidDataException("不明JSON列");
            foreach(var col in part.Draft.Columns.Where(c=>c.Type=="json"))MasterNoteIntegrationSpike.JsonSql.Type(db,col,mapping);
            // Only the entry for this database is replaced; mappings for other databases are
            // carried over.
            var maps=Copy(part.JsonStorage ?? new Dictionary<MasterNoteSqlSpike.Db,Dictionary<string,string>>());maps[db]=Copy(mapping);
            state=state with{Cases=[.. state.Cases.Select(x=>x.Id!=changeCase.Id ? x : x with{Parts=[.. x.Parts.Select(p=>p.MasterId!=masterId ? p : p with{JsonStorage=maps})]})]};
        }
    }
    /// <summary>
    /// Rows are keyed by Id, so ToDictionary throws if two rows share an Id.
    /// </summary>
    static MasterNoteSchemaConflictSpike.Snapshot Schema(Snapshot s)=>new(s.Columns,s.Rows.ToDictionary(r=>r.Id,r=>MasterNoteIntegrationSpike.Pipeline.SchemaValues(s,r)));
    public Comparison Compare(string caseId,Dictionary<string,Dictionary<string,MasterNoteSchemaSpike.Column>>? columns=null)
    {
        lock(sync)
        {
            CheckReceived();
            var c=state.Cases.Single(x=>x.Id==caseId);
            // One token is taken for the whole comparison and passed to every merge, so all
            // results refer to the same state. Notes are left out, as Confirm leaves them out.
            var token=Token(state with{Notes=null});
            var comparisons=new List<MasterComparison>();
            foreach(var part in c.Parts)
            {var master=state.Masters.Single(m=>m.Id==part.MasterId);
                // A master pending deletion gets no merge. It is flagged when its current data no
                // longer matches the part's baseline, meaning it changed since the case took it.
                if((c.DeletedMasterIds??[]).Contains(master.Id)){comparisons.Add(new MasterComparison(master.Id,[],[],Token(master.Data)==Token(part.Baseline)?null:"削除予定TBLが別案件で変更されています。削除を取り消して再確認してください。"));continue;}
                // The schema merge is three-way: baseline as the base, current master data as
                // theirs, and draft as ours.
                var sch=MasterNoteSchemaConflictSpike.Merge.Compare(Schema(WorkingData(master,part.Baseline)),Schema(WorkingData(master,master.Data)),Schema(WorkingData(master,part.Draft)),token);
                MasterNoteConflictSpike.Conflict[] rows=[];
                string? error=null;
                // The caller's column choices for this master settle the schema; all three
                // snapshots are projected onto those columns before the row merge.
                try{var cols=MasterNoteSchemaConflictSpike.Merge.Finalize(sch,columns?.GetValueOrDefault(master.Id) ?? new(),[],token);rows=MasterNoteConflictSpike.Merge.Compare(MasterNoteIntegrationSpike.Pipeline.Project(part.Baseline,cols),MasterNoteIntegrationSpike.Pipeline.Project(master.Data,cols),MasterNoteIntegrationSpike.Pipeline.Project(part.Draft,cols),cols.Select(c=>c.Id).ToArray(),MergeKeys(master),token).Conflicts.ToArray();}
                catch(InvalidDataException e){error=e.Message;}
                // If finalizing or the row merge throws InvalidDataException, the schema conflicts
                // are still reported, with no row conflicts and the message as the error.
                comparisons.Add(new MasterComparison(master.Id,sch.Conflicts.ToArray(),rows,error));
            }
            // Added masters are checked only for a table name that already exists among current
            // masters.
            foreach(var added in c.AddedMasters ?? [])
                comparisons.Add(new MasterComparison(added.Id,[],[],state.Masters.Any(m=>m.Table==added.Table) ? "追加予定TBL名が最新版と重複しています。" : null));
            return new Comparison(caseId,token,Copy(comparisons.ToArray()));
        }
    }
}
