/*
 * Queries a connected device over a serial port for its serial number, license, activation and
 * first-install state. It also builds the web address that opens the device by serial.
 * ReadStatusAsync moves the blocking port work onto a thread-pool thread. ReadStatus sends four
 * query commands at once, then reads reply lines for a fixed window and parses them by prefix.
 * ReadLine assembles one line from single bytes with its own short timeout.
 */
using System.Text;
using TORVATRA.UsbFlasher.Models;

namespace TORVATRA.UsbFlasher.Services;

public sealed class LicenseProvisioningService
{
    /// <summary>
    /// The base address ends with the query parameter that the escaped serial is appended to.
    /// </summary>
    public const string TecsupportDeviceBaseUrl = "https://tecsupport.example/open-device.php?serial=";

    /// <summary>
    /// A null serial is treated as empty, and blank serials throw. EscapeDataString percent-encodes
    /// the trimmed serial, so "AB 12" becomes "AB%2012".
    /// </summary>
    public static string BuildTecsupportDeviceUrl(string? serial)
    {
        var trimmed = (serial ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            throw new InvalidDataException("Die Geräte-Seriennummer ist noch nicht verfügbar.");
        return TecsupportDeviceBaseUrl + Uri.EscapeDataString(trimmed);
    }

    /// <summary>
    /// Passing the token to Task.Run also cancels the work if it is requested before the task
    /// starts.
    /// </summary>
    public Task<LicenseProvisioningStatus> ReadStatusAsync(string portName, CancellationToken cancellationToken)
        => Task.Run(() => ReadStatus(portName, cancellationToken), cancellationToken);

    private static LicenseProvisioningStatus ReadStatus(string portName, CancellationToken cancellationToken)
    {
        using var port = NativeSerialPort.Open(portName, 115200);
        // Waits briefly after opening and purges the port before sending, so replies read
        // afterwards belong to these queries.
        Thread.Sleep(250);
        port.Purge();
        WriteLine(port, "TORVATRA LIC INFO");
        WriteLine(port, "TORVATRA LIC STATUS");
        WriteLine(port, "TORVATRA ACTIVATION STATUS");
        WriteLine(port, "TORVATRA FACTORY STATUS");

        var result = new LicenseProvisioningStatus();
        // The loop does not stop once every field is filled. It always reads for the full 3.5
        // seconds unless cancelled, and later lines overwrite earlier values.
        var deadline = Environment.TickCount64 + 3500;
        while (Environment.TickCount64 < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var line = ReadLine(port, 250, cancellationToken);
            if (string.IsNullOrWhiteSpace(line)) continue;
            if (line.StartsWith("TORVATRA SERIAL ", StringComparison.Ordinal))
                result.Serial = line["TORVATRA SERIAL ".Length..].Trim();
            else if (line.StartsWith("TORVATRA LICENSE ", StringComparison.Ordinal))
            {
                // For a line such as "... LICENSE X authorized=yes", the first token X becomes the
                // state. Any authorized= token sets Authorized to whether it ends with "yes".
                var parts = line["TORVATRA LICENSE ".Length..]
                    .Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (parts.Length > 0) result.LicenseState = parts[0];
                foreach (var part in parts)
                    if (part.StartsWith("authorized=", StringComparison.OrdinalIgnoreCase))
                        result.Authorized = part.EndsWith("yes", StringComparison.OrdinalIgnoreCase);
            }
            else if (line.StartsWith("TORVATRA ACTIVATION ", StringComparison.Ordinal))
            {
                var parts = line["TORVATRA ACTIVATION ".Length..]
                    .Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (parts.Length > 0) result.ActivationDone = parts[0].Equals("done", StringComparison.OrdinalIgnoreCase);
                foreach (var part in parts)
                {
                    // The license= value is used only when no LICENSE line has set the state yet.
                    // A LICENSE line arriving later still overwrites it.
                    if (part.StartsWith("license=", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(result.LicenseState))
                        result.LicenseState = part[(part.IndexOf('=') + 1)..];
                    else if (part.StartsWith("mode=", StringComparison.OrdinalIgnoreCase))
                        result.ActivationMode = part[(part.IndexOf('=') + 1)..];
                }
            }
            else if (line.StartsWith("TORVATRA FACTORY INSTALL STATUS ", StringComparison.Ordinal))
            {
                var parts = line["TORVATRA FACTORY INSTALL STATUS ".Length..]
                    .Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (parts.Length > 0) result.FirstInstallDone = parts[0].Equals("done", StringComparison.OrdinalIgnoreCase);
                foreach (var part in parts)
                    if (part.StartsWith("requested=", StringComparison.OrdinalIgnoreCase))
                        result.FirstInstallRequested = part.EndsWith("yes", StringComparison.OrdinalIgnoreCase);
            }
        }

        // Fails only when none of these five fields got a value. Authorized and ActivationMode
        // alone do not count as a reply.
        if (string.IsNullOrWhiteSpace(result.Serial) &&
            string.IsNullOrWhiteSpace(result.LicenseState) &&
            !result.ActivationDone &&
            !result.FirstInstallDone &&
            !result.FirstInstallRequested)
            throw new IOException("Die TORVATRA-Lizenzschnittstelle hat noch nicht geantwortet.");
        return result;
    }

    private static void WriteLine(NativeSerialPort port, string command)
    {
        // Each command ends with CR LF, and the port is flushed so the command is sent before the
        // next one.
        port.Write(Encoding.ASCII.GetBytes(command + "\r\n"));
        port.Flush();
    }

    /// <summary>
    /// Builds one line from single bytes, waiting at most 120 ms per byte and at least 1 ms. If the
    /// timeout runs out, the partial text is returned, and the caller handles it as a full line.
    /// </summary>
    private static string ReadLine(NativeSerialPort port, int timeoutMs, CancellationToken cancellationToken)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        var buffer = new StringBuilder(256);
        while (Environment.TickCount64 < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var remaining = (int)(deadline - Environment.TickCount64);
            var value = port.ReadByte(Math.Min(120, Math.Max(1, remaining)));
            if (value is null) continue;
            var ch = (char)value.Value;
            if (ch == '\r') continue;
            if (ch == '\n') return buffer.ToString().Trim();
            // Control characters are dropped, and anything beyond 4096 characters is discarded, so
            // a line without a newline cannot grow without limit.
            if (buffer.Length < 4096 && ch >= 32) buffer.Append(ch);
        }
        return buffer.ToString().Trim();
    }
}
