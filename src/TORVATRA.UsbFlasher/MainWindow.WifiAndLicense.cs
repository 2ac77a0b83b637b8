/*
 * Handles the Wi-Fi handoff and licensing steps of the main window: choosing a serial port,
 * preparing Wi-Fi credentials to write to the device's internal SD card, and polling the device's
 * license state over USB. The Wi-Fi handlers share _pendingWifi, which holds credentials only once
 * they are complete; every path that fails or is still incomplete resets it to null and calls
 * UpdateNavigation. Programmatic control changes are wrapped in _wifiUiInternal so that the change
 * handlers they trigger return early. Licensing runs a single polling loop, guarded by
 * _licenseMonitorRunning, that can be started again from the manual check button; _licenseComplete
 * ends the loop and moves the wizard on to step 6.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TORVATRA.UsbFlasher.Models;
using TORVATRA.UsbFlasher.Services;

namespace TORVATRA.UsbFlasher;

public partial class MainWindow : Window
{
    /// <summary>
    /// A newly selected port invalidates any earlier device check, so _deviceVerified is cleared
    /// before the headline and navigation are refreshed.
    /// </summary>
    private void PortComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _deviceVerified = false;

        if (SelectedPort is not null)
        {
            UsbHeadline.Text = "USB-Anschluss ausgewählt";
            UsbDetail.Text = SelectedPort.DisplayName + " · Anschluss bereit. Die ESP32-S3-Prüfung erfolgt erst direkt vor der Installation.";
        }

        UpdateDeviceIdentityHeader();
        UpdateNavigation();
    }

    /// <summary>
    /// Does the same reset as the selection handler for a port reached by keyboard; only the status
    /// wording differs.
    /// </summary>
    private void PortComboBox_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        _deviceVerified = false;

        if (SelectedPort is not null)
        {
            UsbHeadline.Text = "COM-Anschluss bereit";
            UsbDetail.Text = SelectedPort.DisplayName + " · manuell ausgewählt. Die ESP32-S3-Prüfung erfolgt direkt vor der Installation.";
        }

        UpdateDeviceIdentityHeader();
        UpdateNavigation();
    }

    /// <summary>
    /// Shows the Wi-Fi options and fills _pendingWifi from whichever source is selected. If the
    /// "other" radio is not already chosen, this falls back to the current Windows network. Errors
    /// produce a message box here because the user has just opted in.
    /// </summary>
    private async void WifiAfterInstallCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _busy || _wifiUiInternal) return;

        WifiOptionsPanel.Visibility = Visibility.Visible;
        _pendingWifi = null;
        WifiAfterInstallStatusText.Foreground = Brush("#7B909D");
        UpdateNavigation();

        if (OtherWifiRadioButton.IsChecked == true)
        {
            OtherWifiPanel.Visibility = Visibility.Visible;
            await LoadSavedWifiProfilesAsync();
            UpdateManualWifiPending();
        }
        else
        {
            // Setting IsChecked raises WifiSourceRadioButton_Checked as well;
            // PrepareCurrentWifiAsync below does the actual reading.
            CurrentWifiRadioButton.IsChecked = true;
            OtherWifiPanel.Visibility = Visibility.Collapsed;
            await PrepareCurrentWifiAsync(showMessageOnError: true);
        }
    }

    /// <summary>
    /// Clearing _pendingWifi here means that nothing is queued for the SD card once the option is
    /// turned off, even if credentials had already been read.
    /// </summary>
    private void WifiAfterInstallCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_wifiUiInternal) return;

        _pendingWifi = null;
        WifiOptionsPanel.Visibility = Visibility.Collapsed;
        if (IsLoaded)
        {
            WifiAfterInstallStatusText.Foreground = Brush("#7B909D");
            WifiAfterInstallStatusText.Text = "WLAN-Übergabe ist ausgeschaltet. Die interne SD-Karte wird nicht formatiert und nicht beschrieben.";
            UpdateNavigation();
        }
    }

    /// <summary>
    /// Runs only while the Wi-Fi option is on and the window is idle. A source switch triggered
    /// internally (the fallback in PrepareCurrentWifiAsync) is ignored through _wifiUiInternal, so
    /// the fallback's prefilled fields are not overwritten.
    /// </summary>
    private async void WifiSourceRadioButton_Checked(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _busy || _wifiUiInternal || WifiAfterInstallCheckBox.IsChecked != true) return;

        _pendingWifi = null;

        if (OtherWifiRadioButton.IsChecked == true)
        {
            OtherWifiPanel.Visibility = Visibility.Visible;
            WifiAfterInstallStatusText.Foreground = Brush("#7B909D");
            WifiAfterInstallStatusText.Text = "Anderes WLAN: gespeichertes Windows-Profil auswählen oder SSID und Schlüssel manuell eingeben.";
            await LoadSavedWifiProfilesAsync();
            UpdateManualWifiPending();
        }
        else
        {
            OtherWifiPanel.Visibility = Visibility.Collapsed;
            // A plain source switch reports errors in the status text only, with no dialog.
            await PrepareCurrentWifiAsync(showMessageOnError: false);
        }

        UpdateNavigation();
    }

    /// <summary>
    /// Reads the SSID and key of the connected network from Windows. It returns early unless both
    /// the Wi-Fi option and the "current network" radio are selected.
    /// </summary>
    private async Task PrepareCurrentWifiAsync(bool showMessageOnError)
    {
        if (WifiAfterInstallCheckBox.IsChecked != true || CurrentWifiRadioButton.IsChecked != true) return;

        _pendingWifi = null;
        CurrentWifiSummaryText.Foreground = Brush("#7B909D");
        CurrentWifiSummaryText.Text = "Aktuell verbundenes Windows-WLAN wird gelesen …";
        WifiAfterInstallStatusText.Foreground = Brush("#7B909D");
        WifiAfterInstallStatusText.Text = "Windows-WLAN wird vorbereitet …";
        UpdateNavigation();

        try
        {
            var credentials = await _windowsWifi.GetCurrentCredentialsAsync();
            // The user can toggle the option or the source while the read is awaited, so the
            // result is discarded if the selection no longer matches.
            if (WifiAfterInstallCheckBox.IsChecked != true || CurrentWifiRadioButton.IsChecked != true) return;

            _pendingWifi = credentials;
            CurrentWifiSummaryText.Foreground = Brush("#26755A");
            CurrentWifiSummaryText.Text = "✓ " + credentials.Ssid + " · " + (credentials.IsOpenNetwork ? "offenes WLAN" : "Schlüssel aus Windows gelesen");
            WifiAfterInstallStatusText.Foreground = Brush("#26755A");
            WifiAfterInstallStatusText.Text = "✓ '" + credentials.Ssid + "' ist bereit. Vor dem Server-Flash wird /torvatra_wifi.txt auf die interne SD-Karte geschrieben.";
        }
        catch (UnauthorizedAccessException ex)
        {
            _pendingWifi = null;
            try
            {
                var info = await _windowsWifi.GetCurrentNetworkInfoAsync();
                if (WifiAfterInstallCheckBox.IsChecked == true)
                {
                    // The guard stops the radio and field changes below from re-entering the Wi-Fi
                    // handlers. UpdateManualWifiPending is called explicitly once the guard is
                    // released.
                    _wifiUiInternal = true;
                    CurrentWifiRadioButton.IsChecked = false;
                    OtherWifiRadioButton.IsChecked = true;
                    OtherWifiPanel.Visibility = Visibility.Visible;
                    OtherWifiSsidBox.Text = info.Ssid;
                    SetOtherWifiPassword(string.Empty);
                    OtherWifiOpenCheckBox.IsChecked = info.IsOpenNetwork;
                    OtherWifiPasswordBox.IsEnabled = true;
                    OtherWifiPasswordTextBox.IsEnabled = true;
                    _wifiUiInternal = false;
                    UpdateManualWifiPending();
                    WifiAfterInstallStatusText.Foreground = Brush("#806323");
                    WifiAfterInstallStatusText.Text = info.IsOpenNetwork
                        ? "Aktuelles WLAN '" + info.Ssid + "' wurde erkannt. Es ist als offenes WLAN vorbereitet."
                        : "Aktuelles WLAN '" + info.Ssid + "' wurde erkannt. Windows gibt den Schlüssel ohne erhöhte Rechte nicht frei – bitte den WLAN-Schlüssel einmal eingeben.";
                    // Focus goes to the password field only for secured networks. That focus is
                    // later checked to decide whether the hint dialog appears.
                    if (!info.IsOpenNetwork)
                    {
                        FocusOtherWifiPassword();
                    }
                }
            }
            catch
            {
                CurrentWifiSummaryText.Foreground = Brush("#9B403F");
                CurrentWifiSummaryText.Text = "Aktuelles WLAN konnte nicht vollständig gelesen werden.";
                WifiAfterInstallStatusText.Foreground = Brush("#9B403F");
                WifiAfterInstallStatusText.Text = ex.Message + " Bitte 'Anderes WLAN verwenden' wählen und die Zugangsdaten eingeben.";
            }

            if (showMessageOnError)
            {
                // The dialog appears only when the fallback succeeded for a secured network,
                // because only then has FocusOtherWifiPassword run. An open network, or a failed
                // fallback, shows no dialog here.
                if (OtherWifiPasswordBox.IsFocused || OtherWifiPasswordTextBox.IsFocused)
                {
                    ShowFriendlyMessage("WLAN-Schlüssel einmal eingeben", "Das aktuell verbundene WLAN wurde erkannt. Windows hat den gespeicherten Schlüssel nicht freigegeben. Bitte den WLAN-Schlüssel im bereits geöffneten Feld einmal eingeben.");
                }
            }
        }
        catch (Exception ex)
        {
            _pendingWifi = null;
            CurrentWifiSummaryText.Foreground = Brush("#9B403F");
            CurrentWifiSummaryText.Text = "Aktuelles WLAN konnte nicht gelesen werden.";
            WifiAfterInstallStatusText.Foreground = Brush("#9B403F");
            WifiAfterInstallStatusText.Text = ex.Message + " Alternativ kann ein anderes WLAN ausgewählt oder manuell eingetragen werden.";
            if (showMessageOnError)
            {
                ShowFriendlyMessage("Aktuelles WLAN konnte nicht gelesen werden", ex.Message + Environment.NewLine + Environment.NewLine + "Du kannst stattdessen 'Anderes WLAN verwenden' auswählen.");
            }
        }
        finally
        {
            UpdateNavigation();
        }
    }

    /// <summary>
    /// Fills the saved-profile combo box, reusing _savedWifiProfiles when it has entries. An empty
    /// result is requested again on the next call, because only Count &gt; 0 short-circuits. A
    /// failure is logged and leaves manual entry usable.
    /// </summary>
    private async Task LoadSavedWifiProfilesAsync()
    {
        if (_savedWifiProfiles.Count > 0)
        {
            SavedWifiComboBox.ItemsSource = _savedWifiProfiles;
            return;
        }

        try
        {
            _savedWifiProfiles = await _windowsWifi.GetSavedProfilesAsync();
            SavedWifiComboBox.ItemsSource = _savedWifiProfiles;

            if (_savedWifiProfiles.Count == 0)
            {
                WifiAfterInstallStatusText.Foreground = Brush("#7B909D");
                WifiAfterInstallStatusText.Text = "Keine gespeicherten Windows-WLANs gefunden. SSID und WLAN-Schlüssel können darunter manuell eingegeben werden.";
            }
        }
        catch (Exception ex)
        {
            AppendLog("WLAN-Profilliste konnte nicht gelesen werden: " + ex.Message);
            WifiAfterInstallStatusText.Foreground = Brush("#806323");
            WifiAfterInstallStatusText.Text = "Windows-WLAN-Liste konnte nicht gelesen werden. SSID und WLAN-Schlüssel können trotzdem manuell eingegeben werden.";
        }
    }

    /// <summary>
    /// Emptying the cache makes the next load query Windows again instead of reusing the previous
    /// list.
    /// </summary>
    private async void RefreshSavedWifiButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _savedWifiProfiles = new List<WifiProfileOption>();
        SavedWifiComboBox.ItemsSource = null;
        await LoadSavedWifiProfilesAsync();
    }

    /// <summary>
    /// Reads the stored key for the chosen saved profile and copies it into the manual fields. The
    /// manual fields remain the single place that the "other network" credentials come from.
    /// </summary>
    private async void SavedWifiComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_wifiUiInternal || !IsLoaded || _busy) return;
        if (WifiAfterInstallCheckBox.IsChecked != true || OtherWifiRadioButton.IsChecked != true) return;

        if (SavedWifiComboBox.SelectedItem is not WifiProfileOption profile) return;

        _pendingWifi = null;
        WifiAfterInstallStatusText.Foreground = Brush("#7B909D");
        WifiAfterInstallStatusText.Text = "WLAN-Profil '" + profile.Ssid + "' wird aus Windows gelesen …";
        UpdateNavigation();

        try
        {
            var credentials = await _windowsWifi.GetProfileCredentialsAsync(profile);
            // This is the same stale-selection check as in PrepareCurrentWifiAsync, because the
            // user may change the source during the read.
            if (OtherWifiRadioButton.IsChecked != true || WifiAfterInstallCheckBox.IsChecked != true) return;

            // The guard keeps OtherWifiManualChanged and the text-changed handler from rebuilding
            // _pendingWifi while the fields are half updated. _pendingWifi is then set directly
            // from the read credentials.
            _wifiUiInternal = true;
            OtherWifiSsidBox.Text = credentials.Ssid;
            SetOtherWifiPassword(credentials.Password);
            OtherWifiOpenCheckBox.IsChecked = credentials.IsOpenNetwork;
            OtherWifiPasswordBox.IsEnabled = true;
            OtherWifiPasswordTextBox.IsEnabled = true;
            _wifiUiInternal = false;
            _pendingWifi = credentials;

            WifiAfterInstallStatusText.Foreground = Brush("#26755A");
            WifiAfterInstallStatusText.Text = credentials.IsOpenNetwork
                ? "✓ Anderes WLAN: '" + credentials.Ssid + "' · offenes WLAN"
                : "✓ Anderes WLAN: '" + credentials.Ssid + "' · gespeicherter Windows-Schlüssel gelesen";
        }
        catch (Exception ex)
        {
            _wifiUiInternal = true;
            OtherWifiSsidBox.Text = profile.Ssid;
            SetOtherWifiPassword(string.Empty);
            OtherWifiOpenCheckBox.IsChecked = false;
            OtherWifiPasswordBox.IsEnabled = true;
            OtherWifiPasswordTextBox.IsEnabled = true;
            _wifiUiInternal = false;
            _pendingWifi = null;

            WifiAfterInstallStatusText.Foreground = Brush("#806323");
            WifiAfterInstallStatusText.Text = "'" + profile.Ssid + "' wurde ausgewählt. Windows konnte den Schlüssel nicht lesen; bitte den WLAN-Schlüssel manuell eingeben.";
            AppendLog("WLAN-Profil konnte nicht vollständig gelesen werden: " + ex.Message);
            FocusOtherWifiPassword();
        }
        finally
        {
            UpdateNavigation();
        }
    }

    /// <summary>
    /// This is the shared change handler for the manual SSID and password inputs. While the
    /// password is masked, PasswordBox input is mirrored into the hidden text box so both controls
    /// always hold the same value.
    /// </summary>
    private void OtherWifiManualChanged(object sender, RoutedEventArgs e)
    {
        if (_wifiUiInternal || !IsLoaded) return;

        if (sender == OtherWifiPasswordBox)
        {
            if (OtherWifiShowPasswordCheckBox.IsChecked != true)
            {
                _wifiUiInternal = true;
                OtherWifiPasswordTextBox.Text = OtherWifiPasswordBox.Password;
                _wifiUiInternal = false;
            }
        }

        UpdateManualWifiPending();
    }

    /// <summary>
    /// Mirrors visible plain-text input back into the PasswordBox. The guard stops that assignment
    /// from re-entering OtherWifiManualChanged.
    /// </summary>
    private void OtherWifiPasswordTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_wifiUiInternal || !IsLoaded) return;

        _wifiUiInternal = true;
        OtherWifiPasswordBox.Password = OtherWifiPasswordTextBox.Text;
        _wifiUiInternal = false;
        UpdateManualWifiPending();
    }

    /// <summary>
    /// Switches between the masked and plain password controls. The value is copied first from the
    /// control that was visible until now, so nothing the user typed is lost.
    /// </summary>
    private void OtherWifiShowPasswordCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_wifiUiInternal || !IsLoaded) return;

        _wifiUiInternal = true;
        if (OtherWifiShowPasswordCheckBox.IsChecked == true)
        {
            OtherWifiPasswordTextBox.Text = OtherWifiPasswordBox.Password;
            OtherWifiPasswordBox.Visibility = Visibility.Collapsed;
            OtherWifiPasswordTextBox.Visibility = Visibility.Visible;
        }
        else
        {
            OtherWifiPasswordBox.Password = OtherWifiPasswordTextBox.Text;
            OtherWifiPasswordTextBox.Visibility = Visibility.Collapsed;
            OtherWifiPasswordBox.Visibility = Visibility.Visible;
        }
        _wifiUiInternal = false;
    }

    /// <summary>
    /// The password fields stay enabled for open networks, which keeps a typed key.
    /// UpdateManualWifiPending decides whether that key is used.
    /// </summary>
    private void OtherWifiOpenCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_wifiUiInternal || !IsLoaded) return;

        OtherWifiPasswordBox.IsEnabled = true;
        OtherWifiPasswordTextBox.IsEnabled = true;
        UpdateManualWifiPending();
    }

    /// <summary>
    /// Reads from whichever password control is currently visible, since that is the one the user
    /// edits.
    /// </summary>
    private string GetOtherWifiPassword()
    {
        return OtherWifiShowPasswordCheckBox.IsChecked == true
            ? OtherWifiPasswordTextBox.Text
            : OtherWifiPasswordBox.Password;
    }

    /// <summary>
    /// Both controls are written so that masked and plain views agree. A null value becomes an
    /// empty string.
    /// </summary>
    private void SetOtherWifiPassword(string value)
    {
        var safeValue = value ?? string.Empty;
        OtherWifiPasswordBox.Password = safeValue;
        OtherWifiPasswordTextBox.Text = safeValue;
    }

    private void FocusOtherWifiPassword()
    {
        if (OtherWifiShowPasswordCheckBox.IsChecked == true)
        {
            OtherWifiPasswordTextBox.Focus();
        }
        else
        {
            OtherWifiPasswordBox.Focus();
        }
    }

    /// <summary>
    /// Rebuilds _pendingWifi from the manual fields. The SSID must be non-blank after trimming, and
    /// a secured network needs a non-empty key; the key is not trimmed. If either condition fails,
    /// _pendingWifi is null and a hint is shown.
    /// </summary>
    private void UpdateManualWifiPending(bool showReadyText = true)
    {
        // Outside manual mode, _pendingWifi is cleared only when the "other" radio is set. With
        // the "current network" source, the value prepared by PrepareCurrentWifiAsync is left
        // alone.
        if (WifiAfterInstallCheckBox.IsChecked != true || OtherWifiRadioButton.IsChecked != true)
        {
            if (OtherWifiRadioButton.IsChecked == true)
            {
                _pendingWifi = null;
            }
            UpdateNavigation();
            return;
        }

        var ssid = OtherWifiSsidBox.Text.Trim();
        var isOpen = OtherWifiOpenCheckBox.IsChecked == true;
        var password = GetOtherWifiPassword();
        // An open network always sends an empty password, even when a key is still typed in the
        // field.
        var rawPassword = isOpen ? string.Empty : password;

        if (string.IsNullOrWhiteSpace(ssid))
        {
            _pendingWifi = null;
            WifiAfterInstallStatusText.Foreground = Brush("#7B909D");
            WifiAfterInstallStatusText.Text = "Bitte ein gespeichertes WLAN auswählen oder eine SSID eingeben.";
            UpdateNavigation();
            return;
        }

        if (!isOpen && string.IsNullOrEmpty(rawPassword))
        {
            _pendingWifi = null;
            WifiAfterInstallStatusText.Foreground = Brush("#806323");
            WifiAfterInstallStatusText.Text = "Für '" + ssid + "' fehlt noch der WLAN-Schlüssel.";
            UpdateNavigation();
            return;
        }

        _pendingWifi = new WifiCredentials
        {
            Ssid = ssid,
            Password = rawPassword,
            IsOpenNetwork = isOpen,
            ProfileName = SavedWifiComboBox.SelectedItem is WifiProfileOption option && option.Ssid.Equals(ssid, StringComparison.OrdinalIgnoreCase)
                ? option.ProfileName
                : string.Empty
        };

        if (showReadyText)
        {
            WifiAfterInstallStatusText.Foreground = Brush("#26755A");
            WifiAfterInstallStatusText.Text = isOpen
                ? "✓ Anderes WLAN: '" + ssid + "' · offen. Ein vorhandenes Kennwort bleibt im Tool erhalten, wird für das offene WLAN aber nicht übertragen."
                : "✓ Anderes WLAN: '" + ssid + "' ist für die SD-WIFI-Vorbereitung bereit.";
        }

        UpdateNavigation();
    }

    /// <summary>
    /// Polls the device over the selected port about every 10 seconds, for at most 15 minutes. Each
    /// poll refreshes the license view, opens the device's TECSUPPORT page once a serial is known,
    /// and finishes when the device reports it is ready for factory diagnostics or fully complete.
    /// </summary>
    private async Task StartLicenseStepAsync()
    {
        // Only one loop runs at a time, and none starts after licensing has finished. The manual
        // check button relies on this flag before it starts a new loop.
        if (_licenseMonitorRunning || _licenseComplete) return;

        _licenseMonitorRunning = true;
        _licenseMonitorCts?.Cancel();
        _licenseMonitorCts?.Dispose();
        // The 15-minute timeout on the token ends the loop through OperationCanceledException. The
        // handler at the bottom then shows a waiting message instead of an error.
        _licenseMonitorCts = new CancellationTokenSource(TimeSpan.FromMinutes(15));
        var token = _licenseMonitorCts.Token;

        AppendLog("Lizenzschritt gestartet: Seriennummer aus dem Gerät lesen, gerätebezogene TECSUPPORT-Seite öffnen und Lizenz/Erstinstallation automatisch alle 10 Sekunden prüfen.");

        try
        {
            while (!token.IsCancellationRequested && !_licenseComplete)
            {
                var checkStartedAt = Environment.TickCount64;
                try
                {
                    // Ports are rescanned each round because the device restarts during licensing
                    // and may come back on a different COM port.
                    await RefreshPortsAsync();

                    var port = SelectedPort?.Port;
                    if (string.IsNullOrWhiteSpace(port))
                    {
                        RenderLicenseWaiting("USB/COM wird nach dem Neustart gesucht …");
                    }
                    else
                    {
                        var status = await _licenseProvisioning.ReadStatusAsync(port, token);
                        if (!string.IsNullOrWhiteSpace(status.Serial))
                        {
                            _licenseDeviceSerial = status.Serial.Trim();
                            // The flag is set from the return value, so a failed browser launch is
                            // retried on the next poll rather than being given up.
                            if (!_tecsupportOpenedForCurrentDevice)
                            {
                                _tecsupportOpenedForCurrentDevice = OpenTecsupportForSerial(_licenseDeviceSerial, false);
                            }
                        }

                        RenderLicenseStatus(status);
                        RaiseFlasherWhenLicenseBecomesValid(status, port);
                        AppendLog($"Lizenzstatus: port={port} license={(status.LicenseValid ? "valid" : status.LicenseState)} activation={(status.ActivationDone ? "done" : "pending")} mode={ValueOrDash(status.ActivationMode)} factoryRequested={(status.FirstInstallRequested ? "yes" : "no")} factoryDone={(status.FirstInstallDone ? "yes" : "no")}");

                        // This case is checked before Complete and leads into the hardware check.
                        // Complete alone means the factory first install was already finished, so
                        // the wizard skips straight to step 6.
                        if (status.ReadyForFactoryDiagnostics)
                        {
                            _licenseComplete = true;
                            BringFlasherToFrontAfterLicense();
                            AppendLog("Lizenzierung abgeschlossen: " + status.Serial + " · lizenzierter Neustart beendet · Factory wartet auf den Start der Hardwareprüfung.");
                            UpdateNavigation();
                            await PrepareFactoryAfterLicenseAsync(port, token);
                            return;
                        }

                        if (status.Complete)
                        {
                            _licenseComplete = true;
                            BringFlasherToFrontAfterLicense();
                            AppendLog("Gerät meldet eine bereits vollständig abgeschlossene Factory-Erstinstallation: " + status.Serial + ".");
                            UpdateNavigation();
                            if (_step == 5) SetStep(6);
                            return;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex) when (ex is IOException or TimeoutException or System.ComponentModel.Win32Exception)
                {
                    RenderLicenseWaiting("Gerät startet bzw. COM-Verbindung wird erneut aufgebaut …");
                    AppendLog("Lizenzstatus wartet: " + ex.Message);
                }

                // Subtracting the time the check took keeps the poll interval close to 10 seconds.
                // For example, a 3,200 ms check waits 6,800 ms, while a check of 12,000 ms gives
                // Math.Max 0, so the delay is skipped.
                var checkDuration = Environment.TickCount64 - checkStartedAt;
                var remainingDelayMilliseconds = Math.Max(0L, 10_000L - checkDuration);
                if (remainingDelayMilliseconds > 0)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(remainingDelayMilliseconds), token);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The waiting text is shown only if the wizard is still on the license step, so a
            // later step's display is not overwritten.
            if (!_licenseComplete && _step == 5)
            {
                RenderLicenseWaiting("Lizenzierung/Erstinstallation wartet weiter. Status kann erneut geprüft werden.");
            }
        }
        finally
        {
            // Resetting the flag and token here lets CheckLicenseNowButton_Click start a fresh
            // loop after a timeout or an early return.
            _licenseMonitorRunning = false;
            _licenseMonitorCts?.Dispose();
            _licenseMonitorCts = null;
            UpdateNavigation();
        }
    }

    /// <summary>
    /// Opens the device page on request. If no serial is cached yet, it first reads one from the
    /// device. Any failure, including no port or no serial, ends in the same friendly dialog.
    /// </summary>
    private async void OpenTecsupportButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_licenseDeviceSerial))
            {
                await RefreshPortsAsync();
                var port = SelectedPort?.Port;
                if (string.IsNullOrWhiteSpace(port))
                {
                    throw new IOException("Kein USB/COM-Anschluss gefunden. Die Seriennummer kann noch nicht gelesen werden.");
                }

                var status = await _licenseProvisioning.ReadStatusAsync(port, CancellationToken.None);
                RenderLicenseStatus(status);
                if (string.IsNullOrWhiteSpace(status.Serial))
                {
                    throw new InvalidDataException("Die Geräte-Seriennummer ist noch nicht verfügbar.");
                }

                _licenseDeviceSerial = status.Serial.Trim();
            }

            // Unlike the polling loop, a manual click opens the page even if it was opened before,
            // and it reports a browser failure in a dialog.
            _tecsupportOpenedForCurrentDevice = OpenTecsupportForSerial(_licenseDeviceSerial, true);
        }
        catch (Exception ex)
        {
            AppendLog("TECSUPPORT konnte noch nicht geöffnet werden: " + ex.Message);
            ShowFriendlyMessage("Seriennummer noch nicht verfügbar", "Die gerätebezogene TECSUPPORT-Seite wird automatisch geöffnet, sobald die Seriennummer über USB gelesen werden kann.");
        }
    }

    /// <summary>
    /// Returns whether the browser launch succeeded, and callers store the result in
    /// _tecsupportOpenedForCurrentDevice. UseShellExecute makes Windows open the URL with its
    /// default handler; a null process is treated as failure.
    /// </summary>
    private bool OpenTecsupportForSerial(string serial, bool showMessage)
    {
        try
        {
            var url = LicenseProvisioningService.BuildTecsupportDeviceUrl(serial);
            var started = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            if (started is null)
            {
                throw new IOException("Windows konnte den Browser nicht öffnen.");
            }

            AppendLog("TECSUPPORT für Gerät " + serial + " geöffnet: " + url);
            return true;
        }
        catch (Exception ex)
        {
            AppendLog("TECSUPPORT konnte nicht geöffnet werden: " + ex.Message);
            if (showMessage)
            {
                ShowFriendlyMessage("TECSUPPORT konnte nicht geöffnet werden", "Bitte die Verbindung prüfen. Die gerätebezogene TECSUPPORT-Seite wird beim nächsten 10-Sekunden-Prüflauf erneut versucht.");
            }

            return false;
        }
    }

    /// <summary>
    /// Performs one immediate status read, with the same completion handling as a loop iteration
    /// but no timeout. If the device is not finished yet, or the read fails, the background loop is
    /// restarted unless it is already running.
    /// </summary>
    private async void CheckLicenseNowButton_Click(object sender, RoutedEventArgs e)
    {
        if (_licenseComplete) return;

        try
        {
            await RefreshPortsAsync();
            var port = SelectedPort?.Port;
            if (string.IsNullOrWhiteSpace(port))
            {
                throw new IOException("Kein USB/COM-Anschluss gefunden.");
            }

            var status = await _licenseProvisioning.ReadStatusAsync(port, CancellationToken.None);
            if (!string.IsNullOrWhiteSpace(status.Serial))
            {
                _licenseDeviceSerial = status.Serial.Trim();
                if (!_tecsupportOpenedForCurrentDevice)
                {
                    _tecsupportOpenedForCurrentDevice = OpenTecsupportForSerial(_licenseDeviceSerial, false);
                }
            }

            RenderLicenseStatus(status);
            RaiseFlasherWhenLicenseBecomesValid(status, port);
            AppendLog($"Lizenzstatus manuell: port={port} license={(status.LicenseValid ? "valid" : status.LicenseState)} activation={(status.ActivationDone ? "done" : "pending")} mode={ValueOrDash(status.ActivationMode)} factoryRequested={(status.FirstInstallRequested ? "yes" : "no")} factoryDone={(status.FirstInstallDone ? "yes" : "no")}");
            if (status.ReadyForFactoryDiagnostics)
            {
                _licenseComplete = true;
                BringFlasherToFrontAfterLicense();
                AppendLog("Lizenzierung abgeschlossen: " + status.Serial + " · Wechsel zur Hardwareprüfung; AUTO startet dort genau einmal.");
                UpdateNavigation();
                await PrepareFactoryAfterLicenseAsync(port, CancellationToken.None);
            }
            else if (status.Complete)
            {
                _licenseComplete = true;
                BringFlasherToFrontAfterLicense();
                AppendLog("Gerät meldet eine bereits vollständig abgeschlossene Factory-Erstinstallation: " + status.Serial + ".");
                UpdateNavigation();
                if (_step == 5) SetStep(6);
            }
            else if (!_licenseMonitorRunning)
            {
                // Fire-and-forget: the loop updates the UI itself, and its start guard stops
                // duplicate loops.
                _ = StartLicenseStepAsync();
            }
        }
        catch (Exception ex)
        {
            RenderLicenseWaiting("Status noch nicht verfügbar: " + ex.Message);
            if (!_licenseMonitorRunning)
            {
                _ = StartLicenseStepAsync();
            }
        }
    }

    /// <summary>
    /// Moves the wizard to the hardware check once licensing is done, without starting an automatic
    /// diagnostics run. Any prepared automatic session and leftover factory-transition state are
    /// cleared first, so the hardware step starts from a clean state. The method completes
    /// synchronously and returns an already completed task.
    /// </summary>
    private Task PrepareFactoryAfterLicenseAsync(string preferredPort, CancellationToken parentCancellationToken)
    {
        _diagnostics.CancelPreparedAutomaticSession();
        _postLicenseAutomaticSnapshot = null;
        _postLicenseAutomaticPort = string.Empty;
        _factoryTransitionRunning = false;
        _factoryTransitionCts?.Cancel();
        _factoryTransitionCts?.Dispose();
        _factoryTransitionCts = null;

        LicenseStatusText.Text = "Lizenzierung abgeschlossen. Das Gerät wartet jetzt auf die Hardwareprüfung. Bitte im nächsten Schritt die Prüfung starten.";
        LicenseStatusText.Foreground = Brush("#26755A");
        AppendLog("Lizenzierung abgeschlossen. Factory-AUTO wird NICHT im Hintergrund gestartet. Hardwareprüfung übernimmt genau eine Sitzung auf " + preferredPort + ".");
        BringFlasherToFrontAfterLicense();

        // Only advances from the license step, so calling this while on another step does not move
        // the wizard.
        if (_step == 5)
        {
            SetStep(6);
        }

        UpdateNavigation();
        return Task.CompletedTask;
    }
}
