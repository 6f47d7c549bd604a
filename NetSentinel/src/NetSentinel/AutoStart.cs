using System.IO;
using System.Security;
using Microsoft.Win32;

namespace NetSentinel;

/// <summary>What an enable/disable did: Ok, or the reason it failed.</summary>
public sealed record AutoStartResult(bool Ok, string Message);

/// <summary>Starting the app at logon, through the current user's Run key.</summary>
public static class AutoStart
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "Tormero";

    /// <summary>True when the Run entry points at this executable.</summary>
    public static bool IsEnabled()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(ValueName) is string command
               && command.Contains(Environment.ProcessPath ?? "\0", StringComparison.OrdinalIgnoreCase);
    }

    public static AutoStartResult Enable() => Change(key => key.SetValue(ValueName, $"\"{Environment.ProcessPath}\" --minimized"));

    public static AutoStartResult Disable() => Change(key => key.DeleteValue(ValueName, false));

    static AutoStartResult Change(Action<RegistryKey> change)
    {
        if (!OperatingSystem.IsWindows()) return new AutoStartResult(false, "Windows only");
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, true);
            change(key);
            return new AutoStartResult(true, string.Empty);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or SecurityException or IOException)
        {
            return new AutoStartResult(false, e.Message);
        }
    }
}
