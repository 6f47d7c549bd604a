using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace NetSentinel;

/// <summary>
/// Turns the assistant's markdown into WPF content: headings, bullet and numbered lines, and
/// **bold**, *italic* and `code` inside a line. Anything else is shown as plain text.
/// </summary>
public static class ChatMarkdown
{
    static readonly Regex Inline = new(@"\*\*(.+?)\*\*|`(.+?)`|\*(.+?)\*", RegexOptions.Compiled);
    static readonly Regex Numbered = new(@"^\d+[.)]\s+", RegexOptions.Compiled);

    public static object Render(string markdown)
    {
        var panel = new StackPanel();
        foreach (var raw in markdown.Replace("\r", string.Empty).Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.Length == 0) { panel.Children.Add(new Border { Height = 6 }); continue; }
            var trimmed = line.TrimStart();
            var block = new TextBlock { TextWrapping = TextWrapping.Wrap };
            if (trimmed.StartsWith('#'))
            {
                var level = trimmed.TakeWhile(c => c == '#').Count();
                block.FontWeight = FontWeights.SemiBold;
                block.FontSize = level <= 1 ? 16 : level == 2 ? 15 : 14;
                block.Margin = new Thickness(0, 4, 0, 2);
                AddInline(block, trimmed[level..].Trim());
            }
            else if (trimmed.StartsWith("- ") || trimmed.StartsWith("* ") || trimmed.StartsWith("• "))
            {
                block.Margin = new Thickness(12 + (line.Length - trimmed.Length) * 4, 0, 0, 0);
                block.Inlines.Add(new Run("•  "));
                AddInline(block, trimmed[2..]);
            }
            else if (Numbered.Match(trimmed) is { Success: true } number)
            {
                block.Margin = new Thickness(12, 0, 0, 0);
                block.Inlines.Add(new Run(number.Value.Trim() + "  "));
                AddInline(block, trimmed[number.Length..]);
            }
            else AddInline(block, trimmed);
            panel.Children.Add(block);
        }
        return panel;
    }

    static void AddInline(TextBlock block, string text)
    {
        int at = 0;
        foreach (Match m in Inline.Matches(text))
        {
            if (m.Index > at) block.Inlines.Add(new Run(text[at..m.Index]));
            if (m.Groups[1].Success) block.Inlines.Add(new Bold(new Run(m.Groups[1].Value)));
            else if (m.Groups[2].Success) block.Inlines.Add(new Run(m.Groups[2].Value) { FontFamily = new System.Windows.Media.FontFamily("Consolas") });
            else block.Inlines.Add(new Italic(new Run(m.Groups[3].Value)));
            at = m.Index + m.Length;
        }
        if (at < text.Length) block.Inlines.Add(new Run(text[at..]));
    }
}
