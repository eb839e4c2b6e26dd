/*
 * Carries generated SQL in three parts: DDL before, DML, DDL after.
 */
using MasterNoteDiffSpike;
using MasterNoteSchemaSpike;
using MasterNoteSqlSpike;

namespace MasterNoteIntegrationSpike;

public record StagedOutput(string BeforeDdl, string Dml, string AfterDdl);
