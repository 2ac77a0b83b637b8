/*
 * Puts Wi-Fi credentials onto a device's SD card by first flashing a small writer firmware from
 * embedded resources and then talking to it over serial. PrepareAsync checks the credentials,
 * builds the exact file bytes, loads three images for the flasher and then runs the blocking
 * exchange on a pool thread. WaitForWriter reopens the port until the firmware answers a ping.
 * SendAndVerify probes, sends the Base64 payload only after the probe passes, follows INFO and
 * ERROR lines and finishes when the ACK readback matches byte for byte. Messages are UTF-8 lines
 * ended by CRLF.
 */
using System.IO;
using TORVATRA.UsbFlasher.Models;

namespace TORVATRA.UsbFlasher.Services;

public sealed class SdWifiPrepService
{
    /// <summary>
    /// Protocol lines are compared exactly and case-sensitively, and the prefixes include the
    /// trailing space before their payload.
    /// </summary>
    private const string Ready = "TORVATRA SDWIFI READY V1";
    private const string Ping = "TORVATRA SDWIFI PING";
    private const string WritePrefix = "TORVATRA SDWIFI WRITE V1 ";
    private const string AckPrefix = "TORVATRA SDWIFI ACK V1 ";
    private const string ErrorPrefix = "TORVATRA SDWIFI ERROR ";
    private const string InfoPrefix = "TORVATRA SDWIFI INFO ";
    /// <summary>
    /// Line speed used whenever WaitForWriter opens the port.
    /// </summary>
    private const int Baud = 115_200;

    /// <summary>
    /// Es wird zuerst eine kleine, integrierte Vorbereitungsfirmware geschrieben.
    /// Nur diese kleine Firmware schreibt danach die WLAN-Datei und liest das Ergebnis zurück.
    /// </summary>
    public async Task<SdWifiPrepResult> PrepareAsync(
        string portName,
        WifiCredentials credentials,
        Esp32NativeFlasherService flasher,
        Action<string>? log,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken)
    {
        Validate(credentials);
        // With SSID "Home" and key "abc12345" the text is "SSID=Home\r\nPASSWORD=abc12345\r\n", 30
        // bytes. UTF8Encoding(false) emits no byte order mark, so these bytes are exactly what the
        // ACK readback must equal.
        var lines = $"SSID={credentials.Ssid}\r\nPASSWORD={credentials.Password}\r\n";
        var wanted = new System.Text.UTF8Encoding(false).GetBytes(lines);
        if (wanted.Length > 1024)
        {
            throw new InvalidDataException("torvatra_wifi.txt ist größer als 1024 Byte.");
        }

        // All three images are loaded before anything is flashed, so a missing or empty resource
        // fails without touching the device.
        var bootloader = LoadEmbeddedWriterImage("bootloader.bin");
        var partitions = LoadEmbeddedWriterImage("partitions.bin");
        var sdWifiFirmware = LoadEmbeddedWriterImage("firmware.bin");

        log?.Invoke("Schritt 1/5: integrierte SD-WIFI-Firmware wird installiert. Sie enthält ausschließlich die SD/WLAN-Vorbereitung.");

        // The exchange below expects the firmware installed by this call to answer on the same
        // port name.
        await flasher.InstallSdWifiWriterAsync(portName, bootloader, partitions, sdWifiFirmware, log, progress, cancellationToken);

        log?.Invoke("Schritt 2/5: interne SD-Karte wird erst lesend geprüft und danach bei Erfolg formatiert.");
        log?.Invoke("Schritt 3/5: nach erfolgreicher SD-Vorprüfung wird /torvatra_wifi.txt geschrieben und zurückgelesen.");
        progress?.Report(new OperationProgress(24, "Interne SD-Karte", "Zuerst sichere Medienprüfung"));

        // SendAndVerify blocks with Thread.Sleep and synchronous reads, so it runs on a pool
        // thread. The token goes both to Task.Run and into the loop.
        await Task.Run(() => SendAndVerify(portName, wanted, log, progress, cancellationToken), cancellationToken);

        log?.Invoke("Schritt 4/5: SD-Karte ist fertig und wird vom Assistenten ab jetzt nicht mehr angefasst.");
        // Reached only when SendAndVerify returned, which happens only after a matching readback,
        // so Formatted and Verified are set without further checks.
        return new SdWifiPrepResult { Port = portName, FilePath = "/torvatra_wifi.txt", BytesWritten = wanted.Length, Formatted = true, Verified = true };
    }

    private static void SendAndVerify(
        string portName,
        byte[] wanted,
        Action<string>? log,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The port is disposed when this method ends, whether by success, error or cancellation.
        using var port = WaitForWriter(portName, log, cancellationToken);
        SendLine(port, "TORVATRA SDWIFI PROBE");
        var probeSeen = false;
        // The whole probe, format and write sequence gets 180 s. Each ReadLine waits 800 ms, so
        // cancellation and the deadline are checked often, and an empty line only means nothing
        // arrived yet.
        var deadline = Environment.TickCount64 + 180_000;
        while (Environment.TickCount64 < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var line = ReadLine(port, 800, cancellationToken);
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            if (line.Equals("TORVATRA SDWIFI PROBE OK", StringComparison.Ordinal))
            {
                probeSeen = true;
                log?.Invoke("SD-SPI-Vorprüfung bestanden. Erst jetzt wird die Werksvorbereitung ausgeführt.");
                // The payload is sent only after the probe passed. It is Base64-encoded, so any
                // UTF-8 byte in the credentials stays inside the single command line.
                SendLine(port, WritePrefix + Convert.ToBase64String(wanted));
                continue;
            }

            if (line.StartsWith(InfoPrefix, StringComparison.Ordinal))
            {
                var info = line[InfoPrefix.Length..].Trim();
                log?.Invoke("SD-WIFI-Firmware: " + info);
                // Both the quick and the full format names are accepted; any other INFO text is
                // only logged.
                if (info == "QUICK_FORMAT_START" || info == "FORMAT_START")
                {
                    progress?.Report(new OperationProgress(25, "SD-Karte wird schnell formatiert", "Alle vorhandenen SD-Daten werden gelöscht"));
                }
                else if (info == "QUICK_FORMAT_OK" || info == "FORMAT_OK")
                {
                    progress?.Report(new OperationProgress(27, "WLAN-Datei wird geschrieben", "/torvatra_wifi.txt"));
                }
                continue;
            }

            if (line.StartsWith(ErrorPrefix, StringComparison.Ordinal))
            {
                var reason = line[ErrorPrefix.Length..].Trim();
                // Two known reasons get explanatory messages; any other reason is shown as its raw
                // code.
                var message = reason switch
                {
                    "SD_CARD_NOT_RESPONDING" => "Die SD-Karte antwortet elektrisch nicht. Prüfen: Ist die SD-Karte eingesetzt? Entspricht die Platine dem CrowPanel Advance 7.0 V1.4? Der Code nutzt SD SPI auf MOSI GPIO6, MISO GPIO4 und SCK GPIO5; GPIO19 ist nur der konfigurierte Treiber-SS-Wert, keine bestätigte physische CS-Leitung. SD-Karte, Versorgung und Anschlüsse prüfen; nicht ohne SD fortsetzen.",
                    "SD_FILESYSTEM_UNAVAILABLE" => "Die SD-Karte antwortet, aber das Dateisystem konnte nicht eingebunden bzw. vorbereitet werden. Karte nicht wiederholt automatisch formatieren: Datensicherung und Datenträgerprüfung durchführen.",
                    _ => "SD-Vorbereitung fehlgeschlagen: " + reason
                };
                throw new IOException(message);
            }

            if (line.StartsWith(AckPrefix, StringComparison.Ordinal))
            {
                // An ACK without a prior PROBE OK is treated as a protocol error rather than a
                // success.
                if (!probeSeen)
                {
                    throw new IOException("SD-SPI-Vorprüfung wurde nicht bestätigt.");
                }
                var encoded = line[AckPrefix.Length..].Trim();
                byte[] read;
                try
                {
                    read = Convert.FromBase64String(encoded);
                }
                catch (FormatException ex)
                {
                    throw new InvalidDataException("Ungültige Rücklesedaten der SD-WIFI-Firmware.", ex);
                }
                // The readback must match the sent bytes in length and content. The log line below
                // reports only the byte count, so the key never reaches the log.
                if (!read.AsSpan().SequenceEqual(wanted))
                {
                    throw new IOException("/torvatra_wifi.txt stimmt nach dem Zurücklesen von der SD-Karte nicht exakt mit den WLAN-Daten überein.");
                }
                log?.Invoke($"SD verifiziert: /torvatra_wifi.txt ({wanted.Length} Byte) wurde exakt zurückgelesen. WLAN-Schlüssel wird nicht protokolliert.");
                progress?.Report(new OperationProgress(29, "SD-Vorbereitung abgeschlossen", "SD-Karte wird nicht mehr angefasst"));
                return;
            }
        }

        // Reached when 180 s pass without an ACK or ERROR line.
        throw new TimeoutException("Formatieren/Schreiben der internen SD-Karte wurde nicht rechtzeitig bestätigt.");
    }

    private static NativeSerialPort WaitForWriter(string portName, Action<string>? log, CancellationToken cancellationToken)
    {
        // Tries for 40 s in total. Each attempt opens the port, waits 350 ms, drops stale input,
        // sends PING and listens up to 1.8 s for the READY line.
        var deadline = Environment.TickCount64 + 40_000;
        Exception? last = null;
        while (Environment.TickCount64 < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            NativeSerialPort? port = null;
            try
            {
                port = NativeSerialPort.Open(portName, Baud);
                Thread.Sleep(350);
                // Discards whatever arrived during the 350 ms wait, so old output cannot be read
                // as the answer to this ping.
                port.Purge();
                SendLine(port, Ping);
                var pingUntil = Environment.TickCount64 + 1800;
                while (Environment.TickCount64 < pingUntil)
                {
                    var answer = ReadLine(port, 300, cancellationToken);
                    // Lines other than READY inside the ping window are ignored.
                    if (answer.Equals(Ready, StringComparison.Ordinal))
                    {
                        log?.Invoke("Kleine SD-WIFI-Firmware auf " + portName + " ist bereit.");
                        // Clearing the local hands ownership to the caller, whose using statement
                        // disposes the port.
                        var ownedPort = port;
                        port = null;
                        return ownedPort;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation closes the port and propagates at once instead of counting as a
                // failed attempt.
                port?.Dispose();
                throw;
            }
            catch (Exception ex)
            {
                // Failures such as the port not being openable yet are kept and attached as the
                // inner exception of the final timeout.
                last = ex;
            }
            // After an unanswered ping or a failure, the port is closed and the next attempt
            // starts 350 ms later.
            port?.Dispose();
            Thread.Sleep(350);
        }
        throw new TimeoutException("Die kleine SD-WIFI-Firmware wurde nach dem Neustart nicht über den gewählten COM-Port erreichbar.", last);
    }

    private static void SendLine(NativeSerialPort port, string value)
    {
        // Each command is one UTF-8 line ended by CRLF and flushed before a reply is awaited.
        port.Write(System.Text.Encoding.UTF8.GetBytes(value + "\r\n"));
        port.Flush();
    }

    private static string ReadLine(NativeSerialPort port, int timeoutMs, CancellationToken cancellationToken)
    {
        // A line ends at LF and CR bytes are dropped. With timeoutMs 800, bytes arriving less than
        // 800 ms apart are read in full however long that takes. After 800 ms of silence the
        // method returns what it gathered, which is an empty string if nothing came.
        var deadline = Environment.TickCount64 + timeoutMs;
        var bytes = new List<byte>(256);
        while (Environment.TickCount64 < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each wait is at most 120 ms and never runs past the deadline, so the cancellation
            // token is checked at least that often.
            var next = port.ReadByte((int)Math.Clamp(deadline - Environment.TickCount64, 1, 120));
            if (next is null)
            {
                continue;
            }
            // Eine Zeile, die noch ankommt, wird nicht mitten im Empfang abgeschnitten.
            deadline = Environment.TickCount64 + timeoutMs;
            if (next.Value == (byte)'\n')
            {
                break;
            }
            if (next.Value != (byte)'\r')
            {
                bytes.Add(next.Value);
            }
            // More than 4096 payload bytes without an LF are rejected as a runaway response.
            if (bytes.Count > 4096)
            {
                throw new InvalidDataException("Antwort der SD-WIFI-Firmware ist ungewöhnlich lang.");
            }
        }
        // Trim removes surrounding whitespace, so the protocol comparisons see the bare text.
        return System.Text.Encoding.UTF8.GetString(bytes.ToArray()).Trim();
    }

    private static byte[] LoadEmbeddedWriterImage(string fileName)
    {
        var assembly = typeof(SdWifiPrepService).Assembly;
        var preferredName = "TORVATRA.UsbFlasher.SdWifiWriter." + fileName;
        var names = assembly.GetManifestResourceNames();
        var resourceName = names.FirstOrDefault(n => n.Equals(preferredName, StringComparison.Ordinal))
            ?? names.FirstOrDefault(n => n.EndsWith("SdWifiWriter." + fileName, StringComparison.OrdinalIgnoreCase))
            ?? names.FirstOrDefault(n => n.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase));
        if (resourceName is null)
        {
            // The error lists every embedded resource name to show what the build actually
            // contained.
            var available = names.Length == 0 ? "<keine eingebetteten Ressourcen>" : string.Join(", ", names);
            throw new FileNotFoundException("Die integrierte SD-WIFI-Ressource fehlt: " + fileName + ". Eingebettet gefunden: " + available);
        }
        using var stream = assembly.GetManifestResourceStream(resourceName) ?? throw new FileNotFoundException("Die integrierte SD-WIFI-Ressource kann nicht geöffnet werden: " + resourceName);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        var data = memory.ToArray();
        // An empty image is rejected before it can reach the flasher.
        if (data.Length == 0)
        {
            throw new InvalidDataException("Die integrierte SD-WIFI-Ressource ist leer: " + resourceName);
        }
        return data;
    }

    private static void Validate(WifiCredentials credentials)
    {
        // The SSID needs at least one non-whitespace character.
        if (string.IsNullOrWhiteSpace(credentials.Ssid))
        {
            throw new InvalidDataException("SSID fehlt.");
        }
        // An open network may have an empty key; every other network needs a non-empty one.
        if (!credentials.IsOpenNetwork && string.IsNullOrEmpty(credentials.Password))
        {
            throw new InvalidDataException("WLAN-Schlüssel fehlt.");
        }
        // CR or LF would split the SSID or key into extra lines of the file.
        if (credentials.Ssid.Contains('\r') || credentials.Ssid.Contains('\n') || credentials.Password.Contains('\r') || credentials.Password.Contains('\n'))
        {
            throw new InvalidDataException("SSID oder WLAN-Schlüssel enthält einen Zeilenumbruch.");
        }
        // Limits count UTF-8 bytes, not characters: 32 for the SSID and 63 for the key. An SSID of
        // 11 three-byte characters is 33 bytes, so it fails although it has only 11 characters.
        if (System.Text.Encoding.UTF8.GetByteCount(credentials.Ssid) > 32)
        {
            throw new InvalidDataException("SSID ist länger als 32 Byte.");
        }
        if (System.Text.Encoding.UTF8.GetByteCount(credentials.Password) > 63)
        {
            throw new InvalidDataException("WLAN-Schlüssel ist länger als 63 Byte.");
        }
    }
}
