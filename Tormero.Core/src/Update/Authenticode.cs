/*
 * Asks Windows, through WinVerifyTrust, whether a file's Authenticode signature and chain are
 * trusted, with no UI and revocation checked across the whole chain. Verify builds the file-info
 * struct in unmanaged memory and points a WINTRUST_DATA at it. It runs the verify action and
 * always follows it with a close action on the same data. If that passes, it reads the embedded
 * signer certificate to report its subject. Every failure, whether an exception, a nonzero status
 * or an unreadable certificate, comes back as (false, message) instead of being thrown.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Tormero.Core.Update;

/// <summary>
/// Verify the Authenticode signature and certificate chain of a downloaded
/// file through the OS (WinVerifyTrust) — the same check Windows applies to
/// every signed executable, so there is no bespoke crypto here.
/// </summary>
internal static class Authenticode
{
    // WinTrust.h values (see Microsoft "Verifying Signatures" sample).
    static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    const uint WTD_UI_NONE = 0x00000002;
    const uint WTD_REVOKE_WHOLECHAIN = 0x00000001;
    const uint WTD_CHOICE_FILE = 0x00000001;
    /// <summary>
    /// The verify and close actions must use the same WINTRUST_DATA instance, because the verify
    /// call writes hWVTStateData and the close call reads it.
    /// </summary>
    const uint WTD_STATEACTION_VERIFY = 0x00000001;
    const uint WTD_STATEACTION_CLOSE = 0x00000002;
    const uint WTD_SAFER_FLAG = 0x00000100;

    /// <summary>
    /// Sequential layout keeps the fields in native order; cbStruct is filled from Marshal.SizeOf
    /// when the struct is built.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>
    /// The GUID is marshaled as a pointer and the data is passed by ref, so values the native side
    /// writes, such as hWVTStateData, come back into the caller's struct.
    /// </summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

    /// <summary>Ok when WinVerifyTrust accepts the file; Detail then holds the signer's subject.</summary>
    public static (bool Ok, string Detail) Verify(string path)
    {
        // Only read after the interop block completes normally; every exception path has already
        // returned.
        uint status;
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path,
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero,
        };

        // WINTRUST_DATA holds only a pointer to the file info, so it must sit in unmanaged memory
        // for both calls; the outer finally frees it after the close.
        IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            // fDeleteOld is false because the buffer is freshly allocated and holds nothing to
            // release.
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                pPolicyCallbackData = IntPtr.Zero,
                pSIPClientData = IntPtr.Zero,
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = fileInfoPtr,
                dwStateAction = WTD_STATEACTION_VERIFY,
                hWVTStateData = IntPtr.Zero,
                pwszURLReference = null,
                dwProvFlags = WTD_SAFER_FLAG,
                dwUIContext = 0,
                pSignatureSettings = IntPtr.Zero,
            };

            try
            {
                // Zero means trusted; any other value is reported in hex below.
                status = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);
            }
            finally
            {
                // The verify call always pairs with a close on the same state handle.
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                // The close call's return value is discarded, so only the verify status decides
                // the outcome.
                try { WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data); }
                catch { /* best effort */ }
            }
        }
        catch (Exception e)
        {
            // Covers marshaling errors and a failed P/Invoke, for example DllNotFoundException
            // where wintrust.dll does not exist.
            return (false, "verification failed: " + e.Message);
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfoPtr);
        }

        // For example, a status of 1 is reported as "0x00000001".
        if (status != 0)
            return (false, $"WinVerifyTrust rejected the file (0x{status:X8})");

        try
        {
            // The subject comes from the signer certificate embedded in the file; if it cannot be
            // read after a passed trust check, the result is still not Ok.
            using var raw = X509Certificate.CreateFromSignedFile(path);
            using var cert = new X509Certificate2(raw);
            return (true, cert.Subject);
        }
        catch (Exception e)
        {
            return (false, "signed but the certificate could not be read: " + e.Message);
        }
    }
}
