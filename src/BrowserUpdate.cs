/*
 * Asks an update endpoint for the latest version and returns it only when it is newer than the
 * running app's version, otherwise null.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace Melronex.Browser;

public static class BrowserUpdate
{
    public const string Page = "https://www.melronex.example/downloads/browser/";

    public static bool IsNew(string latest, string current)
    {
        // If either string fails to parse, the result is false; parts compare numerically, so
        // 1.2.10 beats 1.2.9.
        return System.Version.TryParse(latest, out var latestVersion)
            && System.Version.TryParse(current, out var currentVersion)
            && latestVersion > currentVersion;
    }

    public static async Task<string?> CheckAsync()
    {
        using HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = System.TimeSpan.FromSeconds(5)
        };
        // Timeouts, HTTP errors, unfollowed redirects and bad JSON all end in the catch, reading
        // as no update.
        try
        {
            Information? info = await http.GetFromJsonAsync<Information>("https://www.melronex.example/gemini-hooks/hooks/browser/update");
            return info is not null && IsNew(info.LatestVersion, LicenseRuntime.AppVersion) ? info.LatestVersion : null;
        }
        catch
        {
            return null;
        }
    }

    public sealed record Information(string LatestVersion);
}
