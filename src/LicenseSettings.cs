namespace Melronex.Browser;
/// <summary>
/// Embedded licence settings. An empty ServerPublicKey means this build cannot verify any
/// entitlement, so the licence refuses.
/// </summary>
public sealed record LicenseSettings(string ServerUrl,string ServerPublicKey,string[] AllowedLinkHosts,TimeSource[]? TimeSources=null);
