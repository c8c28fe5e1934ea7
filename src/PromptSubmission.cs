namespace Melronex.Browser;

/// <summary>
/// A prompt the page runtime recorded before sending. OnWebMessageReceived reads it with the
/// default, case-sensitive names, so the page posts these names as written. CreatedAt is ISO text.
/// </summary>
public sealed record PromptSubmission(
    string SubmissionId,
    string? UserPrompt,
    string? AddedPrompt,
    string? SubmittedPrompt,
    string? PromptTemplateVersion,
    string? Status,
    string? CreatedAt);
