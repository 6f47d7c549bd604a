using QRCoder;

namespace Tormero.Core.Reports;

/// <summary>A QR code as inline SVG, for a page that must print without any external file.</summary>
public static class QrCode
{
    /// <summary>An &lt;svg&gt; element <paramref name="size"/> pixels square that encodes
    /// <paramref name="text"/> (error correction M, which survives a smudged printout).</summary>
    public static string Svg(string text, int size)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        return new SvgQRCode(data).GetGraphic(new System.Drawing.Size(size, size));
    }
}
