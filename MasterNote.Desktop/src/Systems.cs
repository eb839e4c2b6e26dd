/*
 * Stores the registered-systems list and the last navigation choices as JSON files under the
 * root's user-data folder, and derives each system's data and output paths. Both JSON files are
 * written to a uniquely named temp file that is then moved over the target, and the temp file is
 * deleted if it is still there. A system's data folder is named from the SHA-256 hex of its Id, so
 * changing the Name keeps the folder, while the Excluded flag picks the parent.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MasterNoteSqlSpike;

namespace MasterNote.Desktop;

public record RegisteredSystem(string Id, string Name, Db Database, bool Excluded = false)
{
    /// <summary>
    /// Displaying the record shows its name.
    /// </summary>
    public override string ToString() => Name;
}

public record SystemSelection(string SystemId, string CaseId, string MasterId);
public record NavigationState(string? LastSystemId, SystemSelection[] Selections);

public sealed class SystemCatalog
{
    private readonly string root;

    public SystemCatalog(string root) { this.root = root; }

    private string IndexPath { get { return Path.Combine(root, "user-data", "systems.json"); } }

    public RegisteredSystem[] Read()
    {
        if (!File.Exists(IndexPath)) return [];
        // A JSON null literal deserializes to null and is reported as unreadable.
        var items = JsonSerializer.Deserialize<RegisteredSystem[]>(File.ReadAllBytes(IndexPath))
            ?? throw new InvalidDataException("システム一覧を読み込めません。");
        // Rejects blank Ids or Names, Db values outside the enum, and duplicate Ids.
        if (items.Any(x => string.IsNullOrWhiteSpace(x.Id) || string.IsNullOrWhiteSpace(x.Name) ||
                !Enum.IsDefined(x.Database)) || items.Select(x => x.Id).Distinct().Count() != items.Length)
            throw new InvalidDataException("システム一覧が不正です。");
        return items;
    }

    public string Folder(RegisteredSystem system)
    {
        // The folder name is the full 64-character uppercase hex hash of the Id.
        return Path.Combine(root, "data", system.Excluded ? "除外済み" : "管理中",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(system.Id))));
    }

    public string ManagementPath(RegisteredSystem system) { return Path.Combine(Folder(system), "master.mnpack"); }

    public NavigationState Navigation()
    {
        var path = Path.Combine(root, "user-data", "navigation.json");
        if (!File.Exists(path)) return new(null, []);
        return JsonSerializer.Deserialize<NavigationState>(File.ReadAllBytes(path)) ?? new(null, []);
    }

    public void Remember(SystemSelection selected)
    {
        var previous = Navigation();
        Directory.CreateDirectory(Path.Combine(root, "user-data"));
        var path = Path.Combine(root, "user-data", "navigation.json");
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(new NavigationState(
                selected.SystemId,
                previous.Selections.Where(x => x.SystemId != selected.SystemId).Append(selected).ToArray())));
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public RegisteredSystem Register(string projectId, string name, Db database)
    {
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(projectId) || !Enum.IsDefined(database))
            throw new InvalidDataException("システム名・対象DBを指定してください。");
        var systems = Read();
        // Registering an Id that already exists returns the stored entry, ignoring the new name
        // and database.
        if (systems.SingleOrDefault(x => x.Id == projectId) is { } existing) return existing;
        var added = new RegisteredSystem(projectId, name.Trim(), database);
        Write([.. systems, added]);
        return added;
    }

    public void Write(RegisteredSystem[] items)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(IndexPath)!);
        var temp = IndexPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(items));
            // Moving with overwrite replaces the index in one step; the finally block deletes the
            // temp file only when the move did not happen.
            File.Move(temp, IndexPath, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public string NewOutput(RegisteredSystem? system, string subject, string role)
    {
        // Replaces invalid file-name and control characters with '_', then trims whitespace and
        // trailing dots.
        string Safe(string value) { return string.Concat(value.Select(d => Path.GetInvalidFileNameChars().Contains(d) || char.IsControl(d) ? '_' : d)).Trim().TrimEnd('.'); }
        var now = DateTimeOffset.Now;
        // An 8-hex-digit prefix of the Id hash separates systems with the same name; without a
        // system, a fixed sample folder is used.
        var systemPart = system is null ? "サンプル" : Safe(system.Name) + "_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(system.Id))).Substring(0, 8);
        var day = Path.Combine(root, "output", systemPart, now.ToString("yyyy-MM-dd"));
        Directory.CreateDirectory(day);
        // Returns a path without an extension inside a per-day folder, in the form
        // HHmmss_subject_role_xxxxxx, where the subject is cut to 60 characters and xxxxxx is six
        // GUID hex digits; no file is created.
        return Path.Combine(day, now.ToString("HHmmss") + "_" + Safe(subject).Substring(0, Math.Min(Safe(subject).Length, 60)) + "_" + role + "_" + Guid.NewGuid().ToString("N").Substring(0, 6));
    }
}
