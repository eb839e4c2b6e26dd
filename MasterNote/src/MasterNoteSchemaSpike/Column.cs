/*
 * Records describing a table column, its per-database type overrides, and a plan made of column
 * changes plus a Stops string list; display helpers fall back to the physical Name when
 * LogicalName is blank.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using MasterNoteDiffSpike;

namespace MasterNoteSchemaSpike;

public record PhysicalTypes(string? MySQL=null,string? PostgreSQL=null,string? Oracle=null,string OracleLength="CHAR");

public record Column(
    string Id,
    string Name,
    string Type,
    int Size=0,
    int Scale=0,
    bool Nullable=true,
    Cell? Default=null,
    bool Computed=false,
    PhysicalTypes? Physical=null,
    string FlagValues="01",
    // 画面・整合性確認用の論理名。物理名はNameから変更しない。
    // 旧JSONに無い場合は物理名を表示に使う。
    string? LogicalName=null)
{
    [JsonIgnore]
    public string DisplayName=>string.IsNullOrWhiteSpace(LogicalName)?Name:LogicalName!;

    [JsonIgnore]
    public string DisplayLabel=>string.IsNullOrWhiteSpace(LogicalName)?Name:$"{LogicalName}（{Name}）";

    public bool SamePhysicalDefinition(Column other)
        =>other is not null&&this with{LogicalName=null}==other with{LogicalName=null};
}
public record Change(string Action,Column? Before,Column? After);
public record Plan(List<Change> Changes,List<string> Stops);
