namespace Melronex.Browser;

/// <summary>
/// A link in a captured answer. A record, so SequenceEqual compares links by value.
/// </summary>
public sealed record ResponseLink(string? Text, string Url);
