/*
 * Builds and sends a native Windows toast for a network event, and keeps an in-app stack of toast
 * cards. Send picks the title and info text from the blocked and warning flags, then draws or
 * reuses a badge PNG cached in a temp folder. It hands generic-template XML to
 * WindowsToast.SendXml, and only blocked alerts get Allow and Block protocol buttons that carry
 * the process path. ToastHostWindow holds up to four ToastItem cards, newest first. A half-second
 * timer removes cards older than eight seconds and hides the window once the list is empty.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NetSentinel.Models;
using NetSentinel.Monitoring;

namespace NetSentinel;

/// The native Windows toast. For a blocked app its Allow / Block buttons carry protocol
/// URIs, so the click reaches the firewall change right where it is made.
public static class ToastCard
{
    static string Folder => Path.Combine(Path.GetTempPath(), "NetSentinel", "toast");

    public static bool Send(NetworkEvent alert, bool warning, bool blocked = false)
    {
        // Badge writes its PNG into Folder, so the folder must exist before Badge runs.
        Directory.CreateDirectory(Folder);
        var pin = Badge(alert, warning);
        // Null when the event has no remote endpoint or the lookup returns nothing; the subtitle
        // then shows the endpoint alone.
        var location = alert.Remote == null ? null : GeoService.Lookup(alert.Remote.Address)?.Name;

        // Blocked outranks warning: a blocked event that is also a warning still gets the blocked
        // title and info.
        var title    = blocked ? Localization.T("ToastBlockedTitle") : warning ? Localization.T("ToastWarnTitle") : Localization.T("ToastFirstTitle");
        var info     = blocked ? Localization.T("StateBlocked") : warning ? Localization.T("ToastWarnInfo") : "Info";
        var where    = alert.Remote?.ToString() ?? string.Empty;
        var subtitle = string.IsNullOrEmpty(location) ? where : location + " · " + where;

        // The process path is passed only for blocked events; a null path leaves the toast without
        // buttons.
        return WindowsToast.SendXml(BuildXml(pin, title, alert.ProcessName, info, subtitle,
                                             blocked ? alert.ProcessPath : null));
    }

    static string BuildXml(string pin, string title, string app, string info, string where,
                           string? blockedPath)
    {
        // The URIs are XML-escaped because a path may hold characters such as & or quotes that
        // would break the attribute.
        var actions = blockedPath == null ? string.Empty : string.Concat(
            "<actions>",
            $"<action content=\"{Localization.T("Allow")}\" arguments=\"{Esc(ToastActions.AllowUri(blockedPath))}\" activationType=\"protocol\"/>",
            $"<action content=\"{Localization.T("Block")}\" arguments=\"{Esc(ToastActions.BlockUri(blockedPath))}\" activationType=\"protocol\"/>",
            "</actions>");

        // Every text and the image source pass through escaping before being spliced into the XML.
        return string.Concat(
            "<toast><visual><binding template=\"ToastGeneric\">",
                $"<image placement=\"appLogoOverride\" hint-crop=\"circle\" src=\"{Uri(pin)}\"/>",
                $"<text>{Esc(title)}</text>",
                $"<text hint-style=\"base\">{Esc(app)}  ·  {Esc(info)}</text>",
                $"<text hint-style=\"caption\">{Esc(where)}</text>",
            "</binding></visual>",
            actions,
            "<audio silent=\"true\"/></toast>");
    }

    /// Small PNG drawn once per app and verdict: green band = new program, red = alert.
    /// The app logo in every toast.
    static string Badge(NetworkEvent alert, bool warning)
    {
        // The name uses the first 12 hex digits of the path's SHA-256 hash plus "w" or "n", so
        // each program has at most two cached badges, one per verdict.
        var file   = Path.Combine(Folder, $"badge-{Hash(alert.ProcessPath)}-{(warning ? "w" : "n")}.png");
        // A badge is drawn only on the first request for this path and verdict; later calls reuse
        // the file.
        if (File.Exists(file)) return file;

        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            var grey = new SolidColorBrush(Color.FromRgb(227, 231, 237));
            // On the 96-unit canvas, the circle centred at (48, 40) with radius 35 spans x 13–83
            // and y 5–75.
            context.DrawEllipse(Brushes.White, new Pen(grey, 1.5), new Point(48, 40), 35, 35);

            var icon = AppInfo.Icon(alert.ProcessPath);
            // The 36-unit square starting at (30, 22) is centred on the circle (30 + 18 = 48, 22 +
            // 18 = 40); without an icon the circle stays empty.
            if (icon is not null) context.DrawImage(icon, new Rect(30, 22, 36, 36));

            var band   = new SolidColorBrush(warning ? Color.FromRgb(229, 83, 75)
                                                     : Color.FromRgb(124, 196, 67));
            // The band spans x 22–74, centred on 48, and y 64–84, overlapping the circle's lower
            // edge.
            context.DrawRoundedRectangle(band, null, new Rect(22, 64, 52, 20), 6, 6);
            var text   = new FormattedText(warning ? "ALERT" : "NEW", CultureInfo.InvariantCulture,
                             FlowDirection.LeftToRight, new Typeface("Segoe UI Semibold"), 12,
                             Brushes.White, 1.0);
            // Centres the label by starting it half its measured width left of 48.
            context.DrawText(text, new Point(48 - text.Width / 2, 67));
        }
        // A 96-DPI, 96-pixel bitmap maps drawing units one to one onto pixels.
        SavePng(visual, 96, 96, file);
        return file;
    }

    static void SavePng(Visual visual, int width, int height, string file)
    {
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(file);
        encoder.Save(stream);
    }

    /// <summary>
    /// new Uri turns the local path into a file URI, which is then escaped for the src attribute.
    /// </summary>
    static string Uri(string file) => SecurityElement.Escape(new Uri(file).AbsoluteUri) ?? string.Empty;

    static string Esc(string text) => SecurityElement.Escape(text) ?? string.Empty;

    static string Hash(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).AsSpan(0, 12).ToString();
}

/// The in-app stack of toast cards in the bottom-right corner: at most four, newest on
/// top, each gone after eight seconds or when its close button is clicked.
public partial class ToastHostWindow
{
    const int Limit = 4;

    static readonly TimeSpan Life = TimeSpan.FromSeconds(8);
    readonly ObservableCollection<ToastItem> _items = new();
    /// <summary>
    /// Checking every 500 ms means a card lasts between eight and roughly eight and a half seconds.
    /// </summary>
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };

    public ToastHostWindow()
    {
        InitializeComponent();
        Cards.ItemsSource = _items;
        _timer.Tick += (_, _) => Expire();
        // Re-anchors whenever cards change the window's size, so it stays pinned to the
        // bottom-right corner.
        SizeChanged += (_, _) => Place();
    }

    public void Push(ToastItem item)
    {
        _items.Insert(0, item);                      // newest on top
        while (_items.Count > Limit) _items.RemoveAt(_items.Count - 1);

        // Show runs before Place so that the window has a laid-out size when Place reads
        // ActualWidth and ActualHeight.
        if (!IsVisible) Show();
        Place();
        _timer.Start();
    }

    public void Clear()
    {
        _items.Clear();
        _timer.Stop();
        // Clear is where every path that empties the list ends: it stops the timer, so no ticks
        // run while the window is hidden.
        Hide();
    }

    void Expire()
    {
        var now = DateTime.UtcNow;
        // Walks backwards so that RemoveAt never shifts an unchecked item; ShownAt must be UTC to
        // compare with UtcNow.
        for (var i = _items.Count - 1; i >= 0; i--)
            if (now - _items[i].ShownAt > Life) _items.RemoveAt(i);
        if (_items.Count == 0) Clear();
    }

    void Close_Click(object sender, RoutedEventArgs e)
    {
        // The close button's DataContext is its card's ToastItem; any other sender is ignored.
        if (sender is FrameworkElement { DataContext: ToastItem item })
        {
            _items.Remove(item);
            if (_items.Count == 0) Clear();
        }
    }

    void Place()
    {
        var area = SystemParameters.WorkArea;        // above the taskbar
        Left = area.Right - ActualWidth;
        Top  = area.Bottom - ActualHeight;
    }
}
