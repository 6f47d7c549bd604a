using System.Diagnostics;
using System.Security;
using System.Text;

namespace NetSentinel;

/// <summary>
/// Native Windows toasts. The WinRT notification API is reached through Windows PowerShell,
/// which can load it without the app taking a Windows SDK dependency; the toast appears under
/// PowerShell's application identity.
/// </summary>
public static class WindowsToast
{
    const string AppId = @"{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}\WindowsPowerShell\v1.0\powershell.exe";

    /// <summary>Shows a toast from its XML; false when no toast can be sent (not Windows, PowerShell missing).</summary>
    public static bool SendXml(string toastXml)
    {
        if (!OperatingSystem.IsWindows()) return false;
        // The XML travels base64-encoded, so no quoting in it can break the script.
        var xml = Convert.ToBase64String(Encoding.UTF8.GetBytes(toastXml));
        var script = string.Join("; ",
            "[Windows.UI.Notifications.ToastNotificationManager, Windows.UI.Notifications, ContentType = WindowsRuntime] | Out-Null",
            "[Windows.Data.Xml.Dom.XmlDocument, Windows.Data.Xml.Dom.XmlDocument, ContentType = WindowsRuntime] | Out-Null",
            "$d = New-Object Windows.Data.Xml.Dom.XmlDocument",
            $"$d.LoadXml([Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('{xml}')))",
            $"[Windows.UI.Notifications.ToastNotificationManager]::CreateToastNotifier('{AppId}').Show([Windows.UI.Notifications.ToastNotification]::new($d))");
        try
        {
            var start = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-EncodedCommand",
                         Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) })
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            return process is not null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            TrayNotifier.Log("toast not sent: " + e.Message);
            return false;
        }
    }

    /// <summary>A plain two-line toast.</summary>
    public static bool Show(string title, string text) => SendXml(
        "<toast><visual><binding template=\"ToastGeneric\">" +
        $"<text>{SecurityElement.Escape(title)}</text><text>{SecurityElement.Escape(text)}</text>" +
        "</binding></visual></toast>");
}
