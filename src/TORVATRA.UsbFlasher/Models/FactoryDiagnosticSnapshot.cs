namespace TORVATRA.UsbFlasher.Models;

/// <summary>The device's final "TORVATRA FACTORY JSON" line; the JSON carries these property names.</summary>
public sealed class FactoryDiagnosticSnapshot
{
    public int Protocol { get; set; }
    public string Serial { get; set; } = string.Empty;
    public string Firmware { get; set; } = string.Empty;
    public string Chip { get; set; } = string.Empty;
    public string ChipUid { get; set; } = string.Empty;
    public bool? ChipOk { get; set; }
    public bool MemoryOk { get; set; }
    public bool WifiOk { get; set; }
    public bool BlePassed { get; set; }
    public bool BleSkipped { get; set; }
    public bool BleScanCompleted { get; set; }
    public int WifiNetworks { get; set; }
    public int BleDevices { get; set; }
    public double? Co2Ppm { get; set; }
    public double? TemperatureC { get; set; }
    public double? HumidityRh { get; set; }
    public long FlashBytes { get; set; }
    public long PsramBytes { get; set; }
    public List<string> TransportNotes { get; set; } = [];
}
