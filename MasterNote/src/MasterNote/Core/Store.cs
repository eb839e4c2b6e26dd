using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using MasterNoteSqlSpike;

namespace MasterNote.Core;

/// <summary>Case and revision history entry.</summary>
public record Revision(
    string Id,
    string? Parent,
    string? CaseName,
    Master[] Before,
    Master[] After,
    string Kind = "case",
    Master[]? SqlBaseline = null,
    DateTimeOffset? RecordedAt = null);

/// <summary>
/// TargetToken is stored under the JSON key "target", so renaming the property keeps saved
/// workspaces readable, but changing that key would leave it unfilled when existing files load.
/// CaseId and RevisionId stay null unless the note is tied to one.
/// </summary>
public record WorkflowNote(
    string Id,
    string Kind,
    [property: JsonPropertyName("target")] string TargetToken,
    string Author,
    string Text,
    DateTimeOffset RecordedAt,
    string? CaseId = null,
    string? RevisionId = null);

/// <summary>Descriptive pointer to the caller's loaded automatic source; never opened by the core.</summary>
public record LatestSource(string Path, string FileToken);

/// <summary>The persisted workspace document: purpose, masters, cases, history.</summary>
public record WorkspaceDocument(
    int Format,
    string? ProjectId,
    Master[] Masters,
    ChangeCase[] Cases,
    Revision[] History,
    Master[]? OutputBaseline = null,
    WorkflowNote[]? Notes = null,
    LatestSource? Latest = null,
    int BackupGenerations = 10,
    HandoffReceipt[]? Receipts = null,
    string Purpose = "workspace",
    Dictionary<string, CsvInputSettings>? CsvInputs = null,
    string? SystemName = null,
    Db? Database = null);
