namespace Melronex.Browser;

/// <summary>
/// Folder defaults to an empty string rather than null.
/// </summary>
public sealed record BrowserFavorite(string Name, string Url, string Folder = "")
{
    /// <summary>
    /// A file written before ids existed gets a fresh id on each load; Remove only needs it to be
    /// unique within the loaded rows.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Note { get; init; } = "";
    public bool Bbs { get; init; }
    public bool IsBuiltIn { get; init; }
    /// <summary>MinValue when the source gave no date.</summary>
    public DateTime Created { get; init; }
    public string SourceVersion { get; init; } = "";
}
