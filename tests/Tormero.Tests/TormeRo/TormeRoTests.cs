/*
 * Builds one fully set PixelMatrix of 18 columns and 14 rows and checks that MatrixFile saves and
 * reopens it and that Update paints each zone. It also checks that UsbReport packs colours,
 * options and column bands into 64-byte reports, and that the device calls return false when no
 * hardware answers.
 */
using TormeRo;
using Xunit;

namespace Tormero.Tests.TormeRo;

public class TormeRoTests
{
    /// <summary>
    /// Column i gets bands i×20 to i×20+300 and multiplier 0.25×(i+1) as text, so column 1 has 20,
    /// 320 and 0.5, and column 17 has 340, 640 and 4.5.
    /// </summary>
    private static PixelMatrix Matrix()
    {
        var matrix = new PixelMatrix(18, 14);
        matrix.SetColorProfile(new MatrixColors
        {
            LowZone = "#00FF00", MiddleZone = "#FFFF00", HighZone = "#FF5D00",
            Peak = "#FF0000", Background = "#010203", Frame = "#040500",
        });
        matrix.Options.MiddleZoneStart = 3;
        matrix.Options.MiddleZoneEnd = 7;
        matrix.Options.IsBackgroundEnabled = true;
        matrix.Options.IsFrameEnabled = true;
        for (int i = 0; i < matrix.Columns.Count; i++)
        {
            matrix.Columns[i].FreqIndexStart = (ushort)(i * 20);
            matrix.Columns[i].FreqIndexEnd = (ushort)(i * 20 + 300);
            matrix.Columns[i].Multiplier = (0.25f * (i + 1)).ToString();
        }
        return matrix;
    }

    [Fact]
    public void SettingsSavedToTxtOpenBackToTheSameMatrix()
    {
        var saved = Matrix();
        var file = Path.GetTempFileName();
        MatrixFile.Save(file, saved);
        var opened = new PixelMatrix(18, 14);
        var heard = new List<string>();
        // Listening on one column records which property names Open raises.
        opened.Columns[1].PropertyChanged += (_, e) => heard.Add(e.PropertyName);
        MatrixFile.Open(file, opened, () => { });
        File.Delete(file);

        var (a, b) = (saved.ColorProfile, opened.ColorProfile);
        Assert.Equal(new[] { a.LowZone, a.MiddleZone, a.HighZone, a.Peak, a.Background, a.Frame },
                     new[] { b.LowZone, b.MiddleZone, b.HighZone, b.Peak, b.Background, b.Frame });
        Assert.Equal((3, 7, true, true), (opened.Options.MiddleZoneStart, opened.Options.MiddleZoneEnd,
                                          opened.Options.IsBackgroundEnabled, opened.Options.IsFrameEnabled));
        Assert.Equal(saved.Columns.Select(c => (c.FreqIndexStart, c.FreqIndexEnd, c.Multiplier, c.FreqRange)),
                     opened.Columns.Select(c => (c.FreqIndexStart, c.FreqIndexEnd, c.Multiplier, c.FreqRange)));
        // The band editors of the window are bound to these names.
        Assert.Contains(nameof(Column.FreqIndexStart), heard);
        Assert.Contains(nameof(Column.FreqIndexEnd), heard);
    }

    [Fact]
    public void UpdatePaintsZonesPeakBackgroundAndFrame()
    {
        var matrix = Matrix();
        matrix.Update();
        // 14 rows: lit below 11, peak at 12, frame on the edges.
        var colours = matrix.Columns[5].Pixels.Select(p => p.Color).ToArray();
        // Rows 0 and 13 are frame, rows 1–2 low, rows 3–7 middle (so both zone bounds are
        // inclusive), rows 8–10 high, row 11 background and row 12 peak.
        Assert.Equal(new[] { "#040500", "#00FF00", "#00FF00", "#FFFF00", "#FFFF00", "#FFFF00", "#FFFF00", "#FFFF00",
                             "#FF5D00", "#FF5D00", "#FF5D00", "#010203", "#FF0000", "#040500" }, colours);
        Assert.All(matrix.Columns[17].Pixels, p => Assert.Equal("#040500", p.Color));
    }

    [Fact]
    public void MatrixReportCarriesColoursZonesAndOptions()
    {
        var matrix = Matrix();
        matrix.Options.IsBackgroundEnabled = false;
        var report = UsbReport.MatrixSet(matrix);

        Assert.Equal(64, report.Length);
        // Byte 3 is left unchecked; the colours start at byte 4 and take three bytes each, so the
        // six colours end at byte 21.
        Assert.Equal(new byte[] { 0x01, 0x00, 0x01 }, report[..3]);
        // Each colour as B, R, G.
        Assert.Equal(new byte[] { 0x00, 0x00, 0xFF, 0x00, 0xFF, 0xFF, 0x00, 0xFF, 0x5D, 0x00, 0xFF, 0x00, 0x03, 0x01, 0x02, 0x00, 0x04, 0x05 },
                     report[4..22]);
        // Next come the zone bounds 3 and 7 from Matrix() and one option byte, read here with the
        // background switched off.
        Assert.Equal(new byte[] { 3, 7, 0x02 }, report[22..25]);
    }

    [Fact]
    public void ColumnReportsCarryBandsAndMultipliersFourAtATime()
    {
        var matrix = Matrix();
        var first = UsbReport.ColumnSet(matrix, 0);
        var last = UsbReport.ColumnSet(matrix, 16);

        // The fourth byte is the first column the report carries: 0 here and 16 in the last
        // report.
        Assert.Equal(new byte[] { 0x01, 0x00, 0x02, 0 }, first[..4]);
        // Column 1: bands 20 and 320 sent 1-based (21, 321), multiplier 0.5 sent as 5000, little-endian.
        Assert.Equal(new byte[] { 21, 0, 0x41, 0x01, 0x88, 0x13, 0, 0 }, first[12..20]);
        Assert.Equal(16, last[3]);
        // Column 17: bands 340 and 640 (341, 641), multiplier 4.5 (45000); nothing past the last column.
        Assert.Equal(new byte[] { 0x55, 0x01, 0x81, 0x02, 0xC8, 0xAF, 0, 0 }, last[12..20]);
        // Only columns 16 and 17 remain from 16 on, so every byte after column 17 is zero.
        Assert.All(last[20..], b => Assert.Equal(0, b));
    }

    [Fact]
    public void OpenIsFalseWithNoDevice()
    {
        Assert.False(USB_device.Open());
        Assert.False(USB_device.Write(new byte[64]));
        Assert.False(USB_device.Read(new byte[64]));
    }
}
