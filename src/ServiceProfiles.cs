/*
 * Turns a typed service name into a locally built ServiceProfile for a melronex.com subdomain and
 * keeps the chosen one in static Selected state, which the startup and license code read.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Melronex.Browser;

/// <summary>`.melronex.com`サブドメインごとの認証・保存・配布先。</summary>
public static class ServiceProfiles
{
    public static string Normalize(string value)
    {
        // NFKC folds full-width input to ASCII first, so "  Ｓｈｏｐ " becomes "shop", and blank input
        // becomes "www".
        value = value.Normalize(NormalizationForm.FormKC).Trim().ToLowerInvariant();
        if (value.Length == 0) return "www";
        // The name is one DNS label of 1 to 63 characters with no leading hyphen. The IOException
        // text is shown as-is by the startup window.
        if (!Regex.IsMatch(value, "^[a-z0-9][a-z0-9-]{0,62}$"))
            throw new IOException("接続先はサービス名を入力してください。");
        return value;
    }
    public static Task SelectAsync(string name)
    {
        LoginDiagnostics.Step("接続先URLの組み立て");
        SelectKeyword(name);
        return Task.CompletedTask;
    }
    public static ServiceProfile? Selected { get; private set; }
    /// <summary>
    /// A null Selected means general use, which Remember stores as "general".
    /// </summary>
    public static void SelectGeneral() => Selected = null;
    public static void SelectKeyword(string keyword) => Selected = Resolve(keyword);
    public static string BuildUrl(string name) => "https://" + Normalize(name) + ".melronex.com/gemini-hooks/";
    /// <summary>
    /// Only "www" maps to general mode; every other name becomes site mode. These profiles carry an
    /// empty ServerPublicKey and are not signed.
    /// </summary>
    public static ServiceProfile Resolve(string keyword)
    {
        keyword = Normalize(keyword);
        return new ServiceProfile(1, keyword, keyword,
            keyword == "www" ? "general" : "site", BuildUrl(keyword),
            "", 1);
    }
}
