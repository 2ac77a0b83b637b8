using System;
using System.ComponentModel;
using System.IO.Compression;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TORVATRA.UsbFlasher.Models;
using TORVATRA.UsbFlasher.Services;

namespace TORVATRA.UsbFlasher;

public partial class MainWindow : Window
{
    private static readonly (string Key, string Name, bool NeedsPayload)[] InspectionProtocolDefinitions =
    [
        ("factory", "Prüfdienst / COM", false),
        ("chip", "ESP32 / COM", true),
        ("memory", "Speicher", true),
        ("wifi", "WLAN", true),
        ("ble", "Bluetooth / BLE", true),
        ("co2", "CO₂", true),
        ("temperature", "Temperatur", true),
        ("humidity", "Luftfeuchte", true),
        ("display", "Display", true),
        ("touch", "Touch", true),
        ("sound", "Sound", true),
        ("pdf", "PDF-Protokoll", false)
    ];

    private static readonly string[] AllInspectionCardKeys =
    [
        "chip", "memory", "wifi", "ble", "co2", "temperature",
        "humidity", "display", "sound", "touch"
    ];

    private sealed class InspectionProtocolVisual
    {
        public Border Container { get; init; } = null!;
        public TextBlock Icon { get; init; } = null!;
        public TextBlock Detail { get; init; } = null!;
        public TextBlock Time { get; init; } = null!;
        public bool CountsAsTest { get; init; }
        public InspectionProtocolState State { get; set; } = InspectionProtocolState.Pending;
    }

    private async Task<bool> RequestInspectionConfirmationAsync(
        string key,
        string title,
        string instruction,
        CancellationToken cancellationToken)
    {
        if (InspectionConfirmationTcs is not null)
        {
            InspectionConfirmationTcs.TrySetResult(false);
        }

        var tcs = new TaskCompletionSource<bool>();
        InspectionConfirmationTcs = tcs;

        await Dispatcher.InvokeAsync(() =>
        {
            InspectionConfirmationKey = key;
            DiagnosticsRunningMessageText.Text = title;
            DiagnosticsRunningInstructionText.Text = instruction;
            DiagnosticsRunningButtonsPanel.Visibility = Visibility.Visible;
            SetDiagnosticsProcessing(false);
        });

        using var registration = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
        try
        {
            return await tcs.Task;
        }
        finally
        {
            await Dispatcher.InvokeAsync(() =>
            {
                if (ReferenceEquals(InspectionConfirmationTcs, tcs))
                {
                    InspectionConfirmationTcs = null;
                    InspectionConfirmationKey = null;
                    DiagnosticsRunningButtonsPanel.Visibility = Visibility.Collapsed;
                }
            });
        }
    }
}
