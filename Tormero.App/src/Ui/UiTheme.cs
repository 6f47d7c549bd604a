using System;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using drawing = System.Drawing;
using Tormero.Core.Localization;
using winforms = System.Windows.Forms;
using System.Windows.Interop;

namespace Tormero.App.Ui;

/// <summary>
/// One set of resources, selected from the colour mode <see cref="Theme"/> resolved: the user's
/// choice in Settings, or the system's for "auto". Colour sits in one place and buttons, panels and
/// the title bar only reference it, so they cannot drift out of sync.
/// </summary>
internal static class UiTheme
{
    const string Base = "pack://application:,,,/TormeroApp;component/Ui/Themes/";

    static ResourceDictionary? _palette;

    /// <summary>Loads the resources once per process (idempotent), with a guard for when the UI is
    /// used without an application object.</summary>
    public static void Ensure()
    {
        // Creates a hidden Application that shuts down only on request, so resources can load when
        // there is no host application.
        if (Application.Current == null) new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var resources = Application.Current!.Resources;
        if (_palette == null)
        {
            // The palette is chosen from Theme's mode at first load; Apply swaps it later.
            _palette = Load(Theme.IsDark ? "Palette.Dark.xaml" : "Palette.Light.xaml");
            resources.MergedDictionaries.Add(_palette);
            // Styles is merged after the palette, and its colours are looked up through the
            // palette's keys.
            resources.MergedDictionaries.Add(Load("Styles.xaml"));
        }
    }

    /// <summary>
    /// Re-evaluates the colour mode and swaps the palette in place, so open windows and anything
    /// opened later follow it; the title bars of open windows are updated too.
    /// </summary>
    public static void Apply()
    {
        if (Application.Current == null || _palette == null) return;

        var resources = Application.Current.Resources;
        var next = Load(Theme.IsDark ? "Palette.Dark.xaml" : "Palette.Light.xaml");
        // The palette keeps its slot in the merged list, so the order relative to Styles does not
        // change and DynamicResource users refresh.
        resources.MergedDictionaries[resources.MergedDictionaries.IndexOf(_palette)] = next;
        _palette = next;

        // DynamicResource does not reach native surfaces, so the title bars follow by hand.
        foreach (Window w in Application.Current.Windows)
            TitleBar(w);
    }

    static ResourceDictionary Load(string name) =>
        new() { Source = new Uri(Base + name, UriKind.Absolute) };

    /// <summary>
    /// Common setup for every window: theme brushes, font, display text formatting, owner and
    /// centring, the application icon, the title bar and fitting to the working area.
    /// </summary>
    public static void Prepare(Window w, nint owner = default)
    {
        Ensure();
        // Resource references, not fixed brushes, so Apply's palette swap recolours open windows.
        w.SetResourceReference(Control.BackgroundProperty, "WindowBackgroundBrush");
        w.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        w.FontFamily = new FontFamily("Segoe UI");
        w.FontSize = 12;
        TextOptions.SetTextFormattingMode(w, System.Windows.Media.TextFormattingMode.Display);

        if (owner != System.IntPtr.Zero)
            new WindowInteropHelper(w).Owner = owner;
        // Set even with no owner; the SourceInitialized handler below then does the centring.
        w.WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Without an owner there is nothing to centre on, so centre on the working area.
        w.SourceInitialized += (_, _) =>
        {
            // Both the WPF Owner and a native owner handle have to be absent before the window is
            // centred on the screen.
            if (w.Owner == null && new WindowInteropHelper(w).Owner == System.IntPtr.Zero)
            {
                var wa = SystemParameters.WorkArea;
                // Max(0, …) pins a window larger than the area to its left or top edge instead of
                // a negative offset.
                w.Left = wa.Left + System.Math.Max(0, (wa.Width  - w.Width ) / 2);
                w.Top  = wa.Top  + System.Math.Max(0, (wa.Height - w.Height) / 2);
            }
        };
        try
        {
            using drawing::Icon icon = drawing::Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!;
            if (icon != null) w.Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
        catch { /* the default icon stays when the file cannot be read */ }

        // The native handle exists only from SourceInitialized on, and TitleBar needs it.
        w.SourceInitialized += (_, _) => TitleBar(w);
        // This first call only limits size; placement waits for Loaded, when the actual size is
        // known.
        Fit(w);
        w.Loaded += (_, _) => Fit(w, place: true);
    }

    /// <summary>
    /// Keeps a window from being wider or taller than the display's working area; with
    /// <paramref name="place"/> a window in the normal state is also moved back inside it.
    /// </summary>
    public static void Fit(Window w, bool place = false)
    {
        Rect wa = WorkArea(w);
        // The 16-unit margin keeps a window fully on screen with room around it; e.g. a 1040-unit
        // work area allows at most 1024.
        double wd = wa.Width - 16, h = wa.Height - 16;
        if (w.MinWidth  > wd) w.MinWidth  = wd;
        if (w.MinHeight > h ) w.MinHeight = h;
        if (!double.IsNaN(w.Width)  && w.Width  > wd) w.Width  = wd;
        if (!double.IsNaN(w.Height) && w.Height > h ) w.Height = h;
        // MaxHeight never drops below MinHeight, so WPF's size constraints cannot conflict.
        w.MaxHeight = System.Math.Max(w.MinHeight, wa.Height);
        if (!place || w.WindowState != WindowState.Normal) return;
        // Before layout ActualWidth is 0, so the set Width is used; Auto size (NaN) skips
        // placement.
        double cw = w.ActualWidth > 0 ? w.ActualWidth : w.Width;
        double ch = w.ActualHeight > 0 ? w.ActualHeight : w.Height;
        if (double.IsNaN(cw) || double.IsNaN(ch)) return;
        // It is moved left and up first, then clamped to the left and top edges, so an oversized
        // window keeps its top-left corner visible.
        if (w.Left + cw > wa.Right ) w.Left = wa.Right  - cw;
        if (w.Top  + ch > wa.Bottom) w.Top  = wa.Bottom - ch;
        if (w.Left < wa.Left) w.Left = wa.Left;
        if (w.Top  < wa.Top ) w.Top  = wa.Top;
    }

    static Rect WorkArea(Window w)
    {
        try
        {
            // The screen is the one under the cursor, not necessarily the one showing the window.
            drawing::Rectangle pixels = winforms::Screen.FromPoint(winforms::Cursor.Position).WorkingArea;

            // Device pixels to device-independent units.
            double dpiX = 1;
            CompositionTarget? ct = PresentationSource.FromVisual(w)?.CompositionTarget;
            if (ct != null) dpiX = ct.TransformToDevice.M11;
            else using (drawing::Graphics g = drawing::Graphics.FromHwnd(System.IntPtr.Zero)) dpiX = g.DpiX / 96.0;
            // Dividing by the same factor on both axes assumes square pixels; e.g. 1920 pixels at
            // 1.5 gives 1280 units.
            return new Rect(pixels.Left / dpiX, pixels.Top / dpiX, pixels.Width / dpiX, pixels.Height / dpiX);
        }
        catch { return SystemParameters.WorkArea; }
    }

    /// <summary>
    /// Colours the caption to match the current palette; skipped while the window has no handle.
    /// </summary>
    static void TitleBar(Window w)
    {
        nint hwnd = new WindowInteropHelper(w).Handle;
        if (hwnd == System.IntPtr.Zero) return;
        Theme.ApplyTitleBar(hwnd);
    }

    /// <summary>Small modal message with a single OK button.</summary>
    public static void Say(Window owner, string text, string title = "TORMERO") =>
        MessageWindow.Show(owner, title, text, "OK", null);

    /// <summary>Two-button question; true when the first answer is chosen.</summary>
    public static bool Ask(Window owner, string text, string yes, string no = "Cancel", string title = "TORMERO") =>
        MessageWindow.Show(owner, title, text, yes, no) == true;
}
