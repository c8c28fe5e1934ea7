namespace Melronex.Browser;
/// <summary>
/// Embedded license settings. An empty ServerPublicKey means this build cannot verify any
/// entitlement, so the license refuses.
/// </summary>
public sealed record LicenseSettings(string ServerUrl,string ServerPublicKey,string[] AllowedLinkHosts,TimeSource[]? TimeSources=null);
