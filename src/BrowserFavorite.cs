namespace Melronex.Browser;

/// <summary>
/// Folder defaults to an empty string rather than null.
/// </summary>
public sealed record BrowserFavorite(string Name, string Url, string Folder = "");
