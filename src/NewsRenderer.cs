/*
 * Builds one WPF news card from a NewsInfo. The card stacks an optional tag line, the title, an
 * optional date and author line and an optional image, then turns each line of the text into its
 * own TextBlock through Line. Line first looks for a heading or list prefix, then walks the Marks
 * matches from left to right, writing plain runs for the gaps and styled runs for each match. The
 * tag and date colours come from resource references, so they follow the App's brushes.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using NorleTro.Services;

namespace NorleTro;

/// <summary>
/// Hírkártya a Hírek oldalra. A szövegben: **félkövér**, __aláhúzott__, `kód`,
/// "#" címsor és "- " listaelem soronként.
/// </summary>
public static class NewsRenderer
{
    private static readonly CultureInfo Hu = new("hu-HU");
    /// <summary>
    /// At each position the alternatives are tried in order, and the lazy .+? stops at the first
    /// closing pair, so "**a** and **b**" gives two bold runs rather than one. Marks do not nest:
    /// "**__x__**" is bold text that shows the underscores literally.
    /// </summary>
    private static readonly Regex Marks = new(@"\*\*(?<b>.+?)\*\*|__(?<u>.+?)__|`(?<c>[^`]+)`");
    /// <summary>
    /// Any number of leading '#' characters plus optional whitespace, matched only at the start of
    /// the line; a line holding only "#" becomes an empty heading.
    /// </summary>
    private static readonly Regex Heading = new(@"^#+\s*");

    public static UIElement Card(NewsInfo n, ServerInfo info)
    {
        var panel = new StackPanel();
        // Shown only when there is at least one tag, joined with " · " and upper-cased with
        // Hungarian casing.
        if (n.Tags.Count > 0)
            panel.Children.Add(Dynamic(new TextBlock { Text = string.Join(" · ", n.Tags).ToUpper(Hu), FontSize = 10, FontWeight = FontWeights.Bold }, "Accent"));
        panel.Children.Add(new TextBlock { Text = n.Title, FontSize = 16, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        // Blank parts are dropped before joining. A null date with author "Admin" gives just
        // "Admin" with no separator, and if both are blank no line is added.
        var date = string.Join(" · ", new[] { n.Date, n.Author }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (date.Length > 0)
            panel.Children.Add(Dynamic(new TextBlock { Text = date, FontSize = 11 }, "TextDim"));
        // Images.Load returns null for a blank, non-http(s) or unparsable address, so such an
        // image is silently left out.
        if (Images.Load(n.Image, info) is { } image)
            panel.Children.Add(new Image { Source = image, Stretch = Stretch.UniformToFill, MaxHeight = 240, Margin = new Thickness(0, 8, 0, 0) });
        // Removing \r first lets CRLF and LF text split the same way, and null text yields one
        // empty line. Blank lines still get their own TextBlock, which keeps the vertical gap.
        foreach (var line in (n.Text ?? "").Replace("\r", "").Split('\n'))
            panel.Children.Add(Line(line.TrimEnd()));

        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x1B, 0x1F, 0x27)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 8),
            Child = panel,
        };
    }

    private static TextBlock Line(string line)
    {
        var block = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        var heading = Heading.Match(line);
        if (heading.Success)
        {
            block.FontSize = 15;
            block.FontWeight = FontWeights.Bold;
            // Only the prefix is cut off, so a heading can still contain inline marks.
            line = line[heading.Length..];
        }
        else if (line.StartsWith("- "))
        {
            block.Margin = new Thickness(10, 2, 0, 0);
            // A dash needs the following space; "-x" stays plain text.
            line = "•  " + line[2..];
        }

        // at holds the end of the previous match. For "a **b** c" the match starts at 2 with
        // length 5, giving Run "a ", Bold "b", then at = 7 and a trailing Run " c".
        var at = 0;
        foreach (Match m in Marks.Matches(line))
        {
            block.Inlines.Add(new Run(line[at..m.Index]));
            block.Inlines.Add(m.Groups["b"].Success ? new Bold(new Run(m.Groups["b"].Value))
                : m.Groups["u"].Success ? new Underline(new Run(m.Groups["u"].Value))
                : new Run(m.Groups["c"].Value) { FontFamily = new FontFamily("Consolas") });
            at = m.Index + m.Length;
        }
        // Adds the text after the last match, which may be empty.
        block.Inlines.Add(new Run(line[at..]));
        return block;
    }

    /// <summary>Az App erőforrásából, mint a DynamicResource a XAML-ben.</summary>
    private static TextBlock Dynamic(TextBlock block, string brush)
    {
        // A resource reference resolves the brush at runtime and follows later changes to it.
        block.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return block;
    }
}
