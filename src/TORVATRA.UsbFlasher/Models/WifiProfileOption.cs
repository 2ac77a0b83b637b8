namespace TORVATRA.UsbFlasher.Models;

public sealed class WifiProfileOption
{
    public string Ssid { get; init; } = string.Empty;
    public string ProfileName { get; init; } = string.Empty;
}
