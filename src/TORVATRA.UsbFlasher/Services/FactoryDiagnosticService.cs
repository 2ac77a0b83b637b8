/*
 * Drives a device's factory test protocol over a serial port at 115200 baud, sending CR LF
 * terminated ASCII commands and sorting the reply lines by fixed prefixes. The automatic test runs
 * in two steps. PrepareAutomaticAsync probes the port with STATUS until a ready or install-status
 * line answers, sends AUTO, and keeps the still-open port under a lock. RunAutomaticAsync then
 * takes that port for the same name and reads until a JSON result line arrives or 90 seconds pass.
 * Display, sound, touch and exit commands open their own port per call, and all but exit wait for
 * a matching acknowledgement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TORVATRA.UsbFlasher.Models;

namespace TORVATRA.UsbFlasher.Services;

/// <summary>
/// Bidirektionaler Produktionsdiagnosekanal.
/// </summary>
public sealed class FactoryDiagnosticService : IDisposable
{
    /// <summary>
    /// Incoming lines are classified by ordinal, case-sensitive StartsWith against these prefixes.
    /// All but ReadyPrefix end in a space, so the payload is the rest of the line after Length
    /// characters.
    /// </summary>
    private const string ReadyPrefix = "TORVATRA FACTORY READY";
    private const string JsonPrefix = "TORVATRA FACTORY JSON ";
    private const string AckPrefix = "TORVATRA FACTORY ACK ";
    private const string ErrorPrefix = "TORVATRA FACTORY ERROR ";
    private const string ResultPrefix = "TORVATRA FACTORY RESULT ";
    private const string ProgressPrefix = "TORVATRA FACTORY PROGRESS ";
    private const string InstallStatusPrefix = "TORVATRA FACTORY INSTALL STATUS ";
    /// <summary>
    /// Guards the three prepared-session fields below, which are always set or cleared together
    /// inside this lock.
    /// </summary>
    private readonly object _automaticSessionSync = new();
    /// <summary>
    /// Port left open after AUTO was sent, owned here until TakePreparedAutomaticPort hands it to a
    /// run or it is disposed; null means no session is prepared.
    /// </summary>
    private NativeSerialPort? _preparedAutomaticPort;
    private string _preparedAutomaticPortName = string.Empty;
    private long _preparedAutomaticSentAt;
    /// <summary>
    /// Set by Dispose; StorePreparedAutomaticPort checks it under the lock before keeping a new
    /// port.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Must complete before RunAutomaticAsync for the same port name, otherwise the run throws
    /// InvalidOperationException.
    /// </summary>
    public Task PrepareAutomaticAsync(string portName, CancellationToken cancellationToken)
        => Task.Run(() => PrepareAutomaticCore(portName, cancellationToken), cancellationToken);

    public Task<FactoryDiagnosticSnapshot> RunAutomaticAsync(
        string portName,
        CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            ThrowIfDisposed();
            // Taking the port clears the stored session, so a second run on one preparation finds
            // nothing and throws. A name that differs, compared case-insensitively, also yields
            // null.
            var port = TakePreparedAutomaticPort(portName, out _);
            if (port is null)
            {
                throw new InvalidOperationException("Factory-AUTO wurde nicht vorbereitet.");
            }

            var transportIssues = new List<string>();
            try
            {
                // One overall budget for the whole wait. Each ReadLine gives up after 700 ms of
                // silence, so cancellation and this deadline are rechecked regularly.
                var deadline = Environment.TickCount64 + 90_000;
                while (Environment.TickCount64 < deadline)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var line = ReadLine(port, 700, cancellationToken);
                    // Ready, progress, acknowledgement and intermediate result lines are only
                    // noise here; the run ends on a JSON line.
                    if (string.IsNullOrWhiteSpace(line)
                        || line.StartsWith(ReadyPrefix, StringComparison.Ordinal)
                        || line.StartsWith(ProgressPrefix, StringComparison.Ordinal)
                        || line.StartsWith(AckPrefix, StringComparison.Ordinal)
                        || line.StartsWith(ResultPrefix, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (line.StartsWith(ErrorPrefix, StringComparison.Ordinal))
                    {
                        var errorCode = line[ErrorPrefix.Length..].Trim();
                        // Component failures such as "WIFI ..." and a BUSY report are kept as
                        // notes instead of aborting, so a JSON line that may still follow is
                        // awaited.
                        if (IsComponentResult(errorCode)
                            || errorCode.Equals("BUSY", StringComparison.OrdinalIgnoreCase))
                        {
                            transportIssues.Add(errorCode);
                            continue;
                        }

                        // Timeout and cancel reports from the device are likewise kept as notes.
                        // Any other error code counts as a protocol fault and ends the run.
                        if (errorCode.Equals("AUTO_TIMEOUT", StringComparison.OrdinalIgnoreCase)
                            || errorCode.Equals("CANCELLED", StringComparison.OrdinalIgnoreCase))
                        {
                            transportIssues.Add(errorCode);
                            continue;
                        }

                        throw new InvalidDataException(
                            $"Der TORVATRA-Prüfmodus meldet einen Protokollfehler: {errorCode}.");
                    }

                    // Lines without a known prefix, such as log output, are skipped.
                    if (!line.StartsWith(JsonPrefix, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var snapshot = ParseSnapshot(line[JsonPrefix.Length..].Trim());
                    // Notes collected before the JSON line travel with the snapshot in arrival
                    // order, duplicates included.
                    snapshot.TransportNotes = transportIssues;
                    return snapshot;
                }

                // Only the timeout message removes duplicate notes: BUSY, BUSY, AUTO_TIMEOUT
                // becomes " Hinweise: BUSY, AUTO_TIMEOUT".
                var issueDetail = transportIssues.Count == 0
                    ? string.Empty
                    : " Hinweise: " + string.Join(", ", transportIssues.Distinct());
                throw new TimeoutException(
                    "Der TORVATRA-Prüfmodus hat innerhalb von 90 Sekunden kein finales FACTORY JSON geliefert." + issueDetail);
            }
            finally
            {
                // The taken port is disposed on every exit path: success, timeout, protocol error
                // or cancellation.
                port.Dispose();
            }
        }, cancellationToken);

    public Task TriggerVisualTestAsync(string portName, CancellationToken cancellationToken)
        => TriggerAsync(portName, "DISPLAY", cancellationToken);

    public Task TriggerSoundTestAsync(string portName, CancellationToken cancellationToken)
        => TriggerAsync(portName, "SOUND", cancellationToken);

    public Task TriggerTouchTestAsync(string portName, CancellationToken cancellationToken)
        => TriggerAsync(portName, "TOUCH", cancellationToken);

    /// <summary>
    /// Exit passes requireAck false, so the command is written and the port closed without waiting
    /// for a reply.
    /// </summary>
    public Task ExitFactoryModeAsync(string portName, CancellationToken cancellationToken)
        => TriggerAsync(portName, "EXIT", cancellationToken, false);

    /// <summary>
    /// Retries opening and probing for up to 55 seconds, since the port may not answer at first.
    /// Each failed attempt closes the port and pauses 400 ms.
    /// </summary>
    private void PrepareAutomaticCore(string portName, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        if (string.IsNullOrWhiteSpace(portName))
        {
            throw new ArgumentException("Kein COM-Port für die TORVATRA-Hardwareprüfung angegeben.", nameof(portName));
        }

        // Eine zuvor vorbereitete Sitzung wird verworfen, damit nicht zwei
        // AUTO-Zyklen gleichzeitig laufen.
        CancelPreparedAutomaticSession();

        var deadline = Environment.TickCount64 + 55_000;
        Exception? lastTransient = null;
        while (Environment.TickCount64 < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            NativeSerialPort? probe = null;
            try
            {
                probe = NativeSerialPort.Open(portName, 115200);
                Thread.Sleep(180);

                WriteLine(probe, "TORVATRA FACTORY STATUS");
                var readinessDeadline = Environment.TickCount64 + 5_000;
                var protocolReady = false;
                // Lines other than ready or install status are read and discarded until the
                // 5-second window closes.
                while (Environment.TickCount64 < readinessDeadline)
                {
                    var statusLine = ReadLine(probe, 500, cancellationToken);
                    if (string.IsNullOrWhiteSpace(statusLine))
                    {
                        continue;
                    }

                    if (statusLine.StartsWith(ReadyPrefix, StringComparison.Ordinal)
                        || statusLine.StartsWith(InstallStatusPrefix, StringComparison.Ordinal))
                    {
                        protocolReady = true;
                        break;
                    }
                }

                if (!protocolReady)
                {
                    probe.Dispose();
                    Thread.Sleep(400);
                    continue;
                }

                // AUTO is sent only after the device has answered STATUS within the readiness
                // window.
                WriteLine(probe, "TORVATRA FACTORY AUTO");
                // Der Zeitpunkt des AUTO-Befehls wird hier festgehalten. Ab hier
                // bleibt der Port geöffnet, bis die Prüfung ihn übernimmt.
                StorePreparedAutomaticPort(portName, probe, Environment.TickCount64);
                return;
            }
            catch (OperationCanceledException)
            {
                probe?.Dispose();
                throw;
            }
            catch (Exception ex) when (ex is IOException or TimeoutException
                or System.ComponentModel.Win32Exception)
            {
                lastTransient = ex;
                probe?.Dispose();
                Thread.Sleep(400);
            }
        }

        throw new NotSupportedException(
            "Die Firmware hat innerhalb von 55 Sekunden keinen stabilen TORVATRA-Factory-Dienst bereitgestellt.",
            lastTransient);
    }

    private static bool IsComponentResult(string code)
    {
        // Only the first space-separated word counts. "SENSOR TEMP FAIL" gives SENSOR and true,
        // while an empty code gives an empty area and false.
        var area = code.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        return area.Equals("CHIP", StringComparison.OrdinalIgnoreCase)
            || area.Equals("MEMORY", StringComparison.OrdinalIgnoreCase)
            || area.Equals("SENSOR", StringComparison.OrdinalIgnoreCase)
            || area.Equals("WIFI", StringComparison.OrdinalIgnoreCase)
            || area.Equals("BLE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Malformed JSON becomes an InvalidDataException with the JsonException as its inner
    /// exception. A literal null payload or a Protocol below 1 is rejected as InvalidDataException
    /// too.
    /// </summary>
    private static FactoryDiagnosticSnapshot ParseSnapshot(string payload)
    {
        FactoryDiagnosticSnapshot? snapshot;
        try
        {
            snapshot = JsonSerializer.Deserialize<FactoryDiagnosticSnapshot>(payload);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Die Diagnoseantwort des Geräts ist ungültig.", ex);
        }

        if (snapshot is null || snapshot.Protocol < 1)
        {
            throw new InvalidDataException("Die Diagnoseantwort des Geräts enthält kein unterstütztes Protokoll.");
        }

        return snapshot;
    }

    /// <summary>
    /// Opens a fresh port and allows up to 25 seconds for STATUS to be answered, then sends one
    /// command and waits up to 12 seconds for the reply. The using declaration closes the port on
    /// every path.
    /// </summary>
    private static Task TriggerAsync(
        string portName,
        string test,
        CancellationToken cancellationToken,
        bool requireAck = true)
        => Task.Run(() =>
        {
            using var port = OpenAndWaitForFactoryProtocol(portName, cancellationToken, 25_000);
            WriteLine(port, $"TORVATRA FACTORY {test}");
            if (!requireAck)
            {
                return;
            }

            var deadline = Environment.TickCount64 + 12_000;
            while (Environment.TickCount64 < deadline)
            {
                var response = ReadLine(port, 500, cancellationToken);
                if (string.IsNullOrWhiteSpace(response) || response.StartsWith(ReadyPrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                // An acknowledgement counts only if its payload begins with the command word,
                // compared case-insensitively; acknowledgements for other commands are ignored.
                if (response.StartsWith(AckPrefix, StringComparison.Ordinal)
                    && response[AckPrefix.Length..].Trim().StartsWith(test, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Any error line fails the test at once, without the component and BUSY leniency
                // of the automatic run.
                if (response.StartsWith(ErrorPrefix, StringComparison.Ordinal))
                {
                    throw new InvalidDataException($"Das Gerät meldet beim Test {test}: {response[ErrorPrefix.Length..].Trim()}.");
                }
            }

            throw new TimeoutException($"Das Gerät hat den Test {test} nicht innerhalb von 12 Sekunden bestätigt.");
        }, cancellationToken);

    /// <summary>
    /// Same probe loop as PrepareAutomaticCore with shorter timing: a 3-second readiness window and
    /// 400 ms reads. On success the caller owns the returned open port and must dispose it.
    /// </summary>
    private static NativeSerialPort OpenAndWaitForFactoryProtocol(
        string portName,
        CancellationToken cancellationToken,
        int readinessTimeoutMs)
    {
        var deadline = Environment.TickCount64 + readinessTimeoutMs;
        Exception? lastTransient = null;
        while (Environment.TickCount64 < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            NativeSerialPort? candidate = null;
            try
            {
                candidate = NativeSerialPort.Open(portName, 115200);
                // Kurze Pause nach dem Öffnen, bevor geschrieben wird.
                Thread.Sleep(180);

                WriteLine(candidate, "TORVATRA FACTORY STATUS");
                var readinessDeadline = Environment.TickCount64 + 3_000;
                while (Environment.TickCount64 < readinessDeadline)
                {
                    var line = ReadLine(candidate, 400, cancellationToken);
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    if (line.StartsWith(InstallStatusPrefix, StringComparison.Ordinal)
                        || line.StartsWith(ReadyPrefix, StringComparison.Ordinal))
                    {
                        return candidate;
                    }
                }

                // No readiness line came within 3 seconds, so the port is closed and retried after
                // the 400 ms pause below.
                candidate.Dispose();
            }
            catch (OperationCanceledException)
            {
                candidate?.Dispose();
                throw;
            }
            catch (Exception ex) when (ex is IOException
                or TimeoutException
                or System.ComponentModel.Win32Exception)
            {
                candidate?.Dispose();
                lastTransient = ex;
            }

            // Reached after an unanswered probe or a transient error; spaces out the reopen
            // attempts.
            Thread.Sleep(400);
        }

        throw new NotSupportedException(
            "Der TORVATRA-Factory-Dienst ist über USB nicht erreichbar.",
            lastTransient);
    }

    /// <summary>
    /// Swaps the new port in under the lock but disposes the replaced one outside it, so closing it
    /// does not hold the lock.
    /// </summary>
    private void StorePreparedAutomaticPort(string portName, NativeSerialPort port, long autoSentAt)
    {
        NativeSerialPort? previous;
        lock (_automaticSessionSync)
        {
            // Nach Dispose wird kein offener Port mehr übernommen.
            if (_disposed)
            {
                // The fresh port is closed first, then ThrowIfDisposed throws
                // ObjectDisposedException, so the port never reaches the fields.
                port.Dispose();
                ThrowIfDisposed();
            }

            previous = _preparedAutomaticPort;
            _preparedAutomaticPort = port;
            _preparedAutomaticPortName = portName;
            _preparedAutomaticSentAt = autoSentAt;
        }

        previous?.Dispose();
    }

    private NativeSerialPort? TakePreparedAutomaticPort(string portName, out long autoSentAt)
    {
        lock (_automaticSessionSync)
        {
            // Reset first so the out value is 0 whenever no session matches.
            autoSentAt = 0;
            if (_preparedAutomaticPort is null
                || !_preparedAutomaticPortName.Equals(portName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var port = _preparedAutomaticPort;
            autoSentAt = _preparedAutomaticSentAt;
            _preparedAutomaticPort = null;
            _preparedAutomaticPortName = string.Empty;
            _preparedAutomaticSentAt = 0;
            return port;
        }
    }

    /// <summary>
    /// Called at the start of each preparation and by Dispose; with nothing prepared it changes
    /// nothing.
    /// </summary>
    public void CancelPreparedAutomaticSession()
    {
        NativeSerialPort? port;
        lock (_automaticSessionSync)
        {
            port = _preparedAutomaticPort;
            _preparedAutomaticPort = null;
            _preparedAutomaticPortName = string.Empty;
            _preparedAutomaticSentAt = 0;
        }

        port?.Dispose();
    }

    /// <summary>
    /// Each command goes out as ASCII plus CR LF and is flushed at once, so the device receives one
    /// complete line per call.
    /// </summary>
    private static void WriteLine(NativeSerialPort port, string command)
    {
        var bytes = Encoding.ASCII.GetBytes(command + "\r\n");
        port.Write(bytes);
        port.Flush();
    }

    /// <summary>
    /// Builds one line byte by byte, polling in 120 ms slices so cancellation is checked often. On
    /// timeout it returns what was collected, which is empty if nothing arrived.
    /// </summary>
    private static string ReadLine(NativeSerialPort port, int timeoutMs, CancellationToken cancellationToken)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        var builder = new StringBuilder(256);
        while (Environment.TickCount64 < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var value = port.ReadByte(120);
            if (value is null)
            {
                continue;
            }

            // Each byte becomes one character, so input is read as single-byte text.
            var character = (char)value.Value;
            switch (character)
            {
                // CR is dropped, so both LF and CR LF endings work; LF ends the line.
                case '\r':
                    continue;
                case '\n':
                    return builder.ToString().Trim();
                default:
                    // Control characters, and text past 4096 characters, are dropped and do not
                    // move the deadline. Kept characters do. With timeoutMs 700, a character at
                    // 650 ms moves the deadline to 1350 ms, so only 700 ms of silence after the
                    // last kept character ends the read.
                    if (builder.Length < 4096 && character >= 32)
                    {
                        builder.Append(character);
                        // Eine Zeile, die noch ankommt, wird nicht mitten im Empfang abgeschnitten.
                        deadline = Environment.TickCount64 + timeoutMs;
                    }

                    break;
            }
        }

        // Text without a final newline is returned as is; callers treat a blank result as no line
        // yet.
        return builder.ToString().Trim();
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(FactoryDiagnosticService));
        }
    }

    /// <summary>
    /// Sets the flag before releasing the prepared port; a second call returns immediately.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        CancelPreparedAutomaticSession();
    }
}
