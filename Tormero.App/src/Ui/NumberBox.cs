using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Tormero.App.Ui;

/// <summary>
/// Custom numeric editor matching the design's <c>.number-input</c>: an input box
/// with stacked up/down steppers beside it, followed by a grey unit label
/// (<c>600</c> <c>px</c>). The stepper arrows live in their own small stack at the
/// box's trailing edge — the native WPF spinner chrome doesn't match our dark
/// palette, so we never use it. Up/down arrow keys, the wheel and the chevron
/// buttons all nudge the value by <see cref="Step"/>; typed text is clamped to
/// [<see cref="Minimum"/>..<see cref="Maximum"/>] on blur.
/// </summary>
internal sealed class NumberBox : UserControl
{
    private readonly TextBox _text;
    private readonly TextBlock _unit;
    private int _value;

    public int Minimum { get; set; }
    public int Maximum { get; set; } = int.MaxValue;
    public int Step { get; set; } = 1;

    public string Unit
    {
        get => _unit.Text;
        set => _unit.Text = value;
    }

    public int Value
    {
        // Reading the value first folds in any text still being typed, so callers never get a
        // number older than what the box shows.
        get { Commit(); return _value; }
        set
        {
            _value = Math.Clamp(value, Minimum, Maximum);
            _text.Text = _value.ToString(CultureInfo.InvariantCulture);
        }
    }

    public NumberBox()
    {
        _text = new TextBox
        {
            Width = 78,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            // Numbers read right-aligned (matches the design's `.number-input
            // input { justify-content: flex-end; }`).
            HorizontalContentAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(8, 5, 4, 5),
        };
        // The foreground is set explicitly rather than left to the implicit
        // TextBox style.
        _text.SetResourceReference(ForegroundProperty, "TextBrush");
        _text.LostKeyboardFocus += (_, _) => Commit();
        // Only digit characters get through, so a minus sign cannot be typed and negative values
        // can come only from the Value setter or the steppers.
        _text.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsDigit);
        _text.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Up) { Nudge(1); e.Handled = true; }
            else if (e.Key == Key.Down) { Nudge(-1); e.Handled = true; }
            else if (e.Key == Key.Return) Commit();
        };

        RepeatButton Spin(string glyph, int dir)
        {
            var b = new RepeatButton
            {
                Content = new TextBlock
                {
                    Text = glyph,
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 8,
                },
                Width = 22,
                Height = 16,
                Delay = 350,
                Interval = 60,
                Focusable = false,
            };
            b.SetResourceReference(StyleProperty, "SpinnerButtonStyle");
            b.Click += (_, _) => Nudge(dir);
            return b;
        }
        // The setter-supplied Name would otherwise apply to the outer control, leaving
        // the inner TextBox unnamed to UIA.
        AutomationPropertiesHelper.Forward(this, _text);

        // The spinner sits inside the box's trailing edge.
        var spinner = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 2, 0),
        };
        spinner.Children.Add(Spin("\uE70E", 1));
        spinner.Children.Add(Spin("\uE70D", -1));

        var row = new DockPanel();
        // The spinner is added before the text box so the last child, the text box, fills the
        // space left of it.
        DockPanel.SetDock(spinner, Dock.Right);
        row.Children.Add(spinner);
        row.Children.Add(_text);

        // Height mirrors .combo-option-row (36px) so a NumberBox row lines up
        // with a ComboOption row in the same settings card.
        var face = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Height = 36,
            Child = row,
        };
        face.SetResourceReference(Border.BackgroundProperty, "InputBackgroundBrush");
        face.SetResourceReference(Border.BorderBrushProperty, "BorderBrush2");

        // Unit label is OUTSIDE the face — matches .unit-label which sits in
        // the parent beside the box.
        _unit = new TextBlock
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 40,
        };
        _unit.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");

        var inline = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        inline.Children.Add(face);
        inline.Children.Add(_unit);
        Content = inline;

        PreviewMouseWheel += (_, e) =>
        {
            // The wheel steps the value only while the box has keyboard focus. Otherwise the event
            // is left alone and the surrounding settings page scrolls as usual.
            if (_text.IsKeyboardFocusWithin)
            {
                // A positive Delta counts as one step up whatever its size, so a fast wheel flick
                // still moves the value by a single Step.
                Nudge(e.Delta > 0 ? 1 : -1);
                e.Handled = true;
            }
        };
    }

    private void Nudge(int dir)
    {
        // Committing first means a step starts from the typed text, not the last stored value. For
        // example, with Minimum 0, Maximum 100 and Step 5, typing "98" then pressing Up gives 100,
        // not 103.
        Commit();
        Value = _value + dir * Step;
        // Putting the caret at the end keeps repeated arrow presses from leaving it mid-number
        // after the text is replaced.
        _text.CaretIndex = _text.Text.Length;
    }

    private void Commit()
    {
        // Text that fails to parse (empty, or too large for an int) keeps the last good value, and
        // the line below writes it back into the box.
        if (int.TryParse(_text.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            _value = Math.Clamp(parsed, Minimum, Maximum);
        var normalised = _value.ToString(CultureInfo.InvariantCulture);
        // The comparison avoids assigning unchanged text, which would reset the caret and raise
        // another TextChanged.
        if (_text.Text != normalised) _text.Text = normalised;
    }
}

internal static class AutomationPropertiesHelper
{
    /// <summary>
    /// Mirror a FrameworkElement's AutomationProperties.Name onto an inner control
    /// because the name is usually set on the outer NumberBox. Without this, the inner
    /// TextBox reads as unnamed to UIA clients.
    /// </summary>
    public static void Forward(FrameworkElement owner, FrameworkElement inner)
    {
        // The name is copied once, when the control loads. Setting it on the owner after that is
        // not mirrored onto the inner control.
        owner.Loaded += (_, _) => AutomationProperties.SetName(inner, AutomationProperties.GetName(owner));
    }
}
