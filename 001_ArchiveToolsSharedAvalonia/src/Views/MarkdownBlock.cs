/*
 * Turns simple Markdown into a StackPanel holding one control per non-blank line: indented bullet
 * rows, semi-bold headings and trimmed paragraphs. Inline code, bold, italic and http(s) links
 * come from one regex, which recurses into bold and italic bodies, while a running character
 * offset records where each link label sits in the block's text. Those spans live in a weak table
 * keyed by the block, which pointer handlers hit-test to show a hand cursor and to open the link
 * on a left click.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Serilog;

namespace ArchiveTools.Shared.Views;

/// <summary>
/// Renders a small set of Markdown as Avalonia controls — the whole job
/// here is the announce/changelog text, so this covers the shapes those
/// actually take (headings, paragraphs, bullets, nested bullets, inline
/// code and emphasis) and falls back to plain text for anything else.
/// Deliberately not a Markdown engine: pulling one in for this would be
/// the whole point of the effort reduced to absurdity.
/// </summary>
public static partial class MarkdownBlock
{
    /// <summary>
    /// One nesting level and the bullet glyph column share this width, so a depth-2 bullet sits 32
    /// units in.
    /// </summary>
    const double Indent = 16;

    /// <summary>
    /// Alternatives are tried in order at each position, so code shields its contents from emphasis
    /// and double asterisks become bold before italic can match; groups 1 to 5 are code, bold body,
    /// italic body, link label and link target.
    /// </summary>
    [GeneratedRegex(@"`([^`]+)`|\*\*(.+?)\*\*|\*([^*\s][^*]*?)\*|\[([^\]]+)\]\((https?://[^)\s]+)\)")]
    private static partial Regex SpanPattern();

    /// <summary>
    /// Whitespace must follow the marker, so a line opening with **bold** is not a bullet.
    /// </summary>
    [GeneratedRegex(@"^(\s*)[-*]\s+(.*)$")]
    private static partial Regex BulletPattern();

    [GeneratedRegex(@"^#{1,6}\s+(.*)$")]
    private static partial Regex HeadingPattern();

    public static StackPanel Build(string markdown)
    {
        var panel = new StackPanel();

        foreach (var raw in markdown.Replace("\r", "").Split('\n'))
        {
            if (raw.Trim().Length == 0)
                continue;

            var bullet = BulletPattern().Match(raw);
            if (bullet.Success)
            {
                // Tabs count as two spaces and each two characters make one level, rounding down:
                // four spaces give depth 2, and three give depth 1.
                var depth = bullet.Groups[1].Value.Replace("\t", "  ").Length / 2;
                var row = new Grid
                {
                    Margin = new Thickness(depth * Indent, 0, 0, 6),
                    ColumnDefinitions = new ColumnDefinitions($"{Indent},*")
                };
                row.Children.Add(Text("•"));

                var text = Paragraph(bullet.Groups[2].Value);
                // The row already supplies the bottom gap, so the paragraph's own margin is
                // cleared to avoid doubling it.
                text.Margin = new Thickness(0);
                Grid.SetColumn(text, 1);
                row.Children.Add(text);
                panel.Children.Add(row);
                continue;
            }

            var heading = HeadingPattern().Match(raw);
            if (heading.Success)
            {
                var text = Paragraph(heading.Groups[1].Value);
                text.FontWeight = FontWeight.SemiBold;
                Themed.Use(text, TextBlock.ForegroundProperty, "TextPrimaryBrush");
                panel.Children.Add(text);
                continue;
            }

            panel.Children.Add(Paragraph(raw.Trim()));
        }

        return panel;
    }

    private static TextBlock Text(string text) =>
        Themed.Use(new TextBlock { Text = text }, TextBlock.ForegroundProperty, "MutedTextBrush");

    private static TextBlock Paragraph(string text)
    {
        var block = Themed.Use(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) },
            TextBlock.ForegroundProperty, "MutedTextBrush");

        var links = new List<LinkSpan>();
        var offset = 0;
        block.Inlines ??= new InlineCollection();
        // offset is threaded through every recursive call, so link starts are positions in the
        // block's whole displayed text, which is what LinkAt gets back from hit-testing.
        block.Inlines.AddRange(Inlines(text, block, links, ref offset));

        if (links.Count > 0)
        {
            Links.Add(block, links);
            Follow(block);
        }

        return block;
    }

    private static List<Inline> Inlines(string text, Control owner, List<LinkSpan> links, ref int offset)
    {
        var inlines = new List<Inline>();
        var cursor = 0;

        foreach (Match match in SpanPattern().Matches(text))
        {
            if (match.Index > cursor)
            {
                inlines.Add(new Run(text[cursor..match.Index]));
                offset += match.Index - cursor;
            }

            // Each branch advances offset by the characters it displays, not by the Markdown
            // markers: with 'Use `x` or ' followed by a link labelled guide, 'Use ' adds 4, x adds
            // 1 and ' or ' adds 4, so the link span starts at 9 with length 5.
            if (match.Groups[1].Success)
            {
                var code = new Run(match.Groups[1].Value)
                {
                    FontFamily = new FontFamily("Consolas, DejaVu Sans Mono, Menlo, monospace")
                };
                code.Bind(TextElement.BackgroundProperty, owner.GetResourceObservable("SurfaceBrush"));
                inlines.Add(code);
                offset += match.Groups[1].Length;
            }
            else if (match.Groups[2].Success)
            {
                var bold = new Bold();
                // The body is parsed again so code or links inside bold still render, and the
                // recursive call advances offset itself.
                bold.Inlines.AddRange(Inlines(match.Groups[2].Value, owner, links, ref offset));
                bold.Bind(TextElement.ForegroundProperty, owner.GetResourceObservable("TextPrimaryBrush"));
                inlines.Add(bold);
            }
            else if (match.Groups[3].Success)
            {
                var italic = new Italic();
                italic.Inlines.AddRange(Inlines(match.Groups[3].Value, owner, links, ref offset));
                inlines.Add(italic);
            }
            else
            {
                var link = new Run(match.Groups[4].Value) { TextDecorations = TextDecorations.Underline };
                link.Bind(TextElement.ForegroundProperty, owner.GetResourceObservable("AccentBrush"));
                inlines.Add(link);
                links.Add(new LinkSpan(offset, match.Groups[4].Length, new Uri(match.Groups[5].Value)));
                offset += match.Groups[4].Length;
            }

            cursor = match.Index + match.Length;
        }

        if (cursor < text.Length)
        {
            inlines.Add(new Run(text[cursor..]));
            offset += text.Length - cursor;
        }

        return inlines;
    }

    /// <summary>
    /// Inline link spans are text-level, so the block hit-tests the pointer
    /// against the layout and only reports the link under it.
    /// </summary>
    /// <remarks>
    /// A weak table rather than an inherited attached property, so a retired
    /// block's spans go with it — this renders fresh on every page visit.
    /// </remarks>
    static readonly ConditionalWeakTable<TextBlock, List<LinkSpan>> Links = new();

    /// <summary>
    /// Spans are half-open, so a label at 9 with length 5 covers positions 9 to 13; null means the
    /// block has no links, the point misses the text, or no span covers that position.
    /// </summary>
    internal static Uri? LinkAt(TextBlock block, Point point)
    {
        if (!Links.TryGetValue(block, out var links))
            return null;

        var hit = block.TextLayout.HitTestPoint(point);
        if (!hit.IsInside)
            return null;

        foreach (var link in links)
            if (hit.TextPosition >= link.Start && hit.TextPosition < link.Start + link.Length)
                return link.Uri;

        return null;
    }

    private static void Follow(TextBlock block)
    {
        block.PointerMoved += (_, e) =>
        {
            var uri = LinkAt(block, e.GetPosition(block));
            block.Cursor = uri is null ? Cursor.Default : new Cursor(StandardCursorType.Hand);
            ToolTip.SetTip(block, uri?.AbsoluteUri);
        };

        block.PointerReleased += async (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Left)
                return;

            var uri = LinkAt(block, e.GetPosition(block));
            if (uri is null)
                return;

            var launcher = TopLevel.GetTopLevel(block)?.Launcher;
            if (launcher is null)
                return;

            // Handled is set only after both a link and a launcher are found, so other clicks keep
            // propagating.
            e.Handled = true;
            if (!await launcher.LaunchUriAsync(uri))
                Log.Warning("Could not open {Uri}", uri);
        };
    }

    private readonly record struct LinkSpan(int Start, int Length, Uri Uri);
}
