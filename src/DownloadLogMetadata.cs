/*
 * Reduces a download URL and a content type to coarse labels for logging: the scheme, the host and
 * a path category, plus a MIME type checked against a fixed list, so paths and query strings never
 * appear in the output.
 */
namespace Melronex.Browser;
public static class DownloadLogMetadata
{
    public sealed record Address(string Scheme, string Host, string Category);
    public static Address Describe(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) return new("invalid", "", "invalid");
        if (uri.Scheme is "blob" or "data" or "sandbox") return new(uri.Scheme, "", uri.Scheme);
        if (uri.Scheme is not ("https" or "http")) return new("other", "", "other");
        var path = uri.AbsolutePath;
        // The order of checks decides ties: "/files/download/1" yields download-api, and
        // "/backend-api/files" yields file-resource, because the backend-api prefix is tested last
        // and is case-sensitive.
        var category = path.Contains("download", StringComparison.OrdinalIgnoreCase) ? "download-api"
            : path.Contains("/files", StringComparison.OrdinalIgnoreCase) || path.Contains("/file/", StringComparison.OrdinalIgnoreCase) ? "file-resource"
            : path.StartsWith("/backend-api/", StringComparison.Ordinal) ? "backend-api" : "other";
        return new(uri.Scheme, uri.Host, category);
    }
    public static string Mime(string? value)
    {
        // Parameters after ';' are dropped and case is ignored, so "Text/CSV; charset=utf-8" gives
        // "text/csv", while null gives "" and then "other".
        var mime = (value ?? "").Split(';')[0].Trim();
        return mime.ToLowerInvariant() is "application/pdf" or "text/csv" or "application/zip"
            or "application/octet-stream" or "text/plain" or "text/markdown" or "application/json"
            or "image/png" or "image/jpeg" or "image/webp" or "image/svg+xml" or "text/html"
            ? mime.ToLowerInvariant() : "other";
    }
}
