/*
 * Pairs a filter mode number, interpreted by RecordView, with its text.
 */
using MasterNoteDiffSpike;
using MasterNoteIntegrationSpike;
using MasterNoteSchemaSpike;

namespace MasterNote.Desktop;

public record RecordFilter(int Mode, string Value);
