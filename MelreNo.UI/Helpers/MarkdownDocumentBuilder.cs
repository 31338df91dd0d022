/*
 * Converts Markdown text into a WPF FlowDocument by walking Markdig's parse tree. Build hands each
 * top-level block to ToBlock, which recurses into list items. ToBlock passes the inline content of
 * headings and paragraphs to AddInlines, which recurses into emphasis. A block or inline kind that
 * has no case yields no output, and neither does its content.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace MelreNo.UI.Helpers;

/// <summary>
/// Turns Markdown (parsed by Markdig) into a FlowDocument. It converts what the About window's
/// documents use: headings, paragraphs, lists, bold (and italic) text, inline code and line breaks.
/// </summary>
public static class MarkdownDocumentBuilder
{
    public static FlowDocument Build(string markdown)
    {
        var document = new FlowDocument { PagePadding = new Thickness(8), FontSize = 13 };
        // A null input is parsed as an empty string and gives a document with no blocks.
        foreach (var block in Markdown.Parse(markdown ?? string.Empty))
        {
            if (ToBlock(block) is { } converted)
                document.Blocks.Add(converted);
        }
        return document;
    }

    private static System.Windows.Documents.Block? ToBlock(Markdig.Syntax.Block block)
    {
        switch (block)
        {
            case HeadingBlock heading:
                // Level 1 gets font size 20, level 2 gets 16, and deeper levels get 14.
                var title = new Paragraph { FontWeight = FontWeights.Bold, FontSize = heading.Level switch { 1 => 20, 2 => 16, _ => 14 } };
                AddInlines(title.Inlines, heading.Inline);
                return title;

            case ParagraphBlock paragraph:
                var text = new Paragraph();
                AddInlines(text.Inlines, paragraph.Inline);
                return text;

            case ListBlock list:
                var result = new List { MarkerStyle = list.IsOrdered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc };
                foreach (var item in list.OfType<ListItemBlock>())
                {
                    var listItem = new ListItem();
                    // Each child of a list item goes back through ToBlock, so nested lists and
                    // items with several paragraphs keep their structure.
                    foreach (var child in item)
                        if (ToBlock(child) is { } converted)
                            listItem.Blocks.Add(converted);
                    result.ListItems.Add(listItem);
                }
                return result;

            default:
                return null;
        }
    }

    private static void AddInlines(InlineCollection target, ContainerInline? container)
    {
        if (container == null)
            return;

        foreach (var inline in container)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    target.Add(new Run(literal.Content.ToString()));
                    break;
                case CodeInline code:
                    target.Add(new Run(code.Content) { FontFamily = new FontFamily("Consolas") });
                    break;
                case LineBreakInline lineBreak:
                    // A soft break, meaning a plain newline inside a paragraph, becomes a space;
                    // only a hard break starts a new line.
                    target.Add(lineBreak.IsHard ? new LineBreak() : new Run(" "));
                    break;
                case EmphasisInline emphasis:
                    // Two or more delimiters, as in **x**, give Bold, and one, as in *x*, gives
                    // Italic; the span's children are converted recursively.
                    System.Windows.Documents.Span span = emphasis.DelimiterCount >= 2 ? new Bold() : new Italic();
                    AddInlines(span.Inlines, emphasis);
                    target.Add(span);
                    break;
            }
        }
    }
}
