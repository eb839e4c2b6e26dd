/*
 * Holds a column schema together with the rows that use it, as one immutable record.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.IO.Compression;
using MasterNoteSchemaSpike;
using MasterNoteDiffSpike;
namespace MasterNoteIntegrationSpike;

public record Snapshot(Column[] Columns, Row[] Rows);
