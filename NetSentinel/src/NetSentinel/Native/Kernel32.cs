using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace NetSentinel.Native;

/// <summary>Process queries that work without opening the process for full access.</summary>
public static class Kernel32
{
    private const uint QueryLimitedInformation = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// The full path of the process's executable; empty for the idle and system processes, for
    /// processes that ended, and for those this user may not query.
    /// </summary>
    public static string GetImagePath(int pid)
    {
        if (pid <= 4) return string.Empty;
        if (!OperatingSystem.IsWindows())
        {
            try { using var p = Process.GetProcessById(pid); return p.MainModule?.FileName ?? string.Empty; }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { return string.Empty; }
        }
        var handle = OpenProcess(QueryLimitedInformation, false, pid);
        if (handle == IntPtr.Zero) return string.Empty;
        try
        {
            var name = new StringBuilder(1024);
            int size = name.Capacity;
            return QueryFullProcessImageName(handle, 0, name, ref size) ? name.ToString(0, size) : string.Empty;
        }
        finally { CloseHandle(handle); }
    }
}
