using System.Globalization;

namespace TORVATRA.UsbFlasher.Models;

public sealed class FirmwareRelease
{
    public string Version { get; init; } = string.Empty;
    public string Channel { get; init; } = string.Empty;
    public string Chip { get; init; } = string.Empty;
    public string FlashSize { get; init; } = string.Empty;
    public string FlashMode { get; init; } = string.Empty;
    public string FlashFreq { get; init; } = string.Empty;
    public string SourceLabel { get; init; } = string.Empty;
    public string Notes { get; init; } = string.Empty;
    public List<FlashFile> Files { get; init; } = [];
    public List<FlashEraseRegion> EraseRegions { get; init; } = [];

    /// <summary>"0x8000" (hex) or "32768" (decimal); -1 when the text is not a number.</summary>
    public static long NormalizeAddress(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            return long.TryParse(text[2..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var hex) ? hex : -1;
        }

        return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : -1;
    }
}
