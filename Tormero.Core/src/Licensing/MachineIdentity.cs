using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Tormero.Core.App;

namespace Tormero.Core.Licensing;

/// <summary>
/// One stable identifier per machine, derived from something the operating system already knows.
/// It is derived on every launch; nothing is written to disk to keep it, except in portable mode.
///
/// Survives reinstall and relaunch of the app. Does NOT survive an OS reinstall.
/// </summary>
public static class MachineIdentity
{
    /// <summary>
    /// The id is computed at most once per process. Concurrent first reads may compute it twice,
    /// but both runs get the same result unless in portable mode.
    /// </summary>
    private static string? _id;

    /// <summary>16 hex characters.</summary>
    public static string Id => _id ??= Compute();

    private static string Compute()
    {
        // Portable mode: a small stable identity file kept beside the app's own files
        // (AppPaths.Root), so it lives and dies with the portable copy.
        if (AppPaths.Portable)
        {
            var stamp = Path.Combine(AppPaths.Root, "portable-id.txt");
            try
            {
                if (File.Exists(stamp))
                {
                    var cached = File.ReadAllText(stamp).Trim();
                    // A malformed or edited stamp is ignored and replaced by a fresh random id.
                    if (cached.Length == 16 && cached.All(char.IsAsciiHexDigit)) return cached.ToLowerInvariant();
                }
                // Eight random bytes give 16 hex characters, the same shape as the hashed id.
                var fresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
                Directory.CreateDirectory(AppPaths.Root);
                File.WriteAllText(stamp, fresh);
                return fresh;
            }
            catch { /* read-only volume: fall through to the machine's own identity */ }
        }

        string raw = "";
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // The 64-bit view is forced so a 32-bit process reads the same MachineGuid, not
                // the redirected WOW6432Node copy.
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var crypto = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                raw = crypto?.GetValue("MachineGuid") as string ?? "";
            }
            else if (File.Exists("/etc/machine-id"))
            {
                raw = File.ReadAllText("/etc/machine-id").Trim();
            }
        }
        catch { }

        // The machine name is the last fallback, so renaming the computer changes the id.
        if (raw.Length == 0) raw = Environment.MachineName;

        // Only the first 8 bytes of SHA-256 are kept, as 16 lowercase hex characters. The fixed
        // prefix keeps this id from matching plain hashes of the raw OS value.
        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes("TORMERO-licence|" + raw)), 0, 8).ToLowerInvariant();
    }
}
