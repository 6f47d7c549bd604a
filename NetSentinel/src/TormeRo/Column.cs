/*
 * Models one spectrum column as a fixed list of pixels that are recoloured from a fill level and a
 * peak index, using zone thresholds from MatrixOptions and colours from MatrixColors. A pair of
 * frequency bin indices produces a readable Hz label. Setting FreqIndexStart or FreqIndexEnd
 * rebuilds FreqRange, and both changes raise PropertyChanged for binding.
 */
using System.Collections.Generic;
using System.ComponentModel;
namespace TormeRo
{
public class Column : INotifyPropertyChanged
{
    private readonly static string NULL_BACKGROUND_COLOR = "#E3E6E3";

    public List<Pixel> Pixels { get; set; }
    public byte LastActivePixel { get; set; }
    public byte PeakPixel { get; set; }

    /// <summary>
    /// Both indices start at 1, so the constructor's label is "78 Гц", because (1 + 1) * 39.0625 =
    /// 78.125 is shown with no decimals.
    /// </summary>
    private ushort startfreqIndex = 1;
    private ushort endfreqIndex = 1;
    private string multiplier = "0,0001";
    private string freqrange = " ";

    /// <summary>
    /// Спектральный столбец
    /// </summary>
    /// <param name="PixelInColumn">Площадь вывода данных / количество пикселей</param>
    public Column(byte PixelInColumn)
    {
        Pixels = new List<Pixel>();
        for (byte i = 0; i < PixelInColumn; i++)
        {
            Pixel pixel = new Pixel();
            Pixels.Add(pixel);
        }
        SetFreqRangeValue();
    }

    public ushort FreqIndexStart
    {
        set
        {
            if (startfreqIndex != value)
            {
                startfreqIndex = value;
                SetFreqRangeValue();
                NotifyPropertyChanged("FreqIndexStart");
            }
        }
        get { return startfreqIndex; }
    }

    public ushort FreqIndexEnd
    {
        set
        {
            if (endfreqIndex != value)
            {
                endfreqIndex = value;
                SetFreqRangeValue();
                NotifyPropertyChanged("FreqIndexEnd");
            }
        }
        get { return endfreqIndex; }
    }

    public string Multiplier
    {
        set
        {
            if (multiplier != value)
            {
                multiplier = value;
                NotifyPropertyChanged("Multiplier");
            }
        }
        get { return multiplier; }
    }

    public string FreqRange
    {
        set
        {
            if (freqrange != value)
            {
                freqrange = value;
                NotifyPropertyChanged("FreqRange");
            }
        }
        get { return freqrange; }
    }

    /// <summary>
    /// Обновление замещения столбца
    /// </summary>
    /// <param name="Colors">цветовая схема рисуемая на столбце</param>
    /// <param name="Options">Диапазон подсвечивания</param>
    public void Update(MatrixColors Colors, MatrixOptions Options)
    {
        for (int i = 0; i < Pixels.Count; i++)
        {
            // Pixels below LastActivePixel are lit and coloured by zone. Below MiddleZoneStart
            // they are low, up to MiddleZoneEnd inclusive they are middle, and above that they are
            // high. For example, with start 3, end 6 and LastActivePixel 8, pixels 0-2 are low,
            // 3-6 middle, 7 high, and 8 onward background.
            if (i < LastActivePixel)
            {
                if (i < Options.MiddleZoneStart) Pixels[i].Color = Colors.LowZone;
                else if (i <= Options.MiddleZoneEnd) Pixels[i].Color = Colors.MiddleZone;
                else Pixels[i].Color = Colors.HighZone;
            }
            else
            {
                // With the background disabled, unlit pixels get the fixed grey constant instead
                // of the scheme colour.
                if (Options.IsBackgroundEnabled) Pixels[i].Color = Colors.Background;
                else Pixels[i].Color = NULL_BACKGROUND_COLOR;
            }
        }
        // The peak is painted last so it overrides the zone or background colour. PeakPixel must
        // be below Pixels.Count or the list indexer throws.
        Pixels[PeakPixel].Color = Colors.Peak;
    }

    /// <summary>
    /// Закрасить весь столбец
    /// </summary>
    /// <param name="Color"> Цвет в hex значении</param>
    public void Brush(string Color)
    {
        for (int i = 0; i < Pixels.Count; i++) Pixels[i].Color = Color;
    }

    public event PropertyChangedEventHandler PropertyChanged;
    
    public void NotifyPropertyChanged(string propName)
    {
        if (this.PropertyChanged != null)
            this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
    }

    private void SetFreqRangeValue()
    {
        // A bin index maps to Hz as (index + 1) * 39.0625, rounded to a whole number. For example,
        // index 3 gives 156.25, shown as "156".
        string StartFreq = ((startfreqIndex + 1) * 39.0625f).ToString("f0");
        if (startfreqIndex == endfreqIndex)
        {
            FreqRange = StartFreq + " Гц";
        }
        else
        {
            string EndFreq = ((endfreqIndex + 1) * 39.0625f).ToString("f0");
            // The ends are swapped so the lower frequency is always written first. For example,
            // start 5 and end 2 give "117-234 Гц".
            if (startfreqIndex > endfreqIndex)
            {
                string swap = EndFreq;
                EndFreq = StartFreq;
                StartFreq = swap;
            }
            FreqRange = StartFreq + "-" + EndFreq + " Гц";
        }
    }
}
}
