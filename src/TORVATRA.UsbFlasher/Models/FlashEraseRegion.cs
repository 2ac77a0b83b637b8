namespace TORVATRA.UsbFlasher.Models;

public sealed class FlashEraseRegion
{
    public string Name { get; init; } = string.Empty;
    public string Address { get; init; } = string.Empty;
    public string Size { get; init; } = string.Empty;
    public long SizeBytes => FirmwareRelease.NormalizeAddress(Size);
}
