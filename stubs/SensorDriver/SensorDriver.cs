// STAND-IN: the user-mode handle of the TORMERO kernel driver.
//
// The driver is a device (a signed Windows kernel module that reads MSRs, PCI configuration,
// SMN, SMBus and the Super-I/O hardware monitor) and is not part of this code, nor is its
// IOCTL interface. This stand-in keeps the handle's shape and always reports the driver absent:
// IsAvailable is false, Version null, every read null, LastError set. Its callers already fall
// back when the driver is unavailable (the service's snapshot, WMI, hwmon). It is compiled into
// Tormero.Core (see Tormero.Core.csproj) and named in the README.

namespace Tormero.Core.Kernel;

public sealed class SensorDriver : IDisposable
{
    /// <summary>ERROR_FILE_NOT_FOUND: the driver's device does not exist.</summary>
    const int NotInstalled = 2;

    /// <summary>Opens the driver's device. Never throws: a missing driver leaves
    /// <see cref="IsAvailable"/> false and <see cref="LastError"/> set.</summary>
    public SensorDriver() => LastError = NotInstalled;

    public bool IsAvailable => false;

    /// <summary>The driver's version packed as 0x00MMmmpp; null without a driver.</summary>
    public uint? Version => null;

    /// <summary>Super-I/O and SMBus calls, from driver v0.3.</summary>
    public bool HasSioSmbus => Version >= 0x000300;

    /// <summary>Embedded-controller reads of the hardware monitor, from driver v0.3.2.</summary>
    public bool HasEcRead => Version >= 0x000302;

    /// <summary>The Win32 error of the last call that failed.</summary>
    public int LastError { get; private set; }

    public static string ErrorText(int error) => error switch
    {
        0 => "no error",
        NotInstalled => "the TORMERO kernel driver is not installed",
        5 => "access denied (run elevated or through the service)",
        _ => new System.ComponentModel.Win32Exception(error).Message,
    };

    public ulong? ReadMsr(uint msr, uint cpu) => Fail<ulong>();
    public uint? ReadPciConfig(byte bus, byte dev, byte fn, uint reg, int size) => Fail<uint>();
    public uint? ReadSmn(uint address) => Fail<uint>();

    public enum SmbusKind { ReadByte, ReadWord }

    public sealed class SmbusInfo
    {
        public ushort Host { get; init; }
        public string Describe() => Host == 0 ? "no SMBus host found" : $"SMBus host at 0x{Host:X4}";
    }

    public SmbusInfo? SmbusIdentify() => null;
    public bool SmbusSelectPage(byte address, byte page) => false;
    public int? SmbusRead(byte address, byte command, SmbusKind kind) => Fail<int>();

    public enum SioVendor { None, ITE, Fintek, Nuvoton, Smsc }

    public sealed class SioInfo
    {
        public SioVendor Vendor { get; init; }
        public ushort ChipId { get; init; }
        public ushort ConfigPort { get; init; }
        public ushort HwmBase { get; init; }
    }

    public SioInfo? SioIdentify(ushort port) => null;
    public byte? HwmRead(ushort port, byte bank, byte index) => Fail<byte>();
    public byte? HwmEcRead(ushort port, ushort address) => Fail<byte>();

    T? Fail<T>() where T : struct { LastError = NotInstalled; return null; }

    public void Dispose() { }
}
