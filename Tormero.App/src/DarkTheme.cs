using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Tormero.App;

/// <summary>
/// The app's menus, dialogs and field controls all repainted to one dark language, so the console reads
/// as a single whole instead of system-default white controls on a dark window. The browser already
/// renders the same space dark; this brings its WinForms frame onto it.
///
/// A Win32/automation console, so the frame has to read as deliberate: menus are on a dark render that
/// matches the title bar, dialogs share one set of builders, and scrollbars/combo lists are drawn dark
/// through the theme API rather than left as Windows' white defaults.
/// </summary>
internal static class DarkTheme
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_CAPTION_COLOR = 35;
    private const int DWMWA_TEXT_COLOR = 36;
    private const int APPMODE_FORCE_DARK = 2;

    private static bool _appModeSet;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    [DllImport("uxtheme.dll", EntryPoint = "SetWindowTheme", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(nint hWnd, string pszSubAppName, string? pszSubIdList);

    [DllImport("uxtheme.dll", EntryPoint = "#135", SetLastError = true)]
    private static extern int SetPreferredAppMode(int mode);

    [DllImport("uxtheme.dll", EntryPoint = "#136")]
    private static extern void FlushMenuThemes();

    public static readonly Color Ground = Color.FromArgb(10, 15, 19);
    public static readonly Color Panel = Color.FromArgb(17, 26, 32);
    public static readonly Color Line = Color.FromArgb(31, 42, 49);
    public static readonly Color Ink = Color.FromArgb(230, 237, 240);
    public static readonly Color Muted = Color.FromArgb(147, 161, 170);
    public static readonly Color Faint = Color.FromArgb(93, 107, 116);
    public static readonly Color Accent = Color.FromArgb(57, 198, 217);
    public static readonly Color Good = Color.FromArgb(63, 169, 114);
    public static readonly Color Warn = Color.FromArgb(216, 145, 42);

    /// <summary>Tell Windows the window wants an immersive dark title bar. Safe on any build.</summary>
    public static void ApplyTitleBar(nint handle)
    {
        try
        {
            // DWM reads the value through a pointer, so it has to live in a local passed by ref.
            int on = 1;
            // The returned HRESULTs are ignored. A build without an attribute just leaves that
            // part of the frame as it is.
            DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int));

            // The caption takes the same Ground the window draws in, so chrome and body
            // read as one surface rather than a system-white strip over a dark page.
            int caption = Ground.B << 16 | Ground.G << 8 | Ground.R;
            DwmSetWindowAttribute(handle, DWMWA_CAPTION_COLOR, ref caption, sizeof(int));
            // COLORREF is laid out 0x00BBGGRR, with red in the low byte. Ink (230,237,240) packs
            // to 0x00F0EDE6, and the caption's Ground (10,15,19) packs to 0x00130F0A.
            int text = Ink.R | Ink.G << 8 | Ink.B << 16;
            DwmSetWindowAttribute(handle, DWMWA_TEXT_COLOR, ref text, sizeof(int));
        }
        catch
        {
            // Attribute unsupported on this build; the frame just stays as it is.
        }
    }

    /// <summary>
    /// Register the process for Windows' dark-mode rendering so the native menus (context menu, menu
    /// bar, scrollbars) draw on the same dark language as the rest of the frame. The ordinal APIs are
    /// undocumented, but they are the long-standing mechanism every WinForms dark-mode port uses.
    /// </summary>
    public static void EnableDarkMode()
    {
        if (_appModeSet)
        {
            return;
        }
        // The flag is set before the call, so a failed attempt is never retried on later calls.
        _appModeSet = true;
        try
        {
            // The uxtheme ordinals are only called when the major version is 10 or later.
            if (Environment.OSVersion.Version.Major >= 10)
            {
                _ = SetPreferredAppMode(APPMODE_FORCE_DARK);
                // The flush runs after the mode change so that menu themes already cached pick up
                // the dark mode.
                FlushMenuThemes();
            }
        }
        catch
        {
            // Older builds ignore this; menus fall back to the light theme.
        }
    }

    /// <summary>Everything that can still render in the light visual style gets the dark theme instead.</summary>
    public static void ApplyDarkControls(Control root)
    {
        try
        {
            // Reading Handle would force the handle to be created, so controls without one are
            // skipped. Their children are still visited.
            if (root.IsHandleCreated)
            {
                _ = SetWindowTheme(root.Handle, "DarkMode_Explorer", null);
            }
            foreach (Control child in root.Controls)
            {
                ApplyDarkControls(child);
            }
        }
        catch
        {
        }
    }

    public static Button MakeButton(string text, int width = 96)
    {
        // UseVisualStyleBackColor must be false, or BackColor is not shown.
        Button button = new()
        {
            Text = text,
            Width = width,
            Height = 30,
            FlatStyle = FlatStyle.Flat,
            BackColor = Panel,
            ForeColor = Ink,
            UseVisualStyleBackColor = false
        };
        button.FlatAppearance.BorderColor = Line;
        // The hover shade sits between Panel (17,26,32) and Line (31,42,49).
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(26, 38, 46);
        return button;
    }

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
        Font = new Font("Segoe UI", 9F, bold ? FontStyle.Bold : FontStyle.Regular)
    };
}
