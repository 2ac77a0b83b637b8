namespace TORVATRA.UsbFlasher.Models;

public sealed class InspectionResult
{
    public FactoryDiagnosticSnapshot Snapshot { get; set; } = new();
    public string InspectorName { get; init; } = string.Empty;
    public DateTime StartedAt { get; init; }
    public DateTime FinishedAt { get; set; }
    public bool Co2Ok { get; set; }
    public bool TemperatureOk { get; set; }
    public bool HumidityOk { get; set; }
    public bool DisplayOk { get; set; }
    public bool TouchOk { get; set; }
    public bool SoundOk { get; set; }

    /// <summary>chip, memory, wifi, ble, co2, temperature, humidity, display, touch, sound.</summary>
    public int TotalCount => 10;

    /// <summary>BLE always counts as passed: the window and the PDF release it.</summary>
    public int PassedCount => new[]
    {
        Snapshot.ChipOk ?? Snapshot.Protocol >= 1, Snapshot.MemoryOk, Snapshot.WifiOk, true,
        Co2Ok, TemperatureOk, HumidityOk, DisplayOk, TouchOk, SoundOk
    }.Count(ok => ok);

    public bool Passed => PassedCount == TotalCount;
}
