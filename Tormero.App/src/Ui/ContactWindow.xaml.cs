/*
 * Gathers the diagnostic pieces once the window has first been drawn, lists each one with its size
 * and a Show link, and only then enables Send. On Send, the body and e-mail are checked, the
 * category index is turned back into a SupportCategory, and the request goes out with every
 * collected piece in full plus the picked files. A returned id is kept in SentId and the dialog
 * closes with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;
using Tormero.Core.App;
using Tormero.Core.Support;

namespace Tormero.App.Ui;

/// <summary>
/// A support request: category, subject, description, an optional e-mail address and
/// attached files, together with the diagnostic parts that are sent with it - one line
/// per part, its size, and on demand its content.
/// </summary>
public partial class ContactWindow : Window
{
    private readonly PickedFiles _picked = new();
    /// <summary>
    /// Starts empty and is replaced only after both reads succeed, so a failed collection sends no
    /// diagnostic attachments.
    /// </summary>
    private List<SupportBundle.Piece> _bundle = [];

    public string? SentId { get; private set; }

    public ContactWindow(SupportCategory? category = null)
    {
        UiTheme.Ensure();
        InitializeComponent();
        UiTheme.Prepare(this);
        // The index order here must match the reverse switch in Send_Click; null and Question both
        // select index 0.
        Category.SelectedIndex = category switch
        {
            SupportCategory.Problem => 1,
            SupportCategory.WrongReading => 2,
            SupportCategory.Feedback => 3,
            _ => 0,
        };
        StripHost.Content = _picked.Strip;
        StripProblemHost.Content = _picked.Problem;

        // PreviewKeyDown reaches the window before the focused box. The key is marked handled only
        // when TryPaste takes the clipboard, so ordinary text pasting goes on otherwise.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && _picked.TryPaste())
                e.Handled = true;
        };
        ContentRendered += async (_, _) => await CollectAsync();
        Loaded += (_, _) => Body.Focus();
    }

    private void Attach_Click(object sender, RoutedEventArgs e) => _picked.Pick(this);

    /// <summary>
    /// Reads everything that would be sent once and lists it, each part with its size and
    /// a link that shows its content. The logs are read on another thread.
    /// </summary>
    private async Task CollectAsync()
    {
        try
        {
            // Two independent reads: the machine is described while the logs are read on
            // another thread.
            var described = SupportBundle.DescribeAsync();
            // DescribeAsync was started on the line before, so describing the machine and reading
            // the logs run at the same time.
            var logs = await Task.Run(SupportBundle.Collect);
            var machine = await described;
            // The machine description goes first, followed by each log in the order Collect
            // returned them.
            _bundle = new(1 + logs.Count);
            _bundle.Add(machine);
            _bundle.AddRange(logs);
        }
        catch (Exception e)
        {
            // The listing below still runs on the empty list and Send is still enabled, so a
            // request can go out without diagnostics.
            AppLog.Warn("support: collecting the bundle failed: " + e.Message);
        }

        Collecting.Visibility = Visibility.Collapsed;
        foreach (var piece in _bundle)
        {
            var line = new TextBlock { Margin = new Thickness(0, 3, 0, 3) };
            line.Inlines.Add(new Run(piece.Note));
            // The size is the UTF-8 byte count, not the character count. For example, "héllo"
            // counts as 6 bytes.
            var size = new Run("   " + SupportText.Size(System.Text.Encoding.UTF8.GetByteCount(piece.Text))
                + (piece.Truncated ? " (the recent end)" : "") + "   ");
            size.SetResourceReference(TextElement.ForegroundProperty, "MutedTextBrush");
            line.Inlines.Add(size);
            var link = new Hyperlink(new Run("Show"));
            // Each link opens a modal viewer for its own piece's text.
            link.Click += (_, _) => new TextWindow(piece.Note + " - sent with your request", piece.Text)
                { Owner = this }.ShowDialog();
            line.Inlines.Add(link);
            Pieces.Children.Add(line);
        }
        SendButton.IsEnabled = true;
    }

    private void Say(string text)
    {
        ProblemLine.Text = text;
        ProblemLine.Visibility = Visibility.Visible;
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        var body = Body.Text.Trim();
        if (body.Length == 0)
        {
            Say("Tell us what happened first - that is the one thing we cannot read from the log.");
            Body.Focus();
            return;
        }
        // A box that is empty or holds only whitespace becomes null, which means no e-mail. The
        // check is loose: "a@b" passes, while "a b@c" and "ab" are rejected.
        var email = Email.Text.Trim() is { Length: > 0 } typed ? typed : null;
        if (email is not null && (!email.Contains('@') || email.Contains(' ')))
        {
            Say("That e-mail address does not look right. Correct it, or leave the box empty - the reply appears in TORMERO either way.");
            Email.Focus();
            return;
        }

        // Disabled for the whole await so a second click cannot send the request twice.
        SendButton.IsEnabled = false;
        SendButton.Content = "Sending...";
        ProblemLine.Visibility = Visibility.Collapsed;
        try
        {
            var subject = Subject.Text.Trim() is { Length: > 0 } s ? s : FirstLine(body);
            var category = Category.SelectedIndex switch
            {
                1 => SupportCategory.Problem,
                2 => SupportCategory.WrongReading,
                3 => SupportCategory.Feedback,
                _ => SupportCategory.Question,
            };
            // Sent in full: the same content that is shown is the content the service
            // reads.
            var attachments = _bundle
                .Select(p => new SupportClient.Attachment(p.Name, p.Text))
                .ToList();

            var (error, id) = await SupportClient.CreateAsync(
                category, subject, body, email,
                SupportBundle.MachineSummary(), attachments, _picked.ToUploads());
            if (error is null)
            {
                SentId = id;
                UiTheme.Say(this, "Your request is with us. The reply will appear in Settings > Support - TORMERO tells you when it arrives" +
                    (email is null ? "." : ", and it is e-mailed to you as well."), "Sent");
                // Setting DialogResult closes the window, which is why the finally block checks
                // IsLoaded before touching the button.
                DialogResult = true;
            }
            else
                Say(SupportText.ProblemText(error));
        }
        finally
        {
            if (IsLoaded)
            {
                SendButton.IsEnabled = true;
                SendButton.Content = "Send";
            }
        }
    }

    private static string FirstLine(string body)
    {
        var line = body.Split('\n')[0].Trim();
        // A 100-character line becomes its first 77 characters plus "...", which is 80 in all. A
        // line of exactly 80 is kept as it is.
        return line.Length > 80 ? line[..77] + "..." : line;
    }
}
