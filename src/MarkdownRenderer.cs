using System.Windows;
using System.Windows.Controls;

namespace Melronex.Browser;

/// <summary>
/// Shows Markdown as its plain source. The served WPF package (Markdig.Wpf 0.5.0.1) builds an
/// image from every image link at once, and a relative link such as a saved attachment
/// ({Id}_attachments_xxxxxxxx/figure-001.png) has no base address there, so it would fail the
/// whole history window.
/// </summary>
public static class MarkdownRenderer
{
    public static FrameworkElement Render(string markdown) =>
        new TextBlock { Text = markdown, TextWrapping = TextWrapping.Wrap };
}
