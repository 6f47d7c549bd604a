using System.Collections.Concurrent;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace NetSentinel;

/// <summary>
/// The small country mark beside an address. No flag artwork ships with the app, so each mark is
/// a plain badge with the two-letter code, drawn once per country and shared.
/// </summary>
public static class FlagImages
{
    static readonly ConcurrentDictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The mark for an ISO 3166 alpha-2 code; null for anything that is not two letters.</summary>
    public static ImageSource? Get(string iso2)
    {
        if (iso2 is not { Length: 2 } || !iso2.All(char.IsAsciiLetter)) return null;
        return Cache.GetOrAdd(iso2.ToUpperInvariant(), code =>
        {
            var group = new DrawingGroup();
            using (var context = group.Open())
            {
                context.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(227, 231, 237)), null, new Rect(0, 0, 22, 15), 2, 2);
                var text = new FormattedText(code, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI Semibold"), 9, new SolidColorBrush(Color.FromRgb(45, 50, 59)), 1.0);
                context.DrawText(text, new Point((22 - text.Width) / 2, (15 - text.Height) / 2));
            }
            var image = new DrawingImage(group);
            image.Freeze();
            return image;
        });
    }
}
