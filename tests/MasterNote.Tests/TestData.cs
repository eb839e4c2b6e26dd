using System.Text;
using MasterNote.Core;
using MasterNoteDiffSpike;

namespace MasterNote.Tests;

/// <summary>Inputs the tests build for themselves: the built-in sample, CSV bytes, temp folders.</summary>
static class TestData
{
    /// <summary>The shipped app's state: no issuer key, so the free edition on the sample.</summary>
    public static Workspace Sample(out string caseId)
    {
        var workspace = Workspace.OpenSample("");
        caseId = workspace.CreateCase("案件", ["sample"]);
        return workspace;
    }

    public static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

    public static Row Row(string id, string code, Cell name) => new(id, new() { ["key"] = new("text", code), ["name"] = name });

    /// <summary>Sets the sample row's name in the case's draft, as Apply does from the grid.</summary>
    public static void EditName(Workspace workspace, string caseId, string name)
    {
        var draft = workspace.Read().Cases.Single(c => c.Id == caseId).Parts.Single().Draft;
        workspace.Edit(caseId, "sample", draft with { Rows = [Row("sample-1", "001", new("text", name))] });
    }

    public static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "mn-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
