/*
 * Drives two stages of the flashing wizard's device workflow: it shows the license and
 * first-install state reported by the device, then runs the hardware inspection over the serial
 * diagnostic service. The inspection runs one automatic firmware AUTO session first, then the
 * display, sound and touch tests in that order, and each of those needs the inspector's
 * confirmation. Every step passes the current COM port name to the next, because a USB
 * interruption can bring the device back under a different port. The shared flags `_busy`,
 * `_inspectionComplete` and `_inspectionResult` keep the start, retry and navigation controls
 * consistent while a run is in progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TORVATRA.UsbFlasher.Models;
using TORVATRA.UsbFlasher.Services;

namespace TORVATRA.UsbFlasher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Puts the license panel back into its initial waiting look before a new serial is read.
        /// The IsLoaded guard turns calls made before the window has finished loading into no-ops,
        /// so no named controls are touched at that point.
        /// </summary>
        private void ResetLicenseUi()
        {
            if (!IsLoaded)
            {
                return;
            }

            LicenseStatusBorder.Background = Brush("#FFF8E9");
            LicenseStatusIcon.Text = "…";
            LicenseStatusIcon.Foreground = Brush("#806323");
            LicenseStatusTitle.Text = "Warte auf Lizenzierung";
            LicenseStatusTitle.Foreground = Brush("#806323");
            LicenseStatusText.Text =
                "Die Seriennummer wird aus dem Gerät gelesen. Danach öffnet der Assistent automatisch die passende TECSUPPORT-Geräteseite und prüft den Status alle 10 Sekunden.";
            LicenseStatusText.Foreground = Brush("#806323");
            LicenseSerialText.Text = "wird gelesen …";
            LicenseStateText.Text = "wartet";
            LicenseStateText.Foreground = Brush("#806323");
            FirstInstallStateText.Text = "wartet";
            FirstInstallStateText.Foreground = Brush("#806323");
        }

        /// <summary>
        /// Sets only the headline panel (border, icon, title, text) to the waiting palette with a
        /// caller-supplied explanation. The serial, license and first-install detail fields are
        /// left as they are, so RenderLicenseStatus can update them separately.
        /// </summary>
        private void RenderLicenseWaiting(string text)
        {
            LicenseStatusBorder.Background = Brush("#FFF8E9");
            LicenseStatusIcon.Text = "…";
            LicenseStatusIcon.Foreground = Brush("#806323");
            LicenseStatusTitle.Text = "Lizenzierung / Erstinstallation läuft";
            LicenseStatusTitle.Foreground = Brush("#806323");
            LicenseStatusText.Text = text;
            LicenseStatusText.Foreground = Brush("#806323");
        }

        /// <summary>
        /// Maps one polled provisioning status onto the panel in three independent parts: the
        /// serial, the license/first-install detail fields, and a headline chosen by priority. It
        /// ends with UpdateProductionStatus so the overall production indicator follows every poll.
        /// </summary>
        private void RenderLicenseStatus(LicenseProvisioningStatus status)
        {
            // A blank serial in a poll does not overwrite one shown earlier. The trimmed value is
            // also stored as the current device identity for the header.
            if (!string.IsNullOrWhiteSpace(status.Serial))
            {
                LicenseSerialText.Text = status.Serial;
                _currentDeviceSerial = status.Serial.Trim();
                UpdateDeviceIdentityHeader();
            }

            if (status.LicenseValid)
            {
                LicenseStateText.Text = "✓ gültig";
                LicenseStateText.Foreground = Brush("#26755A");
            }
            else
            {
                LicenseStateText.Text = string.IsNullOrWhiteSpace(status.LicenseState) ? "wartet" : status.LicenseState;
                LicenseStateText.Foreground = Brush("#806323");
            }

            // First-install text priority: done, then ready for factory diagnostics, then
            // requested, then otherwise. Ready for diagnostics is shown in the success colour
            // because the next step is the hardware check, not more waiting.
            if (status.FirstInstallDone)
            {
                FirstInstallStateText.Text = "✓ abgeschlossen";
                FirstInstallStateText.Foreground = Brush("#26755A");
            }
            else if (status.ReadyForFactoryDiagnostics)
            {
                FirstInstallStateText.Text = "wartet auf Hardwareprüfung";
                FirstInstallStateText.Foreground = Brush("#26755A");
            }
            else if (status.FirstInstallRequested)
            {
                // ActivationMode is compared case-insensitively, so "Active" or "ACTIVE" also
                // gives the license-restart text.
                FirstInstallStateText.Text = status.ActivationMode.Equals(
                    "active",
                    StringComparison.OrdinalIgnoreCase) ? "Lizenz-Neustart läuft …" :
                    "vorbereitet …";
                FirstInstallStateText.Foreground = Brush("#806323");
            }
            else
            {
                FirstInstallStateText.Text = status.ActivationDone ? "Start wird erwartet" : "wartet auf Lizenz";
                FirstInstallStateText.Foreground = Brush("#806323");
            }

            // The headline branches are checked from most to least advanced state. Example:
            // LicenseValid and ActivationDone both true with mode "active" and neither Complete
            // nor ReadyForFactoryDiagnostics set falls to the third branch, the one about closing
            // the session and restarting into factory mode.
            if (status.Complete)
            {
                LicenseStatusBorder.Background = Brush("#E5F5EF");
                LicenseStatusIcon.Text = "✓";
                LicenseStatusIcon.Foreground = Brush("#1F9B70");
                LicenseStatusTitle.Text = "Lizenz und Erstinstallation abgeschlossen";
                LicenseStatusTitle.Foreground = Brush("#26755A");
                LicenseStatusText.Text = "Das Gerät meldet die vollständige Factory-Erstinstallation als abgeschlossen.";
                LicenseStatusText.Foreground = Brush("#26755A");
            }
            else if (status.ReadyForFactoryDiagnostics)
            {
                LicenseStatusBorder.Background = Brush("#E5F5EF");
                LicenseStatusIcon.Text = "✓";
                LicenseStatusIcon.Foreground = Brush("#1F9B70");
                LicenseStatusTitle.Text = "Lizenzierung abgeschlossen – Hardwareprüfung bereit";
                LicenseStatusTitle.Foreground = Brush("#26755A");
                LicenseStatusText.Text = "Der lizenzierte Neustart ist abgeschlossen. " +
                    "Der ESP wartet im Factory-Modus auf READY → AUTO; der Assistent startet die Hardwareprüfung jetzt automatisch.";
                LicenseStatusText.Foreground = Brush("#26755A");
            }
            else if (status.LicenseValid && status.ActivationDone &&
                     status.ActivationMode.Equals("active", StringComparison.OrdinalIgnoreCase))
            {
                RenderLicenseWaiting(
                    "Lizenz ist gültig. Die Aktivierung ist gespeichert; der ESP schließt die einmalige TECSUPPORT-Sitzung " +
                    "und startet anschließend in den Factory-Hardwareprüfmodus neu.");
            }
            else if (status.LicenseValid && status.ActivationDone)
            {
                RenderLicenseWaiting(
                    "Lizenz ist gültig und die Aktivierung abgeschlossen. Warte auf den eindeutigen Factory-Wartezustand nach dem Neustart.");
            }
            else if (status.LicenseValid)
            {
                RenderLicenseWaiting(
                    "Lizenz ist gültig. Das Gerät übernimmt die Aktivierung und startet anschließend neu.");
            }
            else
            {
                RenderLicenseWaiting(
                    "Bitte die Gerätelizenz auf der geöffneten TECSUPPORT-Geräteseite zuweisen. " +
                    "Der Assistent prüft Lizenz, Aktivierung und Erstinstallation automatisch alle 10 Sekunden.");
            }

            UpdateProductionStatus();
        }

        /// <summary>
        /// The start button needs both an idle window and a non-blank inspector name. This handler
        /// only re-evaluates that rule as the name changes.
        /// </summary>
        private void InspectorNameBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            StartInspectionButton.IsEnabled = !_busy && !string.IsNullOrWhiteSpace(InspectorNameBox.Text);
        }

        /// <summary>
        /// Runs a full inspection. Because this is an async void event handler, every exception is
        /// caught here, and the finally block always returns the window to an idle, navigable
        /// state.
        /// </summary>
        private async void StartInspectionButton_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a second click while a flash or inspection is running, since both
            // share the same serial port.
            if (_busy) return;
            HideTechnicalLogPanel();
            string inspector = InspectorNameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(inspector))
            {
                ShowFriendlyMessage("Prüfer fehlt", "Bitte den Namen der Person eintragen, die die Prüfung durchführt.");
                InspectorNameBox.Focus();
                return;
            }

            // Clears the previous outcome and any pending card confirmation before the run, so
            // leftovers from an earlier inspection cannot complete this one.
            _busy = true;
            _inspectionComplete = false;
            _inspectionResult = null;
            StartInspectionButton.IsEnabled = false;
            RetryFailedTestsButton.Visibility = Visibility.Collapsed;
            NextButton.IsEnabled = false;
            PdfResultBorder.Visibility = Visibility.Collapsed;
            ManualTestFailBorder.Visibility = Visibility.Collapsed;
            InspectionConfirmationKey = null;
            InspectionConfirmationTcs = null;
            ResetInspectionProtocolUi();
            SetInspectionState(
                "Prüfung läuft",
                "System und Sensoren werden automatisch geprüft. Danach bestätigt der Prüfer Display, Touch und Sound.",
                "#FFF4DA",
                "#806323");

            // Display, sound and touch cards show "wartet" because they only start after the
            // automatic stage. All other cards show that they are being checked now.
            foreach (string key in AllInspectionCardKeys)
            {
                SetInspectionCardState(key, null,
                    key == "display" || key == "sound" || key == "touch" ?
                    "wartet" : "wird geprüft …", false, false);
            }

            SetInspectionProtocolRow("factory", InspectionProtocolState.Running, "USB/COM-Anschluss wird gesucht");
            UpdateProductionStatus();

            try
            {
                // A single 8-minute budget covers the automatic session, the USB recovery waits
                // and the time the inspector takes to confirm all three manual tests. When it
                // expires, the cancellation surfaces in the generic catch below.
                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(8));
                var startedAt = DateTime.Now;
                // The returned port can differ from the selected one if recovery happened. It is
                // threaded through each manual test so each one talks to the port the device is
                // currently on.
                var (snapshot, currentPort) = await RunAutomaticWithRecoveryAsync(cts.Token);
                var result = new InspectionResult { InspectorName = inspector, StartedAt = startedAt };
                ApplyAutomaticSnapshot(result, snapshot);
                SetInspectionState(
                    "Automatische Prüfung abgeschlossen",
                    "System und Sensoren sind ausgewertet. Jetzt folgen Display, Touch und Sound mit Bestätigung durch den Prüfer.",
                    "#E5F5EF",
                    "#26755A");

                // Each manual test writes its verdict through the lambda into the matching
                // property of this run's result, and returns the possibly updated port.
                currentPort = await RunManualTestWithRecoveryAsync(
                    currentPort, "display", _diagnostics.TriggerVisualTestAsync, "Display prüfen",
                    "Testbild kontrollieren. Wenn Farben und Flächen vollständig und sauber sind, die Karte DISPLAY anklicken.",
                    cts.Token, value => result.DisplayOk = value);

                currentPort = await RunManualTestWithRecoveryAsync(
                    currentPort, "sound", _diagnostics.TriggerSoundTestAsync, "Lautsprecher prüfen",
                    "Testton anhören. Wenn er deutlich und ohne Störung hörbar ist, die Karte SOUND anklicken.",
                    cts.Token, value => result.SoundOk = value);

                currentPort = await RunManualTestWithRecoveryAsync(
                    currentPort, "touch", _diagnostics.TriggerTouchTestAsync, "Touch prüfen",
                    "Touch-Test am Gerät durchführen. Wenn der Touchscreen korrekt reagiert, die Karte TOUCH anklicken.",
                    cts.Token, value => result.TouchOk = value);

                await FinalizeInspectionAsync(result, currentPort, true);
            }
            catch (NotSupportedException ex)
            {
                FailRunningInspectionProtocol("Prüfmodus nicht verfügbar");
                SetInspectionState("Factory-Prüfmodus nicht erreichbar", ex.Message, "#FDEDEC", "#9B403F");
                AppendLog("Factory-Diagnose nicht verfügbar: " + ex.Message);
                CaptureErrorReport(ex, "Hardwareprüfung", SelectedRelease?.Version, SelectedPort?.Port);
                await OfferErrorReportAsync();
            }
            catch (Exception ex)
            {
                FailRunningInspectionProtocol("Prüfung abgebrochen");
                SetInspectionState("Prüfung konnte nicht abgeschlossen werden", FriendlyDiagnosticError(ex), "#FDEDEC", "#9B403F");
                AppendLog("Diagnosefehler: " + ex);
                CaptureErrorReport(ex, "Hardwareprüfung", SelectedRelease?.Version, SelectedPort?.Port);
                await OfferErrorReportAsync();
            }
            finally
            {
                // Clears the pending confirmation state on every exit path, whether the run
                // succeeded, failed or timed out.
                InspectionConfirmationKey = null;
                InspectionConfirmationTcs = null;
                ManualTestFailBorder.Visibility = Visibility.Collapsed;
                _busy = false;
                // Re-enabled from the name alone, because `_busy` has just been reset.
                StartInspectionButton.IsEnabled = !string.IsNullOrWhiteSpace(InspectorNameBox.Text);
                UpdateProductionStatus();
                UpdateNavigation();
            }
        }

        /// <summary>
        /// Repeats only the tests that failed in the last stored result, reusing that same result
        /// object so passed tests keep their values. With nothing failed it just hides the button.
        /// </summary>
        private async void RetryFailedTestsButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || _inspectionResult == null) return;
            var failed = GetFailedTestKeys(_inspectionResult);
            if (failed.Count == 0)
            {
                RetryFailedTestsButton.Visibility = Visibility.Collapsed;
                return;
            }

            _busy = true;
            _inspectionComplete = false;
            RetryFailedTestsButton.IsEnabled = false;
            NextButton.IsEnabled = false;
            SetInspectionState(
                "Fehler werden erneut geprüft",
                string.Join(", ", failed.Select(TestLabel)),
                "#FFF8E9",
                "#806323");
            AppendLog("Erneute Prüfung gestartet: " + string.Join(", ", failed.Select(TestLabel)));
            UpdateProductionStatus();

            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(8));
                // Starts from the selected port. An automatic rerun below may replace it with the
                // recovered port.
                string currentPort = SelectedPort?.Port ?? string.Empty;
                // These seven cards all come from the one firmware AUTO session, so a failure in
                // any of them reruns the whole session and marks all seven as running again.
                HashSet<string> automaticKeys = new(StringComparer.Ordinal)
                {
                    "chip", "memory", "wifi", "ble", "co2", "temperature", "humidity"
                };

                if (failed.Any(automaticKeys.Contains))
                {
                    foreach (string key in automaticKeys)
                    {
                        SetInspectionProtocolRow(
                            key,
                            InspectionProtocolState.Running,
                            "erneute Firmware-AUTO-Prüfung");
                    }

                    var retryResult = await RunAutomaticWithRecoveryAsync(cts.Token);
                    currentPort = retryResult.Port;
                    ApplyAutomaticSnapshot(_inspectionResult, retryResult.Snapshot);
                }

                // The failed list is recomputed after the automatic rerun so that the manual
                // checks below are chosen from the current result.
                failed = GetFailedTestKeys(_inspectionResult);
                if (failed.Contains("display"))
                {
                    currentPort = await RunManualTestWithRecoveryAsync(
                        currentPort,
                        "display",
                        _diagnostics.TriggerVisualTestAsync,
                        "Display erneut prüfen",
                        "Testbild erneut kontrollieren und die Karte DISPLAY anklicken, wenn alles korrekt ist.",
                        cts.Token,
                        value => _inspectionResult.DisplayOk = value);
                }
                if (failed.Contains("sound"))
                {
                    currentPort = await RunManualTestWithRecoveryAsync(
                        currentPort,
                        "sound",
                        _diagnostics.TriggerSoundTestAsync,
                        "Sound erneut prüfen",
                        "Testton erneut anhören und die Karte SOUND anklicken, wenn er sauber hörbar ist.",
                        cts.Token,
                        value => _inspectionResult.SoundOk = value);
                }
                if (failed.Contains("touch"))
                {
                    currentPort = await RunManualTestWithRecoveryAsync(
                        currentPort,
                        "touch",
                        _diagnostics.TriggerTouchTestAsync,
                        "Touch erneut prüfen",
                        "Touch-Test erneut durchführen und die Karte TOUCH anklicken, wenn alles korrekt reagiert.",
                        cts.Token,
                        value => _inspectionResult.TouchOk = value);
                }

                // Finalizes with the same result object, so a retry after a retry keeps building
                // on it.
                await FinalizeInspectionAsync(_inspectionResult, currentPort, true);
            }
            catch (Exception ex)
            {
                FailRunningInspectionProtocol("Wiederholungsprüfung abgebrochen");
                SetInspectionState("Wiederholungsprüfung fehlgeschlagen", FriendlyDiagnosticError(ex), "#FDEDEC", "#9B403F");
                AppendLog("Wiederholungsprüfung fehlgeschlagen: " + ex);
                CaptureErrorReport(ex, "Hardwareprüfung / Wiederholung", SelectedRelease?.Version, SelectedPort?.Port);
            }
            finally
            {
                // The retry button is re-enabled on every exit. Its visibility is left to whatever
                // the finalize or failure path set.
                _busy = false;
                RetryFailedTestsButton.IsEnabled = true;
                UpdateProductionStatus();
                UpdateNavigation();
            }
        }

        /// <summary>
        /// Performs one prepared AUTO session on a single COM connection and returns the snapshot
        /// together with the port used. A transient USB failure gets exactly one recovery attempt.
        /// If the second attempt fails, or any other exception occurs, the exception propagates to
        /// the caller.
        /// </summary>
        private async Task<(FactoryDiagnosticSnapshot Snapshot, string Port)> RunAutomaticWithRecoveryAsync(CancellationToken cancellationToken)
        {
            // The short delay and port refresh run before reading SelectedPort, so the list
            // reflects the device as currently enumerated.
            await Task.Delay(250, cancellationToken);
            await RefreshPortsAsync();
            string port = SelectedPort?.Port ?? string.Empty;
            if (string.IsNullOrWhiteSpace(port))
            {
                // With no selected port, waits up to 15 s for a suitable device to appear rather
                // than failing at once.
                port = await WaitForDiagnosticPortRecoveryAsync(string.Empty, cancellationToken, 15);
            }

            SetInspectionProtocolRow("factory", InspectionProtocolState.Running, port + " · Factory-Prüfdienst wird angesprochen");
            MarkAutomaticInspectionProtocolRunning();
            try
            {
                AppendLog(port + ": Hardwareprüfung verbindet mit 115200 Baud. Eine einzige AUTO-Sitzung wird gestartet und bis zum finalen JSON auf derselben COM-Verbindung gehalten.");
                // Prepare must come before Run on the same port: prepare brings the factory
                // service to its ready state, and run sends AUTO once and waits for the final
                // JSON.
                await _diagnostics.PrepareAutomaticAsync(port, cancellationToken);
                AppendLog(port + ": Factory-Dienst bereit · AUTO einmalig gesendet · warte auf finales FACTORY JSON.");
                var snapshot = await _diagnostics.RunAutomaticAsync(port, cancellationToken);
                SetInspectionProtocolRow(
                    "factory",
                    InspectionProtocolState.Success,
                    $"Protokoll v{snapshot.Protocol} · {ValueOrDash(snapshot.Serial)}");
                return (snapshot, port);
            }
            catch (Exception ex) when (IsTransientDiagnosticException(ex))
            {
                // The half-prepared session is discarded before reconnecting so that the second
                // Prepare starts from scratch on the recovered port.
                _diagnostics.CancelPreparedAutomaticSession();
                AppendLog("Diagnose-USB-Verbindung unterbrochen. 15 Sekunden Wiederherstellung: " + ex.Message);
                SetInspectionProtocolRow("factory", InspectionProtocolState.Running, "USB-Verbindung unterbrochen · Wiederherstellung läuft");
                port = await WaitForDiagnosticPortRecoveryAsync(port, cancellationToken, 15);
                AppendLog("Diagnose-USB-Verbindung wiederhergestellt auf " + port + ". Die eine AUTO-Sitzung wird kontrolliert erneut angefordert.");
                await _diagnostics.PrepareAutomaticAsync(port, cancellationToken);
                AppendLog(port + ": READY nach Wiederherstellung empfangen · AUTO einmalig gesendet.");
                var snapshot = await _diagnostics.RunAutomaticAsync(port, cancellationToken);
                SetInspectionProtocolRow("factory", InspectionProtocolState.Success, $"wiederhergestellt · Protokoll v{snapshot.Protocol}");
                return (snapshot, port);
            }
        }

        /// <summary>
        /// Triggers one manual device test, then waits for the inspector's verdict on that card.
        /// The verdict goes to the caller through `assign`. A transient failure of the trigger
        /// leads to one reconnect and one more trigger. The confirmation wait itself is outside the
        /// recovery try. The returned port is the one the trigger finally used.
        /// </summary>
        private async Task<string> RunManualTestWithRecoveryAsync(
            string port,
            string key,
            Func<string, CancellationToken, Task> trigger,
            string title,
            string instruction,
            CancellationToken cancellationToken,
            Action<bool> assign)
        {
            SetInspectionProtocolRow(key, InspectionProtocolState.Running, "Test wird am Gerät gestartet");
            try
            {
                await trigger(port, cancellationToken);
            }
            catch (Exception ex) when (IsTransientDiagnosticException(ex))
            {
                AppendLog(TestLabel(key) + ": USB kurz unterbrochen. Warte auf Wiederverbindung.");
                SetInspectionProtocolRow(key, InspectionProtocolState.Running, "USB unterbrochen · Wiederverbindung läuft");
                port = await WaitForDiagnosticPortRecoveryAsync(port, cancellationToken, 15);
                await trigger(port, cancellationToken);
            }

            bool ok = await RequestInspectionConfirmationAsync(key, title, instruction, cancellationToken);
            assign(ok);
            return port;
        }

        /// <summary>
        /// Polls the port list once per second until a candidate is found or `seconds` have passed,
        /// then throws IOException. Cancellation of the token ends the wait with
        /// OperationCanceledException instead.
        /// </summary>
        private async Task<string> WaitForDiagnosticPortRecoveryAsync(
            string preferredPort,
            CancellationToken cancellationToken,
            int seconds)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await RefreshPortsAsync();

                // Candidate order: the preferred port name (case-insensitive), then the only
                // Espressif device, then the only USB-serial adapter, then the only port of any
                // kind, and finally the port already selected in the UI. Example: two Espressif
                // boards and one adapter means the adapter is picked.
                SerialDevice? candidate = string.IsNullOrWhiteSpace(preferredPort) ? null :
                    _ports.FirstOrDefault(p => p.Port.Equals(preferredPort, StringComparison.OrdinalIgnoreCase));
                if (candidate is null)
                {
                    var espressif = _ports.Where(p => p.IsEspressifDevice)
                        .OrderByDescending(p => p.AutoSelectPriority).ToList();
                    // The adapter check is reached whenever the Espressif count is not exactly
                    // one, whether that is zero or several.
                    if (espressif.Count == 1)
                    {
                        candidate = espressif[0];
                    }
                    else
                    {
                        var adapters = _ports.Where(p => p.IsUsbSerialAdapter)
                            .OrderByDescending(p => p.AutoSelectPriority).ToList();
                        if (adapters.Count == 1)
                        {
                            candidate = adapters[0];
                        }
                    }
                }
                if (candidate is null && _ports.Count == 1)
                {
                    candidate = _ports[0];
                }

                if (candidate is null)
                {
                    string selectedPortName = SelectedPort?.Port ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(selectedPortName))
                    {
                        candidate = _ports.FirstOrDefault(
                            p => p.Port.Equals(selectedPortName, StringComparison.OrdinalIgnoreCase));
                    }
                }

                if (candidate is not null)
                {
                    // The match is looked up by name so the combo box selects the same entry that
                    // is returned. A missing index leaves the combo box selection unchanged.
                    int selectedIndex = _ports.FindIndex(p => p.Port.Equals(candidate.Port, StringComparison.OrdinalIgnoreCase));
                    if (selectedIndex >= 0)
                    {
                        PortComboBox.SelectedIndex = selectedIndex;
                    }
                    UpdateDeviceIdentityHeader();
                    return candidate.Port;
                }

                // Shows the remaining whole seconds rounded up and never below zero. Example: 14.2
                // s left is shown as "noch 15 s".
                InspectionLiveSummaryText.Text = $"USB-Wiederverbindung · noch {Math.Max(0, (int)Math.Ceiling((deadline - DateTime.UtcNow).TotalSeconds))} s";
                await Task.Delay(1000, cancellationToken);
            }

            throw new IOException("USB/COM-Verbindung wurde innerhalb von 15 Sekunden nicht wiederhergestellt.");
        }


        /// <summary>
        /// Picks out the failures treated as a possibly short USB drop (I/O, timeout, access
        /// denied, Win32). These trigger the reconnect paths. All other exceptions end the step
        /// directly.
        /// </summary>
        private static bool IsTransientDiagnosticException(Exception ex)
        {
            return ex is IOException || ex is TimeoutException || ex is UnauthorizedAccessException || ex is System.ComponentModel.Win32Exception;
        }

        /// <summary>
        /// Copies one AUTO snapshot into the result and the cards. Sensor verdicts are computed
        /// here from fixed inclusive ranges, while chip, memory and WiFi verdicts are taken from
        /// the firmware's own flags.
        /// </summary>
        private void ApplyAutomaticSnapshot(InspectionResult result, FactoryDiagnosticSnapshot snapshot)
        {
            result.Snapshot = snapshot;
            // Inclusive limits: CO2 250–10000 ppm, temperature −20–70 °C, humidity 0–100 %.
            // Example: 400 ppm passes, while 200 ppm or 10001 ppm fail.
            result.Co2Ok = snapshot.Co2Ppm is >= 250 and <= 10000;
            result.TemperatureOk = snapshot.TemperatureC is >= -20 and <= 70;
            result.HumidityOk = snapshot.HumidityRh is >= 0 and <= 100;
            // The device identity fields are replaced by the snapshot's trimmed values, falling
            // back to empty strings, and the header is refreshed from them.
            _currentDeviceSerial = snapshot.Serial?.Trim() ?? string.Empty;
            _currentDeviceChipUid = snapshot.ChipUid?.Trim() ?? string.Empty;
            _currentDeviceFirmware = snapshot.Firmware?.Trim() ?? string.Empty;
            UpdateDeviceIdentityHeader();

            // When the firmware does not report ChipOk, any snapshot with protocol version 1 or
            // later counts as a passing chip check.
            PrepareAutomaticInspectionCard(
                "chip",
                snapshot.ChipOk ?? snapshot.Protocol >= 1,
                ValueOrDash(snapshot.Chip) + " · UID " + ValueOrDash(snapshot.ChipUid));
            PrepareAutomaticInspectionCard("memory", snapshot.MemoryOk, FormatMemoryDetail(snapshot));
            PrepareAutomaticInspectionCard("wifi", snapshot.WifiOk, $"{snapshot.WifiNetworks} Netze gefunden · {(snapshot.WifiOk ? "Scan OK" : "Scan FEHLER")}");
            // The BLE text depends on the protocol version. Version 4 or later, or a skipped BLE
            // test, means "not checked". Versions below 3 report the scan count. Version 3 reports
            // the controller state. Example: protocol 3, BlePassed true, 0 devices and no
            // completed scan gives "BLE-Controller OK · 0 Geräte in Umgebung · kein Fehler ·
            // Controller-Nachweis".
            string bleDetail = snapshot.Protocol >= 4 || snapshot.BleSkipped ?
                "BLE nicht geprüft · Werksprüfung deaktiviert · automatisch freigegeben" :
                snapshot.Protocol < 3 ?
                    $"{snapshot.BleDevices} Geräte gefunden · {(snapshot.BlePassed ? "BLE OK" : "BLE FEHLER")}" :
                    !snapshot.BlePassed ?
                        "BLE-Controller FEHLER" :
                        $"BLE-Controller OK · {snapshot.BleDevices} Geräte in Umgebung" +
                        (snapshot.BleDevices == 0 ? " · kein Fehler" : string.Empty) +
                        (snapshot.BleScanCompleted ? " · Scan abgeschlossen" : " · Controller-Nachweis");
            // The BLE card is always marked as passed. Only its detail text changes with the
            // snapshot.
            PrepareAutomaticInspectionCard("ble", true, bleDetail);
            PrepareAutomaticInspectionCard("co2", result.Co2Ok, FormatOptional(snapshot.Co2Ppm, "0", "ppm"));
            PrepareAutomaticInspectionCard("temperature", result.TemperatureOk, FormatOptional(snapshot.TemperatureC, "0.0", "°C"));
            PrepareAutomaticInspectionCard("humidity", result.HumidityOk, FormatOptional(snapshot.HumidityRh, "0.0", "%"));
            UpdateProductionStatus();
        }
    }
}
