using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using NotifyIcon = System.Windows.Forms.NotifyIcon;

namespace NetSentinel;

/// The app's icon in the Windows tray, with its menu and balloon notifications.
/// The diagnostic line records the icon's Visible flag at the time of each balloon.
public sealed class TrayNotifier : IDisposable
{
    readonly NotifyIcon _icon;

    public event Action? Activated;
    public event Action? OpenRequested;
    public event Action? ExitRequested;

    public TrayNotifier()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(Localization.T("TrayOpen"), null, (_, _) => OpenRequested?.Invoke());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Localization.T("TrayExit"), null, (_, _) => ExitRequested?.Invoke());

        _icon = new NotifyIcon
        {
            Icon            = LoadIcon(),
            Text            = "Tormero",
            ContextMenuStrip = menu,
            Visible         = true,
        };
        _icon.BalloonTipClicked += (_, _) => Activated?.Invoke();
        _icon.DoubleClick       += (_, _) => OpenRequested?.Invoke();
    }

    public void Show(string title, string text, bool warning)
    {
        _icon.BalloonTipTitle = title;
        // Long text is cut to 237 characters plus an ellipsis, 238 in all.
        _icon.BalloonTipText  = text.Length > 240 ? text[..237] + "…" : text;
        _icon.BalloonTipIcon  = warning ? ToolTipIcon.Warning : ToolTipIcon.Info;
        try
        {
            // The timeout is only a request; Windows decides how long the balloon stays up.
            _icon.ShowBalloonTip(6000);
            // Visible is written out because a balloon from a hidden icon doesn't appear.
            Log($"balloon requested: [{title}] {text} visible={_icon.Visible}");
        }
        catch (Exception ex) { Log($"balloon failed: {ex}"); }
    }

    internal static void Log(string message)
    {
        // A temp-folder log that never throws past an IOException, so logging can't break
        // notifications.
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "netsentinel-notify.log"),
                                 $"{DateTime.Now:HH:mm:ss} {message}{Environment.NewLine}"); }
        catch (IOException) { }
    }

    // ExtractAssociatedIcon returns null (not the app icon) for a process without one,
    // and throws for exotic paths; the tray icon must survive either.
    static Icon LoadIcon()
    {
        // The app's own executable icon, falling back to the stock application icon.
        try { return Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application; }
        catch (Exception ex) when (ex is ArgumentException or Win32Exception or IOException)
        { return SystemIcons.Application; }
    }

    public void Dispose()
    {
        _icon.Visible = false;       // otherwise the ghost icon lingers until you hover it
        _icon.Dispose();
    }
}
