/*
 * Lists the Windows COM ports and gives each one a label, a device kind and an auto-select
 * priority. GetDevicesAsync runs on a worker thread and fills a case-insensitive dictionary keyed
 * by port name. It reads the SERIALCOMM registry map first and uses QueryDosDevice names only when
 * that map yields nothing. It then walks the USB enumeration registry to attach names, PnP ids and
 * VID/PID to ports already in the dictionary. Each pass swallows its own exceptions, so a failure
 * just leaves fewer ports or plainer labels before the entries are classified and sorted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TORVATRA.UsbFlasher.Models;
using Microsoft.Win32;

namespace TORVATRA.UsbFlasher.Services;

public sealed class SerialPortService
{
    /// <summary>
    /// Win32 ERROR_INSUFFICIENT_BUFFER, the only error for which AddWindowsDeviceLinks retries with
    /// a larger buffer.
    /// </summary>
    private const int ErrorInsufficientBuffer = 122;

    /// <summary>
    /// With a null name, QueryDosDevice writes every DOS device name as a NUL-separated list ending
    /// in a double NUL. With a name, it writes that name's target paths. It returns the number of
    /// chars written, or 0 on failure.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "QueryDosDevice", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint QueryDosDevice(
        string? lpDeviceName,
        [Out] char[] lpTargetPath,
        int ucchMax);

    /// <summary>
    /// The result is empty when every pass finds nothing. Only the first two passes create entries,
    /// and the USB pass only enriches them.
    /// </summary>
    public Task<List<SerialDevice>> GetDevicesAsync()
    {
        return Task.Run(() =>
        {
            var devices = new Dictionary<string, MutableSerialDevice>(StringComparer.OrdinalIgnoreCase);

            AddSerialCommRegistry(devices);

            // The fallback runs only when the registry map produced no port at all, so its labels
            // never replace registry-derived ones.
            if (devices.Count == 0)
            {
                // Fall back to the DOS device names Windows resolves for live ports.
                AddWindowsDeviceLinks(devices);
            }

            AddUsbRegistryMetadata(devices);

            // Ports sort by number, so COM3, COM10 and COM12 come out in that order rather than
            // the ordinal order that puts "COM10" before "COM3". The name comparison only breaks
            // ties.
            return devices.Values
                .Where(d => IsComPortName(d.Port))
                .Select(ToSerialDevice)
                .OrderBy(d => PortSortKey(d.Port))
                .ThenBy(d => d.Port, StringComparer.OrdinalIgnoreCase)
                .ToList();
        });
    }

    /// <summary>
    /// The port suffix is stripped before classification, so "USB Serial Device (COM5)" is matched
    /// and shown as "USB Serial Device". A blank result falls back to the generic label.
    /// </summary>
    private static SerialDevice ToSerialDevice(MutableSerialDevice source)
    {
        var cleanedName = NormalizeFriendlyName(source.FriendlyName, source.Port);
        var vendorId = NormalizeHexId(source.VendorId);
        var productId = NormalizeHexId(source.ProductId);
        var details = ClassifyDevice(cleanedName, source.PnpDeviceId ?? string.Empty, vendorId, productId);

        return new SerialDevice
        {
            Port = source.Port,
            FriendlyName = string.IsNullOrWhiteSpace(cleanedName) ? "Serieller Anschluss" : cleanedName,
            PnpDeviceId = source.PnpDeviceId ?? string.Empty,
            VendorId = vendorId,
            ProductId = productId,
            DeviceLabel = details.Label,
            IsEspressifDevice = details.IsEspressif,
            IsUsbSerialAdapter = details.IsUsbSerialAdapter,
            AutoSelectPriority = details.Priority
        };
    }

    /// <summary>
    /// The first matching rule wins, and the rules are ordered from most to least specific. The
    /// haystack joins the name and the PnP id, so a keyword may come from either. Priorities run
    /// 130, 120/115/110 for vendor 303A, 105/100 for name-only matches, then 70, 68, 60, 40 for
    /// other USB names, and 10 for the rest.
    /// </summary>
    private static DeviceClassification ClassifyDevice(
        string friendlyName,
        string pnpDeviceId,
        string vendorId,
        string productId)
    {
        var haystack = $"{friendlyName} {pnpDeviceId}";

        // This needs both the TORVATRA keyword and either vendor 303A or "ESP" anywhere in the
        // text. A TORVATRA name on another vendor without "ESP" falls through to the later rules.
        if (haystack.Contains("TORVATRA", StringComparison.OrdinalIgnoreCase) &&
            (vendorId.Equals("303A", StringComparison.OrdinalIgnoreCase) ||
             haystack.Contains("ESP", StringComparison.OrdinalIgnoreCase)))
        {
            return new DeviceClassification("TORVATRA / ESP32", true, false, 130);
        }

        if (vendorId.Equals("303A", StringComparison.OrdinalIgnoreCase))
        {
            if (haystack.Contains("ESP32-S3", StringComparison.OrdinalIgnoreCase))
                return new DeviceClassification("ESP32-S3 / Espressif", true, false, 120);

            // The match is case-insensitive, so a plain "USB Serial Device" name under vendor 303A
            // also lands at priority 115.
            if (haystack.Contains("JTAG", StringComparison.OrdinalIgnoreCase) ||
                haystack.Contains("serial", StringComparison.OrdinalIgnoreCase))
                return new DeviceClassification("ESP32 / Espressif USB", true, false, 115);

            return new DeviceClassification("ESP32 / Espressif", true, false, 110);
        }

        if (haystack.Contains("ESP32-S3", StringComparison.OrdinalIgnoreCase))
            return new DeviceClassification("ESP32-S3", true, false, 105);

        if (haystack.Contains("Espressif", StringComparison.OrdinalIgnoreCase) ||
            haystack.Contains("USB JTAG/serial debug unit", StringComparison.OrdinalIgnoreCase))
            return new DeviceClassification("ESP32 / Espressif", true, false, 100);

        if (vendorId.Equals("10C4", StringComparison.OrdinalIgnoreCase) ||
            haystack.Contains("CP210", StringComparison.OrdinalIgnoreCase) ||
            haystack.Contains("Silicon Labs", StringComparison.OrdinalIgnoreCase))
            return new DeviceClassification("CP210x USB-UART", false, true, 70);

        if (vendorId.Equals("1A86", StringComparison.OrdinalIgnoreCase) ||
            haystack.Contains("CH340", StringComparison.OrdinalIgnoreCase) ||
            haystack.Contains("CH341", StringComparison.OrdinalIgnoreCase) ||
            haystack.Contains("CH910", StringComparison.OrdinalIgnoreCase) ||
            haystack.Contains("WCH", StringComparison.OrdinalIgnoreCase))
            return new DeviceClassification("WCH USB-UART (CH34x/CH91xx)", false, true, 68);

        if (vendorId.Equals("0403", StringComparison.OrdinalIgnoreCase) ||
            haystack.Contains("FTDI", StringComparison.OrdinalIgnoreCase))
            return new DeviceClassification("FTDI USB-UART", false, true, 60);

        // Any other name or id containing "USB" counts as a USB-serial adapter, labelled with its
        // own name shortened to at most 52 chars.
        if (haystack.Contains("USB", StringComparison.OrdinalIgnoreCase))
        {
            var compact = CompactFriendlyName(friendlyName);
            return new DeviceClassification(
                string.IsNullOrWhiteSpace(compact) ? "USB-Seriell" : compact,
                false,
                true,
                40);
        }

        var label = CompactFriendlyName(friendlyName);
        return new DeviceClassification(
            string.IsNullOrWhiteSpace(label) ? "Serieller Anschluss" : label,
            false,
            false,
            10);
    }

    /// <summary>
    /// The buffer starts at 65,536 chars and doubles up to 1,048,576, which is five attempts. The
    /// loop stops at the first success or at any error other than an undersized buffer. Only COMn
    /// names are kept.
    /// </summary>
    private static void AddWindowsDeviceLinks(Dictionary<string, MutableSerialDevice> devices)
    {
        try
        {
            for (var capacity = 65_536; capacity <= 1_048_576; capacity *= 2)
            {
                var buffer = new char[capacity];
                var written = QueryDosDevice(null, buffer, buffer.Length);

                if (written != 0)
                {
                    // The checked cast throws on overflow, and the outer catch absorbs it.
                    foreach (var entry in ParseMultiString(buffer, checked((int)written)))
                    {
                        if (!IsComPortName(entry))
                            continue;

                        var device = GetOrAdd(devices, entry);
                        if (string.IsNullOrWhiteSpace(device.FriendlyName))
                        {
                            // A second per-port query reads the first target path. The label
                            // becomes USB-flavoured only when that path contains "USB".
                            var target = GetDeviceTarget(entry);
                            device.FriendlyName = target.Contains("USB", StringComparison.OrdinalIgnoreCase)
                                ? "USB-Seriell (Windows)"
                                : "Serieller Anschluss (Windows)";
                        }
                    }

                    // Returning after the first successful call keeps a larger buffer from being
                    // tried once one worked.
                    return;
                }

                if (Marshal.GetLastWin32Error() != ErrorInsufficientBuffer)
                    return;
            }
        }
        catch
        {
            // Port discovery is best-effort.
        }
    }

    /// <summary>
    /// Each value's data is the port name. The value name is used only to choose between the USB
    /// and the generic label.
    /// </summary>
    private static void AddSerialCommRegistry(Dictionary<string, MutableSerialDevice> devices)
    {
        try
        {
            using var serialComm = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");

            if (serialComm is null)
                return;

            foreach (var valueName in serialComm.GetValueNames())
            {
                // Non-string values and data that are not COMn names are skipped.
                if (serialComm.GetValue(valueName) is not string port || !IsComPortName(port))
                    continue;

                var device = GetOrAdd(devices, port.Trim());

                if (string.IsNullOrWhiteSpace(device.FriendlyName))
                {
                    device.FriendlyName = valueName.Contains("USB", StringComparison.OrdinalIgnoreCase)
                        ? "USB-Seriell"
                        : "Serieller Anschluss";
                }
            }
        }
        catch
        {
            // Registry discovery is best-effort. The USB metadata pass can still enrich known ports.
        }
    }

    /// <summary>
    /// The registry is laid out as Enum\USB\&lt;hardware id&gt;\&lt;instance&gt;. A hardware id
    /// such as "VID_1234&amp;PID_ABCD" supplies the vendor and product ids for every instance under
    /// it.
    /// </summary>
    private static void AddUsbRegistryMetadata(Dictionary<string, MutableSerialDevice> devices)
    {
        try
        {
            using var usbRoot = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Enum\USB");

            if (usbRoot is null)
                return;

            foreach (var hardwareIdName in usbRoot.GetSubKeyNames())
            {
                // The ids are parsed once per hardware-id key and are empty strings when no
                // VID_/PID_ part is present.
                ParseVidPid(hardwareIdName, out var vendorId, out var productId);

                using var hardwareIdKey = usbRoot.OpenSubKey(hardwareIdName);

                if (hardwareIdKey is null)
                    continue;

                foreach (var instanceName in hardwareIdKey.GetSubKeyNames())
                {
                    using var instanceKey = hardwareIdKey.OpenSubKey(instanceName);
                    using var parametersKey = instanceKey?.OpenSubKey("Device Parameters");
                    // Enum\USB also keeps unplugged devices; only a present one has the volatile Control key.
                    using var controlKey = instanceKey?.OpenSubKey("Control");

                    // An instance needs all three subkeys. Without "Device Parameters" there is no
                    // PortName to read.
                    if (instanceKey is null || parametersKey is null || controlKey is null)
                        continue;

                    if (parametersKey.GetValue("PortName") is not string port || !IsComPortName(port))
                        continue;

                    // Ports the earlier passes did not find are ignored, so this pass never adds
                    // entries. The lookup is case-insensitive through the dictionary comparer.
                    if (!devices.TryGetValue(port.Trim(), out var device))
                        continue;

                    // FriendlyName is preferred. DeviceDesc can carry a resource-reference prefix
                    // ending in ';', which CleanDeviceDescription drops.
                    var friendlyName = instanceKey.GetValue("FriendlyName") as string;

                    if (string.IsNullOrWhiteSpace(friendlyName))
                        friendlyName = CleanDeviceDescription(instanceKey.GetValue("DeviceDesc") as string);

                    // If two instances report the same port, the one enumerated later overwrites
                    // the id fields.
                    device.PnpDeviceId = $"USB\\{hardwareIdName}\\{instanceName}";
                    device.VendorId = vendorId;
                    device.ProductId = productId;

                    // A blank name keeps the label set by the earlier pass.
                    if (!string.IsNullOrWhiteSpace(friendlyName))
                        device.FriendlyName = friendlyName.Trim();
                }
            }
        }
        catch
        {
            // USB metadata is useful for labels, but not required to expose the COM port.
        }
    }

    /// <summary>
    /// Each regex takes the first "VID_" or "PID_" followed by four hex digits, with the prefix
    /// matched case-sensitively. The digits are upper-cased, so "VID_10c4&amp;PID_ea60" gives
    /// "10C4" and "EA60", and a missing part stays empty.
    /// </summary>
    private static void ParseVidPid(string hardwareId, out string vendorId, out string productId)
    {
        vendorId = string.Empty;
        productId = string.Empty;

        var vendorMatch = Regex.Match(
            hardwareId,
            @"VID_([0-9A-Fa-f]{4})",
            RegexOptions.CultureInvariant);

        var productMatch = Regex.Match(
            hardwareId,
            @"PID_([0-9A-Fa-f]{4})",
            RegexOptions.CultureInvariant);

        if (vendorMatch.Success)
            vendorId = vendorMatch.Groups[1].Value.ToUpperInvariant();

        if (productMatch.Success)
            productId = productMatch.Groups[1].Value.ToUpperInvariant();
    }

    /// <summary>
    /// Blank input becomes empty, and anything else is trimmed and upper-cased so vendor
    /// comparisons see one form.
    /// </summary>
    private static string NormalizeHexId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        return value.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Any ';' prefix is removed first. A trailing "(PORT)" with optional spaces is then removed
    /// case-insensitively, and the port is escaped so it matches literally.
    /// </summary>
    private static string NormalizeFriendlyName(string? text, string port)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var cleaned = CleanDeviceDescription(text)
            .Trim();

        cleaned = Regex.Replace(
            cleaned,
            @"\s*\(" + Regex.Escape(port) + @"\)\s*$",
            string.Empty,
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        return cleaned.Trim();
    }

    /// <summary>
    /// The "(Windows)" marker added by the fallback labels is removed. Text longer than 52 chars
    /// keeps its first 52 chars, minus trailing spaces, and gets "…" appended.
    /// </summary>
    private static string CompactFriendlyName(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var compact = text.Trim();
        compact = compact.Replace("(Windows)", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();

        if (compact.Length > 52)
            compact = compact[..52].TrimEnd() + "…";

        return compact;
    }

    /// <summary>
    /// The buffer is a fixed 4096 chars with no retry. A failed or throwing call gives an empty
    /// string, which the caller treats as non-USB.
    /// </summary>
    private static string GetDeviceTarget(string port)
    {
        try
        {
            var buffer = new char[4096];
            var written = QueryDosDevice(port, buffer, buffer.Length);

            if (written == 0)
                return string.Empty;

            return ParseMultiString(buffer, checked((int)written)).FirstOrDefault() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Only the first `used` chars are read, and empty segments are skipped. For "COM1\0COM3\0\0"
    /// it yields COM1 and COM3 and stops at the double NUL. A final segment without a terminating
    /// NUL inside the limit is not yielded.
    /// </summary>
    private static IEnumerable<string> ParseMultiString(char[] buffer, int used)
    {
        var start = 0;
        var limit = Math.Min(used, buffer.Length);

        for (var i = 0; i < limit; i++)
        {
            if (buffer[i] != '\0')
                continue;

            if (i > start)
                yield return new string(buffer, start, i - start);

            start = i + 1;

            if (start < limit && buffer[start] == '\0')
                yield break;
        }
    }

    private static MutableSerialDevice GetOrAdd(
        Dictionary<string, MutableSerialDevice> devices,
        string port)
    {
        // Stored ports are trimmed and upper-case, whichever pass created the entry.
        port = port.Trim().ToUpperInvariant();

        if (!devices.TryGetValue(port, out var device))
        {
            device = new MutableSerialDevice { Port = port };
            devices[port] = device;
        }

        return device;
    }

    /// <summary>
    /// The text is trimmed and must be "COM", in any case, followed by text int.TryParse reads as a
    /// number above zero. "COM", "COM0" and "COMX" are rejected.
    /// </summary>
    private static bool IsComPortName(string? port)
    {
        if (string.IsNullOrWhiteSpace(port))
            return false;

        var trimmed = port.Trim();

        if (!trimmed.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || trimmed.Length <= 3)
            return false;

        return int.TryParse(trimmed[3..], out var number) && number > 0;
    }

    private static string CleanDeviceDescription(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        // Keep only the part after the last ';'.
        var lastSemicolon = text.LastIndexOf(';');

        // With no ';', or with ';' as the last char, the text comes back unchanged, so "abc;"
        // stays "abc;".
        if (lastSemicolon < 0 || lastSemicolon + 1 >= text.Length)
            return text;

        return text[(lastSemicolon + 1)..];
    }


    /// <summary>
    /// Anything without a numeric COM suffix gets int.MaxValue and sorts after every numbered port.
    /// </summary>
    private static int PortSortKey(string port)
    {
        if (port.StartsWith("COM", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(port[3..], out var portNumber))
        {
            return portNumber;
        }

        return int.MaxValue;
    }

    /// <summary>
    /// Collects the data from all discovery passes. Port is fixed at creation, and the other fields
    /// may be overwritten by later passes.
    /// </summary>
    private sealed class MutableSerialDevice
    {
        public string Port { get; init; } = string.Empty;

        public string FriendlyName { get; set; } = string.Empty;

        public string? PnpDeviceId { get; set; }

        public string VendorId { get; set; } = string.Empty;

        public string ProductId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Priority becomes AutoSelectPriority. Higher values go to more specific matches.
    /// </summary>
    private readonly record struct DeviceClassification(
        string Label,
        bool IsEspressif,
        bool IsUsbSerialAdapter,
        int Priority);
}
