namespace Melronex.Browser;

/// <summary>
/// A file saved beside a record's Markdown, named by its SHA-256 for the server upload.
/// </summary>
public sealed record ConversationAttachment(string Sha256, string Name, long Size);
