using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace NetSentinel;

/// <summary>
/// The Assistant conversation over the whole window. It shows the same transcript as the tab
/// and asks through the same method; the close button hides it again.
/// </summary>
public class ChatFullscreen : UserControl
{
    private readonly Action _onOpen;

    public ChatFullscreen(ObservableCollection<ChatMessage> chat, Func<string, Task> ask, Action onOpen)
    {
        _onOpen = onOpen;
        var view = new ChatView { Margin = new Thickness(24, 8, 24, 24) };
        view.Attach(chat, ask);
        var close = new Button { Content = "✕", Width = 32, Height = 32, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(8) };
        close.Click += (_, _) => Visibility = Visibility.Collapsed;
        var layout = new DockPanel();
        DockPanel.SetDock(close, Dock.Top);
        layout.Children.Add(close);
        layout.Children.Add(view);
        Content = layout;
        SetResourceReference(BackgroundProperty, "SurfaceBrush");
        Visibility = Visibility.Collapsed;
        // Over every row and column of the window's grid, above the panels.
        Grid.SetRowSpan(this, 100);
        Grid.SetColumnSpan(this, 100);
        Panel.SetZIndex(this, 100);
    }

    public void ShowFullscreen()
    {
        Visibility = Visibility.Visible;
        _onOpen();
    }
}
