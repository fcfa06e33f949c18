/*
 * The block half of MarkdownNotes: maps headings, paragraphs, lists, quotes, code blocks, pipe
 * tables and thematic breaks of the Markdig tree to FlowDocument blocks. Inline content goes
 * through Inlines, so every link still passes LinkTarget.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Markdig.Extensions.Tables;
using Markdig.Syntax;

namespace lollipop;

internal static partial class MarkdownNotes {
    private static void Blocks(ContainerBlock source, BlockCollection output, Action<Uri> openLink) {
        foreach (Markdig.Syntax.Block child in source) {
            switch (child) {
                case HeadingBlock heading:
                    Paragraph title = new() { FontSize = heading.Level <= 1 ? 22 : heading.Level == 2 ? 18 : 15, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Margin = new Thickness(0, 12, 0, 6) };
                    Inlines(heading.Inline, title.Inlines, openLink);
                    output.Add(title);
                    break;
                case ParagraphBlock paragraph:
                    Paragraph text = new() { Margin = new Thickness(0, 0, 0, 10) };
                    Inlines(paragraph.Inline, text.Inlines, openLink);
                    output.Add(text);
                    break;
                case ListBlock list:
                    List items = new() { MarkerStyle = list.IsOrdered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc, Margin = new Thickness(0, 0, 0, 10) };
                    foreach (Markdig.Syntax.Block entry in list) {
                        ListItem item = new();
                        if (entry is ContainerBlock container) Blocks(container, item.Blocks, openLink);
                        items.ListItems.Add(item);
                    }
                    output.Add(items);
                    break;
                case QuoteBlock quote:
                    Section quoted = new() { BorderBrush = Accent, BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(12, 0, 0, 0) };
                    Blocks(quote, quoted.Blocks, openLink);
                    output.Add(quoted);
                    break;
                case CodeBlock code:
                    output.Add(new Paragraph(new Run(code.Lines.ToString())) { FontFamily = new FontFamily("Consolas"), Background = CodeBackground, Padding = new Thickness(8) });
                    break;
                case Markdig.Extensions.Tables.Table table:
                    System.Windows.Documents.Table grid = new() { CellSpacing = 0 };
                    TableRowGroup rows = new();
                    foreach (Markdig.Syntax.Block line in table) {
                        if (line is not Markdig.Extensions.Tables.TableRow cells) continue;
                        System.Windows.Documents.TableRow row = new() { FontWeight = cells.IsHeader ? FontWeights.SemiBold : FontWeights.Normal };
                        foreach (Markdig.Syntax.Block cell in cells) {
                            System.Windows.Documents.TableCell target = new() { Padding = new Thickness(4) };
                            if (cell is ContainerBlock content) Blocks(content, target.Blocks, openLink);
                            row.Cells.Add(target);
                        }
                        rows.Rows.Add(row);
                    }
                    grid.RowGroups.Add(rows);
                    output.Add(grid);
                    break;
                case ThematicBreakBlock:
                    output.Add(new Paragraph { BorderBrush = Muted, BorderThickness = new Thickness(0, 1, 0, 0) });
                    break;
                case ContainerBlock other:
                    Blocks(other, output, openLink);
                    break;
            }
        }
    }
}
