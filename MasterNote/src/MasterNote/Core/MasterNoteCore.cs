using System;
using System.Collections.Generic;

namespace MasterNote.Core;

/// <summary>CSV 取り込みの設定（CP932・`NULL` 表記・区切り・見出し・列順）</summary>
public record CsvInputSettings(
    bool Cp932 = false,
    string? NullToken = null,
    char Delimiter = ',',
    bool HasHeader = true,
    string[]? ColumnOrder = null);

/// <summary>後始末に残す戻り場所（ID と保存時刻）</summary>
public record BackupEntry(string Id, DateTimeOffset SavedAt);

/// <summary>案件の受け渡し結果（案件 ID・名前・部品）</summary>
public record HandoffReceipt(string CaseId, string Name, CasePart[] Parts);

/// <summary>取り込み時に人が選んだ行き先（列 + 行）を同時に持つ</summary>
public record ConflictResolution(
    Dictionary<string, MasterNoteSchemaSpike.Column> Columns,
    Dictionary<string, MasterNoteDiffSpike.Row> Rows
);

/// <summary>主ごとの比較結果（列の衝突 + 行の衝突 + 止まる工程）</summary>
public record MasterComparison(
    string MasterId,
    MasterNoteSchemaConflictSpike.Conflict[] Columns,
    MasterNoteConflictSpike.Conflict[] Rows,
    string Stop
);

/// <summary>案件の比較結果（主ごとの比較たち）</summary>
public record Comparison(string CaseId, string Token, MasterComparison[] Masters);

/// <summary>主ごとに SQL 側で動かす手順（前の DDL・DML・後の DDL）</summary>
public record SqlPlan(string MasterId, string BeforeDdl, string Dml, string AfterDdl);
