/*
 * Builds a small dialog in code: wrapped text above a right-aligned row of buttons. Show applies
 * the theme, sets the owner only when that window is loaded, and returns true only when the first
 * button sets DialogResult. Cancel, Escape and closing the window all give false.
 */
using System.Windows;
using System.Windows.Controls;

namespace Tormero.App.Ui;

/// <summary>
/// A message in the look of the settings window, built in code. With a cancel button it
/// is a question: true only when the first button is chosen.
/// </summary>
internal sealed class MessageWindow : Window
{
    private MessageWindow(string title, string text, string ok, string? cancel)
    {
        Title = title;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // With SizeToContent and the text's MaxWidth of 460, long text wraps instead of widening
        // the window past 520.
        MaxWidth = 520;

        var panel = new StackPanel { Margin = new Thickness(22, 20, 22, 16) };
        panel.Children.Add(new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            MaxWidth = 460,
        });
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        var okButton = new Button
        {
            Content = ok, MinWidth = 90, IsDefault = true,
            Style = (Style)FindResource("AccentButtonStyle"),
        };
        okButton.Click += (_, _) => DialogResult = true;
        // The cancel button is added before OK, so OK ends up rightmost.
        if (cancel is not null)
        {
            var cancelButton = new Button { Content = cancel, MinWidth = 90, IsCancel = true,
                Margin = new Thickness(0, 0, 8, 0) };
            buttons.Children.Add(cancelButton);
        }
        else
            okButton.IsCancel = true;      // plain notices close with Escape as well
        buttons.Children.Add(okButton);

        panel.Children.Add(buttons);
        Content = panel;
    }

    public static bool Show(Window? owner, string title, string text, string ok, string? cancel = null)
    {
        UiTheme.Ensure();
        var dlg = new MessageWindow(title, text, ok, cancel);
        UiTheme.Prepare(dlg);
        // WPF throws if Owner is set to a window that has never been shown, so an unloaded owner
        // is skipped.
        if (owner is not null && owner.IsLoaded) dlg.Owner = owner;
        return dlg.ShowDialog() == true;
    }
}
