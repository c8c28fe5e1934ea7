using System.Text.Json;

namespace Melronex.Browser;

public partial class MainWindow
{
    /// <summary>
    /// Error, Title (a page without one) and Diagnostics are the only nullable members. Every
    /// other field is always set.
    /// </summary>
    private sealed record ThreadExportResult(string? Error, string Url, string? Title, CapturedTurn[] Turns, bool RangeComplete, string Issue, JsonElement? Diagnostics, ThreadMarkdownImage[] Images, ThreadAttachment[] Attachments);
}
