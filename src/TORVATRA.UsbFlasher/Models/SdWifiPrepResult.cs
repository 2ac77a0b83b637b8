/*
 * Init-only result holding a port, the written file path, a byte count, and format and verify
 * flags.
 */
namespace TORVATRA.UsbFlasher.Models;

public sealed class SdWifiPrepResult
{
    public string Port { get; init; } = string.Empty;
    public string FilePath { get; init; } = "/torvatra_wifi.txt";
    public int BytesWritten { get; init; }
    public bool Formatted { get; init; }
    public bool Verified { get; init; }
}
