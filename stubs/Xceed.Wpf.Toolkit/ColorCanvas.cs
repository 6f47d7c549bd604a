// Stand-in: Xceed.Wpf.Toolkit.ColorCanvas, the colour picker of Extended.Wpf.Toolkit, which is not
// served. Written from what TormeRo's MainWindow calls: the SelectedColorChanged event and the
// HexadecimalString, R, G and B properties. It shows one slider for each of R, G and B.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit;

/// <summary>
/// A plain colour picker: the colour is kept as R, G and B and shown as "#AARRGGBB" in
/// HexadecimalString; every change of the colour raises SelectedColorChanged.
/// </summary>
public class ColorCanvas : ContentControl
{
    public static readonly DependencyProperty RProperty = Component(nameof(R));
    public static readonly DependencyProperty GProperty = Component(nameof(G));
    public static readonly DependencyProperty BProperty = Component(nameof(B));

    public static readonly DependencyProperty HexadecimalStringProperty = DependencyProperty.Register(
        nameof(HexadecimalString), typeof(string), typeof(ColorCanvas),
        new PropertyMetadata(Colors.Black.ToString(), (d, e) => ((ColorCanvas)d).SetColor((Color)ColorConverter.ConvertFromString((string)e.NewValue))));

    public static readonly RoutedEvent SelectedColorChangedEvent = EventManager.RegisterRoutedEvent(
        nameof(SelectedColorChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<Color?>), typeof(ColorCanvas));

    private Color selected = Colors.Black;
    private bool updating;

    public ColorCanvas()
    {
        var panel = new StackPanel { Width = 260 };
        foreach (var component in new[] { RProperty, GProperty, BProperty })
        {
            var slider = new Slider { Minimum = 0, Maximum = 255, IsSnapToTickEnabled = true, TickFrequency = 1, Width = 240 };
            slider.SetBinding(RangeBase.ValueProperty, new Binding(component.Name) { Source = this, Mode = BindingMode.TwoWay });
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            row.Children.Add(new TextBlock { Text = component.Name, Width = 16 });
            row.Children.Add(slider);
            panel.Children.Add(row);
        }
        Content = panel;
    }

    /// <summary>Raised whenever the colour changes, with the old and the new colour.</summary>
    public event RoutedPropertyChangedEventHandler<Color?> SelectedColorChanged
    {
        add => AddHandler(SelectedColorChangedEvent, value);
        remove => RemoveHandler(SelectedColorChangedEvent, value);
    }

    /// <summary>The colour as "#AARRGGBB"; setting it to any colour string WPF reads sets the colour.</summary>
    public string HexadecimalString
    {
        get => (string)GetValue(HexadecimalStringProperty);
        set => SetValue(HexadecimalStringProperty, value);
    }

    /// <summary>Red component of the colour.</summary>
    public byte R { get => (byte)GetValue(RProperty); set => SetValue(RProperty, value); }

    /// <summary>Green component of the colour.</summary>
    public byte G { get => (byte)GetValue(GProperty); set => SetValue(GProperty, value); }

    /// <summary>Blue component of the colour.</summary>
    public byte B { get => (byte)GetValue(BProperty); set => SetValue(BProperty, value); }

    private static DependencyProperty Component(string name) => DependencyProperty.Register(
        name, typeof(byte), typeof(ColorCanvas),
        new PropertyMetadata((byte)0, (d, e) =>
        {
            var canvas = (ColorCanvas)d;
            canvas.SetColor(Color.FromArgb(canvas.selected.A, canvas.R, canvas.G, canvas.B));
        }));

    /// <summary>Sets the colour, brings the components and the string in line and raises SelectedColorChanged.</summary>
    private void SetColor(Color color)
    {
        if (updating || color == selected)
            return;
        var old = selected;
        selected = color;
        updating = true;
        SetCurrentValue(RProperty, color.R);
        SetCurrentValue(GProperty, color.G);
        SetCurrentValue(BProperty, color.B);
        SetCurrentValue(HexadecimalStringProperty, color.ToString());
        updating = false;
        RaiseEvent(new RoutedPropertyChangedEventArgs<Color?>(old, color, SelectedColorChangedEvent));
    }
}
