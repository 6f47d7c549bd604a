/*
 * Walks the display outputs through user32, keeping those attached to the desktop that have a
 * current mode. For each one it asks for the first monitor's interface name, finds that monitor's
 * EDID in the registry through EdidFor, and reads the work area of the monitor at the output's
 * position. AdapterDetailsFor separately scans the display class driver keys for one matching a
 * PnP id. Both return empty or null off Windows, and Read logs any exception and keeps the
 * monitors gathered before it.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Tormero.Core.Collectors.Linux;

namespace Tormero.Core.Collectors;

/// <summary>
/// The displays attached to the desktop, with their EDID identity (parsed by <see cref="Edid"/>),
/// and the display adapters' own registry details. Windows only; elsewhere the lists are empty.
/// </summary>
public static class DisplayInfo
{
    /// <summary>
    /// Width, Height and position come from the output's current mode; the EDID properties stay
    /// null without a full EDID block, and the work-area sizes stay null when GetMonitorInfo fails.
    /// </summary>
    public sealed class Monitor
    {
        public string DeviceName { get; init; } = "";
        public string? AdapterName { get; init; }
        public string? FriendlyName { get; init; }
        /// <summary>The three-letter EDID maker id and the product code that follows it.</summary>
        public string? Manufacturer { get; init; }
        public string? ProductCode { get; init; }
        public double? DiagonalInches { get; init; }
        public int? YearOfManufacture { get; init; }
        public int Width { get; init; }
        public int Height { get; init; }
        public int? WorkWidth { get; init; }
        public int? WorkHeight { get; init; }
        public bool Primary { get; init; }
        public int PosX { get; init; }
        public int PosY { get; init; }
        public int BitsPerPixel { get; init; }
        public int RefreshHz { get; init; }
    }

    public sealed record AdapterDetails(string? Chip, string? Bios, string? Dac, ulong? MemoryBytes);

    public static List<Monitor> Read()
    {
        var list = new List<Monitor>();
        if (!OperatingSystem.IsWindows()) return list;
        try
        {
            var adapter = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
            // Win32 requires cb to hold the struct size on every call, so the increment step
            // resets it; the loop ends at the first index EnumDisplayDevices rejects.
            for (uint i = 0; EnumDisplayDevices(null, i, ref adapter, 0); i++, adapter.cb = Marshal.SizeOf<DISPLAY_DEVICE>())
            {
                if ((adapter.StateFlags & AttachedToDesktop) == 0) continue;
                var mode = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
                // EnumCurrentSettings asks for the mode in use; an output without one is skipped.
                if (!EnumDisplaySettings(adapter.DeviceName, EnumCurrentSettings, ref mode)) continue;

                // The monitor behind this output; its interface name leads to the EDID in the registry.
                var mon = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
                // The flag makes DeviceID the monitor's device interface name, which EdidFor
                // parses; index 0 reads only the first monitor on the output.
                bool hasMonitor = EnumDisplayDevices(adapter.DeviceName, 0, ref mon, GetDeviceInterfaceName);
                byte[]? edid = hasMonitor ? EdidFor(mon.DeviceID) : null;
                // A base EDID block is 128 bytes, and every EDID read below is guarded by this
                // same length check.
                string? id = edid is { Length: >= 128 } ? Edid.Manufacturer(edid) : null;

                var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                // MONITOR_DEFAULTTONEAREST (2) returns the monitor nearest the output's top-left
                // desktop position rather than none.
                IntPtr hmon = MonitorFromPoint(new POINT { x = mode.dmPositionX, y = mode.dmPositionY }, 2);
                // The work area leaves out docked bars, so a 1920x1080 screen with a 40-pixel
                // taskbar gives a WorkHeight of 1040.
                bool work = GetMonitorInfo(hmon, ref info);

                // The maker-plus-product id is split after three characters, so "GSM5B7F" gives
                // "GSM" and "5B7F".
                list.Add(new Monitor
                {
                    DeviceName = adapter.DeviceName,
                    AdapterName = adapter.DeviceString,
                    FriendlyName = (edid is { Length: >= 128 } ? Edid.Name(edid) : null) ?? (hasMonitor ? mon.DeviceString : null),
                    Manufacturer = id?[..3],
                    ProductCode = id?[3..],
                    DiagonalInches = edid is { Length: >= 128 } ? Edid.DiagonalInches(edid) : null,
                    YearOfManufacture = edid is { Length: >= 128 } ? Edid.Year(edid) : null,
                    Width = mode.dmPelsWidth,
                    Height = mode.dmPelsHeight,
                    WorkWidth = work ? info.rcWork.right - info.rcWork.left : null,
                    WorkHeight = work ? info.rcWork.bottom - info.rcWork.top : null,
                    Primary = (adapter.StateFlags & PrimaryDevice) != 0,
                    PosX = mode.dmPositionX,
                    PosY = mode.dmPositionY,
                    BitsPerPixel = mode.dmBitsPerPel,
                    RefreshHz = mode.dmDisplayFrequency,
                });
            }
        }
        catch (Exception e) { App.AppLog.Warn("displays: " + e.Message); }
        return list;
    }

    /// <summary>
    /// "\\?\DISPLAY#GSM5B7F#5&amp;...#{guid}" names the key Enum\DISPLAY\GSM5B7F\5&amp;...,
    /// whose Device Parameters hold the EDID the monitor reported.
    /// </summary>
    static byte[]? EdidFor(string interfaceName)
    {
        var parts = interfaceName.Split('#');
        // A name with fewer than three '#' parts gives null; so does a missing key or an EDID
        // value that is not binary.
        if (parts.Length < 3 || !OperatingSystem.IsWindows()) return null;
        using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Enum\DISPLAY\{parts[1]}\{parts[2]}\Device Parameters");
        return key?.GetValue("EDID") as byte[];
    }

    /// <summary>The adapter's driver key (found by its PnP id) holds the chip, BIOS, DAC and
    /// memory size the driver read from the card; null when none matches.</summary>
    public static AdapterDetails? AdapterDetailsFor(string? pnp)
    {
        if (pnp is null || !OperatingSystem.IsWindows()) return null;
        try
        {
            // This is the display adapter device class; each numbered subkey under it is one
            // driver instance.
            using var cls = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (cls is null) return null;
            // The first subkey whose MatchingDeviceId prefixes the PnP id wins, in GetSubKeyNames
            // order.
            foreach (string sub in cls.GetSubKeyNames())
            {
                using var k = cls.OpenSubKey(sub);
                // MatchingDeviceId is the start of the PnP id ("pci\ven_10de&dev_2484").
                if (k?.GetValue("MatchingDeviceId") is not string match
                    || !pnp.StartsWith(match, StringComparison.OrdinalIgnoreCase)) continue;
                // The 64-bit size is tried first, as a QWORD or at least 8 bytes, then the 32-bit
                // one; a DWORD read as a negative int is reinterpreted as unsigned, so -1 becomes
                // 4294967295.
                ulong? memory = k.GetValue("HardwareInformation.qwMemorySize") switch
                {
                    long l => (ulong)l,
                    byte[] b when b.Length >= 8 => BitConverter.ToUInt64(b),
                    _ => k.GetValue("HardwareInformation.MemorySize") switch
                    {
                        int n => (uint)n,
                        byte[] b when b.Length >= 4 => BitConverter.ToUInt32(b),
                        _ => null,
                    },
                };
                // Text trims trailing NULs and blanks, and an empty value becomes null.
                return new AdapterDetails(Text(k, "HardwareInformation.ChipType"), Text(k, "HardwareInformation.BiosString"),
                    Text(k, "HardwareInformation.DacType"), memory);
            }
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        // Only access and I/O errors are swallowed here; other exceptions reach the caller.
        return null;

        // Drivers write these either as strings or as UTF-16 bytes.
        static string? Text(RegistryKey k, string name) => (k.GetValue(name) switch
        {
            string s => s,
            byte[] b => Encoding.Unicode.GetString(b),
            _ => null,
        })?.TrimEnd('\0').Trim() is { Length: > 0 } t ? t : null;
    }

    /// <summary>
    /// The StateFlags bits checked in Read, and the mode index meaning the settings now in use.
    /// </summary>
    const int AttachedToDesktop = 0x1, PrimaryDevice = 0x4, EnumCurrentSettings = -1;
    const uint GetDeviceInterfaceName = 0x1;

    /// <summary>
    /// Field order and the fixed string lengths must match the Unicode Win32 layout, or
    /// Marshal.SizeOf and every field read after a changed one will be wrong.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        /// <summary>
        /// The union after dmFields is declared in its display form, which is what lets dmPositionX
        /// and dmPositionY be read.
        /// </summary>
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    [StructLayout(LayoutKind.Sequential)] struct POINT { public int x, y; }
    [StructLayout(LayoutKind.Sequential)] struct RECT { public int left, top, right, bottom; }
    /// <summary>
    /// cbSize must be set before GetMonitorInfo, as Read does.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public int dwFlags; }

    /// <summary>
    /// CharSet.Unicode binds the W entry points that match the Unicode structs.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplayDevices(string? device, uint index, ref DISPLAY_DEVICE dd, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplaySettings(string device, int mode, ref DEVMODE dm);
    [DllImport("user32.dll")] static extern IntPtr MonitorFromPoint(POINT pt, uint flags);
    [DllImport("user32.dll")] static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
}
