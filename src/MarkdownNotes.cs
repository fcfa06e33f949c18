/*
 * Turns release-note Markdown into a WPF FlowDocument whose links open only through a callback the
 * caller supplies. Render parses the text with a fixed Markdig pipeline and hands the tree to
 * Blocks. Inlines walks each inline container recursively and maps text, code, breaks and emphasis
 * to Runs and Spans. Link targets pass through LinkTarget, which resolves relative paths against
 * the project repository and admits only http and https, so any other target shows as plain text.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Markdig;
using Markdig.Extensions.AutoLinks;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.Tables;
using Markdig.Syntax.Inlines;

namespace lollipop;

internal static partial class MarkdownNotes {
    /// <summary>
    /// Raw HTML is disabled, so tags in the notes are not parsed as HTML. The extensions add pipe
    /// tables, autolinks for bare URLs and the extra emphasis delimiters.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UsePipeTables()
        .UseAutoLinks()
        .UseEmphasisExtras()
        .DisableHtml()
        .Build();

    /// <summary>
    /// Muted is the body text colour, Accent marks links and CodeBackground sits behind inline
    /// code.
    /// </summary>
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(201, 197, 209));
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(255, 145, 195));
    private static readonly Brush CodeBackground = new SolidColorBrush(Color.FromRgb(45, 38, 52));

    /// <summary>
    /// Returns null for blank or unparseable targets. A relative target is resolved against the
    /// repository base, under tree when it ends in '/' and under blob otherwise, so "docs/" opens a
    /// folder view and "README.md" a file view. The final scheme check drops anything that is not
    /// http or https, such as a mailto: target.
    /// </summary>
    internal static Uri? LinkTarget(string? target) {
        if (string.IsNullOrWhiteSpace(target)) {
            return null;
        }
        if (!Uri.TryCreate(target, UriKind.RelativeOrAbsolute, out Uri? uri)) {
            return null;
        }
        if (!uri.IsAbsoluteUri) {
            string folder = target.EndsWith('/') ? "tree" : "blob";
            uri = new Uri(new Uri($"https://github.com/solroro/lollipop-chainsaw-recomp/{folder}/main/"), uri);
        }
        return uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp ? uri : null;
    }

    internal static FlowDocument Render(string markdown, Action<Uri> openLink) {
        // An infinite ColumnWidth keeps the document in one column across the full width.
        FlowDocument document = new() {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14,
            Foreground = Muted,
            Background = Brushes.Transparent,
            PagePadding = new Thickness(0),
            ColumnWidth = double.PositiveInfinity,
            LineHeight = 22
        };
        Blocks(Markdown.Parse(markdown, Pipeline), document.Blocks, openLink);
        return document;
    }

    private static void Inlines(ContainerInline? source, InlineCollection output, Action<Uri> openLink) {
        if (source is null) {
            return;
        }
        foreach (Markdig.Syntax.Inlines.Inline child in source) {
            switch (child) {
                case LiteralInline literal:
                    output.Add(new Run(literal.Content.ToString()));
                    break;
                case CodeInline code:
                    output.Add(new Run(code.Content) { FontFamily = new FontFamily("Consolas"), Background = CodeBackground });
                    break;
                // A hard break becomes a line break, and a soft break inside a paragraph becomes a
                // single space.
                case LineBreakInline lineBreak:
                    if (lineBreak.IsHard) {
                        output.Add(new LineBreak());
                    } else {
                        output.Add(new Run(" "));
                    }
                    break;
                case EmphasisInline emphasis:
                    Span style = new();
                    // Only the delimiter is checked: every '~' run, single or double, is struck
                    // through; any other doubled delimiter is bold; single delimiters fall back to
                    // italic.
                    if (emphasis.DelimiterChar == '~') {
                        style.TextDecorations = TextDecorations.Strikethrough;
                    } else if (emphasis.DelimiterCount >= 2) {
                        style.FontWeight = FontWeights.Bold;
                    } else {
                        style.FontStyle = FontStyles.Italic;
                    }
                    Inlines(emphasis, style.Inlines, openLink);
                    output.Add(style);
                    break;
                case LinkInline link:
                    // An image never becomes a hyperlink. Like a link whose target is rejected,
                    // only its child inlines are emitted, as plain content.
                    Uri? target = link.IsImage ? null : LinkTarget(link.Url);
                    if (target is null) {
                        Inlines(link, output, openLink);
                        break;
                    }
                    Hyperlink hyperlink = new()
                    {
                        NavigateUri = target,
                        Foreground = Accent,
                        ToolTip = target.AbsoluteUri
                    };
                    Inlines(link, hyperlink.Inlines, openLink);
                    // Marking the event handled stops WPF's own navigation, so the callback alone
                    // decides how the link opens.
                    hyperlink.RequestNavigate += (_, args) => {
                        args.Handled = true;
                        openLink(args.Uri);
                    };
                    output.Add(hyperlink);
                    break;
                // An autolink shows its raw URL text. When the target is rejected, the text is
                // still shown, but without a hyperlink.
                case AutolinkInline auto:
                    Uri? autoTarget = LinkTarget(auto.Url);
                    if (autoTarget is null) {
                        output.Add(new Run(auto.Url));
                    } else {
                        Hyperlink autoLink = new(new Run(auto.Url))
                        {
                            NavigateUri = autoTarget,
                            Foreground = Accent
                        };
                        autoLink.RequestNavigate += (_, args) => {
                            args.Handled = true;
                            openLink(args.Uri);
                        };
                        output.Add(autoLink);
                    }
                    break;
                // This case comes last because emphasis and links are containers too and must
                // reach their own cases first. Any other container is flattened into the output,
                // and a leaf type with no case adds nothing.
                case ContainerInline container:
                    Inlines(container, output, openLink);
                    break;
            }
        }
    }
}
