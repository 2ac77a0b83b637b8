using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TORVATRA.UsbFlasher.Models;

namespace TORVATRA.UsbFlasher
{
    public partial class MainWindow
    {
        private async Task RefreshPortsAsync()
        {
            if (!await _portRefreshLock.WaitAsync(0)) return;
            try
            {
                var previousSelected = SelectedPort?.Port;
                var previouslyKnown = _ports.Select(p => p.Port).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var discovered = await _serialPorts.GetDevicesAsync();

                bool changed = _ports.Count != discovered.Count ||
                               !_ports.Select(p => p.Port).SequenceEqual(discovered.Select(p => p.Port), StringComparer.OrdinalIgnoreCase) ||
                               !_ports.Select(p => p.DisplayName).SequenceEqual(discovered.Select(p => p.DisplayName), StringComparer.OrdinalIgnoreCase);

                if (changed)
                {
                    _ports = discovered;
                    PortComboBox.ItemsSource = _ports;
                }

                int selectedIndex = -1;
                var added = _ports.Where(p => !previouslyKnown.Contains(p.Port)).ToList();

                if (!_deviceVerified && added.Count > 0)
                {
                    var addedEspressif = added
                        .Where(p => p.IsEspressifDevice)
                        .OrderByDescending(p => p.AutoSelectPriority)
                        .ToList();

                    SerialDevice? preferredNew = null;
                    if (addedEspressif.Count == 1)
                        preferredNew = addedEspressif[0];
                    else if (added.Count == 1)
                        preferredNew = added[0];

                    if (preferredNew != null)
                    {
                        selectedIndex = _ports.FindIndex(p => p.Port.Equals(preferredNew.Port, StringComparison.OrdinalIgnoreCase));
                        AppendLog("USB-Gerät automatisch erkannt: " + preferredNew.DisplayName);
                    }
                }

                if (selectedIndex < 0 && string.IsNullOrWhiteSpace(previousSelected))
                {
                    var espCandidates = _ports.Where(p => p.IsEspressifDevice).OrderByDescending(p => p.AutoSelectPriority).ToList();
                    if (espCandidates.Count == 1)
                    {
                        selectedIndex = _ports.FindIndex(p => p.Port.Equals(espCandidates[0].Port, StringComparison.OrdinalIgnoreCase));
                    }
                    else if (espCandidates.Count == 0)
                    {
                        // Nur wenn Windows keine ESP32-/Espressif-Kennung lieferte,
                        // wird ein einzelner vorhandener USB-zu-UART-Adapter vorgeschlagen.
                        var usbSerialCandidates = _ports.Where(p => p.IsUsbSerialAdapter).OrderByDescending(p => p.AutoSelectPriority).ToList();
                        if (usbSerialCandidates.Count == 1)
                            selectedIndex = _ports.FindIndex(p => p.Port.Equals(usbSerialCandidates[0].Port, StringComparison.OrdinalIgnoreCase));
                    }
                }

                if (selectedIndex < 0 && !string.IsNullOrWhiteSpace(previousSelected))
                {
                    selectedIndex = _ports.FindIndex(p => p.Port.Equals(previousSelected, StringComparison.OrdinalIgnoreCase));
                }

                if (selectedIndex < 0 && _ports.Count == 1)
                {
                    selectedIndex = 0;
                }

                if (selectedIndex >= 0 && PortComboBox.SelectedIndex != selectedIndex)
                {
                    PortComboBox.SelectedIndex = selectedIndex;
                }

                if (_ports.Count == 0)
                {
                    UsbHeadline.Text = "Noch kein USB/COM-Gerät gefunden";
                    UsbDetail.Text = "Windows 11 wird automatisch alle 2 Sekunden geprüft. TORVATRA einstecken – der neue Anschluss wird automatisch übernommen.";
                }
                else if (SelectedPort != null)
                {
                    var p = SelectedPort;
                    UsbHeadline.Text = p.IsEspressifDevice ? "ESP32 automatisch erkannt" : "USB/COM-Anschluss ausgewählt";
                    UsbDetail.Text = p.IsEspressifDevice
                        ? p.DisplayName + " wurde über die Windows-USB-Kennung erkannt und vorausgewählt."
                        : p.DisplayName + " ist ausgewählt.";
                }
                else
                {
                    UsbHeadline.Text = $"{_ports.Count} COM-Anschlüsse unter Windows gefunden";
                    UsbDetail.Text = "TORVATRA einstecken. Ein neu erscheinender USB-Anschluss wird automatisch ausgewählt.";
                }

                UpdateDeviceIdentityHeader();
                UpdateNavigation();
            }
            finally
            {
                _portRefreshLock.Release();
            }
        }

        private async Task<bool> VerifyDeviceAsync()
        {
            if (SelectedPort == null)
            {
                await RefreshPortsAsync();
                if (SelectedPort == null)
                {
                    ShowFriendlyMessage("Kein Gerät gefunden", "Bitte das TORVATRA Gerät per USB anschließen und erneut auf Weiter klicken.");
                    return false;
                }
            }

            // Die technische ESP32-S3-Prüfung erfolgt direkt vor der Installation;
            // hier wird nur der ausgewählte USB-Anschluss übernommen.
            _deviceVerified = true;
            UsbHeadline.Text = "USB-Verbindung bereit";
            UsbDetail.Text = SelectedPort.DisplayName + " ist ausgewählt. Die technische ESP32-S3-Prüfung erfolgt automatisch direkt vor der Installation.";
            UpdateNavigation();
            return true;
        }

        private async Task<bool> CheckServerAsync(bool silent)
        {
            if (!await _serverCheckLock.WaitAsync(0))
                return _serverCheck?.Ready == true;

            try
            {
                SetServerCheckingState(silent);

                var previous = SelectedRelease?.Version;
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));

                _catalog = await _firmwareServer.LoadCatalogAsync(timeout.Token);
                _releases = _catalog.Releases.ToList();
                _releaseSelectionInternal = true;
                FirmwareComboBox.ItemsSource = _releases;

                var wanted = _manualReleaseSelection && !string.IsNullOrWhiteSpace(previous) ? previous : _catalog.CurrentVersion;
                var releaseToShow = _releases.FirstOrDefault(r => r.Version.Equals(wanted, StringComparison.OrdinalIgnoreCase))
                                    ?? _releases.FirstOrDefault(r => r.Version.Equals(_catalog.CurrentVersion, StringComparison.OrdinalIgnoreCase))
                                    ?? _releases.FirstOrDefault();

                FirmwareComboBox.SelectedItem = releaseToShow;
                _releaseSelectionInternal = false;
                FirmwareVersionText.Text = _catalog.CurrentVersion;
                FirmwareSourceText.Text = "Vorgabe aus https://update.vendor.example/update";

                return await CheckSelectedReleaseCoreAsync(silent);
            }
            catch (Exception ex)
            {
                _releaseSelectionInternal = false;
                if (silent && SelectedRelease != null)
                {
                    AppendLog("Serverkatalog derzeit nicht aktualisierbar; bereits ausgewählte Version " + SelectedRelease.Version + " bleibt aktiv.");
                    UpdateNavigation();
                    return _serverCheck?.Ready == true || SelectedRelease != null;
                }

                _serverCheck = null;
                ServerBadge.Background = Brush("#FDEDEC");
                ServerBadgeText.Foreground = Brush("#9B403F");
                ServerBadgeText.Text = "Update-Datei nicht lesbar";
                ServerMessageBorder.Background = Brush("#FDEDEC");
                ServerMessageText.Foreground = Brush("#9B403F");
                ServerMessageText.Text = "Die Datei https://update.vendor.example/update konnte nicht gelesen werden. Bitte diese Adresse im Browser prüfen.";
                BootloaderStatusText.Text = "✕ nicht geprüft";
                PartitionsStatusText.Text = "✕ nicht geprüft";
                ApplicationStatusText.Text = "✕ nicht geprüft";
                AppendLog("Serverprüfung fehlgeschlagen: " + ex);
                UpdateNavigation();
                return false;
            }
            finally
            {
                _serverCheckLock.Release();
            }
        }

        private async Task<bool> CheckSelectedReleaseAsync(bool silent)
        {
            if (!await _serverCheckLock.WaitAsync(0))
            {
                return _serverCheck?.Ready == true && SelectedRelease != null &&
                       _serverCheck.Version.Equals(SelectedRelease.Version, StringComparison.OrdinalIgnoreCase);
            }

            try
            {
                return await CheckSelectedReleaseCoreAsync(silent);
            }
            catch (Exception ex)
            {
                _serverCheck = null;
                ServerBadge.Background = Brush("#FDEDEC");
                ServerBadgeText.Foreground = Brush("#9B403F");
                ServerBadgeText.Text = "Firmwareprüfung fehlgeschlagen";
                ServerMessageBorder.Background = Brush("#FDEDEC");
                ServerMessageText.Foreground = Brush("#9B403F");
                ServerMessageText.Text = "Die Dateien der ausgewählten Version konnten nicht geprüft werden. Bitte den Release-Ordner auf update.vendor.example prüfen.";
                BootloaderStatusText.Text = "✕ nicht geprüft";
                PartitionsStatusText.Text = "✕ nicht geprüft";
                ApplicationStatusText.Text = "✕ nicht geprüft";
                AppendLog("Release-Prüfung fehlgeschlagen: " + ex);
                UpdateNavigation();
                return false;
            }
            finally
            {
                _serverCheckLock.Release();
            }
        }

        private async Task<bool> CheckSelectedReleaseCoreAsync(bool silent)
        {
            var release = SelectedRelease;
            if (release == null)
            {
                _serverCheck = null;
                UpdateNavigation();
                return false;
            }

            SetServerCheckingState(silent);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            _serverCheck = await _firmwareServer.CheckReleaseAsync(release, timeout.Token);
            RenderServerCheck(_serverCheck);
            return _serverCheck.Ready;
        }

        private void SetServerCheckingState(bool silent)
        {
            if (!silent)
            {
                ServerMessageBorder.Background = Brush("#FFF4DA");
                ServerMessageText.Foreground = Brush("#806323");
                ServerMessageText.Text = "TORVATRA Server wird geprüft …";
            }
            ServerBadge.Background = Brush("#FFF4DA");
            ServerBadgeText.Foreground = Brush("#806323");
            ServerBadgeText.Text = "Server wird geprüft";
        }

        private void RenderServerCheck(ServerPackageCheck check)
        {
            var latest = _catalog?.CurrentVersion ?? string.Empty;
            var latestSelected = check.Version.Equals(latest, StringComparison.OrdinalIgnoreCase);
            FirmwareSelectedBadge.Background = Brush(latestSelected ? "#E5F5EF" : "#FFF4DA");
            FirmwareSelectedBadgeText.Foreground = Brush(latestSelected ? "#26755A" : "#806323");
            FirmwareSelectedBadgeText.Text = latestSelected ? "✓ aktuelle Version" : "ältere Version gewählt";

            RenderFileStatus(BootloaderStatusText, check.Files.FirstOrDefault(f => f.Name == "bootloader.bin"));
            RenderFileStatus(PartitionsStatusText, check.Files.FirstOrDefault(f => f.Name == "partitions.bin"));
            RenderFileStatus(ApplicationStatusText, check.Files.FirstOrDefault(f => f.Name == "firmware.bin"));

            if (check.Ready)
            {
                ServerBadge.Background = Brush("#E5F5EF");
                ServerBadgeText.Foreground = Brush("#26755A");
                ServerBadgeText.Text = "Server bereit";
                ServerMessageBorder.Background = Brush(latestSelected ? "#E5F5EF" : "#FFF4DA");
                ServerMessageText.Foreground = Brush(latestSelected ? "#26755A" : "#806323");
                ServerMessageText.Text = latestSelected
                    ? "✓ Version " + check.Version + " ist vollständig vorhanden und aktuell vorausgewählt."
                    : $"Version {check.Version} ist vollständig vorhanden. Hinweis: Dies ist nicht die aktuell empfohlene Version {latest}.";
            }
            else
            {
                ServerBadge.Background = Brush("#FDEDEC");
                ServerBadgeText.Foreground = Brush("#9B403F");
                ServerBadgeText.Text = "Datei fehlt";
                ServerMessageBorder.Background = Brush("#FDEDEC");
                ServerMessageText.Foreground = Brush("#9B403F");
                ServerMessageText.Text = $"Installation gesperrt. Bei Version {check.Version} fehlt: {check.MissingFiles}.";
            }

            UpdateNavigation();
        }

        private static void RenderFileStatus(TextBlock target, ServerFileCheck? file)
        {
            if (file == null || !file.Available)
            {
                target.Text = "✕ fehlt";
                target.Foreground = Brush("#C75655");
                return;
            }

            var size = file.SizeBytes is > 0 ? " · " + FormatBytes(file.SizeBytes.Value) : string.Empty;
            target.Text = "✓ vorhanden" + size;
            target.Foreground = Brush("#1F9B70");
        }

        private async void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            try
            {
                NextButton.IsEnabled = false;

                switch (_step)
                {
                    case 1:
                        if (!await VerifyDeviceAsync()) break;
                        SetStep(2);
                        break;

                    case 2:
                        if (!await CheckSelectedReleaseAsync(silent: false))
                        {
                            ShowFriendlyMessage("Firmware nicht vollständig", "Die ausgewählte Version kann erst installiert werden, wenn bootloader.bin, partitions.bin und firmware.bin in ihrem Release-Ordner vorhanden sind.");
                            return;
                        }
                        SetStep(3);
                        break;

                    case 3:
                        await StartInstallationAsync();
                        break;

                    case 4:
                    case 5:
                        break;
                    case 6:
                        if (CanAdvanceToFinal())
                            SetStep(7);
                        else
                            ShowFriendlyMessage("Prüfung noch nicht vollständig", "Bevor es zu 'Fertig' geht, müssen Lizenz/Erstinstallation abgeschlossen, alle 10 Prüfungen beendet und das PDF erzeugt sein.");
                        break;
                    case 7:
                        await ResetForNextDeviceAsync();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                AppendLog("Weiter-Schritt fehlgeschlagen: " + ex);
                ShowFriendlyMessage("Vorgang konnte nicht fortgesetzt werden", FriendlyFlashError(ex));
                CaptureErrorReport(ex, "Navigation / Vorbereitung", SelectedRelease?.Version, SelectedPort?.Port);
                await OfferErrorReportAsync();
            }
            finally
            {
                UpdateNavigation();
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (_serviceEraseMode)
            {
                ExitSecureErasePage();
                return;
            }
            if (_busy || _step <= 1 || _step >= 4) return;
            SetStep(_step - 1);
        }

        private async void SecureEraseMenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || _factoryTransitionRunning || _secureEraseBusy)
            {
                ShowFriendlyMessage("Servicefunktion derzeit gesperrt", "ESP32 sicher löschen kann nur geöffnet werden, wenn keine Installation, Lizenzübergabe oder Hardwareprüfung läuft.");
                return;
            }
            await ShowSecureErasePageAsync();
        }

        private async Task ShowSecureErasePageAsync()
        {
            _serviceEraseMode = true;
            _portTimer.Stop();
            _licenseMonitorCts?.Cancel();
            HideTechnicalLogPanel();
            Step1Panel.Visibility = Step2Panel.Visibility = Step3Panel.Visibility = Step4Panel.Visibility = Step5Panel.Visibility = Step6Panel.Visibility = Step7Panel.Visibility = Visibility.Collapsed;
            SecureErasePanel.Visibility = Visibility.Visible;
            HeaderSubtitle.Text = "Service · ESP32-S3 direkt über USB/ROM-Bootloader vollständig löschen";
            ProductionStatusText.Text = "SERVICE · SICHER LÖSCHEN";
            ProductionStatusText.Foreground = Brush("#9B403F");
            ProductionStatusBorder.Background = Brush("#FDEDEC");
            FooterHintText.Text = "Servicefunktion · keine Bedienung am Gerät erforderlich";
            TechnicalDetailsButton.Visibility = Visibility.Collapsed;
            BackButton.Visibility = Visibility.Visible;
            BackButton.Content = "Zurück zum Assistenten";
            RestartButton.Visibility = NextButton.Visibility = AbortInstallationButton.Visibility = Visibility.Collapsed;
            await RefreshSecureErasePortsAsync();
            UpdateSecureEraseControls();
        }

        private async Task RefreshSecureErasePortsAsync()
        {
            if (_secureEraseBusy) return;
            try
            {
                SecureEraseStatusTitleText.Text = "COM-Ports werden gesucht";
                SecureEraseStatusText.Text = "Aktive Windows-COM-Anschlüsse werden eingelesen …";
                var devices = await _serialPorts.GetDevicesAsync();
                SecureErasePortComboBox.ItemsSource = devices;
                SerialDevice? selected = null;
                var preferred = SelectedPort?.Port;
                if (!string.IsNullOrWhiteSpace(preferred))
                    selected = devices.FirstOrDefault(p => p.Port.Equals(preferred, StringComparison.OrdinalIgnoreCase));
                selected ??= devices.OrderByDescending(p => p.IsEspressifDevice).ThenByDescending(p => p.AutoSelectPriority).FirstOrDefault();
                SecureErasePortComboBox.SelectedItem = selected;
                if (devices.Count == 0)
                {
                    SecureEraseStatusTitleText.Text = "Kein COM-Gerät gefunden";
                    SecureEraseStatusText.Text = "ESP32 per USB anschließen und 'Erneut suchen' wählen. Das Display muss nicht funktionieren.";
                }
                else
                {
                    SecureEraseStatusTitleText.Text = "Bereit";
                    SecureEraseStatusText.Text = "Den tatsächlichen ESP32-Port auswählen und anschließend hardwareseitig prüfen.";
                }
            }
            catch (Exception ex)
            {
                SecureEraseStatusTitleText.Text = "COM-Suche fehlgeschlagen";
                SecureEraseStatusText.Text = ex.Message;
                AppendLog("Secure Erase COM-Suche: " + ex.Message);
            }
        }

        private async void SecureEraseRefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshSecureErasePortsAsync();
        }
    }
}
