/*
 * Provides two flows of the main window. The first is a secure-erase service page: a COM port must
 * be probed as an ESP32-S3, then two confirmation checkboxes must be ticked in order before a full
 * flash erase can start. The second is the installation step: it probes the device, downloads the
 * selected release into a local cache, optionally runs an SD Wi-Fi preparation, writes the
 * firmware and moves on to the licence step. _secureEraseVerifiedPort ties the erase gate to the
 * port that was actually probed. _secureEraseBusy and _busy block re-entry while work runs.
 * _operationCts lives only for one installation and is what the double-confirmed abort cancels.
 * ResetForNextDeviceAsync clears all per-device state and can carry the Wi-Fi settings over to the
 * next device.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TORVATRA.UsbFlasher.Models;

namespace TORVATRA.UsbFlasher;

public partial class MainWindow
{
    /// <summary>
    /// Any change of the selected port drops the earlier verification and both confirmations,
    /// because UpdateSecureEraseControls compares the selected port against
    /// _secureEraseVerifiedPort; a newly chosen port therefore always needs a fresh probe.
    /// </summary>
    private void SecureErasePortComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        _secureEraseVerifiedPort = string.Empty;
        SecureEraseProbeTitleText.Text = "Noch nicht geprüft";
        SecureEraseProbeTitleText.Foreground = Brush("#7B909D");
        SecureEraseProbeDetailText.Text = "Der Flasher prüft den Chip direkt über den ROM-Bootloader. Das TORVATRA-System selbst muss nicht starten.";
        SecureEraseProgressBar.Value = 0;
        SecureEraseConfirmDeviceCheckBox.IsChecked = false;
        SecureEraseConfirmEraseCheckBox.IsChecked = false;
        UpdateSecureEraseControls();
    }

    private async void SecureEraseProbeButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicks while a probe or erase runs, or with no port selected, are ignored even if the
        // button state were stale.
        if (_secureEraseBusy || SelectedSecureErasePort is null)
        {
            return;
        }

        // The port string is captured once, so the port recorded as verified on success is exactly
        // the one that was probed.
        var port = SelectedSecureErasePort.Port;
        SetSecureEraseBusy(true);
        try
        {
            SecureEraseProbeTitleText.Text = $"{port} wird geprüft …";
            SecureEraseProbeDetailText.Text = "Direkte Verbindung zum ESP32-S3-ROM-Bootloader; Display/Touch werden nicht verwendet.";
            SecureEraseStatusTitleText.Text = "ESP32-S3-Prüfung läuft";
            SecureEraseStatusText.Text = "Der Flasher versetzt den Chip über USB selbstständig in den Bootloader. Das Gerät kann dabei kurz neu starten.";

            // A probe that has not finished within 30 seconds is cancelled through this token.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // ConfigureAwait(true) resumes on the UI thread, which the control updates below
            // require.
            var detail = await _flasher.ProbeAsync(port, AppendLogThreadSafe, cts.Token).ConfigureAwait(true);
            // Only a successful probe records the port; this string is what later enables the
            // confirmation checkboxes.
            _secureEraseVerifiedPort = port;
            SecureEraseProbeTitleText.Text = $"✓ {port} · ESP32-S3 bestätigt";
            SecureEraseProbeTitleText.Foreground = Brush("#1F9B70");
            SecureEraseProbeDetailText.Text = detail;
            SecureEraseStatusTitleText.Text = "Gerät eindeutig geprüft";
            SecureEraseStatusText.Text = "Jetzt beide Sicherheitsbestätigungen aktivieren. Erst danach wird die vollständige Löschung freigegeben.";
        }
        catch (Exception ex)
        {
            // Any probe failure clears the verification, even for a port that had been verified
            // before, so nothing can be erased on it.
            _secureEraseVerifiedPort = string.Empty;
            SecureEraseProbeTitleText.Text = $"✕ {port} ist nicht als ESP32-S3 bestätigt";
            SecureEraseProbeTitleText.Foreground = Brush("#C75655");
            SecureEraseProbeDetailText.Text = ex.Message;
            SecureEraseStatusTitleText.Text = "Gerät nicht freigegeben";
            SecureEraseStatusText.Text = "Es wird nichts gelöscht. Bitte den richtigen COM-Port auswählen oder die USB-Verbindung prüfen.";
            AppendLog("Secure Erase Probe: " + ex.Message);
        }
        finally
        {
            // Runs after success and failure alike, so the page is never left locked in the busy
            // state.
            SetSecureEraseBusy(false);
            UpdateSecureEraseControls();
        }
    }

    /// <summary>
    /// Both confirmation checkboxes route here, so every tick or untick re-evaluates the chained
    /// enabling of the second checkbox and the start button.
    /// </summary>
    private void SecureEraseConfirmationChanged(object sender, RoutedEventArgs e)
    {
        UpdateSecureEraseControls();
    }

    private async void SecureEraseStartButton_Click(object sender, RoutedEventArgs e)
    {
        // The full gate is re-checked here instead of trusting the button state: not busy, a port
        // selected, equal ignoring case to the verified port, and both boxes ticked. Verified
        // "COM5" with selected "com5" passes; selected "COM6" returns without erasing.
        if (_secureEraseBusy
            || SelectedSecureErasePort is null
            || string.IsNullOrWhiteSpace(_secureEraseVerifiedPort)
            || !SelectedSecureErasePort.Port.Equals(_secureEraseVerifiedPort, StringComparison.OrdinalIgnoreCase)
            || SecureEraseConfirmDeviceCheckBox.IsChecked != true
            || SecureEraseConfirmEraseCheckBox.IsChecked != true)
        {
            return;
        }

        var port = _secureEraseVerifiedPort;
        SetSecureEraseBusy(true);
        // A new cancellation source is created for each erase; it is disposed and set to null in
        // finally, so it exists only while the erase runs.
        _secureEraseCts = new CancellationTokenSource();
        try
        {
            SecureEraseProgressBar.Value = 0;
            SecureEraseStatusTitleText.Text = "Löschung startet";
            SecureEraseStatusText.Text = "Der Windows-Flasher löscht den ESP32-S3 direkt über den ROM-Bootloader. USB nicht trennen.";
            // Progress<T> created on the UI thread posts each report back to it, so the callback
            // may set controls directly. Percent is clamped, so 104 shows as 100 and -3 as 0, and
            // a null Detail clears the text.
            var progress = new Progress<OperationProgress>(p =>
            {
                SecureEraseProgressBar.Value = Math.Clamp(p.Percent, 0, 100);
                SecureEraseStatusTitleText.Text = p.Stage;
                SecureEraseStatusText.Text = p.Detail ?? string.Empty;
            });

            // The verified port captured above is passed, not a fresh read of the selection.
            await _flasher.EraseAllFlashAsync(port, AppendLogThreadSafe, progress, _secureEraseCts.Token).ConfigureAwait(true);

            // After a successful erase the verification and both checkboxes are cleared, so a
            // second erase needs a new probe and both confirmations again.
            _secureEraseVerifiedPort = string.Empty;
            SecureEraseProbeTitleText.Text = $"✓ {port} · Flash gelöscht";
            SecureEraseProbeTitleText.Foreground = Brush("#1F9B70");
            SecureEraseProbeDetailText.Text = "Der gesamte externe 16-MB-Flash wurde gegen den leeren 0xFF-Zustand verifiziert.";
            SecureEraseStatusTitleText.Text = "ESP32 vollständig gelöscht";
            SecureEraseStatusText.Text = "Keine TORVATRA-Firmware ist mehr bootfähig vorhanden. Unveränderliche eFuses/MAC bleiben hardwarebedingt erhalten.";
            SecureEraseConfirmDeviceCheckBox.IsChecked = false;
            SecureEraseConfirmEraseCheckBox.IsChecked = false;
        }
        catch (OperationCanceledException)
        {
            // On cancellation the verified port is kept, so UpdateSecureEraseControls leaves the
            // confirmations available for a retry.
            SecureEraseStatusTitleText.Text = "Löschung unterbrochen";
            SecureEraseStatusText.Text = "Der Flash-Zustand ist nicht verifiziert. Gerät vor Entsorgung erneut vollständig löschen.";
        }
        catch (Exception ex)
        {
            // Other failures also keep the verified port. Only the message is shown to the user,
            // while the full exception, including its stack, goes to the log.
            SecureEraseStatusTitleText.Text = "Löschung nicht abgeschlossen";
            SecureEraseStatusText.Text = "Die vollständige Löschung konnte nicht verifiziert werden. Das Gerät darf noch nicht als sicher gelöscht betrachtet werden. " + ex.Message;
            AppendLog("Secure Erase: " + ex);
        }
        finally
        {
            // The source is disposed and cleared before the busy state is lifted and the controls
            // are re-evaluated.
            _secureEraseCts?.Dispose();
            _secureEraseCts = null;
            SetSecureEraseBusy(false);
            UpdateSecureEraseControls();
        }
    }

    /// <summary>
    /// The flag is set first because UpdateSecureEraseControls reads it; port list, refresh, menu
    /// and back are disabled so the port cannot change and the page cannot be left mid-operation.
    /// </summary>
    private void SetSecureEraseBusy(bool busy)
    {
        _secureEraseBusy = busy;
        SecureErasePortComboBox.IsEnabled = !busy;
        SecureEraseRefreshButton.IsEnabled = !busy;
        SecureEraseProbeButton.IsEnabled = !busy && SelectedSecureErasePort is not null;
        SecureEraseMenuButton.IsEnabled = !busy;
        BackButton.IsEnabled = !busy;
        UpdateSecureEraseControls();
    }

    private void UpdateSecureEraseControls()
    {
        // Returns early until the window has loaded, so handlers raised during initialization do
        // not touch the gating controls.
        if (!IsLoaded)
        {
            return;
        }

        // portMatch is true only when not busy and the selected port equals the verified port
        // ignoring case; everything below depends on it.
        var portMatch = !_secureEraseBusy
            && SelectedSecureErasePort is not null
            && !string.IsNullOrWhiteSpace(_secureEraseVerifiedPort)
            && SelectedSecureErasePort.Port.Equals(_secureEraseVerifiedPort, StringComparison.OrdinalIgnoreCase);
        SecureEraseProbeButton.IsEnabled = !_secureEraseBusy && SelectedSecureErasePort is not null;
        SecureEraseConfirmDeviceCheckBox.IsEnabled = portMatch;
        // Unticking on a mismatch means a confirmation can never stay ticked for a port other than
        // the verified one.
        if (!portMatch)
        {
            SecureEraseConfirmDeviceCheckBox.IsChecked = false;
        }

        // The second box is enabled only after the first is ticked. Trace: port matches and the
        // device box is ticked, so the erase box is enabled. Unticking the device box disables and
        // clears the erase box, which disables start.
        SecureEraseConfirmEraseCheckBox.IsEnabled = portMatch && SecureEraseConfirmDeviceCheckBox.IsChecked == true;
        if (!SecureEraseConfirmEraseCheckBox.IsEnabled)
        {
            SecureEraseConfirmEraseCheckBox.IsChecked = false;
        }

        SecureEraseStartButton.IsEnabled = portMatch
            && SecureEraseConfirmDeviceCheckBox.IsChecked == true
            && SecureEraseConfirmEraseCheckBox.IsChecked == true;
    }

    /// <summary>
    /// Leaving is refused while a probe or erase runs. Otherwise the normal wizard chrome is
    /// restored and the current step reapplied, and the port timer restarts only on step 1.
    /// </summary>
    private void ExitSecureErasePage()
    {
        if (_secureEraseBusy)
        {
            return;
        }

        // Cleared before the licence restart below, because RestartLicenseMonitorAfterServiceAsync
        // starts nothing while _serviceEraseMode is true.
        _serviceEraseMode = false;
        SecureErasePanel.Visibility = Visibility.Collapsed;
        TechnicalDetailsButton.Visibility = Visibility.Visible;
        RestartButton.Visibility = Visibility.Visible;
        BackButton.Content = "Zurück";
        SetStep(_step);
        if (_step == 1)
        {
            _portTimer.Start();
        }

        // If the service page was opened while the licence step was still pending,
        // the licence monitor is started again once the service page has closed.
        if (_step == 5 && !_licenseComplete)
        {
            // The task is discarded; the method re-checks its own conditions after waiting.
            _ = RestartLicenseMonitorAfterServiceAsync();
        }
    }

    /// <summary>
    /// Waits up to 50 × 100 ms = 5 s for a still-running licence monitor to stop. It then re-checks
    /// step, mode and flags, since they may have changed meanwhile; if the monitor is still running
    /// after 5 s, nothing is started.
    /// </summary>
    private async Task RestartLicenseMonitorAfterServiceAsync()
    {
        for (var i = 0; i < 50 && _licenseMonitorRunning; i++)
        {
            await Task.Delay(100).ConfigureAwait(true);
        }

        if (_step == 5 && !_serviceEraseMode && !_licenseComplete && !_licenseMonitorRunning)
        {
            await StartLicenseStepAsync().ConfigureAwait(true);
        }
    }

    private void AbortInstallationButton_Click(object sender, RoutedEventArgs e)
    {
        // Acts only while an installation runs on step 4 with a live source that is not yet
        // cancelled; clicks after the cancel do nothing.
        if (!_busy || _step != 4 || _operationCts is null || _operationCts.IsCancellationRequested)
        {
            return;
        }

        // Both dialogs default to No, so pressing Enter declines the abort.
        var firstAnswer = System.Windows.MessageBox.Show(
            this,
            "Die laufende Installation wirklich abbrechen?\r\n\r\nDer Flash-Vorgang wird kontrolliert gestoppt. Das Gerät kann danach eine unvollständige Firmware enthalten und muss vor der normalen Verwendung erneut vollständig installiert werden.\r\n\r\nUSB-Kabel während des Abbruchs angeschlossen lassen.",
            "Installation abbrechen?",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (firstAnswer != MessageBoxResult.Yes)
        {
            AppendLog("Installationsabbruch: erste Bestätigung verworfen.");
            return;
        }

        var secondAnswer = System.Windows.MessageBox.Show(
            this,
            "ABBRUCH ENDGÜLTIG BESTÄTIGEN\r\n\r\nSoll die Installation jetzt wirklich gestoppt werden?\r\nBitte das USB-Kabel erst trennen, wenn der Assistent 'Installation gestoppt' anzeigt.",
            "Abbruch endgültig bestätigen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Stop,
            MessageBoxResult.No);
        if (secondAnswer != MessageBoxResult.Yes)
        {
            AppendLog("Installationsabbruch: zweite Bestätigung verworfen. Installation läuft weiter.");
            return;
        }

        // Während der Dialoge kann die Installation schon geendet haben.
        if (!_busy || _step != 4 || _operationCts is null)
        {
            AppendLog("Installationsabbruch: Installation war bereits beendet.");
            return;
        }

        // The controls are updated and the button disabled before Cancel, so the user sees the
        // stopping state and cannot trigger a second cancel; the installation's
        // OperationCanceledException handler then shows the final stop.
        AppendLog("Installationsabbruch vom Benutzer doppelt bestätigt. Cancellation wird ausgelöst.");
        AbortInstallationButton.IsEnabled = false;
        AbortInstallationButton.Content = "Abbruch läuft …";
        InstallStageText.Text = "Installation wird abgebrochen";
        InstallDetailText.Text = "Bitte USB-Kabel angeschlossen lassen, bis der Vorgang vollständig gestoppt wurde.";
        _operationCts.Cancel();
    }

    private async void RestartButton_Click(object sender, RoutedEventArgs e)
    {
        // Resetting is refused while an operation or the licence-to-inspection transition runs;
        // the message shown depends on which of the two flags is set.
        if (_busy || _factoryTransitionRunning)
        {
            ShowFriendlyMessage("Vorgang läuft", _factoryTransitionRunning
                ? "Der Übergang von der Lizenzierung zur Hardwareprüfung wird vorbereitet. Die AUTO-Prüfung startet erst im Schritt Hardwareprüfung."
                : "Während eines laufenden Vorgangs kann der Assistent nicht zurückgesetzt werden. Bei einer Installation bitte zuerst 'Installation abbrechen' verwenden und den vollständigen Stopp abwarten.");
            return;
        }

        // Once any progress has been made, resetting must be confirmed.
        if ((_step != 1 || _maxReachedStep > 1 || InstallProgressBar.Value > 0 || _licenseComplete || _inspectionComplete)
            && System.Windows.MessageBox.Show(
                this,
                "Den Installations-Assistenten wirklich neu anfangen?\r\n\r\nGerätebezogene Daten, Fortschritt, Lizenzstatus und Prüfergebnisse dieses Durchlaufs werden zurückgesetzt. Eine bereits erfolgreich auf das Gerät geschriebene Firmware wird dadurch nicht vom Gerät gelöscht.",
                "Neu anfangen?",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // Reached either when nothing had progressed (step 1, no later step reached, empty
        // progress, no licence or inspection) or after Yes in the dialog.
        AppendLog("Assistent: 'Neu anfangen' gewählt. Aktueller Durchlauf wird zurückgesetzt.");
        await ResetForNextDeviceAsync();
    }

    private async Task StartInstallationAsync()
    {
        // Without a selected and verified device the wizard returns to step 1 before any server or
        // Wi-Fi work.
        if (SelectedPort is null || !_deviceVerified)
        {
            SetStep(1);
            return;
        }

        // The release is rechecked on the server right before each install; it must succeed and
        // leave both _serverCheck and SelectedRelease set, otherwise the wizard returns to step 2.
        if (!await CheckSelectedReleaseAsync(false).ConfigureAwait(true) || _serverCheck is null || SelectedRelease is null)
        {
            SetStep(2);
            ShowFriendlyMessage("Serverprüfung fehlgeschlagen", "Vor jeder Installation müssen alle drei Dateien der ausgewählten Firmwareversion auf dem Server verfügbar sein.");
            return;
        }

        // Stays null when the Wi-Fi option is off, which later skips the SD preparation entirely.
        WifiCredentials? wifiForDevice = null;
        if (WifiAfterInstallCheckBox.IsChecked == true)
        {
            if (CurrentWifiRadioButton.IsChecked == true)
            {
                try
                {
                    WifiAfterInstallStatusText.Text = "Aktuell verbundenes Windows-WLAN wird nochmals geprüft …";
                    var currentNetwork = await _windowsWifi.GetCurrentNetworkInfoAsync().ConfigureAwait(true);
                    // Cached credentials are reused only for the same SSID ignoring case and only
                    // if open or with a non-empty password. Pending "Lab" with a password and
                    // current "lab" reuses them; current "Office" reads fresh credentials and
                    // caches them.
                    if (_pendingWifi is not null
                        && _pendingWifi.Ssid.Equals(currentNetwork.Ssid, StringComparison.OrdinalIgnoreCase)
                        && (_pendingWifi.IsOpenNetwork || !string.IsNullOrEmpty(_pendingWifi.Password)))
                    {
                        wifiForDevice = _pendingWifi;
                    }
                    else
                    {
                        wifiForDevice = await _windowsWifi.GetCurrentCredentialsAsync().ConfigureAwait(true);
                        _pendingWifi = wifiForDevice;
                    }
                    CurrentWifiSummaryText.Text = wifiForDevice.IsOpenNetwork
                        ? $"✓ {wifiForDevice.Ssid} · offenes WLAN"
                        : $"✓ {wifiForDevice.Ssid} · WLAN-Zugangsdaten bereit";
                }
                catch (Exception ex)
                {
                    // Any failure clears the cached account and returns before any device state is
                    // reset, so the installation never starts.
                    _pendingWifi = null;
                    WifiAfterInstallStatusText.Text = "WLAN konnte nicht vorbereitet werden: " + ex.Message;
                    WifiAfterInstallStatusText.Foreground = Brush("#9B403F");
                    ShowFriendlyMessage("WLAN nicht verfügbar", ex.Message + Environment.NewLine + Environment.NewLine + "Alternativ 'Anderes WLAN verwenden' auswählen und die Zugangsdaten dort eingeben.");
                    UpdateNavigation();
                    return;
                }
            }
            else
            {
                // _pendingWifi is read right after UpdateManualWifiPending; a null value stops the
                // start with a missing-credentials message.
                UpdateManualWifiPending(showReadyText: false);
                wifiForDevice = _pendingWifi;
                if (wifiForDevice is null)
                {
                    ShowFriendlyMessage("WLAN-Zugangsdaten fehlen", "Bitte ein anderes WLAN auswählen oder SSID und WLAN-Schlüssel vollständig eingeben.");
                    UpdateNavigation();
                    return;
                }
            }

            WifiAfterInstallStatusText.Text = $"✓ WLAN '{wifiForDevice.Ssid}' ist bereit. Vor dem normalen Server-Flash wird die interne SD-Karte schnell formatiert und /torvatra_wifi.txt darauf geschrieben.";
            WifiAfterInstallStatusText.Foreground = Brush("#26755A");
        }

        // From here on the licence monitor is cancelled and licence, inspection and device
        // identity state are cleared, so each installation continues with a fresh licence and
        // inspection.
        _licenseMonitorCts?.Cancel();
        _licenseComplete = false;
        _licenseMonitorRunning = false;
        _tecsupportOpenedForCurrentDevice = false;
        _flasherRaisedForValidLicense = false;
        _licenseDeviceSerial = string.Empty;
        _currentDeviceSerial = string.Empty;
        _currentDeviceChipUid = string.Empty;
        _currentDeviceFirmware = SelectedRelease?.Version ?? string.Empty;
        _inspectionComplete = false;
        _inspectionResult = null;
        ResetLicenseUi();
        ResetInspectionUi();
        FinalPdfPathText.Text = string.Empty;
        ReopenPdfButton.IsEnabled = false;
        // The previous cancellation source, if any, is disposed before the new one for this
        // installation is created.
        _maxReachedStep = 4;
        _busy = true;
        _operationCts?.Dispose();
        _operationCts = new CancellationTokenSource();
        SetStep(4);
        InstallErrorBorder.Visibility = Visibility.Collapsed;
        AbortInstallationButton.IsEnabled = true;
        AbortInstallationButton.Content = "Installation abbrechen";
        SendErrorReportButton.Visibility = Visibility.Collapsed;
        _lastErrorReportContext = null;
        LogTextBox.Clear();
        ShowTechnicalLogPanel(true);
        var progress = new Progress<OperationProgress>(UpdateProgress);
        // SelectedRelease was already checked above; this throw sits before the try block, so it
        // would not reach the installation error handlers.
        var release = SelectedRelease ?? throw new InvalidOperationException("Keine Firmwareversion ausgewählt.");
        var port = SelectedPort.Port;
        _currentDeviceFirmware = release.Version;
        UpdateDeviceIdentityHeader();
        UpdateProductionStatus();
        try
        {
            AppendLog($"Installation {release.Version} auf {port} gestartet.");
            UpdateProgress(new OperationProgress(4, "Gerät wird vorbereitet", port));
            // The device is probed before any download, so a wrong or absent chip fails before
            // files are fetched or written.
            await _flasher.ProbeAsync(port, AppendLogThreadSafe, _operationCts.Token).ConfigureAwait(true);
            // CreateDirectory succeeds without change when the cache folder already exists.
            var cacheDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORVATRA", "UsbInstaller", "cache");
            System.IO.Directory.CreateDirectory(cacheDir);
            // Every file's LocalPath is cleared, so no path from an earlier run is carried into
            // this download.
            foreach (var file in release.Files)
            {
                file.LocalPath = null;
            }

            await _firmwareServer.DownloadReleaseAsync(release, cacheDir, progress, _operationCts.Token).ConfigureAwait(true);

            // The SD step runs only with credentials. Reported progress goes 4 for preparation, 8
            // for SD, 30 for the server write and 100 at the end.
            if (wifiForDevice is not null)
            {
                AppendLog("SD-WIFI-Vorbereitung startet automatisch: interne SD wird schnell formatiert und /torvatra_wifi.txt geschrieben.");
                UpdateProgress(new OperationProgress(8, "SD-WIFI-Vorbereitung", "Kleine Firmware wird installiert"));
                var sdResult = await _sdWifiPrep.PrepareAsync(
                    port,
                    wifiForDevice,
                    _flasher,
                    AppendLogThreadSafe,
                    progress,
                    _operationCts.Token).ConfigureAwait(true);
                WifiAfterInstallStatusText.Text = $"✓ {sdResult.FilePath} wurde auf die interne SD-Karte geschrieben und exakt zurückgelesen. Die SD-Karte wird jetzt nicht mehr angefasst.";
                WifiAfterInstallStatusText.Foreground = Brush("#26755A");
                AppendLog("SD-Karte abgeschlossen. Ab jetzt erfolgt ausschließlich der normale Firmware-Flash vom Online-Server.");
            }

            UpdateProgress(new OperationProgress(30, "Server-Firmware wird installiert", release.Version));
            await _flasher.WriteAsync(port, release, true, AppendLogThreadSafe, progress, _operationCts.Token).ConfigureAwait(true);
            UpdateProgress(new OperationProgress(100, "Installation abgeschlossen", "Gerät wurde neu gestartet. Als Nächstes folgt die TECSUPPORT-Lizenzierung."));
            // On success busy is cleared and inspection reset again before step 5. The licence
            // step is started without awaiting, and finally then disposes the cancellation source.
            _busy = false;
            _inspectionComplete = false;
            _inspectionResult = null;
            ResetInspectionUi();
            ResetLicenseUi();
            SetStep(5);
            _ = StartLicenseStepAsync();
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the abort button ends here; unlike other failures it captures and
            // offers no error report.
            AppendLog("Installation kontrolliert abgebrochen. Für eine erneute Verwendung des Geräts bitte eine vollständige Installation neu starten.");
            ShowInstallFailure("Die Installation wurde auf Anforderung abgebrochen. Das Gerät kann unvollständig beschrieben sein. Bitte 'Neu anfangen' wählen und die Installation vollständig erneut durchführen.");
        }
        catch (Exception ex)
        {
            // Other failures are logged in full, shown as a friendly text, captured with release
            // and port, and offered as an error report.
            AppendLog("FEHLER: " + ex);
            ShowInstallFailure(FriendlyFlashError(ex));
            CaptureErrorReport(ex, "Installation", release.Version, port);
            await OfferErrorReportAsync().ConfigureAwait(true);
        }
        finally
        {
            // Disposed on every path; once null, AbortInstallationButton_Click ignores further
            // clicks.
            _operationCts?.Dispose();
            _operationCts = null;
        }
    }

    private void ShowInstallFailure(string text)
    {
        // Clearing busy lets UpdateNavigation offer the ways out of the failed step.
        _busy = false;
        InstallStageText.Text = "Installation gestoppt";
        InstallDetailText.Text = "Der Assistent hat den Vorgang sicher beendet.";
        InstallErrorText.Text = text;
        InstallErrorBorder.Visibility = Visibility.Visible;
        ShowTechnicalLogPanel(true);
        UpdateProductionStatus();
        UpdateNavigation();
    }

    private async void FailureBackButton_Click(object sender, RoutedEventArgs e)
    {
        // Performs the same reset as a confirmed restart, but without a confirmation dialog.
        await ResetForNextDeviceAsync();
    }

    private async Task ResetForNextDeviceAsync()
    {
        // Wi-Fi is kept only when both checkboxes are ticked; all Wi-Fi values are captured first
        // because the steps below overwrite the controls they come from.
        var keepWifi = KeepWifiForNextDeviceCheckBox.IsChecked == true && WifiAfterInstallCheckBox.IsChecked == true;
        var keepWifiAccount = keepWifi ? _pendingWifi : null;
        var useCurrentForNext = keepWifi && CurrentWifiRadioButton.IsChecked == true;
        var otherSsid = keepWifi ? OtherWifiSsidBox.Text : string.Empty;
        string otherPassword = keepWifi ? GetOtherWifiPassword() : string.Empty;
        var keepOpenNetwork = keepWifi && OtherWifiOpenCheckBox.IsChecked == true;
        var keepPasswordVisible = keepWifi && OtherWifiShowPasswordCheckBox.IsChecked == true;

        _deviceVerified = false;
        _busy = false;
        InstallProgressBar.Value = 0;
        InstallPercentText.Text = "0 %";
        InstallStageText.Text = "Vorbereitung";
        InstallDetailText.Text = "Installation wird vorbereitet …";
        InstallErrorBorder.Visibility = Visibility.Collapsed;
        AbortInstallationButton.Visibility = Visibility.Collapsed;
        AbortInstallationButton.IsEnabled = true;
        AbortInstallationButton.Content = "Installation abbrechen";
        SendErrorReportButton.Visibility = Visibility.Collapsed;
        _lastErrorReportContext = null;
        _manualReleaseSelection = false;
        _inspectionComplete = false;
        _inspectionResult = null;
        _licenseComplete = false;
        // Each transition and monitor source is cancelled before being disposed and cleared, so no
        // old run keeps working for the next device.
        _factoryTransitionCts?.Cancel();
        _factoryTransitionCts?.Dispose();
        _factoryTransitionCts = null;
        _factoryTransitionRunning = false;
        _diagnostics.CancelPreparedAutomaticSession();
        _postLicenseAutomaticSnapshot = null;
        _postLicenseAutomaticPort = string.Empty;
        _tecsupportOpenedForCurrentDevice = false;
        _flasherRaisedForValidLicense = false;
        _licenseDeviceSerial = string.Empty;
        _currentDeviceSerial = string.Empty;
        _currentDeviceChipUid = string.Empty;
        _currentDeviceFirmware = string.Empty;
        _licenseMonitorCts?.Cancel();
        _licenseMonitorCts?.Dispose();
        _licenseMonitorCts = null;
        _licenseMonitorRunning = false;
        InspectorNameBox.Text = string.Empty;
        // The kept account, or null, is restored before the UI pass so the rebuilt controls match
        // it.
        _pendingWifi = keepWifiAccount;

        // The kept WLAN settings are applied in one internal UI pass so that the
        // selection handlers do not clear the account.
        _wifiUiInternal = true;
        WifiAfterInstallCheckBox.IsChecked = keepWifi;
        // Without keeping, Current is selected and Other cleared; with keeping, the previous
        // choice between current and other network is restored.
        CurrentWifiRadioButton.IsChecked = !keepWifi || useCurrentForNext;
        OtherWifiRadioButton.IsChecked = keepWifi && !useCurrentForNext;
        WifiOptionsPanel.Visibility = keepWifi ? Visibility.Visible : Visibility.Collapsed;
        OtherWifiPanel.Visibility = keepWifi && !useCurrentForNext ? Visibility.Visible : Visibility.Collapsed;
        SavedWifiComboBox.SelectedItem = null;
        OtherWifiSsidBox.Text = otherSsid;
        SetOtherWifiPassword(otherPassword);
        OtherWifiShowPasswordCheckBox.IsChecked = keepPasswordVisible;
        OtherWifiOpenCheckBox.IsChecked = keepOpenNetwork;
        // The show-password setting decides which of the two password controls is visible; both
        // are re-enabled regardless.
        OtherWifiPasswordBox.Visibility = keepPasswordVisible ? Visibility.Collapsed : Visibility.Visible;
        OtherWifiPasswordTextBox.Visibility = keepPasswordVisible ? Visibility.Visible : Visibility.Collapsed;
        OtherWifiPasswordBox.IsEnabled = true;
        OtherWifiPasswordTextBox.IsEnabled = true;
        CurrentWifiSummaryText.Text = keepWifi && keepWifiAccount is not null
            ? $"✓ {keepWifiAccount.Ssid} · für nächstes Gerät übernommen"
            : "Wird nach Auswahl automatisch gelesen.";
        // The flag is cleared only after every Wi-Fi control has been written.
        _wifiUiInternal = false;
        WifiAfterInstallStatusText.Text = keepWifi
            ? "✓ WLAN-Einstellungen für das nächste Gerät übernommen: " + (keepWifiAccount?.Ssid ?? otherSsid)
            : "Optional. Wenn aktiviert, wird zuerst die kleine SD-WIFI-Firmware installiert. Sie formatiert die interne SD-Karte und schreibt /torvatra_wifi.txt. Danach wird die ausgewählte Server-Firmware normal installiert.";
        WifiAfterInstallStatusText.Foreground = Brush(keepWifi ? "#26755A" : "#7B909D");
        // The keep checkbox is ticked again for every next device, whatever its previous value.
        KeepWifiForNextDeviceCheckBox.IsChecked = true;
        ResetInspectionUi();
        ResetLicenseUi();
        FinalPdfPathText.Text = string.Empty;
        ReopenPdfButton.IsEnabled = false;
        // The port selection is cleared; ports are then reloaded and the server rechecked silently
        // before the wizard returns to step 1.
        PortComboBox.SelectedItem = null;
        PortComboBox.Text = string.Empty;
        UpdateDeviceIdentityHeader();
        await RefreshPortsAsync().ConfigureAwait(true);
        await CheckServerAsync(silent: true).ConfigureAwait(true);
        _maxReachedStep = 1;
        SetStep(1);
        AppendLog(keepWifi ? "Nächstes Gerät: WLAN-Einstellungen wurden beibehalten." : "Nächstes Gerät: alle gerätebezogenen Daten wurden zurückgesetzt.");
    }

    private async void RefreshPortsButton_Click(object sender, RoutedEventArgs e)
    {
        // The verification is dropped before the list is reloaded, so a refreshed port must be
        // verified again.
        _deviceVerified = false;
        await RefreshPortsAsync().ConfigureAwait(true);
    }

    private async void RefreshFirmwareButton_Click(object sender, RoutedEventArgs e)
    {
        // A manual refresh gives up the user's release choice and runs a non-silent server check.
        _manualReleaseSelection = false;
        await CheckServerAsync(silent: false).ConfigureAwait(true);
    }

    private async void FirmwareComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores programmatic selection changes, events before load and a cleared selection. A
        // real user pick is marked manual and rechecked on the server.
        if (_releaseSelectionInternal || !IsLoaded || SelectedRelease is null)
        {
            return;
        }

        _manualReleaseSelection = true;
        await CheckSelectedReleaseAsync(false).ConfigureAwait(true);
        UpdateDeviceIdentityHeader();
    }
}
