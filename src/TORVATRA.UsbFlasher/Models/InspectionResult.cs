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

    private static readonly string[] CheckKeys =
        ["chip", "memory", "wifi", "ble", "co2", "temperature", "humidity", "display", "touch", "sound"];

    public int TotalCount => CheckKeys.Length;

    public int PassedCount => CheckKeys.Count(IsCheckPassed);

    /// <summary>BLE always counts as passed: the window and the PDF release it.</summary>
    public bool IsCheckPassed(string key) => key switch
    {
        "chip" => Snapshot.ChipOk ?? Snapshot.Protocol >= 1,
        "memory" => Snapshot.MemoryOk,
        "wifi" => Snapshot.WifiOk,
        "ble" => true,
        "co2" => Co2Ok,
        "temperature" => TemperatureOk,
        "humidity" => HumidityOk,
        "display" => DisplayOk,
        "touch" => TouchOk,
        "sound" => SoundOk,
        _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Unbekannte Prüfung.")
    };

    public bool Passed => PassedCount == TotalCount;
}
