using System.Windows;
using System.Windows.Controls;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Markdig.Wpf;

namespace Melronex.Browser;

/// <summary>
/// Renders a Muse message's Markdown with Markdig.Wpf. Saved pictures and files are linked
/// relative to MuseHistory.Root ({Id}_attachments_xxxxxxxx/figure-001.png), which has no base
/// address in the window, so such a link is pointed at its file when the file exists. Other links
/// stay as they are: WPF loads a relative image late and leaves it empty when it fails, while an
/// absolute address of a missing file would throw while rendering.
/// </summary>
public static class MarkdownRenderer
{
    // Built once: the link rewrite reads only MuseHistory.Root, so every message shares it.
    private static readonly MarkdownPipeline Pipeline = Build();

    public static FrameworkElement Render(string markdown) =>
        new FlowDocumentScrollViewer { Document = Markdig.Wpf.Markdown.ToFlowDocument(markdown, Pipeline) };

    private static MarkdownPipeline Build()
    {
        var builder = new MarkdownPipelineBuilder().UseSupportedExtensions();
        builder.DocumentProcessed += document =>
        {
            foreach (var link in document.Descendants<LinkInline>())
            {
                if (Uri.TryCreate(link.Url, UriKind.Relative, out _)
                    && Path.Combine(MuseHistory.Root, Uri.UnescapeDataString(link.Url)) is var file && File.Exists(file))
                {
                    link.Url = new Uri(file).AbsoluteUri;
                }
            }
        };
        return builder.Build();
    }
}
