using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Tormero.App;

/// <summary>
/// TORMERO's visual identity, applied per control: the colour tokens for
/// the dark and light modes, the title bar and menu mode, and the factory
/// methods for the common controls.
/// </summary>
internal static class Theme
{
    // ---- tokens ---------------------------------------------------------

    public static bool IsDark { get; private set; } = true;

    /// <summary>
    /// The defaults equal the dark set in Apply, so IsDark = true and the tokens agree before Apply
    /// is first called.
    /// </summary>
    public static Color Ground { get; private set; } = Color.FromArgb(10, 15, 19);
    public static Color Panel { get; private set; } = Color.FromArgb(17, 26, 32);
    public static Color Line { get; private set; } = Color.FromArgb(31, 42, 49);

    public static Color Ink { get; private set; } = Color.FromArgb(230, 237, 240);
    public static Color Muted { get; private set; } = Color.FromArgb(147, 161, 170);
    public static Color Faint { get; private set; } = Color.FromArgb(93, 107, 116);

    public static Color Accent { get; private set; } = Color.FromArgb(57, 198, 217);
    public static Color Good { get; private set; } = Color.FromArgb(63, 169, 114);
    public static Color Warn { get; private set; } = Color.FromArgb(216, 145, 42);

    public static Color Control { get; private set; } = Color.FromArgb(31, 43, 51);
    public static Color ControlHover { get; private set; } = Color.FromArgb(42, 57, 66);
    public static Color Selection { get; private set; } = Color.FromArgb(26, 46, 52);

    public static string Current { get; private set; } = "auto";

    // ---- mode -----------------------------------------------------------

    /// <summary>
    /// Sets the tokens for the mode, then asks uxtheme to put menus and
    /// common controls into the same one.
    /// </summary>
    /// <param name="name">auto, dark or light.</param>
    public static void Apply(string name)
    {
        // Any other value, including null, falls back to "auto".
        Current = name == "dark" || name == "light" ? name : "auto";
        // "auto" is resolved once per call. A later change of the Windows setting is only seen
        // when Apply runs again.
        var dark = Current == "dark" || (Current == "auto" && WindowsPrefersDark());
        IsDark = dark;

        if (dark)
        {
            Ground = Color.FromArgb(10, 15, 19);
            Panel = Color.FromArgb(17, 26, 32);
            Line = Color.FromArgb(31, 42, 49);
            Ink = Color.FromArgb(230, 237, 240);
            Muted = Color.FromArgb(147, 161, 170);
            Faint = Color.FromArgb(93, 107, 116);
            Accent = Color.FromArgb(57, 198, 217);
            Good = Color.FromArgb(63, 169, 114);
            Warn = Color.FromArgb(216, 145, 42);
            Control = Color.FromArgb(31, 43, 51);
            ControlHover = Color.FromArgb(42, 57, 66);
            Selection = Color.FromArgb(26, 46, 52);
        }
        else
        {
            Ground = Color.FromArgb(247, 249, 250);
            Panel = Color.FromArgb(255, 255, 255);
            Line = Color.FromArgb(214, 222, 228);
            Ink = Color.FromArgb(17, 26, 32);
            Muted = Color.FromArgb(90, 104, 114);
            Faint = Color.FromArgb(129, 143, 153);
            Accent = Color.FromArgb(11, 124, 143);
            Good = Color.FromArgb(28, 126, 78);
            Warn = Color.FromArgb(160, 99, 12);
            Control = Color.FromArgb(255, 255, 255);
            ControlHover = Color.FromArgb(235, 241, 245);
            Selection = Color.FromArgb(223, 238, 241);
        }

        // Runs after the tokens are set, so menus and the tokens switch to the same mode.
        SetAppMode(dark);
    }

    /// <summary>
    /// Read the OS choice, so "auto" can be resolved here instead of
    /// guessed from which tokens happen to be active.
    /// </summary>
    public static bool WindowsPrefersDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // AppsUseLightTheme is a DWORD where 0 means dark. A missing key, a missing value or a
            // non-integer value all count as light.
            return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch { return false; }
    }

    // ---- windows --------------------------------------------------------

    private static int ColorRef(Color c) => c.R | (c.G << 8) | (c.B << 16);

    // Win11 DWM attributes; older builds ignore them.
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_CAPTION_COLOR = 35;
    private const int DWMWA_TEXT_COLOR = 36;

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    [System.Runtime.InteropServices.DllImport("uxtheme.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr hWnd, string pszSubAppName, string? pszSubIdList);

    // Undocumented uxtheme exports, resolved by ordinal:
    // #135 SetPreferredAppMode, #136 FlushMenuThemes.
    [System.Runtime.InteropServices.DllImport("uxtheme.dll", EntryPoint = "#135", SetLastError = true)]
    private static extern int SetPreferredAppMode(int mode);

    /// <summary>
    /// If uxtheme has no export at an ordinal, the call throws and SetAppMode's catch swallows it.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("uxtheme.dll", EntryPoint = "#136")]
    private static extern void FlushMenuThemes();

    private const int APPMODE_FORCE_LIGHT = 1;
    private const int APPMODE_FORCE_DARK = 2;

    /// <summary>
    /// Dark title bar plus resolved caption and text colours. The
    /// attributes are set blind; builds that do not know them ignore them.
    /// </summary>
    public static void ApplyTitleBar(IntPtr handle)
    {
        try
        {
            // The DWM BOOL is a 4-byte int, which is why every size below is 4.
            int dark = IsDark ? 1 : 0;
            DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4);

            // COLORREF packs 0x00BBGGRR: Ground (10, 15, 19) becomes 0x00130F0A. Light mode takes
            // Panel, so the caption is white rather than the grey ground.
            int caption = ColorRef(IsDark ? Ground : Panel);
            DwmSetWindowAttribute(handle, DWMWA_CAPTION_COLOR, ref caption, 4);

            int text = ColorRef(Ink);
            DwmSetWindowAttribute(handle, DWMWA_TEXT_COLOR, ref text, 4);
        }
        catch { }
    }

    /// <summary>
    /// Puts menus drawn through uxtheme into the same mode as the tokens.
    /// Only attempted on Windows 10 and later.
    /// </summary>
    private static void SetAppMode(bool dark)
    {
        try
        {
            // Windows 11 also reports major version 10, so both are covered.
            if (Environment.OSVersion.Version.Major >= 10)
            {
                // The mode is set before the flush, so the flush works from the new mode.
                SetPreferredAppMode(dark ? APPMODE_FORCE_DARK : APPMODE_FORCE_LIGHT);
                FlushMenuThemes();
            }
        }
        catch { }
    }

    /// <summary>Apply dark/light visual styles to the common controls.</summary>
    public static void ApplyControls(Control root)
    {
        try
        {
            // Controls without a handle yet are skipped but their children are still visited.
            // Controls created later need another call.
            if (root.IsHandleCreated)
                SetWindowTheme(root.Handle, IsDark ? "DarkMode_Explorer" : "Explorer", null);
            foreach (Control child in root.Controls)
                ApplyControls(child);
        }
        catch { }
    }

    // ---- surfaces -------------------------------------------------------

    /// <summary>
    /// A flat button in the theme's colours. FlatStyle Flat + a fixed
    /// border is the WinForms idiom for a control without the 3D bevel.
    /// </summary>
    public static Button MakeButton(string text, int width = 96, bool primary = false)
    {
        var b = new Button
        {
            Text = text,
            Width = width,
            Height = 30,
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Accent : Control,
            ForeColor = primary ? PrimaryText() : Ink,
            UseVisualStyleBackColor = false,
            Font = new Font("Segoe UI", 9f, primary ? FontStyle.Bold : FontStyle.Regular),
            Cursor = Cursors.Hand
        };
        b.FlatAppearance.BorderSize = 1;
        b.FlatAppearance.BorderColor = primary
            ? Accent
            : (IsDark ? Color.FromArgb(58, 76, 87) : Color.FromArgb(190, 201, 209));

        // Lighten(Accent, 0.12) in dark mode turns (57, 198, 217) into (81, 205, 222). In light
        // mode, -0.10 turns (11, 124, 143) into (10, 112, 129).
        b.FlatAppearance.MouseOverBackColor = primary ? Lighten(Accent, IsDark ? 0.12 : -0.10) : ControlHover;
        // Pressed is always darker than the accent, in both modes.
        b.FlatAppearance.MouseDownBackColor = primary ? Lighten(Accent, IsDark ? -0.08 : -0.18) : Selection;
        return b;
    }

    /// <summary>
    /// Text on the accent fill: white in light mode, a dark ink in dark
    /// mode, where the accent is bright.
    /// </summary>
    private static Color PrimaryText()
    {
        // The dark-mode accent is bright, so white text on it would have little contrast.
        if (!IsDark) return Color.White;
        return Color.FromArgb(6, 20, 24);
    }

    /// <summary>
    /// Lighten (<paramref name="by"/> &gt; 0) or darken (&lt; 0) toward white/black
    /// by the given fraction.
    /// </summary>
    private static Color Lighten(Color c, double by)
    {
        // Each channel moves by that fraction of its distance to 255 (or to 0): by = 1 gives
        // white, by = -1 gives black. The clamp keeps fractions beyond ±1 in range.
        static int Ch(int v, double b) => Math.Clamp((int)Math.Round(v + (b >= 0 ? (255 - v) * b : v * b)), 0, 255);
        return Color.FromArgb(Ch(c.R, by), Ch(c.G, by), Ch(c.B, by));
    }

    /// <summary>
    /// AutoSize is off so the fixed Width and Height hold. A transparent back lets the parent's
    /// themed colour show through.
    /// </summary>
    public static CheckBox MakeCheck(string text, int y) => new()
    {
        Text = text,
        ForeColor = Ink,
        BackColor = Color.Transparent,
        Left = 0,
        Top = y,
        Width = 460,
        Height = 24,
        AutoSize = false
    };

    /// <summary>
    /// A fixed 20-pixel height fits one line. Longer text is clipped rather than wrapped onto more
    /// rows.
    /// </summary>
    public static Label MakeLabel(string text, int y, bool muted = false, bool bold = false) => new()
    {
        Text = text,
        ForeColor = muted ? Muted : Ink,
        BackColor = Color.Transparent,
        Left = 0,
        Top = y,
        Width = 470,
        AutoSize = false,
        Height = 20,
        Font = new Font("Segoe UI", 9f, bold ? FontStyle.Bold : FontStyle.Regular)
    };
}
