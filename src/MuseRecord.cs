namespace Melronex.Browser;

/// <summary>
/// One Muse message as stored on disk. Each message on a page gets its own record, because the page
/// does not tell which answer belongs to which question.
/// </summary>
public sealed record MuseRecord
{
    /// <summary>
    /// 32 lowercase hex characters. It becomes the file name and the attachment folder prefix.
    /// </summary>
    public string Id { get; init; } = "";
    public string Provider { get; init; } = "Muse Web";
    public string? Prompt { get; init; }
    public string Role { get; init; } = "";
    public string Text { get; init; } = "";
    public string Response { get; init; } = "";
    public string? ResponseMarkdown { get; init; }
    public string Url { get; init; } = "";
    public int Sequence { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    public long Revision { get; init; }
    public string? SyncServer { get; init; }
    public string? SyncUserId { get; init; }
}
