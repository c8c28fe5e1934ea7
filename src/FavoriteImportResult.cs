namespace Melronex.Browser;

/// <summary>
/// SkippedDuplicate counts addresses that stood in the list already and were kept as they were;
/// SkippedUnsupported counts entries without a name or an HTTP(S) address.
/// </summary>
public sealed record FavoriteImportResult(string Summary, int SkippedDuplicate, int SkippedUnsupported);
