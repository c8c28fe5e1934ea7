using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Melronex.Browser;
/// <summary>
/// Signed entitlement rules: envelopes hold unpadded base64url JSON as Payload and a P-256
/// signature (fixed r||s form) over that payload text, the same form ServiceProfilePolicy checks.
/// </summary>
public static class LicensePolicy
{
public static string Base64Url(byte[] bytes)=>System.Buffers.Text.Base64Url.EncodeToString(bytes);
public static byte[] Decode(string text)=>System.Buffers.Text.Base64Url.DecodeFromChars(text);
public static SignedLicense Sign(object payload,ECDsa key)
{
var text=Base64Url(JsonSerializer.SerializeToUtf8Bytes(payload));
return new(text,Base64Url(key.SignData(Encoding.UTF8.GetBytes(text),HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation)));
}
// Property names stay PascalCase, as in the signed payloads, instead of the web defaults.
public static HttpContent RequestContent(object value)=>new StringContent(JsonSerializer.Serialize(value),Encoding.UTF8,"application/json");
/// <summary>
/// The signature is checked over the raw payload text before parsing; then the claims must name
/// this server as issuer and this device (hardware UUID, Windows SID, device key). A nonce is
/// compared only when one was sent; a cached envelope has none to match.
/// </summary>
public static LicenseClaims Verify(SignedLicense value,string publicKey,string issuer,string hardwareUuid,string windowsUserSid,string devicePublicKey,string? nonce=null)
{
if(value.Payload is null||value.Signature is null)throw new InvalidDataException("利用資格の形式が不正です。");
using var server=ECDsa.Create();server.ImportFromPem(publicKey);
if(!server.VerifyData(Encoding.UTF8.GetBytes(value.Payload),Decode(value.Signature),HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))throw new InvalidDataException("利用資格の署名を確認できません。");
var claims=JsonSerializer.Deserialize<LicenseClaims>(Decode(value.Payload))??throw new InvalidDataException("利用資格がありません。");
if(claims.Issuer!=issuer)throw new InvalidDataException("利用資格の発行元が一致しません。");
if(!string.Equals(claims.HardwareUuid,hardwareUuid,StringComparison.OrdinalIgnoreCase)||claims.WindowsUserSid!=windowsUserSid||claims.DevicePublicKey!=devicePublicKey)throw new InvalidDataException("この端末の利用資格ではありません。");
if(nonce!=null&&claims.Nonce!=nonce)throw new InvalidDataException("利用資格の応答が要求と一致しません。");
return claims;
}
/// <summary>
/// Local use needs a granted entitlement and a time before its offline grace ends.
/// </summary>
public static bool CanUse(LicenseClaims claims,DateTimeOffset now)=>claims.Allowed&&now<claims.OfflineValidUntilUtc;
/// <summary>
/// Cloud features also need a running term: the trial, an active subscription, or a site term.
/// </summary>
public static bool CanUseCloud(LicenseClaims claims,DateTimeOffset now)=>CanUse(claims,now)&&(now<claims.TrialExpiresAtUtc||claims.SubscriptionStatus=="active"&&claims.SubscriptionExpiresAtUtc is{} paid&&now<paid||claims.SiteExpiresAtUtc is{} site&&now<site);
/// <summary>
/// A newer LatestVersion counts only while the claims are still within their grace. Missing
/// version parts count as zero, so "1.2.3" equals "1.2.3.0".
/// </summary>
public static bool NewVersion(LicenseClaims claims,string appVersion,DateTimeOffset now)
{
static Version? Parse(string? text)=>Version.TryParse(text,out var v)?new(v.Major,v.Minor,Math.Max(0,v.Build),Math.Max(0,v.Revision)):null;
return now<claims.OfflineValidUntilUtc&&Parse(claims.LatestVersion) is{} latest&&Parse(appVersion) is{} current&&latest>current;
}
}
