/*
 * Holds the matrix display settings: two middle-zone boundaries clamped to fixed ranges, plus
 * background and frame toggles. Each setter acts only when the incoming value differs from the
 * stored one. It then raises PropertyChanged for binding and the argument-less OptionChanged, so a
 * listener can re-read the settings and redraw.
 */
using System.ComponentModel;
namespace TormeRo
{
public class MatrixOptions : INotifyPropertyChanged
{
    // Constants
    const byte MiddleZoneStartMin = 1; // minimal value possible
    const byte MiddleZoneStartMax = 8; // maximum value possible
    /// <summary>
    /// The start and end ranges overlap, so start can exceed end. With start 8 and end 5,
    /// Column.Update colours no pixel as middle zone.
    /// </summary>
    const byte MiddleZoneEndMin = 5;
    const byte MiddleZoneEndMax = 10;

    /// <summary>
    /// Both boundaries start at 0, below their minimums, until first assigned.
    /// </summary>
    byte middlezonestart; // Middle zones offset values
    byte middlezoneend;
    bool isbackgroundenabled = false;
    bool isframeenabled = false;

    public byte MiddleZoneStart
    {
        set
        {
            // The comparison uses the raw value before clamping. So assigning 20 while the value
            // is already 8 clamps to 8 again and still raises both events.
            if (middlezonestart != value)
            {
                if (value < MiddleZoneStartMin) value = MiddleZoneStartMin;
                else if (value > MiddleZoneStartMax) value = MiddleZoneStartMax;
                middlezonestart = value;
                NotifyPropertyChanged("MiddleZoneStart");
                OptionChanged?.Invoke();
            }
        }
        get { return middlezonestart; }
    }

    public byte MiddleZoneEnd
    {
        set
        {
            if (middlezoneend != value)
            {
                if (value < MiddleZoneEndMin) value = MiddleZoneEndMin;
                else if (value > MiddleZoneEndMax) value = MiddleZoneEndMax;
                middlezoneend = value;
                NotifyPropertyChanged("MiddleZoneEnd");
                OptionChanged?.Invoke();
            }
        }
        get { return middlezoneend; }
    }

    public bool IsBackgroundEnabled
    {
        set
        {
            if (isbackgroundenabled != value)
            {
                isbackgroundenabled = value;
                NotifyPropertyChanged("IsBackgroundEnabled");
                OptionChanged?.Invoke();
            }
        }
        get { return isbackgroundenabled; }
    }

    public bool IsFrameEnabled
    {
        set
        {
            if (isframeenabled != value)
            {
                isframeenabled = value;
                NotifyPropertyChanged("IsFrameEnabled");
                OptionChanged?.Invoke();
            }
        }
        get { return isframeenabled; }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    
    public void NotifyPropertyChanged(string propName)
    {
        if (this.PropertyChanged != null)
            this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
    }
    
    public delegate void OptionChangedEventHandler();
    public event OptionChangedEventHandler OptionChanged;
}
}
