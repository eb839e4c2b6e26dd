using System.Security.Cryptography;
using System.Text.Json;

namespace MasterNoteLicenseProbe;

/// <summary>
/// Checks a licence offline against the issuer's PEM public key. The file is UTF-8 JSON
/// {"Payload": base64, "Signature": base64}; the payload is {"Edition": "Personal" | "Team"},
/// signed with ECDSA P-256 and SHA-256. Nothing is changed; a refusal throws.
/// </summary>
public static class LicenseVerifier
{
    record Envelope(string Payload, string Signature);
    record Content(string Edition);

    public static Edition Verify(byte[] license, string issuerPublicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(issuerPublicKeyPem)) throw new InvalidDataException("ライセンスの署名確認鍵がありません");
        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(license) ?? throw new InvalidDataException("ライセンスファイルの形式が不正です");
            var payload = Convert.FromBase64String(envelope.Payload);
            using var key = ECDsa.Create();
            key.ImportFromPem(issuerPublicKeyPem);
            if (key.KeySize != 256 || !key.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256))
                throw new InvalidDataException("ライセンスの署名を確認できません");
            return JsonSerializer.Deserialize<Content>(payload)?.Edition switch
            {
                "Personal" => Edition.Personal,
                "Team" => Edition.Team,
                _ => throw new InvalidDataException("ライセンスの版が不正です")
            };
        }
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException or CryptographicException)
        {
            throw new InvalidDataException("ライセンスファイルの形式が不正です", ex);
        }
    }
}
