/*
 * Records hold the result of checking database rows against expected CSV rows.
 */
using MasterNote.Core;
using MasterNoteDiffSpike;
using MasterNoteIntegrationSpike;
using MasterNoteSchemaSpike;

namespace MasterNote.Core;

public record DbCsvDifference(string Key, string Column, string Expected, string Actual, string Kind);
/// <summary>
/// A comparison matches only when there are no differences and no unchecked cells.
/// </summary>
public record DbCsvComparison(string Target, int ExpectedRows, int ActualRows, int MatchedRows, int UncheckedCells, DbCsvDifference[] Differences) { public bool Matches => Differences.Length == 0 && UncheckedCells == 0; }
