using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Tormero.Service;

/// <summary>
/// Starts a program in the signed-in user's desktop session from the service, which itself runs
/// in session 0 as SYSTEM: the user's token is taken from the active console session and the
/// program is created with it. Off Windows there are no sessions and the program is started
/// directly.
/// </summary>
public static class SessionLauncher
{
    /// <summary>The active console session's id; uint.MaxValue when nobody is at the console.</summary>
    public static uint ActiveSession() => OperatingSystem.IsWindows() ? WTSGetActiveConsoleSessionId() : uint.MaxValue;

    /// <summary>Starts <paramref name="exe"/> in the user's session. Null when it started, else
    /// why it could not.</summary>
    public static string? Launch(string exe, string args)
    {
        if (!OperatingSystem.IsWindows())
        {
            try { Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false })?.Dispose(); return null; }
            catch (Exception e) { return e.Message; }
        }
        uint session = ActiveSession();
        if (session == uint.MaxValue) return "no interactive session";
        nint token = 0, primary = 0, env = 0;
        try
        {
            if (!WTSQueryUserToken(session, out token)) return Error("WTSQueryUserToken");
            // A primary token is needed to create a process with it.
            if (!DuplicateTokenEx(token, MaximumAllowed, 0, SecurityImpersonation, TokenPrimary, out primary))
                return Error("DuplicateTokenEx");
            if (!CreateEnvironmentBlock(out env, primary, false)) env = 0;
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            string cmd = $"\"{exe}\" {args}";
            if (!CreateProcessAsUser(primary, null, cmd, 0, 0, false, CreateUnicodeEnvironment, env,
                    Path.GetDirectoryName(exe), ref si, out var pi))
                return Error("CreateProcessAsUser");
            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
            return null;
        }
        finally
        {
            if (env != 0) DestroyEnvironmentBlock(env);
            if (primary != 0) CloseHandle(primary);
            if (token != 0) CloseHandle(token);
        }

        static string Error(string call) => $"{call} failed ({Marshal.GetLastWin32Error()})";
    }

    private const uint MaximumAllowed = 0x02000000, CreateUnicodeEnvironment = 0x00000400;
    private const int SecurityImpersonation = 2, TokenPrimary = 1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION { public nint hProcess, hThread; public int dwProcessId, dwThreadId; }

    [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSQueryUserToken(uint session, out nint token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(nint token, uint access, nint attributes, int level, int type, out nint newToken);
    [DllImport("userenv.dll", SetLastError = true)] private static extern bool CreateEnvironmentBlock(out nint env, nint token, bool inherit);
    [DllImport("userenv.dll")] private static extern bool DestroyEnvironmentBlock(nint env);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(nint token, string? app, string cmd, nint procAttr, nint threadAttr, bool inherit,
        uint flags, nint env, string? dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
}
