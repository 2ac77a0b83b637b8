using System.ComponentModel;
using TORVATRA.UsbFlasher.Models;
using TORVATRA.UsbFlasher.Services;

namespace TORVATRA.UsbFlasher.Tests;

/// <summary>Wizard steps on the device: SD-WIFI (3/4), licence (5) and the factory inspection (6).</summary>
public class DeviceStepTests
{
    [Theory]
    [InlineData("", "key", false, "SSID fehlt.")]
    [InlineData("Werkhalle", "", false, "WLAN-Schlüssel fehlt.")]
    [InlineData("Werk\nhalle", "key", false, "SSID oder WLAN-Schlüssel enthält einen Zeilenumbruch.")]
    [InlineData("Werkhalle-mit-einer-sehr-langen-SSID", "", true, "SSID ist länger als 32 Byte.")]
    [InlineData("Werkhalle", "0123456789012345678901234567890123456789012345678901234567890123", false, "WLAN-Schlüssel ist länger als 63 Byte.")]
    public async Task SdWifi_refuses_bad_credentials_before_anything_is_flashed(string ssid, string password, bool open, string message)
    {
        var credentials = new WifiCredentials { Ssid = ssid, Password = password, IsOpenNetwork = open };

        var ex = await Assert.ThrowsAsync<InvalidDataException>(() =>
            new SdWifiPrepService().PrepareAsync("COM250", credentials, new Esp32NativeFlasherService(), null, null, CancellationToken.None));
        Assert.Equal(message, ex.Message);
    }

    [Fact]
    public async Task SdWifi_with_good_credentials_finds_the_embedded_images_and_reaches_the_port()
    {
        var credentials = new WifiCredentials { Ssid = "Werkhalle", Password = "geheim123" };
        var log = new List<string>();

        var ex = await Record.ExceptionAsync(() =>
            new SdWifiPrepService().PrepareAsync("COM250", credentials, new Esp32NativeFlasherService(), log.Add, null, CancellationToken.None));

        Assert.True(ex is PlatformNotSupportedException or Win32Exception, ex?.ToString());
        Assert.Contains(log, l => l.StartsWith("Schritt 1/5", StringComparison.Ordinal));
    }

    [Fact]
    public void Tecsupport_url_escapes_the_serial_and_needs_one()
    {
        Assert.Equal("https://tecsupport.example/open-device.php?serial=TV%2001%2F7",
            LicenseProvisioningService.BuildTecsupportDeviceUrl("  TV 01/7 "));
        Assert.Throws<InvalidDataException>(() => LicenseProvisioningService.BuildTecsupportDeviceUrl(" "));
    }

    [Theory]
    [InlineData(false, "valid", true, "normal", true, false, true, false)]
    [InlineData(true, "", true, "normal", true, false, true, false)]
    [InlineData(false, "pending", true, "normal", true, false, false, false)]
    [InlineData(false, "valid", false, "normal", true, false, false, false)]
    [InlineData(false, "valid", true, "active", true, false, false, false)]
    [InlineData(false, "valid", true, "normal", false, false, false, false)]
    [InlineData(false, "valid", true, "normal", true, true, false, true)]
    [InlineData(false, "pending", true, "normal", true, true, false, false)]
    public void License_status_is_ready_for_inspection_or_complete_only_by_its_rules(
        bool authorized, string state, bool activationDone, string mode, bool requested, bool firstInstallDone, bool ready, bool complete)
    {
        var status = new LicenseProvisioningStatus
        {
            Authorized = authorized, LicenseState = state, ActivationDone = activationDone, ActivationMode = mode,
            FirstInstallRequested = requested, FirstInstallDone = firstInstallDone
        };

        Assert.Equal(ready, status.ReadyForFactoryDiagnostics);
        Assert.Equal(complete, status.Complete);
    }

    private static InspectionResult AllPassing() => new()
    {
        Snapshot = new FactoryDiagnosticSnapshot { Protocol = 4, Serial = "TV-0001", Firmware = "1.10.0", MemoryOk = true, WifiOk = true },
        InspectorName = "M. Muster", StartedAt = new DateTime(2026, 12, 10, 9, 0, 0), FinishedAt = new DateTime(2026, 12, 10, 9, 4, 30),
        Co2Ok = true, TemperatureOk = true, HumidityOk = true, DisplayOk = true, TouchOk = true, SoundOk = true
    };

    [Fact]
    public void Inspection_counts_ten_checks_and_passes_only_when_all_pass()
    {
        var result = AllPassing();
        Assert.Equal((10, 10, true), (result.PassedCount, result.TotalCount, result.Passed));

        result.Snapshot.ChipOk = false;
        result.TouchOk = false;
        Assert.Equal((8, false), (result.PassedCount, result.Passed));

        result.Snapshot = new FactoryDiagnosticSnapshot { Protocol = 0, MemoryOk = true, WifiOk = true, BlePassed = false };
        Assert.Equal(8, result.PassedCount);
    }

    [Fact]
    public void Inspection_pdf_is_written_under_documents_and_states_the_verdict()
    {
        var passed = AllPassing();
        var failed = AllPassing();
        failed.Snapshot.Serial = "TV-0002";
        failed.SoundOk = false;
        failed.Snapshot.ChipOk = false;
        var service = new InspectionPdfService();

        var passedPath = service.Create(passed);
        var failedPath = service.Create(failed);
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TORVATRA", "Pruefprotokolle");
            Assert.Equal(Path.Combine(folder, "TV-0001_Pruefprotokoll_2026-12-10_090430.pdf"), passedPath);
            var passedPdf = File.ReadAllText(passedPath, System.Text.Encoding.Latin1);
            var failedPdf = File.ReadAllText(failedPath);
            Assert.StartsWith("%PDF-1.4", passedPdf);
            Assert.Contains("(GERAET BESTANDEN) Tj", passedPdf);
            Assert.Contains("(10 / 10) Tj", passedPdf);
            Assert.Contains("(Systempruefung · automatisch) Tj", passedPdf);
            Assert.Contains("(PRUEFUNG NICHT BESTANDEN) Tj", failedPdf);
            Assert.Contains("(8 / 10) Tj", failedPdf);
            Assert.Equal(failed.TotalCount - failed.PassedCount, failedPdf.Split("(FEHLER) Tj").Length - 1);
        }
        finally
        {
            File.Delete(passedPath);
            File.Delete(failedPath);
        }
    }

    [Fact]
    public async Task Factory_diagnostics_need_a_port_and_a_prepared_automatic_session()
    {
        using var diagnostics = new FactoryDiagnosticService();

        await Assert.ThrowsAsync<ArgumentException>(() => diagnostics.PrepareAutomaticAsync(" ", CancellationToken.None));
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => diagnostics.RunAutomaticAsync("COM250", CancellationToken.None));
        Assert.Equal("Factory-AUTO wurde nicht vorbereitet.", ex.Message);
    }
}
