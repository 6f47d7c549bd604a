/*
 * An overlay that shows a message and hides on any button or backdrop click. Its Buy and Key
 * buttons also raise events so the host can act.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NetSentinel;

public partial class ProLock : UserControl
{
    /// <summary>
    /// Neither event carries data; subscribers learn only which button was pressed.
    /// </summary>
    public event EventHandler? BuyRequested;
    public event EventHandler? KeyRequested;

    public ProLock() => InitializeComponent();

    public string Body
    {
        get => (string)GetValue(BodyProperty);
        set => SetValue(BodyProperty, value);
    }
    public static readonly DependencyProperty BodyProperty =
        DependencyProperty.Register(nameof(Body), typeof(string), typeof(ProLock), new PropertyMetadata(string.Empty));

    /// <summary>
    /// The text is set before the overlay is shown, so it never appears with the previous message.
    /// </summary>
    public void Open(string body)
    {
        Body = body;
        Visibility = Visibility.Visible;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Visibility = Visibility.Collapsed;

    /// <summary>
    /// Hiding comes before the event, so a handler that calls Open again is not undone.
    /// </summary>
    private void Buy_Click(object sender, RoutedEventArgs e)
    {
        Visibility = Visibility.Collapsed;
        BuyRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Key_Click(object sender, RoutedEventArgs e)
    {
        Visibility = Visibility.Collapsed;
        KeyRequested?.Invoke(this, EventArgs.Empty);
    }

    // Backdrop closes (modal-y); card eats clicks so taps inside don't leak.
    private void Backdrop_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => Visibility = Visibility.Collapsed;
    private void Card_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => e.Handled = true;
}
