using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace Melronex.Browser.Tests;

public class LicenseTests
{
    static readonly DateTimeOffset T = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
    const string Server = "https://licence.test/gemini-hooks/";
    const string Uuid = "6f1c2a9e-1111-4222-8333-944455556666";
    const string Sid = "S-1-5-21-1-2-3-1001";
    const string DeviceKey = "-----BEGIN PUBLIC KEY-----\ndevice\n-----END PUBLIC KEY-----";

    /// <summary>
    /// Without site the claims carry the kind "trial", and with it "site". By default the trial
    /// ended a day before T and the offline grace lasts three days past T.
    /// </summary>
    static LicenseClaims Claims(bool allowed = true, DateTimeOffset? trial = null, string subscription = "none",
        DateTimeOffset? paidUntil = null, DateTimeOffset? site = null, DateTimeOffset? offline = null,
        string latest = "1.0.0", string issuer = Server, string uuid = Uuid, string nonce = "n1", InputPolicy? input = null) =>
        new(1, issuer, "reg-1", false, uuid, Sid, DeviceKey, nonce, "start-1", allowed, site is null ? "trial" : "site",
            T, T.AddDays(-30), trial ?? T.AddDays(-1), subscription, paidUntil, offline ?? T.AddDays(3),
            null!, latest, null!, site, input);

    [Fact]
    public void Base64UrlIsUnpaddedAndDecodesBack()
    {
        byte[] bytes = [0xfb, 0xff, 0xfe, 0x00, 0x3e];
        string text = LicensePolicy.Base64Url(bytes);
        // Standard base64 of these bytes is "+//+AD4=". The URL alphabet swaps + and / for - and
        // _, and the padding is dropped.
        Assert.Equal("-__-AD4", text);
        Assert.Equal(bytes, LicensePolicy.Decode(text));
    }

    [Fact]
    public void CanUseEndsWithTheOfflineGraceAndNeedsAGrant()
    {
        var claims = Claims(offline: T);
        // The offline grace ends exactly at its time: one tick before still counts, but T itself
        // does not.
        Assert.True(LicensePolicy.CanUse(claims, T.AddTicks(-1)));
        Assert.False(LicensePolicy.CanUse(claims, T));
        Assert.False(LicensePolicy.CanUse(Claims(allowed: false), T));
    }

    [Fact]
    public void CanUseCloudNeedsARunningTrialSubscriptionOrSiteTerm()
    {
        // Each term end is exclusive, like the offline grace.
        Assert.True(LicensePolicy.CanUseCloud(Claims(trial: T.AddTicks(1)), T));
        Assert.False(LicensePolicy.CanUseCloud(Claims(trial: T), T));
        Assert.True(LicensePolicy.CanUseCloud(Claims(subscription: "active", paidUntil: T.AddDays(1)), T));
        // A subscription needs the status "active" as well as a paid-until time in the future.
        Assert.False(LicensePolicy.CanUseCloud(Claims(subscription: "canceled", paidUntil: T.AddDays(1)), T));
        Assert.False(LicensePolicy.CanUseCloud(Claims(subscription: "active", paidUntil: T), T));
        Assert.True(LicensePolicy.CanUseCloud(Claims(site: T.AddDays(1)), T));
        Assert.False(LicensePolicy.CanUseCloud(Claims(site: T), T));
        // A running term does not outlast the offline grace.
        Assert.False(LicensePolicy.CanUseCloud(Claims(trial: T.AddDays(9), offline: T), T));
    }

    [Fact]
    public void NewVersionComparesVersionsWhileTheClaimsAreCurrent()
    {
        Assert.True(LicensePolicy.NewVersion(Claims(latest: "1.0.10"), "1.0.9", T));
        Assert.False(LicensePolicy.NewVersion(Claims(latest: "1.0.9.0"), "1.0.9", T));
        Assert.False(LicensePolicy.NewVersion(Claims(latest: "1.0.8"), "1.0.9", T));
        Assert.False(LicensePolicy.NewVersion(Claims(latest: "next"), "1.0.9", T));
        // Once the offline grace has ended, no update is reported.
        Assert.False(LicensePolicy.NewVersion(Claims(latest: "2.0.0", offline: T), "1.0.9", T));
    }

    // Every envelope is signed with a throwaway key made here; the program embeds no key, so it
    // accepts none of them.
    [Fact]
    public void VerifyRefusesBadSignatureOtherDeviceWrongNonceAndWrongIssuer()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string pem = key.ExportSubjectPublicKeyInfoPem();
        LicenseClaims Check(SignedLicense signed, string uuid = Uuid, string nonce = "n1") =>
            LicensePolicy.Verify(signed, pem, Server, uuid, Sid, DeviceKey, nonce);
        Assert.Contains("署名", Assert.Throws<InvalidDataException>(() => Check(LicensePolicy.Sign(Claims(), other))).Message);
        var good = LicensePolicy.Sign(Claims(), key);
        // Swapping the payload keeps the old signature, so verification fails on the signature
        // before any field is compared.
        var tampered = good with { Payload = LicensePolicy.Base64Url(JsonSerializer.SerializeToUtf8Bytes(Claims(uuid: "00000000-0000-4000-8000-000000000001"))) };
        Assert.Contains("署名", Assert.Throws<InvalidDataException>(() => Check(tampered)).Message);
        Assert.Contains("端末", Assert.Throws<InvalidDataException>(() => Check(good, uuid: "00000000-0000-4000-8000-000000000001")).Message);
        Assert.Contains("要求", Assert.Throws<InvalidDataException>(() => Check(good, nonce: "n2")).Message);
        Assert.Contains("発行元", Assert.Throws<InvalidDataException>(() => Check(LicensePolicy.Sign(Claims(issuer: "https://other.test/"), key))).Message);
    }

    [Fact]
    public async Task RefreshRefusesInThisBuildWithoutAServerKey()
    {
        var runtime = LicenseRuntime.Current;
        // The build embeds no server public key, so refresh cannot succeed and the runtime stays
        // in development mode.
        await runtime.RefreshAsync();
        Assert.True(runtime.DevelopmentMode);
        Assert.False(runtime.Allowed);
        Assert.False(runtime.CloudAllowed);
        Assert.Equal("起動認証サーバーの公開鍵を組み込んだ配布版が必要です。", runtime.Message);
        // Reassess keeps the refusal in place.
        runtime.Reassess();
        Assert.False(runtime.Allowed);
    }

    [Fact]
    public void ExpiryNoticeCountsDaysUpAndPrefersALongerActiveSubscription()
    {
        var trial = Claims(trial: T.AddDays(2.1));
        // No notice is given when site is true or when paidRequested is false.
        Assert.Null(LicenseExpiryNotice.Create(trial, T, paidRequested: true, site: true));
        Assert.Null(LicenseExpiryNotice.Create(trial, T, paidRequested: false, site: false));
        // 7.5 days is outside the notice window.
        Assert.Null(LicenseExpiryNotice.Create(Claims(trial: T.AddDays(7.5)), T, true, false));
        var soon = LicenseExpiryNotice.Create(trial, T, true, false)!;
        // 2.1 days round up to 3.
        Assert.Equal((3, false), (soon.DaysRemaining, soon.Subscription));
        Assert.Contains("あと3日", soon.Message);
        var ended = LicenseExpiryNotice.Create(Claims(trial: T.AddDays(-1)), T, true, false)!;
        Assert.Equal(0, ended.DaysRemaining);
        Assert.Contains("終了しました", ended.Message);
        // The active subscription ends later than the trial, so the notice follows the
        // subscription.
        var paid = LicenseExpiryNotice.Create(Claims(trial: T.AddDays(1), subscription: "active", paidUntil: T.AddDays(5)), T, true, false)!;
        Assert.Equal((5, true, T.AddDays(5)), (paid.DaysRemaining, paid.Subscription, paid.ExpiresAt));
    }

    [Fact]
    public void InputPolicyReplacesOnlyWithAHigherOrTheSameRevision()
    {
        var current = new InputPolicy(3, true, false);
        Assert.True(InputPolicy.CanReplace(null, current));
        Assert.True(InputPolicy.CanReplace(current, new InputPolicy(4, false, false)));
        // Within the same revision, only identical content may replace the current policy.
        Assert.True(InputPolicy.CanReplace(current, new InputPolicy(3, true, false)));
        Assert.False(InputPolicy.CanReplace(current, new InputPolicy(3, true, true)));
        Assert.False(InputPolicy.CanReplace(current, new InputPolicy(2, true, false)));
    }

    static readonly SignedLicense Envelope = new("payload", "signature");
    static Func<SignedLicense, LicenseClaims> Gives(InputPolicy policy) => _ => Claims(input: policy);

    [Fact]
    public void InputPolicyStoreRestoresAcceptsAndRefusesRollback()
    {
        string file = Path.Combine(TestData.NewFolder(), "policy", "input.bin");
        var store = new InputPolicyStore(File.ReadAllBytes, File.WriteAllBytes);
        store.Accept(file, Envelope, Gives(new InputPolicy(3, true, false)));
        Assert.True(File.Exists(file));
        var restored = new InputPolicyStore(File.ReadAllBytes, File.WriteAllBytes);
        restored.Restore(file, Gives(new InputPolicy(3, true, false)));
        Assert.Equal(new InputPolicy(3, true, false), restored.Effective);
        byte[] before = File.ReadAllBytes(file);
        // A lower revision is refused and the file stays byte for byte the same.
        Assert.Throws<InvalidDataException>(() => restored.Accept(file, Envelope with { Payload = "older" }, Gives(new InputPolicy(2, false, false))));
        Assert.Equal(before, File.ReadAllBytes(file));
        // An older cache or one that fails verification marks the store failed, which blocks both.
        restored.Restore(file, Gives(new InputPolicy(2, false, false)));
        Assert.True(restored.Failed);
        // A failed store reports the highest revision with both flags set, while Current keeps the
        // last good policy.
        Assert.Equal(new InputPolicy(int.MaxValue, true, true), restored.Effective);
        Assert.Equal(3, restored.Current!.Revision);
        var bad = new InputPolicyStore(File.ReadAllBytes, File.WriteAllBytes);
        bad.Restore(file, _ => throw new CryptographicException());
        Assert.True(bad.Failed);
    }

    [Fact]
    public void FrozenInputPolicyStoreIgnoresPoliciesUntilTheNextStartup()
    {
        string file = Path.Combine(TestData.NewFolder(), "input.bin");
        var store = new InputPolicyStore(File.ReadAllBytes, File.WriteAllBytes);
        store.Freeze();
        // While frozen, Accept neither writes the file nor changes Current.
        store.Accept(file, Envelope, Gives(new InputPolicy(1, true, true)));
        Assert.False(File.Exists(file));
        Assert.Null(store.Current);
        store.BeginStartup();
        store.Accept(file, Envelope, Gives(new InputPolicy(1, true, true)));
        store.Freeze();
        // A Restore while frozen leaves Failed unset even though verification would throw.
        store.Restore(file, _ => throw new CryptographicException());
        Assert.False(store.Failed);
    }

    [Fact]
    public void FailedInputPolicyWriteKeepsTheOldPolicyAndBlocksEverything()
    {
        string file = Path.Combine(TestData.NewFolder(), "input.bin");
        // The writer throws, so the new policy is never held in memory either.
        var store = new InputPolicyStore(File.ReadAllBytes, (_, _) => throw new IOException("disk full"));
        Assert.Throws<IOException>(() => store.Accept(file, Envelope, Gives(new InputPolicy(1, false, false))));
        Assert.Null(store.Current);
        Assert.True(store.Failed);
        Assert.Equal(new InputPolicy(int.MaxValue, true, true), store.Effective);
    }

    [Fact]
    public void ServiceNamesNormalizeAndResolveToTheirModes()
    {
        // Full-width letters and digits fold to ASCII and case is lowered. A blank name means
        // "www".
        Assert.Equal("acme-1", ServiceProfiles.Normalize(" ＡＣＭＥ-１ "));
        Assert.Equal("www", ServiceProfiles.Normalize("  "));
        Assert.Throws<IOException>(() => ServiceProfiles.Normalize("acme.example"));
        Assert.Throws<IOException>(() => ServiceProfiles.Normalize("-acme"));
        // A 64-character name is too long.
        Assert.Throws<IOException>(() => ServiceProfiles.Normalize(new string('a', 64)));
        var general = ServiceProfiles.Resolve("WWW");
        Assert.Equal(("www", "general", "https://www.melronex.com/gemini-hooks/"), (general.Id, general.Mode, general.ServerUrl));
        // Any name other than www resolves to site mode on its own subdomain.
        var site = ServiceProfiles.Resolve("acme");
        Assert.Equal(("site", "https://acme.melronex.com/gemini-hooks/"), (site.Mode, site.ServerUrl));
    }

    [Fact]
    public void ServiceProfilePolicyRefusesForeignSignaturesBadShapesAndOtherCurves()
    {
        using var authority = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        string pem = authority.ExportSubjectPublicKeyInfoPem();
        var profile = new ServiceProfile(1, "acme", "Acme", "site", "https://acme.test/gemini-hooks/", other.ExportSubjectPublicKeyInfoPem(), 1);
        string Refusal(ServiceProfile value, ECDsa signer) =>
            Assert.Throws<InvalidDataException>(() => ServiceProfilePolicy.Verify(LicensePolicy.Sign(value, signer), pem)).Message;
        Assert.Contains("署名", Refusal(profile, other));
        Assert.Contains("形式", Refusal(profile with { Mode = "local" }, authority));
        Assert.Contains("形式", Refusal(profile with { ServerUrl = "http://acme.test/gemini-hooks/" }, authority));
        // The server URL must use https and end with a slash.
        Assert.Contains("形式", Refusal(profile with { ServerUrl = "https://acme.test/gemini-hooks" }, authority));
        Assert.Contains("形式", Refusal(profile with { Id = "Acme" }, authority));
        Assert.Contains("P-256", Refusal(profile with { ServerPublicKey = p384.ExportSubjectPublicKeyInfoPem() }, authority));
        Assert.Contains("大きすぎ", Refusal(profile with { Name = new string('x', 13000) }, authority));
        // An authority key on P-384 is refused even when it matches the signature.
        Assert.Throws<InvalidDataException>(() => ServiceProfilePolicy.Verify(LicensePolicy.Sign(profile, p384), p384.ExportSubjectPublicKeyInfoPem()));
    }

    [Fact]
    public void ExternalTimeNeedsTwoOperatorsWithinTenSeconds()
    {
        // Each expected result is the later of the two agreeing times plus two seconds, here 10 +
        // 2 = 12.
        Assert.Equal(T.AddSeconds(12), ExternalTime.Consensus([("a", T), ("b", T.AddSeconds(10))]));
        // Ten seconds apart is the most allowed, so 10.001 fails.
        Assert.Throws<IOException>(() => ExternalTime.Consensus([("a", T), ("b", T.AddSeconds(10.001))]));
        // One operator under two names of different case still counts once.
        Assert.Throws<IOException>(() => ExternalTime.Consensus([("a", T), ("A", T.AddSeconds(1))]));
        // An empty list gives no agreement.
        Assert.Throws<IOException>(() => ExternalTime.Consensus([]));
        // The second reading from "a" is an hour off. The readings at T and T+1 agree, which gives
        // 1 + 2 = 3.
        Assert.Equal(T.AddSeconds(3), ExternalTime.Consensus([("a", T), ("a", T.AddHours(1)), ("b", T.AddSeconds(1))]));
    }
}
