namespace Melronex.Browser;

/// <summary>
/// Names the ChatGPT routes that carry speech rather than a text exchange, so network capture
/// leaves them out.
/// </summary>
public static class ChatGptVoicePolicy
{
    // Read-aloud fetches the spoken answer, dictation uploads recorded speech, and a voice
    // session asks for its token before the audio goes over its own connection.
    private static readonly (string Method, string Path, string Route)[] Routes =
    [
        ("GET", "/backend-api/synthesize", "read-aloud"),
        ("POST", "/backend-api/transcribe", "dictation"),
        ("POST", "/voice/get_token", "voice-session"),
        ("GET", "/backend-api/voice_token", "voice-session"),
    ];

    public static string? Classify(string url, string method)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Host != "chatgpt.com") return null;
        foreach (var route in Routes)
            if (string.Equals(route.Method, method, StringComparison.OrdinalIgnoreCase) && uri.AbsolutePath == route.Path)
                return route.Route;
        return null;
    }
}
