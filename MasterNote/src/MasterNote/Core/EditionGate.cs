using MasterNoteLicenseProbe;

namespace MasterNote.Core;

/// <summary>
/// The edition in force and its checks. Free may only use the built-in sample; Personal and Team
/// may edit and export; history is Team only. A refusal throws InvalidOperationException.
/// </summary>
internal sealed class EditionGate
{
    public Edition Edition { get; private set; } = Edition.Free;

    /// <summary>
    /// Verify throws on a refused licence before Edition is set, so a failure changes nothing.
    /// </summary>
    public void Activate(byte[] license, string issuerPublicKeyPem) => Edition = LicenseVerifier.Verify(license, issuerPublicKeyPem);
    public void Clear() => Edition = Edition.Free;
    public void RequireEdit() => RequirePaid("編集");
    public void RequireExport() => RequirePaid("保存・出力");
    public void RequireHistory()
    {
        RequirePaid("履歴の利用");
        if (Edition != Edition.Team) throw new InvalidOperationException("履歴の利用はチーム版です");
    }

    private void RequirePaid(string action)
    {
        if (Edition == Edition.Free) throw new InvalidOperationException($"無料版では{action}はできません（サンプルのみ編集できます）");
    }
}
