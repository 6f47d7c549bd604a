using System.Security.Cryptography;
using System.Text;

namespace NetSentinel.Ai;

/// <summary>
/// Keeps the provider key encrypted for the current Windows user (DPAPI), so the settings file
/// never holds it in clear.
/// </summary>
public static class ApiKeyStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Tormero AI key");

    /// <summary>The key encrypted for this user, as base64; empty where DPAPI is not available.</summary>
    public static string Protect(string key)
    {
        if (!OperatingSystem.IsWindows() || key.Length == 0) return string.Empty;
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key), Entropy, DataProtectionScope.CurrentUser));
    }

    /// <summary>The key in clear; empty when nothing is stored or it cannot be decrypted (another user, another machine).</summary>
    public static string Unprotect(string protectedKey)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(protectedKey)) return string.Empty;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedKey), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception e) when (e is CryptographicException or FormatException) { return string.Empty; }
    }
}
