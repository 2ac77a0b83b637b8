namespace TORVATRA.UsbFlasher.Models;

public sealed class FlashFile
{
    public string Name { get; init; } = string.Empty;
    public string Address { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public string? LocalPath { get; set; }
}
