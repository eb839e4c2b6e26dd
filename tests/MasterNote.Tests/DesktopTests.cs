/*
 * Tests the desktop helpers that need no window: RecordView.Select filters and sorts the shared
 * three-row Data, ApplicationReset.Clear removes the app's folders under a root, and
 * PortableFolders.FindRoot picks the folder that holds the app's files. The disk tests work in
 * fresh folders from TempFolder.
 */
using MasterNote.Desktop;
using MasterNoteDiffSpike;
using MasterNoteIntegrationSpike;
using MasterNoteSchemaSpike;
using static MasterNote.Tests.TestData;

namespace MasterNote.Tests;

/// <summary>The desktop's classes that hold no window.</summary>
public class DesktopTests
{
    static readonly Snapshot Data = new([new Column("code", "code", "text", 10), new Column("price", "price", "decimal", 8, 2)],
    [
        new("a", new() { ["code"] = new("text", "Apple"), ["price"] = new("number", "10.5") }),
        new("b", new() { ["code"] = new("text", "banana"), ["price"] = new("null") }),
        new("c", new() { ["code"] = new("text", "Cherry"), ["price"] = new("number", "9.75") }),
    ]);

    /// <summary>
    /// Runs RecordView.Select with the given filters and optional sort column and returns the ids
    /// in result order.
    /// </summary>
    static string[] Ids(Dictionary<string, RecordFilter> filters, string? sort = null, bool descending = false) =>
        [.. RecordView.Select(Data, filters, sort, descending).Select(r => r.Id)];

    [Fact]
    public void RecordsAreFilteredAndSorted()
    {
        Assert.Equal(["a", "b"], Ids(new() { ["code"] = new(1, "A") }));
        Assert.Equal(["b"], Ids(new() { ["code"] = new(2, "BANANA") }));
        Assert.Equal(["b"], Ids(new() { ["price"] = new(3, "") }));
        Assert.Equal(["a", "c"], Ids(new() { ["price"] = new(4, "") }));
        // Numbers sort by value, not text, and NULL comes first.
        Assert.Equal(["b", "c", "a"], Ids([], "price"));
        // Descending reverses the whole order, so NULL moves last: 10.5 (a), 9.75 (c), then b.
        Assert.Equal(["a", "c", "b"], Ids([], "price", true));
        // Apple, banana, Cherry: the text sort ignores letter case, where an ordinal sort would
        // put Cherry before banana.
        Assert.Equal(["a", "b", "c"], Ids([], "code"));
    }

    [Fact]
    public void ResetRemovesTheAppFoldersAndKeepsTheRest()
    {
        var root = TempFolder();
        // The three app folders, one of them nested, plus a licence file inside user-data and an
        // executable beside them.
        foreach (var folder in new[] { "data/管理中", "user-data", "output/x" }) Directory.CreateDirectory(Path.Combine(root, folder));
        File.WriteAllText(Path.Combine(root, "user-data", "license.mnlicense"), "x");
        File.WriteAllText(Path.Combine(root, "MasterNote.exe"), "");
        // The app passes its base directory, which ends with a separator.
        ApplicationReset.Clear(root + Path.DirectorySeparatorChar);
        // Only the executable is left, so all three folders went with their contents, the licence
        // file included.
        Assert.Equal(["MasterNote.exe"], Directory.EnumerateFileSystemEntries(root).Select(Path.GetFileName));
    }

    [Fact]
    public void ResetRefusesALinkedFolderAndMovesNothing()
    {
        var root = TempFolder(); var outside = TempFolder();
        Directory.CreateDirectory(Path.Combine(root, "data"));
        // The link inside data points at a folder outside root.
        Directory.CreateSymbolicLink(Path.Combine(root, "data", "link"), outside);
        Directory.CreateDirectory(Path.Combine(root, "output"));
        // Clear throws IOException, and afterwards the link and the output folder are both still
        // there.
        Assert.Throws<IOException>(() => ApplicationReset.Clear(root));
        Assert.True(Directory.Exists(Path.Combine(root, "data", "link")));
        Assert.True(Directory.Exists(Path.Combine(root, "output")));
    }

    [Fact]
    public void ReleaseAppFolderKeepsItsFilesBesideTheExecutable()
    {
        var release = TempFolder();
        var app = Directory.CreateDirectory(Path.Combine(release, "app")).FullName;
        // With no MasterNote.exe in its parent, the app folder is its own root; once the
        // executable sits in the parent, the parent is returned instead.
        Assert.Equal(app, PortableFolders.FindRoot(app));
        File.WriteAllText(Path.Combine(release, "MasterNote.exe"), "");
        Assert.Equal(release, PortableFolders.FindRoot(app));
    }
}
