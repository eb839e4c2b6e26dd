/*
 * Checks the free edition when the app has no issuer key: each listed paid or team job throws
 * InvalidOperationException whose message UserNotifications.ErrorText maps to its FreeUsage text,
 * no licence verifies, and LocalLicenseStore keeps nothing it was refused.
 */
using MasterNote.Core;
using MasterNote.Desktop;
using MasterNoteLicenseProbe;
using MasterNoteSqlSpike;
using static MasterNote.Tests.TestData;

namespace MasterNote.Tests;

/// <summary>The shipped app has no issuer key: every licence is refused and the free edition stays.</summary>
public class EditionTests
{
    [Fact]
    public void FreeEditionEditsTheSampleButStopsPaidAndTeamJobsAtTheGate()
    {
        var folder = TempFolder();
        var workspace = Sample(out var caseId);
        EditName(workspace, caseId, "無料版でも編集できる");
        // Saving, the CSV, review and SQL exports, the DB CSV comparison, shared packs, handoff
        // and system metadata; the last runs on a new system workspace, not on the sample.
        var refused = new Action[]
        {
            () => workspace.Save(Path.Combine(folder, "a.mnpack")),
            () => workspace.ExportCsv("sample", false, "<NULL>", Path.Combine(folder, "a.csv")),
            () => workspace.ExportReview(caseId, Db.MySQL, Path.Combine(folder, "a.html")),
            () => workspace.ExportCase(caseId, Db.MySQL, Path.Combine(folder, "sql")),
            () => workspace.CompareDbCsv("sample", null, Utf8("code,name\r\n"), new CsvInputSettings()),
            () => workspace.SaveShared(Path.Combine(folder, "shared.mnpack")),
            () => workspace.Pull(Path.Combine(folder, "shared.mnpack")),
            () => workspace.ExportHandoff(caseId, Path.Combine(folder, "handoff.mnpack")),
            () => Workspace.CreateSystem("").SetSystemMetadata("販売", Db.MySQL),
        };
        foreach (var job in refused)
        {
            var error = Assert.Throws<InvalidOperationException>(job);
            Assert.Equal(UserNotifications.FreeUsage, UserNotifications.ErrorText(error.Message));
        }
        // The folder stays empty and the edition stays Free, so each job stops before it writes
        // anything.
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
        Assert.Equal(Edition.Free, workspace.Edition);
    }

    [Fact]
    public void LicenceIsRefusedWithoutTheIssuerKeyOrWhenMalformed()
    {
        var withoutKey = Workspace.OpenSample("");
        // With an empty key, Verify throws before it reads the licence at all.
        Assert.Throws<InvalidDataException>(() => withoutKey.Activate(Utf8("{\"Payload\":\"e30=\",\"Signature\":\"AA==\"}")));
        var withKeyText = Workspace.OpenSample("-----BEGIN PUBLIC KEY-----\nAA==\n-----END PUBLIC KEY-----");
        // Whether JSON parsing, base64 decoding or the key import fails, Verify turns the failure
        // into InvalidDataException, and Edition is left unchanged.
        foreach (var license in new[] { "", "{}", "{\"Payload\":\"e30=\",\"Signature\":\"AA==\"}" })
            Assert.Throws<InvalidDataException>(() => withKeyText.Activate(Utf8(license)));
        Assert.Equal(Edition.Free, withoutKey.Edition);
        Assert.Equal(Edition.Free, withKeyText.Edition);
    }

    [Fact]
    public void RefusedLicenceIsNotStored()
    {
        var store = new LocalLicenseStore(TempFolder());
        // Save takes the check as a callback; it throws here, and afterwards there is no file and
        // Read returns null.
        Assert.Throws<InvalidDataException>(() => store.Save(Utf8("{}"), value => LicenseVerifier.Verify(value, "")));
        Assert.False(File.Exists(store.FilePath));
        Assert.Null(store.Read());
    }
}
