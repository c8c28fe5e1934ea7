/*
 * Holds a signed license envelope as payload plus signature, and the claims record that a license
 * carries. LicenseExpiryNotice turns those claims into a warning once the paid term ends within
 * seven days.
 */
using System.Text.Json.Serialization;

namespace Melronex.Browser;

public sealed record SignedLicense(string Payload, string Signature);

public sealed record LicenseClaims(
    int PolicyVersion,
    string Issuer,
    string RegistrationId,
    bool IsNewRegistration,
    string HardwareUuid,
    string WindowsUserSid,
    string DevicePublicKey,
    string Nonce,
    string StartupId,
    bool Allowed,
    string Reason,
    DateTimeOffset ServerTimeUtc,
    DateTimeOffset RegisteredAtUtc,
    DateTimeOffset TrialExpiresAtUtc,
    string SubscriptionStatus,
    DateTimeOffset? SubscriptionExpiresAtUtc,
    DateTimeOffset OfflineValidUntilUtc,
    string SubscriptionUrl,
    string LatestVersion,
    string DownloadUrl,
    DateTimeOffset? SiteExpiresAtUtc = null,
    InputPolicy? InputPolicy = null);

public sealed record LicenseExpiryNotice(DateTimeOffset ExpiresAt, int DaysRemaining, bool Subscription)
{
    /// <summary>
    /// Returns null for site licenses, when paid use was not requested, or when the claims or
    /// current time are missing.
    /// </summary>
    public static LicenseExpiryNotice? Create(LicenseClaims? claims, DateTimeOffset? now, bool paidRequested, bool site)
    {
        if (site || !paidRequested || claims is null || now is null) return null;
        // The subscription date is used only if the status is "active" and it ends later than the
        // trial. Otherwise the trial expiry is used.
        bool subscription = claims.SubscriptionStatus == "active" && claims.SubscriptionExpiresAtUtc is DateTimeOffset x && x > claims.TrialExpiresAtUtc;
        var expiry = subscription ? claims.SubscriptionExpiresAtUtc!.Value : claims.TrialExpiresAtUtc;
        var remaining = expiry - now.Value;
        // Exactly seven days left still produces a notice.
        if (remaining > TimeSpan.FromDays(7)) return null;
        // Partial days round up, so 2.3 days shows 3. A past expiry such as -1.5 days rounds to -1
        // and is clamped to 0.
        return new(expiry, Math.Max(0, (int)Math.Ceiling(remaining.TotalDays)), subscription);
    }
    /// <summary>
    /// A DaysRemaining of 0 means the expiry is at or before now, so the ended wording is chosen.
    /// The date is shown in local time with its offset.
    /// </summary>
    public string Message => (Subscription ? "有償ライセンス" : "有償版の評価期間") + (DaysRemaining == 0
        ? "は終了しました（期限：" + ExpiresAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm zzz") + "）。無償版として引き続き利用できます。会話のPC保存と保存済みファイルは維持されます。"
        : "はあと" + DaysRemaining + "日で終了します（期限：" + ExpiresAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm zzz") + "）。有償機能の継続方法をご確認ください。終了後も無償版を利用できます。");
}
