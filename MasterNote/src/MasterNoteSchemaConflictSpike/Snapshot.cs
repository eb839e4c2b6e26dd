/*
 * Schema merge data: snapshots pair columns with rows keyed by row ID; conflicts and results carry
 * column versions.
 */
using System.Text.Json;
using MasterNoteSchemaSpike;

namespace MasterNoteSchemaConflictSpike;
public record Snapshot(Column[] Columns,Dictionary<string,Dictionary<string,string>> Rows);
public record Conflict(string ColumnId,string Reason,Column? Base,Column? Latest,Column? Mine);
public record Result(Column[] Columns,List<Conflict>Conflicts,Column[] Baseline,string Version);
