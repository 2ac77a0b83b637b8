/*
 * Drives an ESP32-S3's ROM serial bootloader over a serial port to identify the chip, erase its
 * whole 16 MB flash, install three embedded helper images, or write a firmware release. Each
 * public operation runs on a worker task, opens the port at 115200 baud, and resets the chip into
 * download mode and synchronises through ConnectAndIdentify. It then sets up SPI flash, writes
 * data in 1024-byte FLASH_DATA blocks after a FLASH_BEGIN that erases the target range, and checks
 * every written range by comparing the chip's MD5 with a local MD5. Every request goes through
 * SendCommand, which builds the 8-byte header, SLIP-frames it, and waits for a matching response.
 * Each operation ends by sending FLASH_END and pulsing a hard reset, so the chip leaves the
 * bootloader.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using TORVATRA.UsbFlasher.Models;

namespace TORVATRA.UsbFlasher.Services;

/// <summary>
/// Small direct USB-Serial implementation of the ESP32-S3 ROM serial
/// bootloader protocol.
/// </summary>
public sealed class Esp32NativeFlasherService
{
    /// <summary>
    /// Command opcodes placed in the second header byte of every request; SendCommand only accepts
    /// a response whose command byte equals the one sent.
    /// </summary>
    private const byte CmdFlashBegin = 0x02;
    private const byte CmdFlashData = 0x03;
    private const byte CmdFlashEnd = 0x04;
    private const byte CmdSync = 0x08;
    private const byte CmdSpiSetParams = 0x0B;
    private const byte CmdSpiAttach = 0x0D;
    private const byte CmdChangeBaud = 0x0F;
    private const byte CmdFlashMd5 = 0x13;
    private const byte CmdGetSecurityInfo = 0x14;

    /// <summary>
    /// The link always starts at InitialBaud; FastBaud is only requested when a caller passes
    /// changeBaud: true and is kept only if a SYNC succeeds at the new rate.
    /// </summary>
    private const int InitialBaud = 115200;
    private const int FastBaud = 460800;
    /// <summary>
    /// Every FLASH_DATA payload carries exactly this many bytes. FLASH_BEGIN erase sizes are
    /// rounded up to FlashSectorSize.
    /// </summary>
    private const int FlashBlockSize = 0x400;
    private const int FlashSectorSize = 0x1000;
    /// <summary>
    /// Compared with the chip-id word of the GET_SECURITY_INFO response; any other value aborts the
    /// connection.
    /// </summary>
    private const uint Esp32S3ChipId = 0x0000_0009;
    /// <summary>
    /// Seed for the XOR checksum sent in the header of FLASH_DATA requests.
    /// </summary>
    private const byte ChecksumMagic = 0xEF;

    public Task<string> ProbeAsync(string port, Action<string>? log, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            // Probing stays at 115200 baud and resets the chip afterwards, so the board is left
            // running its own firmware.
            using var serial = NativeSerialPort.Open(port, InitialBaud);
            var probe = ConnectAndIdentify(serial, log, cancellationToken, changeBaud: false);
            TryHardReset(serial, log);
            return probe.Summary;
        }, cancellationToken);

    public Task EraseAllFlashAsync(
        string port,
        Action<string>? log,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            // Progress values are percentages; the erase path reports 3, 8, 12, 72, then 96 and
            // 100, or goes back to 18–90 when the fallback runs.
            progress?.Report(new OperationProgress(3, "ESP32-S3 wird geprüft", port));
            using var serial = NativeSerialPort.Open(port, InitialBaud);
            var probe = ConnectAndIdentify(serial, log, cancellationToken, changeBaud: true);
            log?.Invoke($"Löschmodus: {probe.Summary}");
            log?.Invoke($"Security-Flags des Chips: 0x{probe.SecurityFlags:X8}.");

            // The erase size is fixed at 16 MiB (16,777,216 bytes) whatever the chip reports.
            const uint usableFlashBytes = 16 * 1024 * 1024;
            progress?.Report(new OperationProgress(8, "Flash wird vorbereitet", "16 MB SPI-Flash wird vollständig gelöscht"));
            AttachAndConfigureFlash(serial, usableFlashBytes, log, cancellationToken);

            progress?.Report(new OperationProgress(
                12,
                "Flash wird vollständig gelöscht",
                "Bitte USB-Kabel nicht trennen. Der Löschvorgang kann einige Minuten dauern."));

            // FLASH_BEGIN: erase size 16 MB, one block of 1024 bytes at offset 0.
            var beginPayload = UInt32Payload(usableFlashBytes, 1, FlashBlockSize, 0, 0);
            // Worked example: 16,777,216 / 1e6 × 40,000 = 671,088.64, rounded up to 671,089, plus
            // 30,000 gives 701,089 ms. That lies inside the 120,000–720,000 clamp, so the single
            // FLASH_BEGIN may wait almost 12 minutes while the ROM erases.
            var eraseMs = (int)Math.Clamp(
                Math.Ceiling(usableFlashBytes / 1_000_000d * 40_000) + 30_000,
                120_000,
                720_000);

            // FLASH_BEGIN is where the ROM erases the whole declared size. The one data block
            // below only completes the announced one-block transfer.
            SendCommand(serial, CmdFlashBegin, beginPayload, 0, eraseMs, cancellationToken);

            // The single block is all 0xFF at sequence 0, so it writes nothing new over the
            // freshly erased start of flash.
            var block = Enumerable.Repeat((byte)0xFF, FlashBlockSize).ToArray();
            var payload = new byte[16 + FlashBlockSize];
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(0, 4), FlashBlockSize);
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(4, 4), 0);
            Buffer.BlockCopy(block, 0, payload, 16, FlashBlockSize);
            SendFlashDataWithRetry(serial, payload, ComputeChecksum(block), 0, cancellationToken);

            progress?.Report(new OperationProgress(
                72,
                "Löschung wird überprüft",
                "Gesamter 16-MB-Flash wird per MD5 gegen den leeren 0xFF-Zustand geprüft"));

            // A full 16 MiB buffer of 0xFF is kept in memory. It gives the expected MD5 here and
            // is also the data written by the fallback.
            var erased = new byte[usableFlashBytes];
            Array.Fill(erased, (byte)0xFF);
            // Only InvalidDataException (a digest mismatch or an unusable MD5 reply) triggers the
            // fallback. Timeouts and bootloader errors propagate and abort the erase.
            try
            {
                VerifyMd5(serial, 0, erased, log, cancellationToken);
            }
            catch (InvalidDataException ex)
            {
                log?.Invoke($"Vollerase-Verifikation war nicht leer; sichere Fallback-Löschung wird ausgeführt: {ex.Message}");
                progress?.Report(new OperationProgress(
                    18,
                    "Fallback-Löschung läuft",
                    "Der komplette Flash wird zusätzlich explizit mit 0xFF beschrieben"));
                // The fallback writes all 16,384 blocks of 0xFF through WriteBuffer, whose
                // FLASH_BEGIN timeout is clamped to 180,000 ms. Its progress maps ratio 0–1 onto
                // 18–88 percent.
                WriteBuffer(serial, 0, erased, ratio =>
                    progress?.Report(new OperationProgress(18 + ratio * 70, "Fallback-Löschung läuft", $"16 MB Flash · {ratio:P0}")),
                    cancellationToken);
                progress?.Report(new OperationProgress(
                    90,
                    "Fallback-Löschung wird überprüft",
                    "MD5-Prüfung des gesamten Flashs"));
                VerifyMd5(serial, 0, erased, log, cancellationToken);
            }

            progress?.Report(new OperationProgress(96, "Löschung wird abgeschlossen", "ESP32-S3 wird ohne bootfähige Firmware neu gestartet"));
            // Failures of FLASH_END are only logged: the flash has already been verified, and the
            // chip may stop answering once it leaves the bootloader.
            try { SendCommand(serial, CmdFlashEnd, UInt32Payload(0), 0, 1500, cancellationToken); }
            catch (Exception ex) { log?.Invoke($"FLASH_END-Antwort nach Löschung nicht mehr empfangen: {ex.Message}"); }
            TryHardReset(serial, log);
            progress?.Report(new OperationProgress(
                100,
                "ESP32 vollständig gelöscht",
                "Der externe 16-MB-Flash ist verifiziert leer; keine TORVATRA-Firmware ist mehr bootfähig vorhanden."));
        }, cancellationToken);

    /// <summary>
    /// Installs the embedded SD-WIFI helper firmware over the direct
    /// USB-Serial link.
    /// </summary>
    public Task InstallSdWifiWriterAsync(
        string port,
        byte[]? bootloaderData,
        byte[]? partitionsData,
        byte[]? firmwareData,
        Action<string>? log,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            // The null-forgiving operators only satisfy the tuple type; the loop below rejects
            // null or empty images before the port is opened.
            var images = new[]
            {
                (Name: "SD-WIFI bootloader.bin", Data: bootloaderData!, Address: 0x00000u),
                (Name: "SD-WIFI partitions.bin", Data: partitionsData!, Address: 0x08000u),
                (Name: "SD-WIFI firmware.bin", Data: firmwareData!, Address: 0x20000u)
            };

            foreach (var image in images)
            {
                if (image.Data is null || image.Data.Length == 0)
                {
                    throw new InvalidDataException($"Eingebettete SD-WIFI-Firmware ist leer: {image.Name}");
                }
            }

            progress?.Report(new OperationProgress(10, "SD-WIFI-Firmware wird installiert", port));
            using var serial = NativeSerialPort.Open(port, InitialBaud);
            var probe = ConnectAndIdentify(serial, log, cancellationToken, changeBaud: false);
            log?.Invoke($"SD-WIFI-Vorbereitung: {probe.Summary}");
            // This path never requests the fast baud rate (changeBaud: false), so all three images
            // go over the 115200 link.
            log?.Invoke("SD-WIFI-Hilfsfirmware wird zur Stabilität mit 115.200 Baud geflasht.");
            AttachAndConfigureFlash(serial, 16 * 1024 * 1024, log, cancellationToken);

            // Progress for the three images is weighted by byte count and mapped onto 10–22
            // percent. done only advances after an image's MD5 has matched.
            var total = images.Sum(static x => (long)x.Data.Length);
            var done = 0L;
            foreach (var image in images)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var data = image.Data;
                log?.Invoke($"Schreibe integrierte SD-WIFI-Firmware: {image.Name} ({data.Length:N0} Bytes) nach 0x{image.Address:X8}.");
                WriteBuffer(serial, image.Address, data,
                    ratio =>
                    {
                        // Example: total 1,000,000, done 200,000, current image 400,000 bytes at
                        // ratio 0.5 gives current 400,000 and value 0.4, reported as 14.8 percent.
                        var current = done + (long)Math.Round(data.Length * ratio);
                        var value = total <= 0 ? 0 : Math.Clamp((double)current / total, 0, 1);
                        progress?.Report(new OperationProgress(10 + value * 12, "SD-WIFI-Firmware wird installiert", $"{image.Name} · {value:P0}"));
                    }, cancellationToken);
                VerifyMd5(serial, image.Address, data, log, cancellationToken);
                done += data.Length;
            }

            progress?.Report(new OperationProgress(23, "SD-WIFI-Firmware startet", "ESP32-S3 wird neu gestartet"));
            // A missing FLASH_END confirmation is logged and tolerated; the images were already
            // verified by MD5 before this point.
            try { SendCommand(serial, CmdFlashEnd, UInt32Payload(0), 0, 1500, cancellationToken); }
            catch (Exception ex) { log?.Invoke($"SD-WIFI Schreib-/MD5-Prüfung abgeschlossen; Bootloader-Wechsel ohne finale FLASH_END-Bestätigung (wird durch Helper-Handshake verifiziert): {ex.Message}"); }
            TryHardReset(serial, log);
        }, cancellationToken);

    public Task WriteAsync(
        string port,
        FirmwareRelease release,
        bool fullInstall,
        Action<string>? log,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            // Every file is checked for existence and a non-negative normalised address before the
            // serial port is opened, so bad input fails without touching the chip.
            var selected = SelectFiles(release, fullInstall);
            if (selected.Count == 0)
            {
                throw new InvalidOperationException("Keine heruntergeladenen Flash-Dateien vorhanden.");
            }
            foreach (var file in selected)
            {
                if (string.IsNullOrWhiteSpace(file.LocalPath) || !File.Exists(file.LocalPath))
                {
                    throw new FileNotFoundException($"Flash-Datei fehlt: {file.Name}", file.LocalPath);
                }
                if (FirmwareRelease.NormalizeAddress(file.Address) < 0)
                {
                    throw new InvalidDataException($"Ungültige Flash-Adresse für {file.Name}: {file.Address}");
                }
            }

            progress?.Report(new OperationProgress(30, "ESP32-S3 wird verbunden", port));
            using var serial = NativeSerialPort.Open(port, InitialBaud);
            var probe = ConnectAndIdentify(serial, log, cancellationToken, changeBaud: true);
            progress?.Report(new OperationProgress(34, "ESP32-S3 erkannt", probe.Summary));

            // The flash size comes from the release string through ParseFlashSizeBytes, which
            // falls back to 16 MiB for unparseable values.
            AttachAndConfigureFlash(serial, ParseFlashSizeBytes(release.FlashSize), log, cancellationToken);
            // Erase regions are applied only on a full install, and before any image is written,
            // so images landing in those regions overwrite the 0xFF fill.
            if (fullInstall && release.EraseRegions.Count > 0)
            {
                progress?.Report(new OperationProgress(
                    37,
                    "Startbereiche werden vorbereitet",
                    "OTA-Auswahl und definierte Datenbereiche werden zurückgesetzt"));
                foreach (var region in release.EraseRegions)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // These checked casts throw OverflowException for a negative normalised
                    // address or a size above int.MaxValue. Unlike file addresses, regions are not
                    // validated up front.
                    var address = checked((uint)FirmwareRelease.NormalizeAddress(region.Address));
                    var size = checked((int)region.SizeBytes);
                    if (size <= 0) continue;
                    log?.Invoke($"Bereich 0x{address:X8} · {size} Bytes wird auf 0xFF gesetzt.");
                    WriteBuffer(serial, address, Enumerable.Repeat((byte)0xFF, size).ToArray(), null, cancellationToken);
                }
            }
            // The total is measured from the files on disk and used as the denominator for
            // progress; File.ReadAllBytes later reads the same files again.
            var totalBytes = selected.Sum(static f => new FileInfo(f.LocalPath!).Length);
            long completed = 0;

            for (var fileIndex = 0; fileIndex < selected.Count; fileIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var file = selected[fileIndex];
                var data = File.ReadAllBytes(file.LocalPath!);
                var address = checked((uint)FirmwareRelease.NormalizeAddress(file.Address));
                log?.Invoke($"Schreibe {file.Name} ({data.Length:N0} Bytes) nach 0x{address:X8}.");

                WriteBuffer(
                    serial,
                    address,
                    data,
                    fileProgress =>
                    {
                        // Overall progress spans 40–93 percent. Example: totalBytes 1,000,000,
                        // completed 400,000, this 200,000-byte file at 0.5 gives 500,000, ratio
                        // 0.5, reported as 66.5.
                        var current = completed + (long)Math.Round(data.Length * fileProgress);
                        var ratio = totalBytes <= 0 ? 0 : Math.Clamp((double)current / totalBytes, 0, 1);
                        progress?.Report(new OperationProgress(40 + ratio * 53, "Firmware wird geschrieben", $"{file.Name} · {ratio:P0}"));
                    },
                    cancellationToken);
                // Reported after the last block is acknowledged and before the MD5 check. Math.Max
                // keeps the division defined when totalBytes is 0.
                progress?.Report(new OperationProgress(40 + ((completed + data.Length) * 53d / Math.Max(1, totalBytes)),
                    "Flash wird geprüft", file.Name));
                VerifyMd5(serial, address, data, log, cancellationToken);
                completed += data.Length;
            }

            progress?.Report(new OperationProgress(97, "Installation wird abgeschlossen", "ESP32-S3 wird neu gestartet"));
            // Any exception from FLASH_END is swallowed and only logged, because every file has
            // already passed its MD5 check.
            try { SendCommand(serial, CmdFlashEnd, UInt32Payload(0), 0, 1500, cancellationToken); }
            catch (Exception) { log?.Invoke("Firmware vollständig geschrieben und per MD5 geprüft · ESP32-S3 wechselt in den Neustart."); }
            TryHardReset(serial, log);
            progress?.Report(new OperationProgress(100, "Installation abgeschlossen", "TORVATRA wurde direkt durch die Windows-App geflasht und neu gestartet"));
        }, cancellationToken);

    /// <summary>
    /// Runs up to four rounds of reset-into-bootloader plus SYNC, with 180 ms between rounds. It
    /// then reads security info, rejects non-S3 chips, and optionally switches to FastBaud. The
    /// baud rate is reset to 115200 first, because a reused port may have been left fast.
    /// </summary>
    private static ProbeInfo ConnectAndIdentify(
        NativeSerialPort serial,
        Action<string>? log,
        CancellationToken cancellationToken,
        bool changeBaud)
    {
        serial.SetBaudRate(InitialBaud);
        var synced = false;
        Exception? lastError = null;
        for (var attempt = 1; attempt <= 4 && !synced; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                log?.Invoke($"Bootloader-Verbindung {attempt}/4 …");
                EnterBootloader(serial, cancellationToken);
                Sync(serial, cancellationToken);
                synced = true;
            }
            catch (Exception ex)
            {
                lastError = ex;
                log?.Invoke($"Noch keine Bootloader-Antwort: {ex.Message}");
                Sleep(180, cancellationToken);
            }
        }

        if (!synced)
        {
            throw new InvalidOperationException(
                "Der ESP32-S3-ROM-Bootloader antwortet nicht.\n\n" +
                "Falls das Board nicht automatisch in den Download-Modus wechselt: " +
                "BOOT gedrückt halten, RESET kurz drücken, BOOT loslassen und erneut versuchen.",
                lastError);
        }

        log?.Invoke("ROM-Bootloader synchronisiert.");

        // Status bytes are stripped by ResponsePayload. The remaining data must hold at least 20
        // bytes: flags at offset 0, chip id at 12, ECO revision at 16.
        var security = ResponsePayload(SendCommand(serial, CmdGetSecurityInfo, Array.Empty<byte>(), 0, 1200, cancellationToken));
        if (security.Length < 20)
        {
            throw new InvalidDataException("Security-Info des ESP32-S3 ist unvollständig.");
        }

        var securityFlags = BinaryPrimitives.ReadUInt32LittleEndian(security.AsSpan(0, 4));
        var chipId = BinaryPrimitives.ReadUInt32LittleEndian(security.AsSpan(12, 4));
        var eco = BinaryPrimitives.ReadUInt32LittleEndian(security.AsSpan(16, 4));
        if (chipId != Esp32S3ChipId)
        {
            throw new InvalidOperationException(
                $"Am gewählten Port wurde ein Espressif-Chip mit Chip-ID {chipId} erkannt. Erwartet wird ESP32-S3 (Chip-ID {Esp32S3ChipId}).");
        }

        if (changeBaud)
        {
            try
            {
                // The first word is the requested baud rate and the second word is sent as zero.
                var payload = UInt32Payload(FastBaud, 0);
                SendCommand(serial, CmdChangeBaud, payload, 0, 1200, cancellationToken);
                // The host changes rate only after the chip acknowledged at the old rate. Purge
                // then drops any bytes received during the switch.
                serial.SetBaudRate(FastBaud);
                serial.Purge();
                // Confirm the link at the new baud rate before flashing.
                Sync(serial, cancellationToken);
                log?.Invoke($"USB-Flashgeschwindigkeit: {FastBaud:N0} Baud.");
            }
            catch (Exception ex)
            {
                // Fall back to the initial baud rate and re-enter the bootloader.
                log?.Invoke($"Schnelle Baudrate nicht stabil, Rückfall auf 115200 Baud: {ex.Message}");
                // Falling back needs a fresh reset into the bootloader, because the chip may
                // already be listening at FastBaud. The second SYNC is not guarded, so a failure
                // here propagates.
                serial.SetBaudRate(InitialBaud);
                EnterBootloader(serial, cancellationToken);
                Sync(serial, cancellationToken);
            }
        }

        return new ProbeInfo(chipId, eco, securityFlags, $"ESP32-S3 erkannt · ECO {eco} · ROM-Bootloader bereit");
    }

    private static void AttachAndConfigureFlash(
        NativeSerialPort serial,
        uint flashSizeBytes,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        // SPI_ATTACH with two zero words, then SPI_SET_PARAMS: a zero id, the total flash size, 64
        // KiB block, 4 KiB sector and 256-byte page sizes, and a 0xFFFF status mask. Later
        // FLASH_BEGIN calls rely on this size.
        SendCommand(serial, CmdSpiAttach, UInt32Payload(0, 0), 0, 1500, cancellationToken);
        var spi = UInt32Payload(0, flashSizeBytes, 0x00010000, 0x00001000, 0x00000100, 0xFFFF);
        SendCommand(serial, CmdSpiSetParams, spi, 0, 1500, cancellationToken);
        log?.Invoke($"SPI-Flash konfiguriert: {flashSizeBytes / (1024 * 1024)} MB.");
    }

    /// <summary>
    /// Writes one contiguous buffer starting at address: a single FLASH_BEGIN covering the
    /// sector-aligned length, then one FLASH_DATA per 1024-byte block with sequence numbers from 0.
    /// The caller's callback receives a completed-blocks ratio after each acknowledged block.
    /// </summary>
    private static void WriteBuffer(
        NativeSerialPort serial,
        uint address,
        byte[] source,
        Action<double>? fileProgressReport,
        CancellationToken cancellationToken)
    {
        // An empty buffer sends no commands at all, so no FLASH_BEGIN erases anything.
        if (source.Length == 0)
        {
            return;
        }

        // Example: 1500 bytes gives (1500 + 1023) / 1024 = 2 blocks and an erase size of
        // AlignUp(1500, 4096) = 4096.
        var blocks = (source.Length + FlashBlockSize - 1) / FlashBlockSize;
        var eraseSize = AlignUp(source.Length, FlashSectorSize);
        var beginPayload = UInt32Payload((uint)eraseSize, (uint)blocks, FlashBlockSize, address, 0);
        // The timeout grows with erase size; see ComputeFlashBeginTimeoutMs for the bounds.
        var beginTimeoutMs = ComputeFlashBeginTimeoutMs(eraseSize);
        SendCommand(serial, CmdFlashBegin, beginPayload, 0, beginTimeoutMs, cancellationToken);

        for (var sequence = 0; sequence < blocks; sequence++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Pad only the final block with 0xFF, not the whole file.
            var sourceOffset = sequence * FlashBlockSize;
            // For the 1500-byte example, block 1 starts at 1024 and copies 476 bytes; the
            // remaining 548 bytes stay 0xFF.
            var sourceCount = Math.Min(FlashBlockSize, source.Length - sourceOffset);
            var block = new byte[FlashBlockSize];
            Array.Fill(block, (byte)0xFF);
            Buffer.BlockCopy(source, sourceOffset, block, 0, sourceCount);

            // Header of 16 bytes: data length, sequence number, and two words left zero by the
            // allocation, followed by the 1024 data bytes. The checksum covers only the data
            // bytes.
            var payload = new byte[16 + FlashBlockSize];
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(0, 4), FlashBlockSize);
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(4, 4), checked((uint)sequence));
            Buffer.BlockCopy(block, 0, payload, 16, FlashBlockSize);
            var checksum = ComputeChecksum(block);

            // A bounded same-block retry preserves the write stream without
            // silently skipping data or reporting success early.
            SendFlashDataWithRetry(serial, payload, checksum, sequence, cancellationToken);

            // Reports (sequence + 1) / blocks, so the final call is exactly 1.0.
            fileProgressReport?.Invoke((sequence + 1) / (double)blocks);
        }
    }

    /// <summary>
    /// Example: 4096 bytes gives ceil(163.84) + 15,000 = 15,164, raised to the 60,000 ms floor. 2
    /// MiB gives 83,887 + 15,000 = 98,887 ms. 4 MiB gives 182,773, capped to 180,000 ms.
    /// </summary>
    private static int ComputeFlashBeginTimeoutMs(int eraseSizeBytes)
    {
        var scaled = (int)Math.Ceiling(eraseSizeBytes / 1_000_000d * 40_000) + 15_000;
        return Math.Clamp(Math.Max(60_000, scaled), 60_000, 180_000);
    }

    /// <summary>
    /// Resends the identical payload with the same sequence number up to three times, waiting 80 ms
    /// and then 160 ms between attempts. Only timeouts, bootloader error statuses
    /// (InvalidOperationException) and I/O errors are retried; cancellation and any other exception
    /// pass straight through.
    /// </summary>
    private static void SendFlashDataWithRetry(
        NativeSerialPort serial,
        byte[] payload,
        uint checksum,
        int sequence,
        CancellationToken cancellationToken)
    {
        Exception? lastError = null;
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                SendCommand(serial, CmdFlashData, payload, checksum, 5000, cancellationToken);
                return;
            }
            catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or IOException)
            {
                lastError = ex;
                if (attempt >= 3) break;
                Thread.Sleep(80 * attempt);
            }
        }

        // The last underlying failure is kept as the inner exception so the cause stays visible.
        throw new IOException($"Flash-Datenblock {sequence} konnte nach 3 Versuchen nicht bestätigt werden.", lastError);
    }

    /// <summary>
    /// Example: 1 MiB gives ceil(12,582.912) + 20,000 = 32,583, raised to 60,000 ms. 16 MiB gives
    /// 221,327, capped to 180,000 ms.
    /// </summary>
    private static int ComputeMd5TimeoutMs(int sizeBytes)
    {
        var estimated = (int)Math.Ceiling(sizeBytes / 1_000_000d * 12_000) + 20_000;
        return Math.Clamp(Math.Max(60_000, estimated), 60_000, 180_000);
    }

    private static void VerifyMd5(NativeSerialPort serial, uint address, byte[] source, Action<string>? log, CancellationToken cancellationToken)
    {
        // MD5 request words: start address, length, and two zero words. A length above
        // uint.MaxValue is impossible here because arrays are int-sized.
        var payload = UInt32Payload(address, checked((uint)source.Length), 0, 0);
        var timeout = ComputeMd5TimeoutMs(source.Length);
        ResponsePacket response;
        try
        {
            response = SendCommand(serial, CmdFlashMd5, payload, 0, timeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            log?.Invoke($"MD5-Prüfung für {source.Length:N0} Bytes benötigt länger. Zweiter Versuch mit erweitertem Timeout …");
            // A single retry with 60 s more, capped at 240,000 ms. For the 16 MiB erase check that
            // is 240,000 ms. A second timeout propagates as TimeoutException, which the erase
            // fallback does not catch.
            response = SendCommand(serial, CmdFlashMd5, payload, 0, Math.Min(240_000, timeout + 60_000), cancellationToken);
        }
        var data = ResponsePayload(response);
        string remote;
        // Two reply formats are accepted: 32 ASCII hex characters, or 16 raw digest bytes that are
        // hex-encoded here. Both end up as 32 lowercase characters for comparison.
        if (data.Length >= 32 && data.Take(32).All(IsHexAscii))
        {
            remote = Encoding.ASCII.GetString(data, 0, 32).ToLowerInvariant();
        }
        else if (data.Length >= 16)
        {
            remote = Convert.ToHexString(data.AsSpan(0, 16)).ToLowerInvariant();
        }
        else
        {
            // Thrown as InvalidDataException, the same type as a mismatch, so EraseAllFlashAsync
            // also treats a malformed reply as a reason to run its fallback.
            throw new InvalidDataException("ESP32-S3 lieferte keine gültige MD5-Antwort.");
        }

        var expected = Convert.ToHexString(MD5.HashData(source)).ToLowerInvariant();
        if (!string.Equals(remote, expected, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Flash-Prüfung fehlgeschlagen. Erwartet {expected}, gelesen {remote}.");
        }

        log?.Invoke($"MD5 geprüft: {expected}.");
    }

    /// <summary>
    /// Sends the fixed SYNC request of the ROM protocol (four header bytes followed by 32 bytes of
    /// 0x55). It tries up to seven times with a 450 ms response window and a 35 ms pause in
    /// between, and returns on the first matching reply.
    /// </summary>
    private static void Sync(NativeSerialPort serial, CancellationToken cancellationToken)
    {
        var payload = new byte[36];
        payload[0] = 0x07;
        payload[1] = 0x07;
        payload[2] = 0x12;
        payload[3] = 0x20;
        Array.Fill(payload, (byte)0x55, 4, 32);

        Exception? lastError = null;
        for (var attempt = 0; attempt < 7; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                SendCommand(serial, CmdSync, payload, 0, 450, cancellationToken);
                return;
            }
            catch (Exception ex)
            {
                lastError = ex;
                Sleep(35, cancellationToken);
            }
        }

        // Any failure from the last attempt, including bootloader error statuses, is wrapped as
        // the inner exception of a TimeoutException.
        throw new TimeoutException("Keine SYNC-Antwort vom ESP-ROM-Bootloader.", lastError);
    }

    /// <summary>
    /// Request layout: direction byte 0x00, command, payload length (16-bit little-endian),
    /// checksum (32-bit), then the payload, all SLIP-framed. Responses are read frame by frame
    /// until the deadline. Frames that are not responses (first byte not 0x01), truncated frames
    /// and replies to other commands are skipped, so only a matching reply resets nothing and ends
    /// the wait.
    /// </summary>
    private static ResponsePacket SendCommand(
        NativeSerialPort serial,
        byte command,
        byte[] payload,
        uint checksum,
        int timeoutMs,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The length field is 16 bits, so larger payloads cannot be described in the header.
        if (payload.Length > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(payload));
        }

        var raw = new byte[8 + payload.Length];
        raw[0] = 0x00;
        raw[1] = command;
        BinaryPrimitives.WriteUInt16LittleEndian(raw.AsSpan(2, 2), checked((ushort)payload.Length));
        BinaryPrimitives.WriteUInt32LittleEndian(raw.AsSpan(4, 4), checksum);
        if (payload.Length > 0)
        {
            Buffer.BlockCopy(payload, 0, raw, 8, payload.Length);
        }

        serial.Write(SlipEncode(raw));
        serial.Flush();

        var deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each frame read gets at most 250 ms, so cancellation and the overall deadline are
            // checked at least that often, and never less than 1 ms.
            var remainingMs = (int)Math.Clamp(deadline - Environment.TickCount64, 1, 250);
            var response = ReadSlipFrame(serial, remainingMs, cancellationToken);
            if (response is null || response.Length < 8 || response[0] != 0x01)
            {
                continue;
            }

            var responseCommand = response[1];
            var responseLength = BinaryPrimitives.ReadUInt16LittleEndian(response.AsSpan(2, 2));
            if (response.Length < 8 + responseLength)
            {
                continue;
            }

            var value = BinaryPrimitives.ReadUInt32LittleEndian(response.AsSpan(4, 4));
            var data = response.AsSpan(8, responseLength).ToArray();
            if (responseCommand != command)
            {
                // A stale response from a previous synchronisation attempt
                // must not abort the current exchange.
                continue;
            }

            // Status errors throw InvalidOperationException here rather than being returned;
            // callers only ever see successful packets.
            ValidateStatus(command, data);
            return new ResponsePacket(responseCommand, value, data);
        }

        throw new TimeoutException($"Timeout bei ESP32-Bootloader-Kommando 0x{command:X2}.");
    }

    /// <summary>
    /// Decodes one SLIP frame. Bytes before the first 0xC0 are ignored, an invalid escape discards
    /// the partial frame until the next 0xC0, and frames over 70,000 bytes are dropped. Returns
    /// null when the window passes without a complete non-empty frame.
    /// </summary>
    private static byte[]? ReadSlipFrame(NativeSerialPort serial, int timeoutMs, CancellationToken cancellationToken)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        var inFrame = false;
        var escaping = false;
        var frame = new List<byte>(2048);

        while (Environment.TickCount64 < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each byte read waits at most 50 ms and at least 1 ms, so the cancellation check
            // above runs regularly.
            var next = serial.ReadByte((int)Math.Min(50, Math.Max(1, deadline - Environment.TickCount64)));
            if (next is null)
            {
                continue;
            }

            var value = next.Value;
            // Ein Frame, der noch ankommt, wird nicht mitten im Empfang abgeschnitten.
            if (inFrame || value == 0xC0) deadline = Environment.TickCount64 + timeoutMs;
            if (!inFrame)
            {
                // The opening delimiter starts a frame; everything outside a frame is noise and is
                // dropped.
                if (value == 0xC0) inFrame = true;
                continue;
            }

            if (escaping)
            {
                // 0xDB 0xDC decodes to 0xC0 and 0xDB 0xDD to 0xDB; any other escaped byte makes
                // the frame invalid.
                if (value == 0xDC) frame.Add(0xC0);
                else if (value == 0xDD) frame.Add(0xDB);
                else
                {
                    inFrame = false;
                    frame.Clear();
                }
                escaping = false;
                continue;
            }

            if (value == 0xDB)
            {
                escaping = true;
                continue;
            }
            if (value == 0xC0)
            {
                // A 0xC0 on an empty frame is treated as another opening delimiter, so
                // back-to-back delimiters do not produce empty frames.
                if (frame.Count > 0)
                {
                    return frame.ToArray();
                }
                continue;
            }

            frame.Add(value);
            if (frame.Count > 70_000)
            {
                inFrame = false;
                escaping = false;
                frame.Clear();
            }
        }

        return null;
    }

    /// <summary>
    /// SLIP encoding: 0xC0 becomes 0xDB 0xDC and 0xDB becomes 0xDB 0xDD, wrapped in 0xC0 at both
    /// ends. Example: 01 C0 encodes as C0 01 DB DC C0.
    /// </summary>
    private static byte[] SlipEncode(ReadOnlySpan<byte> raw)
    {
        using var stream = new MemoryStream(raw.Length + 16);
        stream.WriteByte(0xC0);
        foreach (var value in raw)
        {
            switch (value)
            {
                case 0xC0:
                    stream.WriteByte(0xDB);
                    stream.WriteByte(0xDC);
                    break;
                case 0xDB:
                    stream.WriteByte(0xDB);
                    stream.WriteByte(0xDD);
                    break;
                default:
                    stream.WriteByte(value);
                    break;
            }
        }

        stream.WriteByte(0xC0);
        return stream.ToArray();
    }

    /// <summary>
    /// Finds the status by checking whether the fourth-to-last byte is 0 or 1 (a 4-byte trailer),
    /// otherwise the second-to-last (a 2-byte trailer). The first status byte means failed and the
    /// next is the error code. Example: trailer 01 05 00 00 throws with error 0x05. If neither
    /// position holds 0 or 1, the reply is accepted unchecked.
    /// </summary>
    private static void ValidateStatus(byte command, byte[] data)
    {
        var offset = -1;
        if (data.Length >= 4 && data[^4] <= 1) offset = data.Length - 4;
        else if (data.Length >= 2 && data[^2] <= 1) offset = data.Length - 2;
        if (offset < 0)
        {
            return;
        }

        var failed = data[offset];
        var error = data[offset + 1];
        if (failed == 0) return;
        throw new InvalidOperationException($"ESP32-Bootloader meldet Fehler 0x{error:X2} bei Kommando 0x{command:X2}: {BootloaderErrorText(error)}");
    }

    /// <summary>
    /// Uses the same trailer heuristic as ValidateStatus to strip the status bytes and leave only
    /// command data. Replies without a recognisable trailer come back whole.
    /// </summary>
    private static byte[] ResponsePayload(ResponsePacket response)
    {
        var data = response.Data;
        if (data.Length >= 4 && data[^4] <= 1) return data[..^4];
        if (data.Length >= 2 && data[^2] <= 1) return data[..^2];
        return data;
    }

    /// <summary>
    /// XOR of all data bytes, seeded with 0xEF. For example, a 1024-byte block of 0xFF cancels out
    /// to 0xEF because the 0xFF count is even.
    /// </summary>
    private static uint ComputeChecksum(ReadOnlySpan<byte> data)
    {
        byte checksum = ChecksumMagic;
        foreach (var value in data) checksum ^= value;
        return checksum;
    }

    /// <summary>
    /// Holds the lines for 100 ms in the first state, then 55 ms in each following state. Purge
    /// runs before and after, so boot output and stale replies do not reach Sync.
    /// </summary>
    private static void EnterBootloader(NativeSerialPort serial, CancellationToken cancellationToken)
    {
        serial.Purge();

        try
        {
            // EN low while IO0/BOOT is low.
            serial.SetDtr(false);
            // If the driver rejects modem-control changes, the catch only waits 80 ms; whether the
            // chip is in download mode is then decided by SYNC alone.
            serial.SetRts(true);
            Sleep(100, cancellationToken);
            // Release EN while BOOT is still low.
            serial.SetDtr(true);
            serial.SetRts(false);
            Sleep(55, cancellationToken);
            serial.SetDtr(false);
            Sleep(55, cancellationToken);
        }
        catch
        {
            // Some USB stacks expose modem-control limitations; SYNC remains
            // the actual verification.
            Sleep(80, cancellationToken);
        }

        serial.Purge();
    }

    /// <summary>
    /// Reset failures are logged, never thrown, so a finished write or erase is not reported as
    /// failed just because the reset lines are unavailable.
    /// </summary>
    private static void TryHardReset(NativeSerialPort serial, Action<string>? log)
    {
        try
        {
            // Reset pulse with IO0/BOOT high.
            serial.SetDtr(false);
            serial.SetRts(true);
            // Uses Thread.Sleep rather than the cancellable Sleep, so the reset pulse always
            // completes even after cancellation.
            Thread.Sleep(100);
            serial.SetRts(false);
            Thread.Sleep(80);
            serial.SetDtr(false);

            log?.Invoke("ESP32-S3 neu gestartet.");
        }
        catch (Exception ex)
        {
            log?.Invoke($"Automatischer Reset konnte nicht bestätigt werden: {ex.Message}");
        }
    }

    /// <summary>
    /// A full install returns every downloaded file sorted by address. An update picks files named
    /// firmware.bin or containing "application"; failing that, it takes the single lowest-addressed
    /// file at or above 0x10000. Example: bootloader.bin at 0x0, partitions.bin at 0x8000 and
    /// app.bin at 0x10000 gives only app.bin.
    /// </summary>
    private static List<FlashFile> SelectFiles(FirmwareRelease release, bool fullInstall)
    {
        var downloaded = release.Files.Where(static f => !string.IsNullOrWhiteSpace(f.LocalPath)).ToList();
        if (fullInstall)
        {
            return downloaded.OrderBy(static f => FirmwareRelease.NormalizeAddress(f.Address)).ToList();
        }

        var update = downloaded.Where(static f =>
            string.Equals(f.Name, "firmware.bin", StringComparison.OrdinalIgnoreCase) ||
            f.Name.Contains("application", StringComparison.OrdinalIgnoreCase)).ToList();
        if (update.Count == 0)
        {
            update = downloaded.Where(static f => FirmwareRelease.NormalizeAddress(f.Address) >= 0x10000)
                .OrderBy(static f => FirmwareRelease.NormalizeAddress(f.Address))
                .Take(1).ToList();
        }
        return update.OrderBy(static f => FirmwareRelease.NormalizeAddress(f.Address)).ToList();
    }

    /// <summary>
    /// Packs each value as a little-endian 32-bit word in order, so n values give 4n bytes.
    /// </summary>
    private static byte[] UInt32Payload(params uint[] values)
    {
        var payload = new byte[values.Length * 4];
        for (var i = 0; i < values.Length; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(i * 4, 4), values[i]);
        }

        return payload;
    }

    /// <summary>
    /// Rounds up to a multiple of alignment. Example: AlignUp(1500, 4096) = 4096 and AlignUp(4096,
    /// 4096) = 4096. Overflow throws.
    /// </summary>
    private static int AlignUp(int value, int alignment) =>
        checked((value + alignment - 1) / alignment * alignment);

    /// <summary>
    /// Spaces are removed and case is ignored. "4 MB" gives 4,194,304 and "512kb" gives 524,288,
    /// while null, "16M" or other text fall back to 16 MiB. The checked multiply throws
    /// OverflowException for values such as "5000MB", which exceed uint.MaxValue.
    /// </summary>
    private static uint ParseFlashSizeBytes(string flashSize)
    {
        var normalized = (flashSize ?? "16MB").Trim().ToUpperInvariant().Replace(" ", string.Empty);
        if (normalized.EndsWith("MB", StringComparison.Ordinal) && uint.TryParse(normalized[..^2], out var megabytes))
        {
            return checked(megabytes * 1024 * 1024);
        }
        if (normalized.EndsWith("KB", StringComparison.Ordinal) && uint.TryParse(normalized[..^2], out var kilobytes))
        {
            return checked(kilobytes * 1024);
        }

        return 16 * 1024 * 1024;
    }

    private static bool IsHexAscii(byte b) =>
        (b is >= (byte)'0' and <= (byte)'9') ||
        (b is >= (byte)'a' and <= (byte)'f') ||
        (b is >= (byte)'A' and <= (byte)'F');

    /// <summary>
    /// Maps error codes from the status trailer to German messages used in ValidateStatus; unlisted
    /// codes get a generic text.
    /// </summary>
    private static string BootloaderErrorText(byte error) => error switch
    {
        0x05 => "Empfangenes Kommando war ungültig oder fehlerhaft.",
        0x06 => "Flash-/Speicheroperation konnte nicht ausgeführt werden.",
        0x07 => "Ungültige CRC/Prüfsumme.",
        0x08 => "Flash-Schreiben fehlgeschlagen.",
        0x09 => "Flash-Lesen fehlgeschlagen.",
        0x0A => "Flash-Leselänge ungültig.",
        0x0B => "Deflate-/Dekompressionsfehler.",
        _ => "Unbekannter ROM-Bootloader-Fehler."
    };

    /// <summary>
    /// Waits on the token's handle so cancellation ends the pause immediately and throws. Otherwise
    /// it waits the full time.
    /// </summary>
    private static void Sleep(int milliseconds, CancellationToken cancellationToken)
    {
        if (cancellationToken.WaitHandle.WaitOne(milliseconds))
        {
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// A parsed reply: its command byte, the 32-bit value word from the header, and the data
    /// including the status trailer.
    /// </summary>
    private sealed record ResponsePacket(byte Command, uint Value, byte[] Data);
    /// <summary>
    /// Identification result from ConnectAndIdentify; only Summary and SecurityFlags are read by
    /// the public operations.
    /// </summary>
    private sealed record ProbeInfo(uint ChipId, uint EcoVersion, uint SecurityFlags, string Summary);
}
