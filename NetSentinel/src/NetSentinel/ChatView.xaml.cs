using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NetSentinel;

/// <summary>
/// Shows a conversation and sends the typed question through the given method. Several views can
/// show the same conversation; each follows the shared collection.
/// </summary>
public partial class ChatView : UserControl
{
    private Func<string, Task>? _ask;

    public ChatView() => InitializeComponent();

    public void Attach(ObservableCollection<ChatMessage> chat, Func<string, Task> ask)
    {
        _ask = ask;
        Messages.ItemsSource = chat;
        // Each new message scrolls the transcript to the end.
        chat.CollectionChanged += (_, e) =>
        {
            if (e.Action == NotifyCollectionChangedAction.Add) Scroller.ScrollToEnd();
        };
    }

    private async void Send_Click(object sender, RoutedEventArgs e) => await SendAsync();

    private async void QuestionBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { e.Handled = true; await SendAsync(); }
    }

    private async Task SendAsync()
    {
        var question = QuestionBox.Text.Trim();
        if (question.Length == 0 || _ask is null) return;
        QuestionBox.Clear();
        // One question at a time: the next waits for the answer to this one.
        SendButton.IsEnabled = QuestionBox.IsEnabled = false;
        try { await _ask(question); }
        finally
        {
            SendButton.IsEnabled = QuestionBox.IsEnabled = true;
            QuestionBox.Focus();
        }
    }
}
