using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Tormero.Core.Support;

namespace Tormero.App.Ui;

/// <summary>
/// The files a support message carries: picked, or pasted with Ctrl+V (files or a screenshot).
/// Only pictures and documents, at most <see cref="SupportClient.MaxFiles"/> of them and
/// <see cref="SupportClient.MaxFileBytes"/> each; a file that does not fit is named in
/// <see cref="Problem"/> instead.
/// </summary>
internal sealed class PickedFiles
{
    private readonly List<(string Name, byte[] Bytes)> _files = [];

    /// <summary>One chip per file, each with its size and a button that takes it off.</summary>
    public WrapPanel Strip { get; } = new();

    /// <summary>Why the last file was not taken; collapsed while there is nothing to say.</summary>
    public TextBlock Problem { get; } = new() { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

    public PickedFiles() => Problem.SetResourceReference(TextBlock.ForegroundProperty, "WarningBrush");

    /// <summary>Null when a file of <paramref name="bytes"/> named <paramref name="name"/> may join
    /// <paramref name="held"/> files already picked; otherwise the reason it may not.</summary>
    internal static string? Refusal(string name, long bytes, int held) =>
        held >= SupportClient.MaxFiles ? $"At most {SupportClient.MaxFiles} files go with one message; {name} was left out."
        : !SupportClient.IsAllowed(name) ? $"{name} was left out: only pictures ({string.Join(" ", SupportClient.Images)}) and documents ({string.Join(" ", SupportClient.Documents)}) can be sent."
        : bytes > SupportClient.MaxFileBytes ? $"{name} was left out: it is larger than {SupportClient.MaxFileBytes / 1024 / 1024} MB."
        : null;

    /// <summary>Opens the file picker over <paramref name="owner"/> and takes what is chosen.</summary>
    public void Pick(Window owner)
    {
        var kinds = string.Join(";", SupportClient.Images.Concat(SupportClient.Documents).Select(e => "*" + e));
        var dialog = new OpenFileDialog { Multiselect = true, Title = "Attach files", Filter = $"Pictures and documents|{kinds}" };
        if (dialog.ShowDialog(owner) == true) AddFiles(dialog.FileNames);
    }

    /// <summary>Takes the files or the picture on the clipboard; false when it holds neither, so
    /// the key goes on to the text box as a plain paste.</summary>
    public bool TryPaste()
    {
        try
        {
            if (Clipboard.ContainsFileDropList())
            {
                AddFiles(Clipboard.GetFileDropList().Cast<string>());
                return true;
            }
            if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
            {
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(image));
                using var stream = new MemoryStream();
                png.Save(stream);
                Add($"screenshot-{DateTime.Now:yyyyMMdd-HHmmss}.png", stream.ToArray());
                return true;
            }
        }
        // A clipboard held by another program reads as nothing to paste.
        catch (System.Runtime.InteropServices.ExternalException) { }
        return false;
    }

    /// <summary>The files as the support client sends them.</summary>
    public IReadOnlyList<SupportClient.Upload> ToUploads() =>
        _files.Select(f => new SupportClient.Upload(f.Name, SupportClient.ContentTypeFor(f.Name), Convert.ToBase64String(f.Bytes))).ToList();

    private void AddFiles(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            try
            {
                var name = Path.GetFileName(path);
                // The size is checked before the file is read, so a large one is never loaded.
                if (!Say(Refusal(name, new FileInfo(path).Length, _files.Count))) return;
                Add(name, File.ReadAllBytes(path));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Say($"{Path.GetFileName(path)} could not be read: {e.Message}");
                return;
            }
        }
    }

    private void Add(string name, byte[] bytes)
    {
        if (!Say(Refusal(name, bytes.Length, _files.Count))) return;
        // A name picked twice replaces the first copy rather than sending it twice.
        _files.RemoveAll(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        _files.Add((name, bytes));
        Redraw();
    }

    /// <summary>Shows <paramref name="problem"/>, or hides the line when there is none; true when none.</summary>
    private bool Say(string? problem)
    {
        Problem.Text = problem ?? "";
        Problem.Visibility = problem is null ? Visibility.Collapsed : Visibility.Visible;
        return problem is null;
    }

    private void Redraw()
    {
        Strip.Children.Clear();
        foreach (var (name, bytes) in _files)
        {
            var chip = new StackPanel { Orientation = Orientation.Horizontal };
            chip.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center });
            var size = new TextBlock { Text = "  " + SupportText.Size(bytes.Length), VerticalAlignment = VerticalAlignment.Center };
            size.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
            chip.Children.Add(size);
            var remove = new Button { Content = "✕", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(6, 0, 6, 0), ToolTip = "Take this file off" };
            remove.SetResourceReference(FrameworkElement.StyleProperty, "QuietButtonStyle");
            var taken = name;
            remove.Click += (_, _) =>
            {
                _files.RemoveAll(f => f.Name == taken);
                Say(null);
                Redraw();
            };
            chip.Children.Add(remove);
            var border = new Border { Child = chip, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
                Padding = new Thickness(8, 3, 3, 3), Margin = new Thickness(0, 0, 6, 6) };
            border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush2");
            Strip.Children.Add(border);
        }
    }
}
