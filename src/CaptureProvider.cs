namespace Melronex.Browser;

/// <summary>
/// One chat site the DOM capture knows. Name is the provider name records and filters use,
/// Version goes into a record's CaptureVersion, Script is the capture script's resource name.
/// The Native* flags let the host send trusted CDP input where the page ignores script events.
/// </summary>
public sealed record CaptureProvider(string Name, string Slug, string Version, string Script,
    bool NativeMouseSend, bool NativeKeyboardSend, bool NativeSelectAll)
{
    private static readonly CaptureProvider Gemini = new("Gemini Web", "gemini", "gemini-dom-1", "Llm/Gemini/Capture.js", true, false, true);
    private static readonly CaptureProvider GeminiWorkspace = new("Gemini Workspace", "gemini-workspace", "gemini-workspace-dom-1", "Llm/Gemini/Capture.js", true, false, true);
    private static readonly CaptureProvider ChatGpt = new("ChatGPT Web", "chatgpt", "chatgpt-dom-1", "Llm/ChatGpt/Capture.js", true, false, true);
    private static readonly CaptureProvider Copilot = new("Copilot Web", "copilot", "copilot-dom-1", "Llm/Copilot/Capture.js", true, true, false);
    private static readonly CaptureProvider Muse = new("Muse Web", "muse", "muse-dom-1", "Llm/Muse/Capture.js", false, false, false);

    /// <summary>
    /// Only https on the default port without user info counts, as for the LLM buttons.
    /// </summary>
    public static CaptureProvider? ForUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            && uri.IsDefaultPort && uri.UserInfo.Length == 0
            ? uri.Host switch
            {
                "gemini.google.com" => Gemini,
                "mail.google.com" or "docs.google.com" or "admin.google.com" => GeminiWorkspace,
                "chatgpt.com" => ChatGpt,
                "copilot.microsoft.com" or "copilot.com" => Copilot,
                _ => null,
            }
            : null;

    /// <summary>
    /// Pages whose prompt runtime messages are answered: the captured sites and Muse.
    /// </summary>
    public static CaptureProvider? ForPromptUrl(string? url) => ForUrl(url) ?? (MuseHistory.IsMuse(url) ? Muse : null);

    public static CaptureProvider? ForExportUrl(string? url) => ForPromptUrl(url);

    /// <summary>
    /// A prompt step may go on after an await only on the same provider and conversation. A page
    /// that had no conversation id yet (a new chat getting its address) may gain one; moving from
    /// one conversation to another stops it.
    /// </summary>
    public static bool AllowsPromptContinuation(string? before, string? after)
    {
        if (ForPromptUrl(before) is not { } provider || ForPromptUrl(after) != provider)
            return false;
        var session = ConversationRecord.SessionIdFromUrl(before);
        return before == after || session is null || session == ConversationRecord.SessionIdFromUrl(after);
    }
}
