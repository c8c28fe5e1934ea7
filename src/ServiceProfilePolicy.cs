/*
 * Checks a signed service configuration before it is used. It caps the payload size, checks that
 * the authority key is on the expected curve, and verifies the ECDSA SHA-256 signature over the
 * payload text. Only after that does it decode and deserialize the payload and check every field,
 * ending with the curve of the service's own public key. Any failed step throws
 * InvalidDataException, so a profile is returned only when all checks pass.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Melronex.Browser;

/// <summary>署名済みサービス構成を検証する。</summary>
public static class ServiceProfilePolicy
{
    public static ServiceProfile Verify(SignedLicense envelope, string authorityPublicKey)
    {
        // The limit is 16 × 1024 = 16384 characters of the envelope text, and it is checked before
        // any key import or parsing.
        if (envelope.Payload.Length > 16 * 1024) throw new InvalidDataException("サービス設定が大きすぎます。");
        using var authority = ECDsa.Create();
        authority.ImportFromPem(authorityPublicKey);
        if (authority.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
            throw new InvalidDataException("設定署名の公開鍵が不正です。");
        // The signature covers the UTF-8 bytes of the envelope's payload string as stored, and the
        // payload is decoded and parsed only after this check. The signature must be in
        // fixed-length r‖s form, not DER.
        bool signed = authority.VerifyData(
            Encoding.UTF8.GetBytes(envelope.Payload),
            LicensePolicy.Decode(envelope.Signature),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        if (!signed) throw new InvalidDataException("サービス設定の署名を確認できません。");
        var profile = JsonSerializer.Deserialize<ServiceProfile>(
            LicensePolicy.Decode(envelope.Payload))
            ?? throw new InvalidDataException("サービス設定がありません。");
        if (profile.Version != 1 || profile.Revision < 1 ||
            profile.Mode is not ("general" or "site") ||
            !Regex.IsMatch(profile.Id ?? "", "^[a-z0-9][a-z0-9-]{0,63}$") ||
            string.IsNullOrWhiteSpace(profile.Name) || profile.Name.Length > 100 ||
            !Uri.TryCreate(profile.ServerUrl, UriKind.Absolute, out var server) ||
            server.Scheme != Uri.UriSchemeHttps || !server.IsDefaultPort ||
            server.UserInfo.Length != 0 || server.Query.Length != 0 ||
            server.Fragment.Length != 0 || !profile.ServerUrl.EndsWith('/') ||
            server.AbsoluteUri != profile.ServerUrl)
            throw new InvalidDataException("サービス設定の形式が不正です。");
        // The service key must match the same curve OID as the authority key, which the error
        // message names as P-256.
        using var key = ECDsa.Create();
        key.ImportFromPem(profile.ServerPublicKey);
        if (key.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
            throw new InvalidDataException("サービス公開鍵にはP-256が必要です。");
        return profile;
    }
}
