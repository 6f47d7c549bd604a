using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Tormero.App;

/// <summary>
/// The tray icon as a gauge: the chosen sensor's live value drawn in place of the logo, in the
/// warning colour while the reading is over its limit.
/// </summary>
internal static class TrayGauge
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr handle);

    /// <summary>
    /// Draws <paramref name="shown"/>'s value on a transparent icon of the tray's size. The icon
    /// owns a native handle; hand it back through <see cref="Release"/> once the tray holds
    /// another one.
    /// </summary>
    public static Icon Render(Shown shown)
    {
        var size = SystemInformation.SmallIconSize;
        using var bmp = new Bitmap(size.Width, size.Height);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.Transparent);
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var text = shown.Text;
            // The font shrinks until the value fits the icon's width: two digits stay large, four
            // get narrow.
            var em = size.Height * 0.75f;
            Font font;
            while (true)
            {
                font = new Font("Segoe UI", em, FontStyle.Bold, GraphicsUnit.Pixel);
                if (g.MeasureString(text, font).Width <= size.Width + 2 || em <= 6) break;
                font.Dispose();
                em -= 1;
            }
            using (font)
            using (var brush = new SolidBrush(shown.Alert ? Theme.Warn : Color.White))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(text, font, brush, new RectangleF(-1, 0, size.Width + 2, size.Height), format);
        }
        return Icon.FromHandle(bmp.GetHicon());
    }

    /// <summary>Frees an icon made by <see cref="Render"/>; null is ignored.</summary>
    public static void Release(Icon? icon)
    {
        if (icon is null) return;
        // Icon.FromHandle does not own the handle, so it is destroyed here by hand.
        var handle = icon.Handle;
        icon.Dispose();
        if (OperatingSystem.IsWindows()) DestroyIcon(handle);
    }
}
