using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NetSentinel;

/// <summary>Whether a file carries a valid signature, whose it is, and whether a signature is there but fails.</summary>
public sealed record Signature(bool Signed, string Publisher, bool Suspicious);

/// <summary>
/// What the app shows about a program file: its icon, its Authenticode signature and its
/// version. Each is read once per path and kept.
/// </summary>
public static class AppInfo
{
    static readonly ConcurrentDictionary<string, ImageSource?> Icons = new(StringComparer.OrdinalIgnoreCase);
    static readonly ConcurrentDictionary<string, Signature> Signatures = new(StringComparer.OrdinalIgnoreCase);
    static readonly ConcurrentDictionary<string, string> Versions = new(StringComparer.OrdinalIgnoreCase);

    static readonly Guid VerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    const uint NoSignature = 0x800B0100;
    const uint SubjectFormUnknown = 0x800B0003;
    const uint ProviderUnknown = 0x800B0001;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WinTrustFileInfo
    {
        public uint Size;
        public string FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WinTrustData
    {
        public uint Size;
        public IntPtr PolicyCallbackData, SipClientData;
        public uint UiChoice, RevocationChecks, UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData, UrlReference;
        public uint ProvFlags, UiContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern uint WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

    /// <summary>The program's icon, frozen for sharing across rows; null when the file has none or is gone.</summary>
    public static ImageSource? Icon(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        return Icons.GetOrAdd(path, p =>
        {
            if (!OperatingSystem.IsWindows() || !File.Exists(p)) return null;
            try
            {
                using var icon = System.Drawing.Icon.ExtractAssociatedIcon(p);
                if (icon is null) return null;
                var image = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                image.Freeze();
                return image;
            }
            catch (Exception e) when (e is ArgumentException or IOException or System.ComponentModel.Win32Exception or COMException)
            {
                return null;
            }
        });
    }

    /// <summary>
    /// The file's embedded Authenticode signature, checked offline (no revocation lookup). A
    /// signature that is present but does not verify (altered file, untrusted or broken chain)
    /// marks the file suspicious.
    /// </summary>
    public static Signature SignatureOf(string path)
    {
        if (string.IsNullOrEmpty(path)) return new Signature(false, string.Empty, false);
        return Signatures.GetOrAdd(path, p =>
        {
            if (!OperatingSystem.IsWindows() || !File.Exists(p)) return new Signature(false, string.Empty, false);
            uint result = Verify(1, new WinTrustFileInfo { Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = p });
            bool unsigned = result is NoSignature or SubjectFormUnknown or ProviderUnknown;
            // Most of Windows' own programs carry no signature of their own: a system catalog
            // signs their hash.
            if (unsigned && CatalogOf(p) is { } catalog)
                return new Signature(catalog.Result == 0, PublisherOf(catalog.Path), catalog.Result != 0);
            return new Signature(result == 0, unsigned ? string.Empty : PublisherOf(p), !unsigned && result != 0);
        });
    }

    /// <summary>Runs the Authenticode policy, offline and without UI, on a file (choice 1) or a catalog member (choice 2).</summary>
    static uint Verify<T>(uint choice, T info) where T : struct
    {
        IntPtr infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
        try
        {
            Marshal.StructureToPtr(info, infoPtr, false);
            var data = new WinTrustData
            {
                Size = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2,          // no UI
                RevocationChecks = 0,  // none
                UnionChoice = choice,
                FileInfo = infoPtr,
                ProvFlags = 0x1000,    // cache only: no network
            };
            var action = VerifyV2;
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data);
        }
        finally
        {
            Marshal.DestroyStructure<T>(infoPtr);
            Marshal.FreeHGlobal(infoPtr);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CatalogInfo
    {
        public uint Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string CatalogFile;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WinTrustCatalogInfo
    {
        public uint Size, CatalogVersion;
        public string CatalogFilePath, MemberTag, MemberFilePath;
        public IntPtr MemberFile, CalculatedFileHash;
        public uint CalculatedFileHashSize;
        public IntPtr CatalogContext, CatAdmin;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern bool CryptCATAdminAcquireContext2(out IntPtr admin, IntPtr subsystem, string hashAlgorithm, IntPtr policy, uint flags);

    [DllImport("wintrust.dll")]
    static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr admin, IntPtr file, ref uint size, byte[]? hash, uint flags);

    [DllImport("wintrust.dll")]
    static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr admin, byte[] hash, uint size, uint flags, IntPtr previous);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern bool CryptCATCatalogInfoFromContext(IntPtr catalog, ref CatalogInfo info, uint flags);

    [DllImport("wintrust.dll")]
    static extern bool CryptCATAdminReleaseCatalogContext(IntPtr admin, IntPtr catalog, uint flags);

    [DllImport("wintrust.dll")]
    static extern bool CryptCATAdminReleaseContext(IntPtr admin, uint flags);

    /// <summary>The system catalog that lists the file's hash and the check of the file against it; null when none does.</summary>
    static (string Path, uint Result)? CatalogOf(string path)
    {
        if (!CryptCATAdminAcquireContext2(out var admin, IntPtr.Zero, "SHA256", IntPtr.Zero, 0)) return null;
        try
        {
            using var file = File.OpenHandle(path);
            uint size = 0;
            CryptCATAdminCalcHashFromFileHandle2(admin, file.DangerousGetHandle(), ref size, null, 0);
            var hash = new byte[size];
            if (size == 0 || !CryptCATAdminCalcHashFromFileHandle2(admin, file.DangerousGetHandle(), ref size, hash, 0)) return null;
            var catalog = CryptCATAdminEnumCatalogFromHash(admin, hash, size, 0, IntPtr.Zero);
            if (catalog == IntPtr.Zero) return null;
            try
            {
                var info = new CatalogInfo { Size = (uint)Marshal.SizeOf<CatalogInfo>() };
                if (!CryptCATCatalogInfoFromContext(catalog, ref info, 0)) return null;
                var result = Verify(2, new WinTrustCatalogInfo
                {
                    Size = (uint)Marshal.SizeOf<WinTrustCatalogInfo>(),
                    CatalogFilePath = info.CatalogFile,
                    MemberTag = Convert.ToHexString(hash),
                    MemberFilePath = path,
                    CatAdmin = admin,
                });
                return (info.CatalogFile, result);
            }
            finally { CryptCATAdminReleaseCatalogContext(admin, catalog, 0); }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        finally { CryptCATAdminReleaseContext(admin, 0); }
    }

    /// <summary>The file version from its version resource; empty when it has none.</summary>
    public static string Version(string path)
    {
        if (string.IsNullOrEmpty(path)) return string.Empty;
        return Versions.GetOrAdd(path, p =>
        {
            try { return File.Exists(p) ? FileVersionInfo.GetVersionInfo(p).FileVersion?.Trim() ?? string.Empty : string.Empty; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return string.Empty; }
        });
    }

    static string PublisherOf(string path)
    {
        try
        {
#pragma warning disable SYSLIB0057
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            return certificate.GetNameInfo(X509NameType.SimpleName, false);
        }
        catch (CryptographicException) { return string.Empty; }
    }
}
