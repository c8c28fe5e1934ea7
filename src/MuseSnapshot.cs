namespace Melronex.Browser;

/// <summary>
/// The result of Llm/Muse/Capture.js, read with default (case-sensitive) JSON names. Messages are in
/// page order, and Sequence is each message's position on the page.
/// </summary>
public sealed record MuseSnapshot
{
    public string Url { get; init; } = "";
    public Message[] Messages { get; init; } = [];

    /// <summary>
    /// HistoryMedia is the image-snapshot key of an assistant message that shows images or files,
    /// and null otherwise.
    /// </summary>
    public sealed record Message
    {
        public int Sequence { get; init; }
        public string Role { get; init; } = "";
        public string Response { get; init; } = "";
        public string? ResponseMarkdown { get; init; }
        public string? HistoryMedia { get; init; }
    }
}
