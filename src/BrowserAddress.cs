/*
 * Turns typed input into an absolute HTTP or HTTPS address, assuming https when no scheme is
 * given.
 */
namespace Melronex.Browser;

/// <summary>Only HTTP(S) URLs may become browser navigations.</summary>
public static class BrowserAddress
{
    public static bool TryParse(string input, out Uri? address)
    {
        address = null;
        var text = input.Trim();
        if (text.Length == 0) return false;
        if (!text.Contains("://", StringComparison.Ordinal)) text = "https://" + text;
        // Rejects other schemes, an empty host or embedded user info.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var candidate) || (candidate.Scheme != Uri.UriSchemeHttps && candidate.Scheme != Uri.UriSchemeHttp) || string.IsNullOrWhiteSpace(candidate.Host) || !string.IsNullOrEmpty(candidate.UserInfo)) return false;
        address = candidate;
        return true;
    }
}
