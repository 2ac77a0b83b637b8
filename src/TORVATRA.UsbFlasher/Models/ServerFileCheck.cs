namespace TORVATRA.UsbFlasher.Models;

public sealed class ServerFileCheck
{
    public string Name { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public bool Available { get; init; }
    public long? SizeBytes { get; init; }
    public string Detail { get; init; } = string.Empty;
}
