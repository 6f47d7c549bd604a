using System.Windows.Media;

namespace NetSentinel.Map;

// One connection on the world map: the app, the remote endpoint it talked to
// and where that endpoint is.
public sealed record MapEvent(
    DateTime Time,
    string App,
    string Ip,
    int Port,
    string Country,
    string Iso,
    bool Inbound)
{
    // Frozen: they are shared by every event in the map's live list.
    private static readonly SolidColorBrush InboundBrush = Frozen(0xF5, 0xB8, 0x00);
    /// <summary>
    /// Darker shade of the inbound color, kept separate so the inbound arrow stays readable as
    /// text; InboundBrush itself is not read by any member here.
    /// </summary>
    private static readonly SolidColorBrush InboundTextBrush = Frozen(0x8A, 0x61, 0x00);
    private static readonly SolidColorBrush OutboundBrush = Frozen(0xEC, 0x8D, 0xB6);

    public string TimeText => Time.ToString("HH:mm:ss");

    public string Arrow => Inbound ? "\u2193" : "\u2191";

    // Lets the row show which way the data travels without hard-coding
    // colors in XAML.
    public Brush ArrowBrush => Inbound ? InboundTextBrush : OutboundBrush;

    /// <summary>
    /// An empty or null Country drops the separator, giving just "ip:port".
    /// </summary>
    public string Target => string.IsNullOrEmpty(Country)
        ? $"{Ip}:{Port}"
        : $"{Ip}:{Port}  ·  {Country}";

    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes the brush read-only and usable from any thread, so one instance can back
        // every row.
        brush.Freeze();
        return brush;
    }
}
