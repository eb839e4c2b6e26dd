/*
 * Exercises the storage code beneath the paid save gate. Save writes a document through
 * Storage.Save and returns the file token, which a later save passes as the content it expects, so
 * a write over different content is refused. The tests cover a round trip for a catalog-registered
 * system, pruning of backup generations, restoring a case draft from a backup, refusing a damaged
 * file, and auto-save stopping with the free-edition notice. Every test works in its own temp
 * folder, so no files are shared.
 */
using System.Text.Json;
using MasterNote.Core;
using MasterNote.Desktop;
using MasterNoteSqlSpike;
using static MasterNote.Tests.TestData;

namespace MasterNote.Tests;

/// <summary>
/// Saving is paid, so these run the storage code behind the gate directly, as Workspace.Save
/// does after its check.
/// </summary>
public class StorageTests
{
    static string Save(string path, WorkspaceDocument document, string? expected = null)
    {
        Storage.Save(path, document, expected, false);
        // The token is read after writing and stands for this content; pass it as the expected
        // value on the next save of the same path.
        return Storage.FileToken(path);
    }

    [Fact]
    public void RegisteredSystemIsSavedAndOpenedFromItsManagementFile()
    {
        var root = TempFolder();
        var catalog = new SystemCatalog(root);
        var document = Workspace.OpenSample("").Read() with { ProjectId = "p1", SystemName = "販売", Database = Db.Oracle };
        // The padded name is stored trimmed, as the Read assertion below shows.
        var system = catalog.Register(document.ProjectId!, " 販売 ", Db.Oracle);
        // The management file's folder is created here before saving into it.
        Directory.CreateDirectory(Path.GetDirectoryName(catalog.ManagementPath(system))!);
        Save(catalog.ManagementPath(system), document);
        Assert.Equal([new RegisteredSystem("p1", "販売", Db.Oracle)], catalog.Read());
        var opened = Workspace.Open(catalog.ManagementPath(catalog.Read().Single()), "").Read();
        // Comparing the serialized JSON checks that the reopened document matches the saved one
        // field by field.
        Assert.Equal(JsonSerializer.Serialize(document), JsonSerializer.Serialize(opened));
        catalog.Remember(new SystemSelection("p1", "case", "sample"));
        Assert.Equal("p1", catalog.Navigation().LastSystemId);
        Assert.Equal("sample", catalog.Navigation().Selections.Single().MasterId);
    }

    [Fact]
    public void SavesKeepTheConfiguredNumberOfBackupGenerations()
    {
        var path = Path.Combine(TempFolder(), "master.mnpack");
        var document = Workspace.OpenSample("").Read() with { BackupGenerations = 2 };
        var token = Save(path, document with { SystemName = "v1" });
        // A save that expects another file content is refused.
        Assert.Throws<IOException>(() => Save(path, document, "0000"));
        foreach (var version in new[] { "v2", "v3", "v4" }) token = Save(path, document with { SystemName = version }, token);
        var backups = Workspace.ListBackups(path);
        // With two generations kept, saving v2, v3 and v4 over v1 leaves only the v3 and v2
        // copies, listed newest first, and v1 is pruned.
        Assert.Equal(2, backups.Length);
        Assert.Equal("v3", Workspace.OpenBackupGeneration(path, backups[0].Id, "").Read().SystemName);
        Assert.Equal("v2", Workspace.OpenBackupGeneration(path, backups[1].Id, "").Read().SystemName);
        Assert.Equal("v4", Workspace.Open(path, "").Read().SystemName);
    }

    [Fact]
    public void CaseDraftIsRestoredFromABackupGeneration()
    {
        var path = Path.Combine(TempFolder(), "master.mnpack");
        var workspace = Sample(out var caseId);
        EditName(workspace, caseId, "世代1");
        var token = Save(path, workspace.Read());
        EditName(workspace, caseId, "世代2");
        Save(path, workspace.Read(), token);
        // Two saves leave a single backup, and it holds the 世代1 draft.
        var backup = Workspace.OpenBackupGeneration(path, Workspace.ListBackups(path).Single().Id, "");
        workspace.RestoreCaseDraft(backup.Read(), caseId);
        Assert.Equal("世代1", workspace.Read().Cases.Single().Parts.Single().Draft.Rows.Single().Values["name"].Raw);
        // A backup whose ProjectId differs from the workspace's is refused rather than merged.
        Assert.Throws<InvalidDataException>(() => workspace.RestoreCaseDraft(backup.Read() with { ProjectId = "other" }, caseId));
    }

    [Fact]
    public void DamagedManagementFileIsRefused()
    {
        var path = Path.Combine(TempFolder(), "master.mnpack");
        File.WriteAllBytes(path, Utf8("not a zip"));
        Assert.Throws<InvalidDataException>(() => Workspace.Open(path, ""));
    }

    [Fact]
    public async Task AutoSaveStopsWithTheFreeEditionNotice()
    {
        var path = Path.Combine(TempFolder(), "master.mnpack");
        var workspace = Workspace.OpenSample("");
        // Started on a workspace that matches its file, it has nothing to write.
        await using var current = new AutoSave(workspace, path, false, TimeSpan.FromMilliseconds(10), TimeSpan.Zero, true);
        await using var autoSave = new AutoSave(workspace, path, false, TimeSpan.FromMilliseconds(10), TimeSpan.Zero);
        // Polls up to 200 times at 10 ms, about two seconds, before the assertion checks the
        // refusal.
        for (var i = 0; i < 200 && autoSave.LastResult != SaveResult.PermissionDenied; i++) await Task.Delay(10);
        Assert.Equal(SaveResult.PermissionDenied, autoSave.LastResult);
        Assert.Contains("無料版", autoSave.Error);
        // The refused auto-save wrote no file.
        Assert.False(File.Exists(path));
        Assert.Equal(SaveResult.Unchanged, current.LastResult);
    }
}
