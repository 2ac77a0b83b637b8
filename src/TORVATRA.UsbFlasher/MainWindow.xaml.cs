/*
 * Runs a seven-step production wizard window: choosing a USB port, choosing firmware, an optional
 * Wi-Fi hand-over, installation, licensing, hardware inspection and a finish step. SetStep
 * switches the visible panel, the header and footer texts and the port-polling timer. It then
 * calls UpdateProductionStatus and UpdateNavigation, so the status badge and the buttons follow
 * the current step and the _busy flag. The hardware inspection keeps two views in step: protocol
 * rows built from InspectionProtocolDefinitions and clickable cards keyed by
 * AllInspectionCardKeys. Manual checks wait on a TaskCompletionSource that a card click or the
 * fail button completes, and the finish step is gated by CanAdvanceToFinal, which also checks that
 * the saved PDF exists.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TORVATRA.UsbFlasher.Models;
using TORVATRA.UsbFlasher.Services;

namespace TORVATRA.UsbFlasher;

public partial class MainWindow : Window
{
    /// <summary>
    /// The order of entries sets the order of the protocol rows. Entries with CountsAsTest false
    /// ("factory" and "pdf") get a row but are left out of the live "x von y" count. TestLabel also
    /// uses this table to turn keys into display names.
    /// </summary>
    private static readonly (string Key, string Name, bool CountsAsTest)[] InspectionProtocolDefinitions =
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

    /// <summary>
    /// These are the ten keys whose CountsAsTest is true, so the initial summary "0 von 10" matches
    /// the recount in SetInspectionProtocolRow. Card creation order in ResetInspectionUi and the
    /// order of failed keys in GetFailedTestKeys both follow this list.
    /// </summary>
    private static readonly string[] AllInspectionCardKeys =
    [
        "chip", "memory", "wifi", "ble", "co2", "temperature",
        "humidity", "display", "sound", "touch"
    ];

    /// <summary>
    /// Holds the controls of one protocol row together with its last state, so the live summary can
    /// be recounted without reading text back from the UI.
    /// </summary>
    private sealed class InspectionProtocolVisual
    {
        public Border Container { get; init; } = null!;
        public TextBlock Icon { get; init; } = null!;
        public TextBlock Detail { get; init; } = null!;
        public TextBlock Time { get; init; } = null!;
        public bool CountsAsTest { get; init; }
        /// <summary>
        /// Written only by SetInspectionProtocolRow. Rows left in Running are the ones
        /// FailRunningInspectionProtocol turns into Failed.
        /// </summary>
        public InspectionProtocolState State { get; set; } = InspectionProtocolState.Pending;
    }

    /// <summary>
    /// Shows a manual-check prompt and waits for the inspector. Clicking the card whose key equals
    /// InspectionConfirmationKey yields true, ManualTestFailButton_Click yields false, and
    /// cancelling the token makes the await throw. At most one request is pending at a time.
    /// </summary>
    private async Task<bool> RequestInspectionConfirmationAsync(
        string key,
        string title,
        string instruction,
        CancellationToken cancellationToken)
    {
        // A request that is still open is answered false, so its caller continues as a failed
        // check instead of waiting forever.
        if (InspectionConfirmationTcs is not null)
        {
            InspectionConfirmationTcs.TrySetResult(false);
        }

        var tcs = new TaskCompletionSource<bool>();
        InspectionConfirmationTcs = tcs;

        // The prompt is set through the Dispatcher because this method may run off the UI thread.
        // The progress bar is hidden while the device waits on a human.
        await Dispatcher.InvokeAsync(() =>
        {
            InspectionConfirmationKey = key;
            DiagnosticsRunningMessageText.Text = title;
            DiagnosticsRunningInstructionText.Text = instruction;
            DiagnosticsRunningButtonsPanel.Visibility = Visibility.Visible;
            SetDiagnosticsProcessing(false);
        });

        // Cancellation completes the task as canceled, so the await below throws an
        // OperationCanceledException-type exception. Disposing the registration on exit stops a
        // later cancel from touching a finished task.
        using var registration = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
        try
        {
            return await tcs.Task;
        }
        finally
        {
            // Cleanup only happens if this request is still the current one. If a newer request
            // replaced it in the meantime, the newer key and the visible buttons stay in place.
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

    private enum InspectionProtocolState
    {
        Pending,
        Running,
        Success,
        Failed
    }

    private readonly SerialPortService _serialPorts = new();
    private readonly FirmwareServerService _firmwareServer = new();
    private readonly Esp32NativeFlasherService _flasher = new();
    private readonly FactoryDiagnosticService _diagnostics = new();
    private readonly LicenseProvisioningService _licenseProvisioning = new();
    private readonly SdWifiPrepService _sdWifiPrep = new();
    private readonly WindowsWifiService _windowsWifi = new();
    private readonly ToolUpdateService _toolUpdate = new();
    private readonly InspectionPdfService _inspectionPdf = new();
    /// <summary>
    /// Polls ports every two seconds. SetStep starts it only on step 1, and the tick handler checks
    /// again before refreshing.
    /// </summary>
    private readonly DispatcherTimer _portTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Each semaphore allows one holder, which keeps overlapping port refreshes or server checks
    /// from running at once.
    /// </summary>
    private readonly SemaphoreSlim _portRefreshLock = new(1, 1);
    private readonly SemaphoreSlim _serverCheckLock = new(1, 1);
    /// <summary>
    /// Rebuilt from scratch by ResetInspectionProtocolUi, with keys matched by ordinal comparison.
    /// </summary>
    private readonly Dictionary<string, InspectionProtocolVisual> _inspectionProtocolRows = new(StringComparer.Ordinal);
    /// <summary>
    /// Cards are created on first use by SetInspectionCardState and then reused. A reset only
    /// changes their texts and colours.
    /// </summary>
    private readonly Dictionary<string, (Border Card, TextBlock Status, TextBlock Detail)> _inspectionCards = new(StringComparer.Ordinal);

    private List<SerialDevice> _ports = [];
    private FirmwareCatalog? _catalog;
    private List<FirmwareRelease> _releases = [];
    private ServerPackageCheck? _serverCheck;
    private List<WifiProfileOption> _savedWifiProfiles = [];
    private WifiCredentials? _pendingWifi;
    /// <summary>
    /// _step is the step shown now. _maxReachedStep only grows, because SetStep takes Math.Max with
    /// the new step.
    /// </summary>
    private int _step = 1;
    private int _maxReachedStep = 1;
    /// <summary>
    /// While true, navigation buttons are disabled, the inspection start button stays off and the
    /// timer tick skips port refresh.
    /// </summary>
    private bool _busy;
    private bool _deviceVerified;
    private bool _manualReleaseSelection;
    private bool _releaseSelectionInternal;
    private bool _wifiUiInternal;
    private bool _serviceEraseMode;
    private bool _secureEraseBusy;
    private string _secureEraseVerifiedPort = string.Empty;
    private bool _licenseComplete;
    private bool _licenseMonitorRunning;
    private bool _tecsupportOpenedForCurrentDevice;
    private bool _flasherRaisedForValidLicense;
    /// <summary>
    /// Set once the window has been raised for a valid license, so repeated valid status reports do
    /// not steal focus again.
    /// </summary>
    private string _licenseDeviceSerial = string.Empty;
    private string _currentDeviceSerial = string.Empty;
    private string _currentDeviceChipUid = string.Empty;
    private string _currentDeviceFirmware = string.Empty;
    private bool _inspectionComplete;
    private InspectionResult? _inspectionResult;
    private bool _factoryTransitionRunning;
    private FactoryDiagnosticSnapshot? _postLicenseAutomaticSnapshot;
    private string _postLicenseAutomaticPort = string.Empty;
    /// <summary>
    /// Full error report text from CaptureErrorReport. When null, OfferErrorReportAsync hides the
    /// send button and SendErrorReportButton_Click does nothing.
    /// </summary>
    private string? _lastErrorReportContext;
    private CancellationTokenSource? _operationCts;
    private CancellationTokenSource? _licenseMonitorCts;
    private CancellationTokenSource? _factoryTransitionCts;
    private CancellationTokenSource? _secureEraseCts;

    // The manual display/sound/touch confirmation the inspector answers.
    private string? InspectionConfirmationKey { get; set; }
    /// <summary>
    /// Pending manual confirmation, or null when none is open. It is completed by a card click
    /// (true) or the fail button (false).
    /// </summary>
    private TaskCompletionSource<bool>? InspectionConfirmationTcs { get; set; }

    /// <summary>
    /// These selections are null when nothing is selected or the item is not a SerialDevice.
    /// </summary>
    private SerialDevice? SelectedPort => PortComboBox.SelectedItem as SerialDevice;
    private SerialDevice? SelectedSecureErasePort => SecureErasePortComboBox.SelectedItem as SerialDevice;
    private FirmwareRelease? SelectedRelease => FirmwareComboBox.SelectedItem as FirmwareRelease;

    public MainWindow()
    {
        InitializeComponent();
        // The async handler re-checks step, busy and service-erase mode on every tick, so polling
        // never overlaps an operation even if a tick is already queued.
        _portTimer.Tick += async (_, _) =>
        {
            if (_step == 1 && !_busy && !_serviceEraseMode) await RefreshPortsAsync();
        };
        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// Startup order: reset the license and inspection UI, show step 1, then check for a tool
    /// update. If the update service reports it has launched a new version, the application shuts
    /// down before any port or server access. Update errors are only logged, and startup continues.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // IsLoaded is true here, which ResetInspectionUi needs; calls made before Loaded return
        // early.
        ResetLicenseUi();
        ResetInspectionUi();
        SetStep(1);
        AppendLog("TORVATRA USB-Flasher " + ToolUpdateService.CurrentVersion + " gestartet.");
        try
        {
            if (await _toolUpdate.CheckDownloadAndLaunchAsync(AppendLogThreadSafe, CancellationToken.None))
            {
                Application.Current.Shutdown();
                return;
            }
        }
        catch (Exception ex)
        {
            AppendLog("Tool-Update konnte nicht installiert werden: " + ex.Message);
        }
        await RefreshPortsAsync();
        await CheckServerAsync(silent: false);
    }

    /// <summary>
    /// Example: SetStep(4) shows only Step4Panel (index 3), stops the port timer, and through
    /// UpdateNavigation disables Next and shows the abort button while busy.
    /// </summary>
    private void SetStep(int step)
    {
        _step = step;
        _maxReachedStep = Math.Max(_maxReachedStep, step);
        var panels = new[] { Step1Panel, Step2Panel, Step3Panel, Step4Panel, Step5Panel, Step6Panel, Step7Panel };
        for (var i = 0; i < panels.Length; i++)
        {
            // In service-erase mode every step panel is collapsed, whatever the step.
            panels[i].Visibility = i + 1 == step && !_serviceEraseMode ? Visibility.Visible : Visibility.Collapsed;
        }

        HeaderSubtitle.Text = step switch
        {
            1 => "Schritt 1 von 7 · USB-Anschluss auswählen",
            2 => "Schritt 2 von 7 · Firmwareversion auswählen und Server prüfen",
            3 => "Schritt 3 von 7 · WLAN-Übergabe und Start der Installation",
            4 => "Schritt 4 von 7 · Installation",
            5 => "Schritt 5 von 7 · TECSUPPORT-Lizenzierung",
            6 => "Schritt 6 von 7 · Hardwareprüfung",
            _ => "Schritt 7 von 7 · Fertig"
        };
        FooterHintText.Text = step switch
        {
            1 => "TORVATRA per USB anschließen · der Anschluss wird automatisch erkannt",
            2 => "Installiert wird erst, wenn alle drei Dateien auf dem Server vorhanden sind",
            3 => "Die WLAN-Übergabe ist optional",
            4 => "USB-Kabel während der Installation nicht trennen",
            5 => "Lizenz auf der TECSUPPORT-Geräteseite zuweisen · Status wird alle 10 Sekunden geprüft",
            6 => "Prüfer eintragen, Prüfung starten und Display, Sound und Touch bestätigen",
            _ => "Gerät abziehen und mit 'Nächstes Gerät' fortfahren"
        };

        if (step == 1 && !_serviceEraseMode) _portTimer.Start();
        else _portTimer.Stop();
        // Starting the inspection needs a non-blank inspector name and no running operation.
        if (step == 6) StartInspectionButton.IsEnabled = !_busy && !string.IsNullOrWhiteSpace(InspectorNameBox.Text);

        UpdateProductionStatus();
        UpdateNavigation();
    }

    /// <summary>
    /// Does nothing before load or in service-erase mode. Back is offered only on steps 2 and 3,
    /// and Next is disabled on steps 4 and 5 and whenever busy.
    /// </summary>
    private void UpdateNavigation()
    {
        if (!IsLoaded || _serviceEraseMode) return;

        BackButton.Visibility = _step is 2 or 3 ? Visibility.Visible : Visibility.Collapsed;
        BackButton.IsEnabled = !_busy;
        NextButton.Visibility = Visibility.Visible;
        NextButton.IsEnabled = !_busy && _step is not (4 or 5);
        NextButton.Content = _step switch
        {
            3 => "Installation starten",
            6 => "Fertig",
            7 => "Nächstes Gerät",
            _ => "Weiter"
        };
        // The abort button exists only while an installation is actually running on step 4.
        AbortInstallationButton.Visibility = _step == 4 && _busy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Values outside the range are clamped, so 104.3 shows 100 and -5 shows 0. The "0" format
    /// rounds, so 42.6 appears as "43 %". A null detail clears the line.
    /// </summary>
    private void UpdateProgress(OperationProgress progress)
    {
        var percent = Math.Clamp(progress.Percent, 0, 100);
        InstallProgressBar.Value = percent;
        InstallPercentText.Text = percent.ToString("0", CultureInfo.CurrentCulture) + " %";
        InstallStageText.Text = progress.Stage;
        InstallDetailText.Text = progress.Detail ?? string.Empty;
    }

    /// <summary>
    /// Only known parts are joined, so port COM5 with serial 123 gives "COM5 · SN 123". With no
    /// parts at all it shows the "no device" text.
    /// </summary>
    private void UpdateDeviceIdentityHeader()
    {
        var parts = new List<string>();
        if (SelectedPort is not null) parts.Add(SelectedPort.Port);
        if (!string.IsNullOrWhiteSpace(_currentDeviceSerial)) parts.Add("SN " + _currentDeviceSerial);
        if (!string.IsNullOrWhiteSpace(_currentDeviceChipUid)) parts.Add("UID " + _currentDeviceChipUid);
        if (!string.IsNullOrWhiteSpace(_currentDeviceFirmware)) parts.Add("Firmware " + _currentDeviceFirmware);
        DeviceIdentityText.Text = parts.Count == 0 ? "Kein Gerät ausgewählt" : string.Join(" · ", parts);
    }

    /// <summary>
    /// Conditions are checked top to bottom and the first match wins. A visible install error beats
    /// everything, then step 4, step 5, a running inspection, a finished inspection, plain step 6,
    /// and finally the ready badge. Example: step 7 with a passed result shows "GERÄT BESTANDEN" in
    /// green.
    /// </summary>
    private void UpdateProductionStatus()
    {
        if (!IsLoaded || _serviceEraseMode) return;

        (string Text, string Background, string Foreground) status =
            InstallErrorBorder.Visibility == Visibility.Visible ? ("INSTALLATION GESTOPPT", "#FDEDEC", "#9B403F")
            : _step == 4 ? ("INSTALLATION LÄUFT", "#FFF4DA", "#806323")
            : _step == 5 ? (_licenseComplete ? "LIZENZ OK" : "LIZENZIERUNG", _licenseComplete ? "#E5F5EF" : "#FFF4DA", _licenseComplete ? "#26755A" : "#806323")
            : _step >= 6 && _busy ? ("PRÜFUNG LÄUFT", "#FFF4DA", "#806323")
            : _step >= 6 && _inspectionComplete && _inspectionResult is not null
                ? (_inspectionResult.Passed ? "GERÄT BESTANDEN" : "PRÜFUNG NICHT BESTANDEN", _inspectionResult.Passed ? "#E5F5EF" : "#FDEDEC", _inspectionResult.Passed ? "#26755A" : "#9B403F")
            : _step == 6 ? ("HARDWAREPRÜFUNG", "#FFF4DA", "#806323")
            : ("BEREIT", "#E5F5EF", "#26755A");
        ProductionStatusText.Text = status.Text;
        ProductionStatusText.Foreground = Brush(status.Foreground);
        ProductionStatusBorder.Background = Brush(status.Background);
    }

    /// <summary>
    /// Must run on the UI thread. Use AppendLogThreadSafe from background work.
    /// </summary>
    private void AppendLog(string text)
    {
        LogTextBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {text}{Environment.NewLine}");
        LogTextBox.ScrollToEnd();
    }

    private void AppendLogThreadSafe(string text)
    {
        // Off the UI thread the line is queued without waiting for it to be written.
        if (Dispatcher.CheckAccess()) AppendLog(text);
        else Dispatcher.BeginInvoke(() => AppendLog(text));
    }

    private void ShowFriendlyMessage(string title, string text)
    {
        MessageBox.Show(this, text, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Freezing makes the brush immutable, which lets WPF share it and skip change tracking. A new
    /// brush is created on every call.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Values below 1 MiB are shown in KB, the rest in MB, with at most one decimal. For example,
    /// 1536 gives "1.5 KB" and 1048576 gives "1 MB". The decimal separator follows the current
    /// culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        return bytes < 1024 * 1024
            ? (bytes / 1024.0).ToString("0.#", CultureInfo.CurrentCulture) + " KB"
            : (bytes / 1024.0 / 1024.0).ToString("0.#", CultureInfo.CurrentCulture) + " MB";
    }

    /// <summary>
    /// Null or blank values become an en dash; anything else is trimmed.
    /// </summary>
    private static string ValueOrDash(string? value) => string.IsNullOrWhiteSpace(value) ? "–" : value.Trim();

    private static string FormatOptional(double? value, string format, string unit)
        => value is null ? "nicht gemeldet" : value.Value.ToString(format, CultureInfo.CurrentCulture) + " " + unit;

    /// <summary>
    /// A size of zero or less is shown as a dash instead of "0 KB".
    /// </summary>
    private static string FormatMemoryDetail(FactoryDiagnosticSnapshot snapshot)
        => "Flash " + (snapshot.FlashBytes > 0 ? FormatBytes(snapshot.FlashBytes) : "–")
           + " · PSRAM " + (snapshot.PsramBytes > 0 ? FormatBytes(snapshot.PsramBytes) : "–")
           + (snapshot.MemoryOk ? " · OK" : " · FEHLER");

    /// <summary>
    /// The first matching arm wins. TaskCanceledException is grouped with HTTP errors because
    /// HttpClient reports its timeouts that way. Unknown exceptions show their raw message.
    /// </summary>
    private static string FriendlyFlashError(Exception ex) => ex switch
    {
        Win32Exception or UnauthorizedAccessException =>
            "Der USB/COM-Anschluss konnte nicht geöffnet werden. Bitte prüfen, ob ein anderes Programm den Anschluss verwendet, und das USB-Kabel neu einstecken. (" + ex.Message + ")",
        TimeoutException =>
            "Das Gerät hat nicht rechtzeitig geantwortet. Bitte USB-Kabel und Anschluss prüfen und die Installation erneut starten. (" + ex.Message + ")",
        HttpRequestException or TaskCanceledException =>
            "Der TORVATRA Server ist derzeit nicht erreichbar. Bitte die Internetverbindung prüfen. (" + ex.Message + ")",
        _ => ex.Message
    };

    /// <summary>
    /// OperationCanceledException is checked first, so the derived TaskCanceledException also gets
    /// the time-limit message.
    /// </summary>
    private static string FriendlyDiagnosticError(Exception ex) => ex switch
    {
        OperationCanceledException => "Die Hardwareprüfung hat das Zeitlimit überschritten und wurde beendet.",
        TimeoutException => "Das Gerät hat nicht rechtzeitig geantwortet. " + ex.Message,
        IOException or Win32Exception or UnauthorizedAccessException =>
            "Die USB-Verbindung zum Gerät ist unterbrochen. Bitte USB-Kabel prüfen und die Prüfung erneut starten. (" + ex.Message + ")",
        _ => ex.Message
    };

    private void ShowTechnicalLogPanel(bool scrollToEnd)
    {
        LogPanel.Visibility = Visibility.Visible;
        TechnicalDetailsButton.Content = "Technische Details ausblenden";
        if (scrollToEnd) LogTextBox.ScrollToEnd();
    }

    private void HideTechnicalLogPanel()
    {
        LogPanel.Visibility = Visibility.Collapsed;
        TechnicalDetailsButton.Content = "Technische Details";
    }

    private void TechnicalDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        if (LogPanel.Visibility == Visibility.Visible) HideTechnicalLogPanel();
        else ShowTechnicalLogPanel(true);
    }

    /// <summary>
    /// Takes a snapshot of the log at this moment and replaces any earlier report. The exception is
    /// included through its string form, so the type, message and stack trace all appear.
    /// </summary>
    private void CaptureErrorReport(Exception ex, string context, string? version, string? port)
    {
        _lastErrorReportContext =
            "TORVATRA USB-Flasher – Fehlerbericht" + Environment.NewLine +
            $"Zeitpunkt: {DateTime.Now:dd.MM.yyyy HH:mm:ss}" + Environment.NewLine +
            "Tool-Version: " + ToolUpdateService.CurrentVersion + Environment.NewLine +
            "Vorgang: " + context + Environment.NewLine +
            "Firmware: " + ValueOrDash(version) + Environment.NewLine +
            "COM-Port: " + ValueOrDash(port) + Environment.NewLine +
            "Seriennummer: " + ValueOrDash(_currentDeviceSerial) + Environment.NewLine +
            Environment.NewLine + "Fehler:" + Environment.NewLine + ex + Environment.NewLine +
            Environment.NewLine + "Protokoll:" + Environment.NewLine + LogTextBox.Text;
    }

    /// <summary>
    /// Only shows or hides the send button based on whether a report was captured; the returned
    /// task is already complete.
    /// </summary>
    private Task OfferErrorReportAsync()
    {
        SendErrorReportButton.Visibility = _lastErrorReportContext is null ? Visibility.Collapsed : Visibility.Visible;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Writes the report to the user's local application data folder and opens it with the shell's
    /// default handler. The file name has one-second resolution, so two saves in the same second
    /// write to the same file. Failures appear in a message box.
    /// </summary>
    private void SendErrorReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_lastErrorReportContext is null) return;
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORVATRA", "UsbInstaller");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, $"Fehlerbericht_{DateTime.Now:yyyy-MM-dd_HHmmss}.txt");
            File.WriteAllText(path, _lastErrorReportContext);
            AppendLog("Fehlerbericht gespeichert: " + path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowFriendlyMessage("Fehlerbericht konnte nicht gespeichert werden", ex.Message);
        }
    }

    /// <summary>
    /// Acts only on the first valid status while the flag is clear, so the log line and window
    /// raise happen once.
    /// </summary>
    private void RaiseFlasherWhenLicenseBecomesValid(LicenseProvisioningStatus status, string port)
    {
        if (!status.LicenseValid || _flasherRaisedForValidLicense) return;
        _flasherRaisedForValidLicense = true;
        AppendLog("Lizenz auf " + port + " ist gültig. Der Assistent übernimmt wieder.");
        BringFlasherToFrontAfterLicense();
    }

    /// <summary>
    /// Restores the window if minimized, then sets Topmost on and straight off. This lifts the
    /// window above others without leaving it pinned there.
    /// </summary>
    private void BringFlasherToFrontAfterLicense()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    /// <summary>
    /// All four conditions must hold. An empty or stale path in FinalPdfPathText fails the
    /// File.Exists check.
    /// </summary>
    private bool CanAdvanceToFinal()
        => _licenseComplete && _inspectionComplete && _inspectionResult is not null && File.Exists(FinalPdfPathText.Text);

    /// <summary>
    /// Returns early before the window is loaded because the panels it resets do not exist yet.
    /// Cards are reset with a null result, so they show "offen" and the detail "wartet".
    /// </summary>
    private void ResetInspectionUi()
    {
        if (!IsLoaded) return;

        ResetInspectionProtocolUi();
        foreach (var key in AllInspectionCardKeys)
        {
            SetInspectionCardState(key, null, "wartet", false, false);
        }

        SetInspectionState("Bereit zur Hardwareprüfung", "Namen des Prüfers eintragen und 'Prüfung starten' wählen.", "#FFF8E9", "#806323");
        SetDiagnosticsProcessing(false);
        DiagnosticsRunningMessageText.Text = string.Empty;
        DiagnosticsRunningInstructionText.Text = string.Empty;
        DiagnosticsRunningButtonsPanel.Visibility = Visibility.Collapsed;
        ManualTestFailBorder.Visibility = Visibility.Collapsed;
        PdfResultBorder.Visibility = Visibility.Collapsed;
        RetryFailedTestsButton.Visibility = Visibility.Collapsed;
        StartInspectionButton.IsEnabled = !_busy && !string.IsNullOrWhiteSpace(InspectorNameBox.Text);
    }

    /// <summary>
    /// Clears and rebuilds every row in table order. The icon is docked left and the time right
    /// before the name and detail are added, so the detail, as the last child, fills the remaining
    /// width.
    /// </summary>
    private void ResetInspectionProtocolUi()
    {
        InspectionProtocolPanel.Children.Clear();
        _inspectionProtocolRows.Clear();
        foreach (var (key, name, countsAsTest) in InspectionProtocolDefinitions)
        {
            var icon = new TextBlock { Width = 24, Text = "○", Foreground = Brush("#7B909D"), FontWeight = FontWeights.Bold };
            var detail = new TextBlock { Foreground = Brush("#7B909D"), TextTrimming = TextTrimming.CharacterEllipsis, Text = "wartet" };
            var time = new TextBlock { Foreground = Brush("#7B909D"), Margin = new Thickness(8, 0, 0, 0) };
            var row = new DockPanel();
            DockPanel.SetDock(icon, Dock.Left);
            DockPanel.SetDock(time, Dock.Right);
            row.Children.Add(icon);
            row.Children.Add(time);
            row.Children.Add(new TextBlock { Width = 140, Text = name, FontWeight = FontWeights.SemiBold, Foreground = Brush("#173D57") });
            row.Children.Add(detail);
            var container = new Border { Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 0, 2), CornerRadius = new CornerRadius(6), Child = row };
            InspectionProtocolPanel.Children.Add(container);
            _inspectionProtocolRows[key] = new InspectionProtocolVisual
            {
                Container = container, Icon = icon, Detail = detail, Time = time, CountsAsTest = countsAsTest
            };
        }

        // The denominator is the number of card keys, ten. This equals the CountsAsTest rows
        // counted later.
        InspectionLiveSummaryText.Text = $"0 von {AllInspectionCardKeys.Length} Prüfungen abgeschlossen";
    }

    /// <summary>
    /// Unknown keys are ignored. Each update restamps the row time, and a Running state returns
    /// early without recounting the summary.
    /// </summary>
    private void SetInspectionProtocolRow(string key, InspectionProtocolState state, string detail)
    {
        if (!_inspectionProtocolRows.TryGetValue(key, out var row)) return;

        row.State = state;
        var (icon, background, foreground) = state switch
        {
            InspectionProtocolState.Running => ("…", "#FFF8E9", "#806323"),
            InspectionProtocolState.Success => ("✓", "#E5F5EF", "#26755A"),
            InspectionProtocolState.Failed => ("✕", "#FDEDEC", "#9B403F"),
            _ => ("○", "#FFFFFF", "#7B909D")
        };
        row.Icon.Text = icon;
        row.Icon.Foreground = Brush(foreground);
        row.Detail.Text = detail;
        row.Detail.Foreground = Brush(foreground);
        row.Time.Text = DateTime.Now.ToString("HH:mm:ss", CultureInfo.CurrentCulture);
        row.Container.Background = Brush(background);

        if (state == InspectionProtocolState.Running)
        {
            SetDiagnosticsProcessing(true);
            InspectionLiveSummaryText.Text = TestLabel(key) + ": " + detail;
            // Manual checks also highlight their card as waiting for confirmation.
            if (key is "display" or "sound" or "touch") SetInspectionCardState(key, null, detail, true, false);
            return;
        }

        // Only CountsAsTest rows are counted. With 7 successes and 1 failure the text reads "8 von
        // 10 Prüfungen abgeschlossen · 1 Fehler".
        var tests = _inspectionProtocolRows.Values.Where(r => r.CountsAsTest).ToList();
        var done = tests.Count(r => r.State is InspectionProtocolState.Success or InspectionProtocolState.Failed);
        var failed = tests.Count(r => r.State == InspectionProtocolState.Failed);
        InspectionLiveSummaryText.Text = $"{done} von {tests.Count} Prüfungen abgeschlossen" + (failed > 0 ? $" · {failed} Fehler" : string.Empty);
    }

    /// <summary>
    /// The seven device-reported checks are set to Running together, since they are reported as one
    /// block.
    /// </summary>
    private void MarkAutomaticInspectionProtocolRunning()
    {
        foreach (var key in new[] { "chip", "memory", "wifi", "ble", "co2", "temperature", "humidity" })
        {
            SetInspectionProtocolRow(key, InspectionProtocolState.Running, "wird automatisch geprüft …");
        }
    }

    /// <summary>
    /// Turns every row still Running into Failed with the same detail, then hides the progress bar.
    /// </summary>
    private void FailRunningInspectionProtocol(string detail)
    {
        foreach (var (key, row) in _inspectionProtocolRows.Where(r => r.Value.State == InspectionProtocolState.Running).ToList())
        {
            SetInspectionProtocolRow(key, InspectionProtocolState.Failed, detail);
        }

        SetDiagnosticsProcessing(false);
    }

    /// <summary>
    /// Creates the card on first use and wires its click handler once. Later calls only restyle it.
    /// </summary>
    private void SetInspectionCardState(string key, bool? passed, string detail, bool active, bool emphasize)
    {
        if (!_inspectionCards.TryGetValue(key, out var card))
        {
            var title = new TextBlock { Text = TestLabel(key).ToUpper(CultureInfo.CurrentCulture), FontWeight = FontWeights.Bold, Foreground = Brush("#173D57") };
            var status = new TextBlock { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 0) };
            var detailText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brush("#7B909D"), FontSize = 11 };
            var panel = new StackPanel();
            panel.Children.Add(title);
            panel.Children.Add(status);
            panel.Children.Add(detailText);
            var border = new Border
            {
                Width = 150, MinHeight = 86, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10),
                CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(2), Cursor = Cursors.Hand, Child = panel
            };
            border.MouseLeftButtonUp += (_, _) =>
            {
                // A click completes the pending confirmation with true only when this card's key
                // is the one being asked for; other clicks are ignored.
                if (InspectionConfirmationKey == key) InspectionConfirmationTcs?.TrySetResult(true);
            };
            InspectionCardsPanel.Children.Add(border);
            card = (border, status, detailText);
            _inspectionCards[key] = card;
        }

        // A null result means still open. An active card reads "bitte bestätigen" on a yellow
        // background, an inactive one reads "offen" on a pale one.
        var (text, background, foreground) = passed switch
        {
            true => ("✓ OK", "#E5F5EF", "#26755A"),
            false => ("✕ FEHLER", "#FDEDEC", "#9B403F"),
            null => (active ? "bitte bestätigen" : "offen", active ? "#FFF4DA" : "#F7FAFB", "#806323")
        };
        card.Status.Text = text;
        card.Status.Foreground = Brush(foreground);
        card.Detail.Text = detail;
        card.Card.Background = Brush(background);
        // The border takes the status colour when the card is active or emphasized, otherwise a
        // neutral grey.
        card.Card.BorderBrush = Brush(active || emphasize ? foreground : "#D6E2E9");
    }

    /// <summary>
    /// Failed automatic checks are emphasized with a coloured border. The protocol row follows the
    /// same result.
    /// </summary>
    private void PrepareAutomaticInspectionCard(string key, bool passed, string detail)
    {
        SetInspectionCardState(key, passed, detail, false, !passed);
        SetInspectionProtocolRow(key, passed ? InspectionProtocolState.Success : InspectionProtocolState.Failed, detail);
    }

    private void SetInspectionState(string title, string text, string background, string foreground)
    {
        InspectionStateBorder.Background = Brush(background);
        InspectionStateTitleText.Text = title;
        InspectionStateTitleText.Foreground = Brush(foreground);
        InspectionStateText.Text = text;
        InspectionStateText.Foreground = Brush(foreground);
    }

    private void SetDiagnosticsProcessing(bool processing)
    {
        DiagnosticsProgressBar.Visibility = processing ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Ignored when no confirmation is pending. Otherwise it logs the failure, shows the fail
    /// notice and answers the pending request with false.
    /// </summary>
    private void ManualTestFailButton_Click(object sender, RoutedEventArgs e)
    {
        if (InspectionConfirmationKey is null) return;
        AppendLog(TestLabel(InspectionConfirmationKey) + ": vom Prüfer als fehlerhaft markiert.");
        ManualTestFailBorder.Visibility = Visibility.Visible;
        InspectionConfirmationTcs?.TrySetResult(false);
    }

    /// <summary>
    /// Failed keys come back in AllInspectionCardKeys order, which is also the order shown in the
    /// failure message.
    /// </summary>
    private static List<string> GetFailedTestKeys(InspectionResult result)
        => AllInspectionCardKeys.Where(key => !result.IsCheckPassed(key)).ToList();

    /// <summary>
    /// An unknown key matches no entry, so FirstOrDefault returns a default tuple with a null Name
    /// and the key itself is shown.
    /// </summary>
    private static string TestLabel(string key)
        => InspectionProtocolDefinitions.FirstOrDefault(d => d.Key == key).Name ?? key;

    /// <summary>
    /// Records the finish time and copies the three manual results onto the cards and rows, then
    /// optionally writes and opens the PDF. If every check passed, it asks the device to leave
    /// factory mode; otherwise it offers a retry of the failed checks.
    /// </summary>
    private async Task FinalizeInspectionAsync(InspectionResult result, string port, bool createPdf)
    {
        result.FinishedAt = DateTime.Now;
        _inspectionResult = result;
        foreach (var key in new[] { "display", "sound", "touch" })
        {
            var ok = result.IsCheckPassed(key);
            PrepareAutomaticInspectionCard(key, ok, ok ? "vom Prüfer bestätigt" : "vom Prüfer als Fehler markiert");
        }

        // Set before the PDF is made. CanAdvanceToFinal still also needs the file named in
        // FinalPdfPathText to exist.
        _inspectionComplete = true;
        if (createPdf)
        {
            SetInspectionProtocolRow("pdf", InspectionProtocolState.Running, "Prüfprotokoll wird erstellt");
            // The PDF is built on the thread pool to keep the UI responsive. An exception from
            // Create leaves the pdf row in Running and propagates to the caller.
            var path = await Task.Run(() => _inspectionPdf.Create(result));
            FinalPdfPathText.Text = path;
            ReopenPdfButton.IsEnabled = true;
            PdfResultBorder.Visibility = Visibility.Visible;
            SetInspectionProtocolRow("pdf", InspectionProtocolState.Success, Path.GetFileName(path));
            AppendLog("Prüfprotokoll gespeichert: " + path);
            OpenPdf(path);
        }

        SetDiagnosticsProcessing(false);
        DiagnosticsRunningMessageText.Text = "Prüfung abgeschlossen";
        DiagnosticsRunningInstructionText.Text = string.Empty;
        var failed = GetFailedTestKeys(result);
        if (failed.Count == 0)
        {
            RetryFailedTestsButton.Visibility = Visibility.Collapsed;
            SetInspectionState("Gerät bestanden", $"{result.PassedCount} von {result.TotalCount} Prüfungen erfolgreich. Weiter mit 'Fertig'.", "#E5F5EF", "#26755A");
            try
            {
                // Leaving factory mode gets 40 seconds. A failure or timeout is only logged and
                // does not change the pass result.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
                await _diagnostics.ExitFactoryModeAsync(port, cts.Token);
                AppendLog(port + ": Factory-Prüfmodus beendet.");
            }
            catch (Exception ex)
            {
                AppendLog("Factory-Prüfmodus konnte nicht beendet werden: " + ex.Message);
            }
        }
        else
        {
            RetryFailedTestsButton.Visibility = Visibility.Visible;
            SetInspectionState("Prüfung nicht bestanden", "Fehler: " + string.Join(", ", failed.Select(TestLabel)) + ". Fehlerhafte Prüfungen können erneut geprüft werden.", "#FDEDEC", "#9B403F");
        }

        AppendLog($"Hardwareprüfung abgeschlossen: {result.PassedCount}/{result.TotalCount} bestanden.");
        UpdateProductionStatus();
        UpdateNavigation();
    }

    /// <summary>
    /// If the file cannot be opened, the error is only logged and the wizard carries on.
    /// </summary>
    private void OpenPdf(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppendLog("PDF konnte nicht geöffnet werden: " + ex.Message);
        }
    }

    /// <summary>
    /// Does nothing when the stored path is empty or the file no longer exists.
    /// </summary>
    private void ReopenPdfButton_Click(object sender, RoutedEventArgs e)
    {
        if (File.Exists(FinalPdfPathText.Text)) OpenPdf(FinalPdfPathText.Text);
    }
}
