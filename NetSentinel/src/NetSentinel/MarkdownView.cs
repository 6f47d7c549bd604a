/*
 * A content control that renders its Markdown property, which defaults to an empty string, into
 * its Content each time the value changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace NetSentinel;

/// <summary>Shows markdown text rendered as WPF content.</summary>
public sealed class MarkdownView : ContentControl
{
    public static readonly DependencyProperty MarkdownProperty =
        DependencyProperty.Register(nameof(Markdown), typeof(string), typeof(MarkdownView),
            new PropertyMetadata(string.Empty, OnMarkdownChanged));

    public string Markdown
    {
        get => (string)GetValue(MarkdownProperty);
        set => SetValue(MarkdownProperty, value);
    }

    /// <summary>
    /// A null value is rendered as an empty string. The callback does not run for the default
    /// value, so Content stays unset until Markdown is first changed.
    /// </summary>
    private static void OnMarkdownChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((MarkdownView)d).Content = ChatMarkdown.Render(e.NewValue as string ?? string.Empty);
}
