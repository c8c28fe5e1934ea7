namespace Melronex.Browser;

/// <summary>
/// One question and its answer as a capture script reports it; read with MainWindow.CaptureJson,
/// so the page's camelCase names match. Key is the page's own id for the turn.
/// </summary>
public sealed record CapturedTurn(
    string? Key,
    string Prompt,
    string? UserPrompt,
    string Response,
    string? ResponseMarkdown,
    ResponseLink[]? ResponseLinks,
    PromptSubmission? Submission,
    string? Role);
