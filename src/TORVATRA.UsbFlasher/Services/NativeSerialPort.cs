/*
 * Wraps a Win32 serial or USB-CDC device handle in a small synchronous API for line-based talk
 * with a device. Open builds the device path and opens the handle exclusively, and the
 * constructor's Configure sets the buffers, 8N1 framing and a 100 ms read timeout, then empties
 * both queues before any caller sees the object. Each public operation checks the disposed flag
 * first and turns a failed kernel32 call into a Win32Exception carrying the last error code.
 * ReadByte and SetReadTimeout share a cached timeout, so repeated reads with the same wait skip
 * the driver call.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TORVATRA.UsbFlasher.Services;

/// <summary>
/// Minimaler Win32-Zugriff auf serielle Ports bzw. USB-CDC.
/// </summary>
internal sealed class NativeSerialPort : IDisposable
{
    /// <summary>
    /// Values passed to CreateFile: read plus write access, and open only a device that already
    /// exists.
    /// </summary>
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint OpenExisting = 3;
    /// <summary>
    /// PurgeComm bits; Purge combines all four to abort pending reads and writes and to discard
    /// both driver queues.
    /// </summary>
    private const uint PurgeRxAbort = 0x0002;
    private const uint PurgeRxClear = 0x0008;
    private const uint PurgeTxAbort = 0x0001;
    private const uint PurgeTxClear = 0x0004;
    /// <summary>
    /// EscapeCommFunction codes that raise or drop the RTS and DTR modem lines.
    /// </summary>
    private const uint EscapeSetRts = 3;
    private const uint EscapeClrRts = 4;
    private const uint EscapeSetDtr = 5;
    private const uint EscapeClrDtr = 6;

    /// <summary>
    /// Owned for the object's whole lifetime and released only by Dispose.
    /// </summary>
    private readonly SafeFileHandle _handle;
    private bool _disposed;

    /// <summary>
    /// Private, so every instance comes from Open, which has already checked the platform and the
    /// handle; if Configure throws here, Open disposes the handle.
    /// </summary>
    private NativeSerialPort(SafeFileHandle handle, string portName, int baudRate)
    {
        _handle = handle;
        PortName = portName;
        Configure(baudRate);
    }

    public string PortName { get; }
    public int BaudRate { get; private set; }

    public static NativeSerialPort Open(string portName, int baudRate)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Der integrierte TORVATRA USB-Flasher ist für Windows vorgesehen.");
        }

        // Plain names go into the Win32 device namespace, so "COM3" becomes \\.\COM3, which also
        // lets names such as COM10 open. A name that already carries the prefix is passed
        // unchanged.
        var path = portName.StartsWith(@"\\.\", StringComparison.OrdinalIgnoreCase)
            ? portName
            : @"\\.\" + portName;
        // Share mode 0 opens the port exclusively, so a second open of the same port fails while
        // this handle lives.
        var handle = CreateFile(path, GenericRead | GenericWrite, 0, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            // The error code is read before Dispose so that releasing the handle cannot replace
            // it.
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new Win32Exception(error, portName + " konnte nicht geöffnet werden.");
        }

        // If Configure fails inside the constructor, the opened handle would otherwise stay
        // unreleased.
        try
        {
            return new NativeSerialPort(handle, portName, baudRate);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    public void SetBaudRate(int baudRate)
    {
        EnsureNotDisposed();
        // Reads the current state first, so fields this method does not set keep the driver's
        // values.
        var dcb = CreateDcb();
        if (!GetCommState(_handle, ref dcb)) ThrowLastWin32("Serielle Einstellungen konnten nicht gelesen werden.");
        dcb.BaudRate = checked((uint)baudRate);
        // Writing the whole flags word keeps only binary mode and clears every other bit, which
        // turns off parity checking and both hardware and XON/XOFF flow control.
        dcb.Flags = 1; // fBinary
        dcb.ByteSize = 8;
        dcb.Parity = 0; // NOPARITY
        dcb.StopBits = 0; // ONESTOPBIT
        if (!SetCommState(_handle, ref dcb)) ThrowLastWin32("Baudrate konnte nicht gesetzt werden.");
        // BaudRate changes only after the driver accepted the new state; on failure the property
        // keeps the old rate.
        BaudRate = baudRate;
    }

    public void Purge()
    {
        EnsureNotDisposed();
        if (!PurgeComm(_handle, PurgeRxAbort | PurgeRxClear | PurgeTxAbort | PurgeTxClear))
        {
            ThrowLastWin32("Serieller Puffer konnte nicht geleert werden.");
        }
    }

    public void SetDtr(bool enabled)
    {
        EnsureNotDisposed();
        if (!EscapeCommFunction(_handle, enabled ? EscapeSetDtr : EscapeClrDtr)) ThrowLastWin32("DTR konnte nicht geschaltet werden.");
    }

    public void SetRts(bool enabled)
    {
        EnsureNotDisposed();
        if (!EscapeCommFunction(_handle, enabled ? EscapeSetRts : EscapeClrRts)) ThrowLastWin32("RTS konnte nicht geschaltet werden.");
    }

    public void Write(ReadOnlySpan<byte> data)
    {
        EnsureNotDisposed();
        // Writes in chunks of at most 32 KiB and advances by the count the driver reports, so a
        // partial write is resent from where it stopped. When each chunk goes out whole, 70,000
        // bytes are sent as 32,768, 32,768 and 4,464.
        var offset = 0;
        while (offset < data.Length)
        {
            var chunk = Math.Min(32 * 1024, data.Length - offset);
            var copy = data.Slice(offset, chunk).ToArray();
            if (!WriteFile(_handle, copy, copy.Length, out var written, IntPtr.Zero)) ThrowLastWin32("USB/Seriell-Schreiben fehlgeschlagen.");
            // A zero count would leave offset unchanged and loop forever, so it is reported as an
            // IOException.
            if (written <= 0) throw new IOException("USB/Seriell-Schreiben lieferte 0 Bytes.");
            offset += written;
        }
    }

    /// <summary>
    /// Returns the next byte, or null when none arrived within the timeout. With the timeouts set
    /// in SetReadTimeout, the call returns as soon as one byte is buffered.
    /// </summary>
    public byte? ReadByte(int timeoutMs)
    {
        EnsureNotDisposed();
        SetReadTimeout(timeoutMs);
        var one = new byte[1];
        if (!ReadFile(_handle, one, 1, out var read, IntPtr.Zero)) ThrowLastWin32("USB/Seriell-Lesen fehlgeschlagen.");
        return read == 1 ? one[0] : null;
    }

    public void Flush()
    {
        EnsureNotDisposed();
        // Blocks until the driver has sent all buffered output.
        if (!FlushFileBuffers(_handle)) ThrowLastWin32("Serielle Ausgabe konnte nicht abgeschlossen werden.");
    }

    private void Configure(int baudRate)
    {
        // Asks the driver for 64 KiB input and output queues before the line settings are applied.
        if (!SetupComm(_handle, 64 * 1024, 64 * 1024)) ThrowLastWin32("Serieller Puffer konnte nicht eingerichtet werden.");
        var dcb = CreateDcb();
        if (!GetCommState(_handle, ref dcb)) ThrowLastWin32("Serielle Einstellungen konnten nicht gelesen werden.");
        dcb.BaudRate = checked((uint)baudRate);
        dcb.Flags = 1; // fBinary
        dcb.ByteSize = 8;
        dcb.Parity = 0;
        dcb.StopBits = 0;
        // XON and XOFF get the usual values 17 and 19, although the flags word leaves software
        // flow control off.
        dcb.XonChar = 17;
        dcb.XoffChar = 19;
        if (!SetCommState(_handle, ref dcb)) ThrowLastWin32("Serielle Schnittstelle konnte nicht konfiguriert werden.");
        BaudRate = baudRate;
        // Starts with a 100 ms read timeout and ends by purging, so bytes the device sent before
        // the open do not reach the first read.
        SetReadTimeout(100);
        Purge();
    }

    /// <summary>
    /// -1 lies outside the clamped range, so the first SetReadTimeout call always reaches the
    /// driver.
    /// </summary>
    private int _readTimeoutMs = -1;
    private void SetReadTimeout(int timeoutMs)
    {
        // Clamps to 1..60,000 ms, so 0 becomes 1 and 90,000 becomes 60,000. A value equal to the
        // cached one returns without a driver call.
        timeoutMs = Math.Clamp(timeoutMs, 1, 60_000);
        if (_readTimeoutMs == timeoutMs) return;
        // An interval timeout of MAXDWORD with multiplier 0 and a nonzero constant makes ReadFile
        // return at once with buffered bytes. Otherwise it waits up to the constant for one byte
        // and then returns with zero read. Writes time out after 5 s.
        var timeouts = new CommTimeouts
        {
            ReadIntervalTimeout = uint.MaxValue,
            ReadTotalTimeoutMultiplier = 0,
            ReadTotalTimeoutConstant = checked((uint)timeoutMs),
            WriteTotalTimeoutMultiplier = 0,
            WriteTotalTimeoutConstant = 5000
        };
        if (!SetCommTimeouts(_handle, ref timeouts)) ThrowLastWin32("Serielle Timeouts konnten nicht gesetzt werden.");
        _readTimeoutMs = timeoutMs;
    }

    /// <summary>
    /// DcbLength must hold the structure size, so it is taken from the marshalled size of Dcb.
    /// </summary>
    private static Dcb CreateDcb() => new() { DcbLength = checked((uint)Marshal.SizeOf<Dcb>()) };

    private static void ThrowLastWin32(string message)
    {
        // Must run right after the failed call, before anything else can overwrite the thread's
        // last Win32 error.
        throw new Win32Exception(Marshal.GetLastWin32Error(), message);
    }

    private void EnsureNotDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(NativeSerialPort));
    }

    public void Dispose()
    {
        // Repeated calls do nothing. After the first call, every public operation throws
        // ObjectDisposedException.
        if (_disposed) return;
        _disposed = true;
        _handle.Dispose();
    }

    /// <summary>
    /// Field order and widths follow the native COMMTIMEOUTS structure, which is passed by
    /// reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CommTimeouts
    {
        public uint ReadIntervalTimeout;
        public uint ReadTotalTimeoutMultiplier;
        public uint ReadTotalTimeoutConstant;
        public uint WriteTotalTimeoutMultiplier;
        public uint WriteTotalTimeoutConstant;
    }

    /// <summary>
    /// Mirrors the native DCB layout field for field. Flags holds the native bit fields as one
    /// word, and the reserved members keep later fields at their native offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Dcb
    {
        public uint DcbLength;
        public uint BaudRate;
        public uint Flags;
        public ushort Reserved;
        public ushort XonLim;
        public ushort XoffLim;
        public byte ByteSize;
        public byte Parity;
        public byte StopBits;
        public byte XonChar;
        public byte XoffChar;
        public byte ErrorChar;
        public byte EofChar;
        public byte EvtChar;
        public ushort Reserved1;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why a call returned false or an invalid
    /// handle.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        IntPtr lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetCommState(SafeFileHandle hFile, ref Dcb lpDcb);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetCommState(SafeFileHandle hFile, ref Dcb lpDcb);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetCommTimeouts(SafeFileHandle hFile, ref CommTimeouts lpCommTimeouts);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetupComm(SafeFileHandle hFile, int dwInQueue, int dwOutQueue);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PurgeComm(SafeFileHandle hFile, uint dwFlags);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool EscapeCommFunction(SafeFileHandle hFile, uint dwFunc);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FlushFileBuffers(SafeFileHandle hFile);

    /// <summary>
    /// A null overlapped pointer makes reads and writes synchronous, so each call blocks until it
    /// completes or times out.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadFile(SafeFileHandle hFile, [Out] byte[] lpBuffer, int nNumberOfBytesToRead, out int lpNumberOfBytesRead, IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool WriteFile(SafeFileHandle hFile, byte[] lpBuffer, int nNumberOfBytesToWrite, out int lpNumberOfBytesWritten, IntPtr lpOverlapped);
}
