/*
 * Keeps timestamped copies of a file's raw bytes in a sibling directory named from its full path
 * plus ".backups". Capture passes the bytes through Storage.ReadBytes before copying and names
 * each copy with UTC ticks and a random GUID. List takes the ids back from matching file names,
 * newest first, and Prune deletes all but the first keep of them.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace MasterNote.Core;

internal static partial class Backups
{
    private static string DirectoryFor(string path) => System.IO.Path.GetFullPath(path) + ".backups";

    private static bool Valid(string id)
    {
        if (!BackupIdPattern().IsMatch(id)) return false;
        // The first 19 characters are the zero-padded ticks, so a value above
        // DateTime.MaxValue.Ticks would make the DateTimeOffset constructor in List throw.
        return long.TryParse(id[..19], out var ticks) && ticks <= DateTime.MaxValue.Ticks;
    }

    internal static BackupEntry[] List(string path)
    {
        var directory = DirectoryFor(path);
        if (!Directory.Exists(directory)) return [];

        return Directory.EnumerateFiles(directory, "*.mnpack")
            .Select(System.IO.Path.GetFileName)
            .Where((string? id) => id is not null && Valid(id))
            .Select(id => new BackupEntry(
                id!,
                new DateTimeOffset(long.Parse(id![..19], CultureInfo.InvariantCulture), TimeSpan.Zero)))
            .OrderByDescending(b => b.SavedAt)
            .ThenByDescending(b => b.Id, StringComparer.Ordinal)
            .ToArray();
    }

    internal static string Resolve(string path, string id)
    {
        if (!Valid(id)) throw new InvalidDataException("バックアップ識別子不正");
        return System.IO.Path.Combine(DirectoryFor(path), id);
    }

    internal static string Capture(string path)
    {
        var bytes = Storage.ReadRaw(path);
        _ = Storage.ReadBytes(bytes);
        Directory.CreateDirectory(DirectoryFor(path));
        var id = DateTimeOffset.UtcNow.Ticks.ToString("D19", CultureInfo.InvariantCulture)
            + "-" + Guid.NewGuid().ToString("N") + ".mnpack";
        var target = Resolve(path, id);
        // CreateNew throws rather than overwriting if that name already exists.
        using var stream = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        stream.Flush(flushToDisk: true);
        return target;
    }

    internal static void Prune(string path, int keep)
    {
        // Relies on newest-first order; a keep of zero or less deletes every backup.
        foreach (var old in List(path).Skip(keep))
            try { File.Delete(Resolve(path, old.Id)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    [GeneratedRegex(@"\A[0-9]{19}-[a-f0-9]{32}\.mnpack\z")]
    private static partial Regex BackupIdPattern();
}
