namespace TORVATRA.UsbFlasher.Models;

public sealed class SerialDevice
{
    public string Port { get; init; } = string.Empty;
    public string FriendlyName { get; init; } = string.Empty;
    public string PnpDeviceId { get; init; } = string.Empty;
    public string VendorId { get; init; } = string.Empty;
    public string ProductId { get; init; } = string.Empty;
    public string DeviceLabel { get; init; } = string.Empty;
    public bool IsEspressifDevice { get; init; }
    public bool IsUsbSerialAdapter { get; init; }
    public int AutoSelectPriority { get; init; }
    public string DisplayName => string.IsNullOrWhiteSpace(DeviceLabel) ? Port : Port + " · " + DeviceLabel;
}
