namespace TORVATRA.UsbFlasher.Models;

public sealed class WifiCredentials
{
    public string Ssid { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
    public bool IsOpenNetwork { get; init; }
    public string ProfileName { get; init; } = string.Empty;
}
