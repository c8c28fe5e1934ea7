namespace Melronex.Browser;

/// <summary>
/// What the AI hand-off script puts into the chat input (read by the page with camelCase names):
/// Texts joined by Separator (a blank line when null), written into the editor Selector names (the
/// site's chat input when null), only while that input still reads Expected (whatever it holds when
/// null). Id marks the request on the page as window.__melronexAiRequestId.
/// </summary>
public sealed record InputRequest(string? Id, string[] Texts, string? Expected, string? Selector, string? Separator);
