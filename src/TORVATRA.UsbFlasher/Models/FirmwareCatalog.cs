namespace TORVATRA.UsbFlasher.Models;

public sealed class FirmwareCatalog
{
    public string CurrentVersion { get; init; } = string.Empty;
    public List<FirmwareRelease> Releases { get; init; } = [];
}
