/*
 * Record for one JSON path's value before and after a change.
 */
using System.Text.Json;

namespace MasterNote.Core;

public record JsonChange(string Path, string Before, string After);
