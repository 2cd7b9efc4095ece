/*
 * Works out whether the overlay's capture runtime is running by reading files in the overlay
 * directory, and reports that state to an event sink. RunAsync calls BuildSnapshot once and
 * publishes a connected event and a snapshot event. Unless the Once option is set, it then polls
 * every PollInterval and publishes again only when the snapshot changes. BuildSnapshot prefers
 * fresh timestamped evidence from the tails of debug.log and console.log, found through
 * ReadTailLines, TryParseTimestampedMessage and the telemetry JSON helpers. If neither log has
 * such evidence, it falls back to the irEnabled flag in ShareSettings.json. The only state kept
 * between polls is the last published snapshot and the sequence counter, both local to RunAsync.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NvidiaOverlayCore.Capture;

internal sealed class CompatibilitySnapshotAcquisitionMode : IObserverAcquisitionMode
{
    /// <summary>
    /// Delay between rebuilds of the snapshot in the polling loop.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Log evidence only counts if its timestamp lies between now and this many minutes ago, so old
    /// lines and future-dated lines are ignored.
    /// </summary>
    private static readonly TimeSpan RuntimeEvidenceFreshWindow = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Expects a date and time with milliseconds, then two whitespace-separated tokens, then the
    /// message, which is captured whole into the message group.
    /// </summary>
    private static readonly Regex TimestampLogRegex = new(
        "^(?<ts>\\d{4}-\\d{2}-\\d{2} \\d{2}:\\d{2}:\\d{2}\\.\\d{3})\\s+\\S+\\s+\\S+\\s+(?<message>.*)$",
        RegexOptions.Compiled);
    /// <summary>
    /// Cap of 256 KiB on how much of each log's end is read per poll.
    /// </summary>
    private const int MaxTailBytes = 262144;
    private readonly ObserverOptions _options;

    public CompatibilitySnapshotAcquisitionMode(ObserverOptions options)
    {
        _options = options;
    }

    public async Task RunAsync(IObserverEventSink sink, CancellationToken cancellationToken)
    {
        // Each published event takes the next number, so the two startup events are 1 and 2 and
        // later events continue from 3.
        long sequence = 1;
        var snapshot = BuildSnapshot();
        // Config-fallback snapshots carry no timestamp, so the current time is used for them
        // instead.
        var snapshotObservedAt = snapshot.ObservedAt ?? DateTimeOffset.UtcNow;
        await sink.PublishAsync(new NvidiaObserverEvent(
            "observer-connected",
            sequence++,
            snapshotObservedAt,
            "compatibility-bootstrap",
            1.0,
            snapshot.RuntimeRunning,
            snapshot.EvidenceId,
            "compatibility-snapshot-v1"), cancellationToken);
        // Offset by 10 ms so the snapshot is stamped after the connected event that shares its
        // base time.
        await sink.PublishAsync(new NvidiaObserverEvent(
            "snapshot",
            sequence++,
            snapshotObservedAt.AddMilliseconds(10),
            snapshot.RawKind,
            snapshot.Confidence,
            snapshot.RuntimeRunning,
            snapshot.EvidenceId,
            "compatibility-snapshot-v1"), cancellationToken);

        if (_options.Once)
        {
            return;
        }

        var lastSnapshot = snapshot;
        while (!cancellationToken.IsCancellationRequested)
        {
            // Cancellation normally ends the loop here, because Task.Delay throws
            // OperationCanceledException rather than letting the while condition be rechecked.
            await Task.Delay(PollInterval, cancellationToken);
            var current = BuildSnapshot();
            // A change in confidence or ObservedAt alone publishes nothing. EvidenceId holds a
            // file name and line position, so a newer matching log line at a different position
            // counts as a change even when the state is the same.
            if (current.RuntimeRunning != lastSnapshot.RuntimeRunning ||
                !string.Equals(current.RawKind, lastSnapshot.RawKind, StringComparison.Ordinal) ||
                !string.Equals(current.EvidenceId, lastSnapshot.EvidenceId, StringComparison.Ordinal))
            {
                var observedAt = current.ObservedAt ?? DateTimeOffset.UtcNow;
                // The ir-on or ir-off transition is emitted only when the new state is known. A
                // change to an unknown state (null) produces just the snapshot event.
                if (current.RuntimeRunning != lastSnapshot.RuntimeRunning && current.RuntimeRunning is not null)
                {
                    await sink.PublishAsync(new NvidiaObserverEvent(
                        current.RuntimeRunning == true ? "ir-on" : "ir-off",
                        sequence++,
                        observedAt,
                        current.RawKind,
                        current.Confidence,
                        current.RuntimeRunning,
                        current.EvidenceId,
                        "compatibility-snapshot-v1"), cancellationToken);
                }

                // Offset by 5 ms so that, when a transition event was published, this snapshot is
                // stamped after it.
                await sink.PublishAsync(new NvidiaObserverEvent(
                    "snapshot",
                    sequence++,
                    observedAt.AddMilliseconds(5),
                    current.RawKind,
                    current.Confidence,
                    current.RuntimeRunning,
                    current.EvidenceId,
                    "compatibility-snapshot-v1"), cancellationToken);
                // The comparison baseline moves only when something was published.
                lastSnapshot = current;
            }
        }
    }

    private CompatibilitySnapshot BuildSnapshot()
    {
        var overlayDirectory = ResolveOverlayDirectory();
        var shareSettingsPath = Path.Combine(overlayDirectory, "ShareSettings.json");
        var consoleLogPath = Path.Combine(overlayDirectory, "console.log");
        var debugLogPath = Path.Combine(overlayDirectory, "debug.log");

        var configuredEnabled = TryReadConfiguredEnabled(shareSettingsPath);
        // debug.log is listed first. Candidates are ordered newest first, and OrderByDescending is
        // a stable sort, so when timestamps tie the debug.log result wins.
        var runtimeSnapshot = new[]
            {
                TryReadRuntimeEvidence(debugLogPath),
                TryReadRuntimeEvidence(consoleLogPath)
            }
            .Where(item => item is not null)
            .OrderByDescending(item => item!.ObservedAt ?? DateTimeOffset.MinValue)
            .FirstOrDefault();
        // Log evidence, when present, replaces the config result entirely.
        if (runtimeSnapshot is not null)
        {
            return runtimeSnapshot;
        }

        // Only an explicit false in settings yields a known state. A true value or a missing
        // setting both give null, because being enabled does not show that the runtime is running.
        var runtimeRunning = configuredEnabled == false ? false : (bool?)null;
        var confidence = configuredEnabled == false ? 0.35 : 0.15;
        var rawKind = configuredEnabled == false
            ? "compatibility-config-disabled"
            : "compatibility-no-runtime-evidence";
        // The evidence points at the settings file when it decided the result, and otherwise at
        // the directory that was searched.
        var evidenceId = configuredEnabled == false ? shareSettingsPath : overlayDirectory;
        return new CompatibilitySnapshot(runtimeRunning, confidence, rawKind, evidenceId, null);
    }

    private string ResolveOverlayDirectory()
    {
        // A non-blank configured directory overrides the default location under local application
        // data.
        if (!string.IsNullOrWhiteSpace(_options.OverlayDirectory))
        {
            return _options.OverlayDirectory;
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NVIDIA Corporation",
            "NVIDIA Overlay");
    }

    /// <summary>
    /// Returns null when the file is missing, cannot be read or parsed, or lacks a boolean at
    /// settings.video.irEnabled. Every exception is swallowed.
    /// </summary>
    private static bool? TryReadConfiguredEnabled(string shareSettingsPath)
    {
        try
        {
            if (!File.Exists(shareSettingsPath))
            {
                return null;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(shareSettingsPath));
            if (document.RootElement.TryGetProperty("settings", out var settings) &&
                settings.TryGetProperty("video", out var video) &&
                video.TryGetProperty("irEnabled", out var irEnabled) &&
                (irEnabled.ValueKind == JsonValueKind.True || irEnabled.ValueKind == JsonValueKind.False))
            {
                return irEnabled.GetBoolean();
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Walks the tail from the last line backwards, so the first fresh match found is the newest.
    /// Null means no usable evidence or an I/O or parse failure.
    /// </summary>
    private static CompatibilitySnapshot? TryReadRuntimeEvidence(string logPath)
    {
        try
        {
            if (!File.Exists(logPath))
            {
                return null;
            }

            var lines = ReadTailLines(logPath);
            for (var index = lines.Length - 1; index >= 0; index--)
            {
                // Lines without the expected timestamp prefix, such as continuation lines, are
                // skipped, as are stale ones.
                if (!TryParseTimestampedMessage(lines[index], out var timestamp, out var message) ||
                    !IsRuntimeEvidenceFresh(timestamp))
                {
                    continue;
                }

                // Structured telemetry in a line is checked before the plain text markers on that
                // same line.
                if (TryReadTelemetryRuntimeEvidence(message, logPath, index, out var telemetrySnapshot) &&
                    telemetrySnapshot is not null)
                {
                    return telemetrySnapshot;
                }

                if (message.Contains("captureAction:IRStart", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("CaptureState: 1, Mode: 1", StringComparison.OrdinalIgnoreCase))
                {
                    // The evidence id is file name and 1-based line number. That number counts
                    // lines within the tail that was read, not within the whole file.
                    return new CompatibilitySnapshot(
                        true,
                        0.4,
                        "compatibility-log-runtime-on",
                        $"{Path.GetFileName(logPath)}:{index + 1}",
                        timestamp.ToUniversalTime());
                }

                // Capture state 69 in mode 1 is treated as stopped, just like state 0.
                if (message.Contains("captureAction:IRStop", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("CaptureState: 0, Mode: 1", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("CaptureState: 69, Mode: 1", StringComparison.OrdinalIgnoreCase))
                {
                    return new CompatibilitySnapshot(
                        false,
                        0.4,
                        "compatibility-log-runtime-off",
                        $"{Path.GetFileName(logPath)}:{index + 1}",
                        timestamp.ToUniversalTime());
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Only lines containing "events request" are considered. The timestamp used is the event's own
    /// ts field, not the log line's time, and an IRStart or IRStop event with a missing,
    /// unparseable or stale ts is ignored.
    /// </summary>
    private static bool TryReadTelemetryRuntimeEvidence(
        string message,
        string logPath,
        int lineIndex,
        out CompatibilitySnapshot? snapshot)
    {
        snapshot = null;
        if (!message.Contains("events request", StringComparison.OrdinalIgnoreCase) ||
            !TryExtractFirstJsonObject(message, out var json))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            // A top-level events member that is missing or not an array means there is no
            // telemetry evidence.
            if (!document.RootElement.TryGetProperty("events", out var events) ||
                events.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            foreach (var evt in events.EnumerateArray())
            {
                if (!evt.TryGetProperty("parameters", out var parameters) ||
                    parameters.ValueKind != JsonValueKind.Object ||
                    !parameters.TryGetProperty("captureAction", out var captureActionElement) ||
                    captureActionElement.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var captureAction = captureActionElement.GetString();
                if (!string.Equals(captureAction, "IRStart", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(captureAction, "IRStop", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (evt.TryGetProperty("ts", out var tsElement) &&
                    tsElement.ValueKind == JsonValueKind.String &&
                    DateTimeOffset.TryParse(tsElement.GetString(), out var observedAt) &&
                    IsRuntimeEvidenceFresh(observedAt))
                {
                    // Later qualifying events in the array overwrite earlier ones, so the last
                    // fresh IRStart or IRStop in the array decides the result.
                    snapshot = new CompatibilitySnapshot(
                        string.Equals(captureAction, "IRStart", StringComparison.OrdinalIgnoreCase),
                        0.4,
                        string.Equals(captureAction, "IRStart", StringComparison.OrdinalIgnoreCase)
                            ? "compatibility-log-runtime-on"
                            : "compatibility-log-runtime-off",
                        $"{Path.GetFileName(logPath)}:{lineIndex + 1}",
                        observedAt.ToUniversalTime());
                }
            }

            return snapshot is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the substring from the first '{' up to its matching '}', counting depth outside
    /// strings. For example, `x {"a":"}"} y` gives `{"a":"}"}`. It returns false if the braces
    /// never balance.
    /// </summary>
    private static bool TryExtractFirstJsonObject(string value, out string json)
    {
        json = string.Empty;
        var start = value.IndexOf('{');
        if (start < 0)
        {
            return false;
        }

        var depth = 0;
        var inString = false;
        var escaped = false;
        for (var index = start; index < value.Length; index++)
        {
            var current = value[index];
            if (escaped)
            {
                escaped = false;
                continue;
            }

            // A backslash escapes the next character only inside a string, so an escaped quote
            // does not end the string.
            if (current == '\\' && inString)
            {
                escaped = true;
                continue;
            }

            if (current == '"')
            {
                inString = !inString;
                continue;
            }

            if (inString)
            {
                continue;
            }

            if (current == '{')
            {
                depth++;
                continue;
            }

            if (current != '}')
            {
                continue;
            }

            depth--;
            if (depth == 0)
            {
                json = value[start..(index + 1)];
                return true;
            }
        }

        return false;
    }

    private static bool TryParseTimestampedMessage(string line, out DateTimeOffset observedAt, out string message)
    {
        observedAt = default;
        message = string.Empty;

        var match = TimestampLogRegex.Match(line);
        if (!match.Success)
        {
            return false;
        }

        // The captured time has no offset, so DateTimeOffset.TryParse takes the local offset. This
        // matches the comparison against DateTimeOffset.Now in IsRuntimeEvidenceFresh.
        if (!DateTimeOffset.TryParse(match.Groups["ts"].Value, out observedAt))
        {
            return false;
        }

        message = match.Groups["message"].Value;
        return true;
    }

    private static bool IsRuntimeEvidenceFresh(DateTimeOffset observedAt)
    {
        // A negative age means a future timestamp, which is rejected just like one older than the
        // window.
        var age = DateTimeOffset.Now - observedAt;
        return age >= TimeSpan.Zero && age <= RuntimeEvidenceFreshWindow;
    }

    private static string[] ReadTailLines(string logPath)
    {
        // Sharing ReadWrite and Delete lets the file be opened even while another process holds it
        // open for writing or deletion.
        using var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // The cast cannot overflow, because the value is at most MaxTailBytes.
        var bytesToRead = (int)Math.Min(stream.Length, MaxTailBytes);
        if (bytesToRead <= 0)
        {
            return Array.Empty<string>();
        }

        stream.Seek(-bytesToRead, SeekOrigin.End);
        var buffer = new byte[bytesToRead];
        // A single Read may return fewer bytes than requested, so only bytesRead bytes are
        // decoded.
        var bytesRead = stream.Read(buffer, 0, bytesToRead);
        if (bytesRead <= 0)
        {
            return Array.Empty<string>();
        }

        var content = Encoding.UTF8.GetString(buffer, 0, bytesRead);
        // If the read started after the file's beginning, the first line is probably partial and
        // is dropped. For a 300000-byte file, reading starts at 37856. The text up to the first
        // newline is cut unless that newline is the last character.
        if (stream.Position - bytesRead > 0)
        {
            var firstNewline = content.IndexOf('\n');
            if (firstNewline >= 0 && firstNewline + 1 < content.Length)
            {
                content = content[(firstNewline + 1)..];
            }
        }

        // Removing carriage returns handles CRLF endings. Trimming and removing empty entries
        // leave only non-blank lines, in file order.
        return content.Replace("\r", string.Empty, StringComparison.Ordinal).Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// RuntimeRunning null means the state is unknown. ObservedAt is null only for snapshots built
    /// from settings rather than log lines.
    /// </summary>
    private sealed record CompatibilitySnapshot(
        bool? RuntimeRunning,
        double Confidence,
        string RawKind,
        string EvidenceId,
        DateTimeOffset? ObservedAt);
}
