/*
 * Keeps an in-memory picture of a screen-capture overlay's state by reading two JSON settings
 * files and tailing four log files. The log lines become a bounded event queue plus derived
 * fields. Initialize resolves the file paths and must run before RefreshFromDisk. RefreshFromDisk
 * re-reads the JSON and feeds newly appended log bytes, line by line, to per-log parsers. Those
 * parsers update instant-replay, manual-recording, capture-action, filter, IPC-method and command
 * state, and they append OverlayEvent entries. The public getters take the same lock and rebuild
 * snapshots from that state, often by scanning the queue backwards for the newest matching message
 * or multi-line raw block; the event-paging readers skip the lock and page through the concurrent
 * queue by a monotonically increasing cursor.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

/// <summary>
/// Derived state is kept in plain fields guarded by _gate. The event queue and cursor are the
/// exception: they are lock-free, so the paging and search readers can run while a refresh is
/// parsing.
/// </summary>
internal sealed class OverlayStateStore
{
    /// <summary>
    /// Indented, case-insensitive options; ToPlainObject uses these to turn stored JSON nodes into
    /// plain deserialized values.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Same case-insensitive reading as JsonOptions but without indentation, so serialized output
    /// stays on a single line.
    /// </summary>
    public static readonly JsonSerializerOptions IpcJsonOptions = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// BuildMicrophoneSnapshot treats a mic-related event as recent diagnostics when it is at most
    /// two minutes old. Only then do the stricter not-initialized checks for a negative index, a
    /// missing device name or a settings error apply. With older signals, the last known device
    /// list is trusted instead.
    /// </summary>
    private static readonly TimeSpan MicDiagnosticsFreshWindow = TimeSpan.FromMinutes(2);
    /// <summary>
    /// FindLatestStorageIssueEvent matches these substrings case-insensitively against queued event
    /// messages. The newest match, if the evaluator still deems it fresh, forces the storage
    /// diagnosis to blocked.
    /// </summary>
    private static readonly string[] StorageIssueTerms =
    [
        "disk full",
        "out of space",
        "no space left",
        "not enough free space",
        "insufficient storage",
        "storage full",
        "error_disk_full",
        "enospc",
    ];

    /// <summary>
    /// Splits a console line into a date and time with milliseconds, an uppercase level, a source
    /// token without spaces and the remaining message. Lines that fail this pattern are queued as
    /// console/raw events, and those raw events later form the bodies of raw blocks.
    /// </summary>
    private static readonly Regex TimestampLogRegex = new(
        @"^(?<ts>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3})\s+(?<level>[A-Z]+)\s+(?<source>[^\s]+)\s+(?<message>.*)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Finds a compact fragment "captureAction":"X" with no spaces around the colon. Only the first
    /// match in a message is used, and only when the telemetry parser found nothing in that
    /// message.
    /// </summary>
    private static readonly Regex CaptureActionRegex = new(
        @"""captureAction"":""(?<action>[^""]+)""",
        RegexOptions.Compiled);

    /// <summary>
    /// Captures filter, attribute and value in that order, lazily skipping any text between them,
    /// so one message can yield several matches. Each match is stored in _freestyleValues under the
    /// key "&lt;filter&gt; / &lt;attribute&gt;".
    /// </summary>
    private static readonly Regex ProcessingFilterRegex = new(
        @"""processingFilter"":""(?<filter>[^""]+)"".*?""processingFilterAttribute"":""(?<attribute>[^""]+)"".*?""processingFilterAttributeValue"":""(?<value>[^""]+)""",
        RegexOptions.Compiled);

    /// <summary>
    /// Reads the recordingState value, allowing whitespace after the colon. ParseConsoleLogLine
    /// applies it only to messages that also contain "Capture Event".
    /// </summary>
    private static readonly Regex RecordingStateRegex = new(
        @"""recordingState"":\s*""(?<state>[^""]+)""",
        RegexOptions.Compiled);

    /// <summary>
    /// Picks the first capture keyword in a cxnative control line, ignoring case, for the command
    /// tally. The captured text keeps its own casing, but _commands is case-insensitive, so
    /// differently cased variants add to one entry.
    /// </summary>
    private static readonly Regex CaptureControlKeywordRegex = new(
        @"(?<command>IRStart|IRStop|MRStart|MRStop|MRSave|Screenshot|SaveReplay)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// For example, "CaptureSessionControl: session: 1f, cmd: 3, pid: 42" yields op
    /// CaptureSessionControl, session "1f", cmd 3 and pid 42. The pid part is optional and may be
    /// negative.
    /// </summary>
    private static readonly Regex CaptureSessionRegex = new(
        @"(?<op>GetCaptureSessionParam|SetCaptureSessionParam|CaptureSessionControl):\s*session:\s*(?<session>[0-9A-Fa-f]+),\s*cmd:\s*(?<cmd>\d+)(?:,\s*pid:\s*(?<pid>-?\d+))?",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches "Notification Message Id: &lt;id&gt;, wParam: &lt;n&gt;, lParam: &lt;n&gt;".
    /// GetTraceCaptureSession uses the three numbers together as the de-duplication key for
    /// callbacks.
    /// </summary>
    private static readonly Regex CallbackNotificationRegex = new(
        @"Notification Message Id:\s*(?<id>\d+),\s*wParam:\s*(?<wparam>-?\d+),\s*lParam:\s*(?<lparam>-?\d+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches "CaptureState: &lt;state&gt;, Mode: &lt;mode&gt;". The two integers drive
    /// UpdateCaptureStatesFromObservation and the state-transition list in GetTraceCaptureSession.
    /// </summary>
    private static readonly Regex CaptureStateRegex = new(
        @"CaptureState:\s*(?<state>\d+),\s*Mode:\s*(?<mode>\d+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex MicNameRegex = new(
        @"""name""\s*:\s*""(?<name>[^""]+)""",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Reads a possibly negative "Current Index" value. A negative index leaves no selected device
    /// and can mark the microphone as not initialized.
    /// </summary>
    private static readonly Regex CurrentIndexRegex = new(
        @"Current Index:\s*(?<index>-?\d+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// This regex and the next two are line-by-line fallbacks for the "GetMicSettings error:"
    /// block. They are tried only when the block cannot be parsed as JSON or lacks the matching
    /// property.
    /// </summary>
    private static readonly Regex JsonErrorCodeRegex = new(
        @"""code""\s*:\s*(?<code>-?\d+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex JsonErrorMessageRegex = new(
        @"""message""\s*:\s*""(?<message>[^""]+)""",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex JsonIndexRegex = new(
        @"""index""\s*:\s*(?<index>-?\d+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Cxnative lines carry an ISO-like local timestamp, a single-letter level in brackets and the
    /// message. ParseCxNativeLogLine maps D, E and W to debug, error and warn, and any other letter
    /// to info.
    /// </summary>
    private static readonly Regex CxNativeTimestampRegex = new(
        @"^(?<ts>\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}\.\d{3})\[(?<level>[A-Z])\]\s+(?<message>.*)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Recognises only IR_START and IR_STOP inside an "IN" control line. Any text between "IN " and
    /// "cmd:" is skipped, and other commands fall through to the trace handling.
    /// </summary>
    private static readonly Regex CaptureCoreControlRegex = new(
        @"CaptureSessionControl:\s*IN .*cmd:\s*\((?<cmd>IR_START|IR_STOP)\)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex CaptureCoreDvrActiveRegex = new(
        @"DVR Active = (?<active>true|false)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// The running(...) number is passed to TryMapCaptureCoreRunningStatus. The enabled and user
    /// values are captured here but not used.
    /// </summary>
    private static readonly Regex CaptureCoreGetStatusRegex = new(
        @"GetStatus:\s*OUT\s*enabled\((?<enabled>\d+)\)\s*user\((?<user>\d+)\)\s*running\((?<running>\d+)\)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// For example, "[14:09:05:07:123]" gives day 14 at 09:05:07.123. The line carries no month or
    /// year, so ParseCaptureCoreTimestamp infers them from the current clock.
    /// </summary>
    private static readonly Regex CaptureCoreTimestampRegex = new(
        @"^\[(?<day>\d{1,2}):(?<hour>\d{1,2}):(?<minute>\d{1,2}):(?<second>\d{1,2}):(?<millisecond>\d{1,3})\]",
        RegexOptions.Compiled);

    /// <summary>
    /// Guards the JSON nodes, file statuses, read positions, capture state and dictionaries.
    /// Monitor locks are re-entrant, so GetStateSnapshot can call the other public getters that
    /// take this lock again on the same thread.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Holds parsed log lines oldest-first. Enqueue trims it back to MaxEventQueueSize by dropping
    /// the oldest entries, so backward scans see at most the last 10000 events.
    /// </summary>
    private readonly ConcurrentQueue<OverlayEvent> _events = new();
    private readonly OverlayOptions _options;
    private readonly ILogger<OverlayStateStore> _logger;

    /// <summary>
    /// Holds the last cursor handed out. Enqueue increments it with Interlocked and
    /// GetCurrentCursor reads it the same way, so the lock-free readers see consistent values.
    /// </summary>
    private long _nextCursor;
    /// <summary>
    /// Hold the last successfully parsed settings and tracker documents. Each is set to null when
    /// its file is missing.
    /// </summary>
    private JsonNode? _shareSettings;
    private JsonNode? _ugcTracker;
    private FileStatus _shareSettingsStatus = new();
    private FileStatus _ugcTrackerStatus = new();
    private FileStatus _consoleLogStatus = new();
    private FileStatus _debugLogStatus = new();
    private FileStatus _cxNativeLogStatus = new();
    private FileStatus _captureCoreLogStatus = new();
    /// <summary>
    /// These stay empty until Initialize runs, so RefreshFromDisk must not be called before it.
    /// </summary>
    private string _shareSettingsPath = string.Empty;
    private string _ugcTrackerPath = string.Empty;
    private string _consoleLogPath = string.Empty;
    private string _debugLogPath = string.Empty;
    private string _cxNativeLogPath = string.Empty;
    private string _captureCoreLogPath = string.Empty;
    /// <summary>
    /// Byte offsets where the next read of each log starts. TrackTextFile moves one to the tail of
    /// the file on reset or when the file shrinks, and sets it to 0 when the file is missing.
    /// </summary>
    private long _consolePosition;
    private long _debugPosition;
    private long _cxNativePosition;
    private long _captureCorePosition;

    /// <summary>
    /// The latest instant-replay and manual-recording state; null means nothing has been observed
    /// yet. The Update* helpers replace a value only with an observation whose timestamp is not
    /// older than the stored one.
    /// </summary>
    private bool? _instantReplayRunning;
    private bool? _manualRecordingActive;
    private string? _lastCaptureAction;
    private string? _lastRecordingState;
    private DateTimeOffset? _lastCaptureAt;
    private DateTimeOffset? _lastInstantReplayStateAt;
    private string? _lastInstantReplayStateSource;
    /// <summary>
    /// Metadata of the update that last set _instantReplayRunning. BuildRuntimeEvidence returns it,
    /// paired with whichever source the snapshot reports.
    /// </summary>
    private string? _lastInstantReplayRawKind;
    private double? _lastInstantReplayConfidence;
    private string? _lastInstantReplayEvidenceId;
    private string? _lastInstantReplaySourceBuild;
    private DateTimeOffset? _lastManualRecordingStateAt;
    /// <summary>
    /// Runtime observations kept newest-first and capped at MaxRuntimeObservationCount.
    /// Observations are recorded even when they are too old to change the current state.
    /// </summary>
    private readonly List<InstantReplayRuntimeObservation> _instantReplayRuntimeObservations = [];
    /// <summary>
    /// Maps the key "&lt;filter&gt; / &lt;attribute&gt;" to its latest value. Later lines overwrite
    /// earlier ones regardless of timestamp.
    /// </summary>
    private readonly Dictionary<string, string> _freestyleValues = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by "system|module|method", ignoring case. Each entry counts how often that IPC method
    /// appeared.
    /// </summary>
    private readonly Dictionary<string, ObservedIpcMethod> _ipcMethods = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ObservedCommand> _commands = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The first read, or a re-read after truncation, starts 512 KiB (524288 bytes) before the end
    /// of each log instead of at byte zero.
    /// </summary>
    private const int InitialTailBytes = 524288;
    private const int MaxEventQueueSize = 10000;
    private const int MaxRuntimeObservationCount = 64;
    /// <summary>
    /// Free space at or below 2 GiB marks the capture drive as low; at or below 512 MiB marks it as
    /// blocked. For example, 1.5 GiB free is low but not blocked.
    /// </summary>
    private const long StorageWarningBytes = 2147483648L;
    private const long StorageBlockingBytes = 536870912L;

    public OverlayStateStore(IOptions<OverlayOptions> options, ILogger<OverlayStateStore> logger)
    {
        // The options value is read once here, so later option changes are not picked up by this
        // instance.
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Resolves every file path from OverlayDirectory, falling back to a fixed vendor folder under
    /// the user's local application data when that option is blank. It then does a first refresh
    /// with resetLogPositions true, so each log is read from its last 512 KiB.
    /// </summary>
    public void Initialize()
    {
        var root = _options.OverlayDirectory;
        if (string.IsNullOrWhiteSpace(root))
        {
            root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NVIDIA Corporation", "NVIDIA Overlay");
        }

        _shareSettingsPath = Path.Combine(root, "ShareSettings.json");
        _ugcTrackerPath = Path.Combine(root, "UGCTracker.json");
        _consoleLogPath = Path.Combine(root, "console.log");
        _debugLogPath = Path.Combine(root, "debug.log");
        _cxNativeLogPath = Path.Combine(root, "CxNative_NVIDIA Overlay.log");
        // The capture-core log lives outside the overlay folder. It comes from options when set,
        // otherwise from a fixed folder under common application data.
        _captureCoreLogPath = string.IsNullOrWhiteSpace(_options.CaptureCoreLogPath)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NVIDIA Corporation", "ShadowPlay", "CaptureCore.log")
            : _options.CaptureCoreLogPath;

        RefreshFromDisk(resetLogPositions: true);
    }

    /// <summary>
    /// Re-reads both JSON files, then hands each log only the bytes appended since the previous
    /// call. Everything happens under _gate, so a concurrent getter sees the state either before or
    /// after a whole refresh.
    /// </summary>
    public void RefreshFromDisk(bool resetLogPositions = false)
    {
        lock (_gate)
        {
            _shareSettingsStatus = ReadJsonFile(_shareSettingsPath, ref _shareSettings);
            _ugcTrackerStatus = ReadJsonFile(_ugcTrackerPath, ref _ugcTracker);
            _consoleLogStatus = TrackTextFile(_consoleLogPath, ref _consolePosition, resetLogPositions, ParseConsoleLogLine);
            _debugLogStatus = TrackTextFile(_debugLogPath, ref _debugPosition, resetLogPositions, ParseDebugLogLine);
            _cxNativeLogStatus = TrackTextFile(_cxNativeLogPath, ref _cxNativePosition, resetLogPositions, ParseCxNativeLogLine);
            _captureCoreLogStatus = TrackTextFile(_captureCoreLogPath, ref _captureCorePosition, resetLogPositions, ParseCaptureCoreLogLine);
        }
    }

    public object GetStateSnapshot()
    {
        lock (_gate)
        {
            // Each member calls a public getter that takes _gate again; because the lock is
            // re-entrant, this does not deadlock. The ugc counts are 0 when the tracker or its
            // arrays are missing.
            return new
            {
                instantReplay = GetInstantReplayState(),
                recording = GetRecordingState(),
                mic = GetMicrophoneState(),
                storage = GetStorageDiagnosis(),
                freestyle = GetFreestyleState(),
                ugc = new
                {
                    count = CountArray(_ugcTracker?["UGC"]),
                    appsCount = CountArray(_ugcTracker?["apps"]),
                    info = ToPlainObject(_ugcTracker?["info"])
                },
                ipcMethods = _ipcMethods.Count,
                commands = _commands.Count,
                files = GetFileStatus()
            };
        }
    }

    public object GetShareSettings()
    {
        lock (_gate)
        {
            // Returns the "settings" property when present, otherwise the whole document; a
            // missing file gives null.
            return ToPlainObject(_shareSettings?["settings"] ?? _shareSettings);
        }
    }

    public object GetRawShareSettings()
    {
        lock (_gate)
        {
            return ToPlainObject(_shareSettings);
        }
    }

    public object GetRawUgcTracker()
    {
        lock (_gate)
        {
            return ToPlainObject(_ugcTracker);
        }
    }

    public object GetInstantReplayState()
    {
        lock (_gate)
        {
            // Builds a snapshot with the log-block fallback enabled and converts it to an
            // anonymous object for serialization.
            return ToInstantReplayStateObject(BuildInstantReplaySnapshot());
        }
    }

    public object GetRecordingState()
    {
        lock (_gate)
        {
            return ToRecordingStateObject(BuildRecordingSnapshot());
        }
    }

    public object GetMicrophoneState()
    {
        lock (_gate)
        {
            var snapshot = BuildMicrophoneSnapshot();
            // Scans newest-first for the most recent mic-related event of any kind and reports it
            // as lastEvent.
            var lastMicEvent = _events.Reverse().FirstOrDefault(e =>
                e.Message.Contains("GetMic", StringComparison.OrdinalIgnoreCase) ||
                e.Message.Contains("MicMode", StringComparison.OrdinalIgnoreCase) ||
                e.Message.Contains("All Mic Data", StringComparison.OrdinalIgnoreCase) ||
                e.Message.Contains("Current Index", StringComparison.OrdinalIgnoreCase));
            var micModeBlock = FindLatestRawBlock("GetMicMode returns:");
            var micModeNode = ParseJsonNodeFromBlock(micModeBlock);

            return new
            {
                mode = snapshot.Mode,
                initialized = snapshot.Initialized,
                initializationReason = snapshot.InitializationReason,
                currentIndex = snapshot.CurrentIndex,
                deviceCount = snapshot.DeviceCount,
                enabledDeviceCount = snapshot.EnabledDeviceCount,
                selectedName = snapshot.SelectedName,
                settingsErrorCode = snapshot.SettingsErrorCode,
                settingsErrorMessage = snapshot.SettingsErrorMessage,
                settingsRequestIndex = snapshot.SettingsRequestIndex,
                lastSettingsErrorAt = snapshot.LastSettingsErrorAt,
                lastEvent = lastMicEvent is null ? null : new
                {
                    lastMicEvent.Timestamp,
                    lastMicEvent.Source,
                    lastMicEvent.Level,
                    lastMicEvent.Message
                },
                rawMicMode = micModeNode is null ? null : ToPlainObject(micModeNode)
            };
        }
    }

    /// <summary>
    /// Reparses the newest "All Mic Data:" block, which may span up to 120 following raw lines, and
    /// pairs it with the newest "Current Index:" event. This repeats the device work of
    /// BuildMicrophoneSnapshot but also exposes the raw lines.
    /// </summary>
    public object GetMicrophoneDevices()
    {
        lock (_gate)
        {
            var allMicBlock = FindLatestRawBlock("All Mic Data:", 120);
            var selectedEvent = _events.Reverse().FirstOrDefault(e =>
                e.Message.Contains("Current Index:", StringComparison.OrdinalIgnoreCase));
            var selectedIndex = selectedEvent is null ? null : ParseIntFromRegex(CurrentIndexRegex, selectedEvent.Message, "index");
            var devices = ParseMicrophoneDevices(allMicBlock);
            return new
            {
                currentIndex = selectedIndex,
                deviceCount = devices.Count,
                devices,
                selectedDevice = selectedIndex is null || selectedIndex < 0 ? null : devices.FirstOrDefault(x => x.Index == selectedIndex),
                rawAllMicData = allMicBlock is null ? null : new
                {
                    allMicBlock.Timestamp,
                    lines = allMicBlock.Lines
                },
                lastCurrentIndexEvent = selectedEvent is null ? null : new
                {
                    selectedEvent.Timestamp,
                    selectedEvent.Source,
                    selectedEvent.Level,
                    selectedEvent.Message
                }
            };
        }
    }

    public object GetFreestyleState()
    {
        lock (_gate)
        {
            // Finds the newest filter or enable-related event for lastEvent. freestyleActive is
            // derived separately from the newest event that mentions freestyleActive.
            var lastFreestyle = _events.Reverse().FirstOrDefault(e =>
                e.Message.Contains("processingFilter", StringComparison.OrdinalIgnoreCase) ||
                e.Message.Contains("freestyleActive", StringComparison.OrdinalIgnoreCase) ||
                e.Message.Contains("SetAnselEnable", StringComparison.OrdinalIgnoreCase) ||
                e.Message.Contains("AnselFreestyle", StringComparison.OrdinalIgnoreCase));
            return new
            {
                freestyleActive = ParseFreestyleActiveFromEvents(),
                processingFilters = _freestyleValues.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
                lastEvent = lastFreestyle is null ? null : new
                {
                    lastFreestyle.Timestamp,
                    lastFreestyle.Source,
                    lastFreestyle.Level,
                    lastFreestyle.Message
                }
            };
        }
    }

    /// <summary>
    /// Returns the newest UGC entries first. For example, with five entries and take 2, entries 5
    /// and 4 are returned. take is raised to at least 1, and count is the full array length, not
    /// the number returned.
    /// </summary>
    public object GetRecentGallery(int take)
    {
        lock (_gate)
        {
            if (_ugcTracker?["UGC"] is not JsonArray ugc)
            {
                return new
                {
                    count = 0,
                    items = Array.Empty<object>(),
                    info = (object?)null,
                };
            }

            var items = ugc
                .Reverse()
                .Take(Math.Max(1, take))
                .Select(ToPlainObject)
                .ToArray();

            return new
            {
                count = ugc.Count,
                items,
                info = ToPlainObject(_ugcTracker?["info"]),
            };
        }
    }

    /// <summary>
    /// Reads the concurrent queue without _gate. Reverse, Take, Reverse yields the last take events
    /// in chronological order; for example, events 1–5 with take 2 give 4 and 5.
    /// </summary>
    public IReadOnlyList<OverlayEvent> GetRecentEvents(int take)
    {
        var safeTake = Math.Max(1, take);
        return _events.Reverse().Take(safeTake).Reverse().ToArray();
    }

    /// <summary>
    /// Returns events whose cursor exceeds the given one, oldest first, up to take. For example,
    /// with cursors 5–9, cursor 6 and take 2 give 7 and 8, and nextCursor becomes 8.
    /// </summary>
    public EventBatch GetEventsSince(long cursor, int take)
    {
        var safeTake = Math.Max(1, take);
        var items = _events.Where(e => e.Cursor > cursor).Take(safeTake).ToArray();
        // An empty batch hands back the caller's cursor unchanged, so polling again repeats the
        // same query. A cursor older than the queue's oldest event simply starts at the oldest
        // retained event.
        var nextCursor = items.Length == 0 ? cursor : items[^1].Cursor;
        return new EventBatch(nextCursor, items);
    }

    public long GetCurrentCursor()
    {
        return Interlocked.Read(ref _nextCursor);
    }

    /// <summary>
    /// Blank queries return nothing. Otherwise the newest take matches across message, source or
    /// level are returned, ignoring case, in chronological order.
    /// </summary>
    public IReadOnlyList<OverlayEvent> SearchRecentEvents(string query, int take)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return [];
        }

        var safeTake = Math.Max(1, take);
        return _events
            .Where(e =>
                e.Message.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                e.Source.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                e.Level.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Reverse()
            .Take(safeTake)
            .Reverse()
            .ToArray();
    }

    public object GetObservedIpcMethods()
    {
        lock (_gate)
        {
            // Most-seen methods come first; ties are broken by system, module and method name.
            return new
            {
                count = _ipcMethods.Count,
                methods = _ipcMethods.Values
                    .OrderByDescending(x => x.Count)
                    .ThenBy(x => x.System)
                    .ThenBy(x => x.Module)
                    .ThenBy(x => x.Method)
                    .ToArray()
            };
        }
    }

    public object GetObservedCommands()
    {
        lock (_gate)
        {
            return new
            {
                count = _commands.Count,
                commands = _commands.Values
                    .OrderByDescending(x => x.Count)
                    .ThenBy(x => x.Name)
                    .ToArray()
            };
        }
    }

    public object GetTraceIpc()
    {
        lock (_gate)
        {
            // Returns up to 60 IPC-related events, newest first.
            var recent = _events
                .Where(e => e.Message.Contains("QUERY_IPC_EXTENSION_MESSAGE", StringComparison.OrdinalIgnoreCase) ||
                            e.Message.Contains("GetMicSettings", StringComparison.OrdinalIgnoreCase) ||
                            e.Message.Contains("Bridge Query", StringComparison.OrdinalIgnoreCase))
                .Reverse()
                .Take(60)
                .Select(e => new
                {
                    e.Timestamp,
                    e.Source,
                    e.Level,
                    e.Message
                })
                .ToArray();

            return new
            {
                knownMethods = _ipcMethods.Values
                    .OrderByDescending(x => x.Count)
                    .ThenBy(x => x.System)
                    .ThenBy(x => x.Module)
                    .ThenBy(x => x.Method)
                    .ToArray(),
                recentEvents = recent
            };
        }
    }

    public object GetTraceActions()
    {
        lock (_gate)
        {
            // Returns up to 80 capture-action and instant-replay related events, newest first.
            var recent = _events
                .Where(e => e.Message.Contains("captureAction", StringComparison.OrdinalIgnoreCase) ||
                            e.Message.Contains("CaptureSaved", StringComparison.OrdinalIgnoreCase) ||
                            e.Message.Contains("SetAnselEnable", StringComparison.OrdinalIgnoreCase) ||
                            e.Message.Contains("Manual Record", StringComparison.OrdinalIgnoreCase) ||
                            e.Message.Contains("IR Started", StringComparison.OrdinalIgnoreCase) ||
                            e.Message.Contains("IR Enabled", StringComparison.OrdinalIgnoreCase) ||
                            e.Message.Contains("IR Disabled", StringComparison.OrdinalIgnoreCase))
                .Reverse()
                .Take(80)
                .Select(e => new
                {
                    e.Timestamp,
                    e.Source,
                    e.Level,
                    e.Message
                })
                .ToArray();

            return new
            {
                knownCommands = _commands.Values.OrderByDescending(x => x.Count).ThenBy(x => x.Name).ToArray(),
                recentEvents = recent
            };
        }
    }

    public object GetTraceCaptureSession(int take)
    {
        lock (_gate)
        {
            // Makes one pass over the queue in order, collecting capture-session commands,
            // de-duplicated callback notifications and capture-state transitions. Events dropped
            // from the queue are no longer counted.
            var observations = new List<CaptureSessionObservation>();
            var callbacks = new Dictionary<string, CallbackObservation>(StringComparer.OrdinalIgnoreCase);
            var stateTransitions = new List<object>();

            foreach (var item in _events)
            {
                if (TryParseCaptureSessionMessage(item.Message, out var observation))
                {
                    observations.Add(observation with
                    {
                        Timestamp = item.Timestamp,
                        Source = item.Source,
                        Level = item.Level,
                        Message = item.Message,
                    });
                }

                if (TryParseCallbackNotification(item.Message, out var callback))
                {
                    // Callbacks with the same id, wParam and lParam share one entry. The first
                    // sighting sets Timestamp, LastSeen and Source, and each later one raises
                    // Count and updates LastSeen and Message.
                    var key = $"{callback.Id}|{callback.WParam}|{callback.LParam}";
                    if (!callbacks.TryGetValue(key, out var existing))
                    {
                        callbacks[key] = callback with
                        {
                            Timestamp = item.Timestamp,
                            LastSeen = item.Timestamp,
                            Source = item.Source,
                            Message = item.Message,
                        };
                    }
                    else
                    {
                        callbacks[key] = existing with
                        {
                            Count = existing.Count + 1,
                            LastSeen = item.Timestamp,
                            Message = item.Message
                        };
                    }
                }

                if (TryParseCaptureState(item.Message, out var stateTransition))
                {
                    stateTransitions.Add(new
                    {
                        item.Timestamp,
                        item.Source,
                        stateTransition.State,
                        stateTransition.Mode,
                        item.Message
                    });
                }
            }

            // Groups by operation and command. Within a group, LastOrDefault is the most recently
            // queued observation, because observations were collected in queue order.
            var grouped = observations
                .GroupBy(x => new { x.Operation, x.Command })
                .Select(g => new
                {
                    operation = g.Key.Operation,
                    command = g.Key.Command,
                    count = g.Count(),
                    firstSeen = g.Min(x => x.Timestamp),
                    lastSeen = g.Max(x => x.Timestamp),
                    lastSession = g.LastOrDefault()?.Session,
                    lastPid = g.LastOrDefault()?.Pid,
                    sample = g.LastOrDefault()?.Message
                })
                .OrderBy(x => x.operation)
                .ThenBy(x => x.command)
                .ToArray();

            // Keeps the last take observations in chronological order, with take raised to at
            // least 1.
            var recent = observations.AsEnumerable()
                .Reverse()
                .Take(Math.Max(1, take))
                .Reverse()
                .ToArray();

            return new
            {
                groupedCommands = grouped,
                callbacks = callbacks.Values.OrderByDescending(x => x.LastSeen).ThenBy(x => x.Id).ToArray(),
                stateTransitions = stateTransitions.TakeLast(40).ToArray(),
                recentObservations = recent
            };
        }
    }

    public object GetCommandMap()
    {
        lock (_gate)
        {
            // Each entry looks up the newest observation for its "operation|command" key, so
            // observed, lastSeen and sample reflect only events still in the queue.
            var grouped = BuildCaptureSessionGroupedObservations();
            object[] entries =
            [
                BuildCommandMapEntry(grouped, "CaptureSessionControl", 1, "manual-record-start", "Starts a manual record session.", "high", ["followed by CaptureState 1, Mode 0"]),
                BuildCommandMapEntry(grouped, "CaptureSessionControl", 2, "manual-record-stop", "Stops an active manual record session.", "high", ["followed by CaptureState 0, Mode 0", "often adjacent to capture-saved notifications"]),
                BuildCommandMapEntry(grouped, "CaptureSessionControl", 3, "instant-replay-start", "Turns Instant Replay on / starts replay buffering.", "high", ["followed by CaptureState 68 then 1, Mode 1", "correlates with telemetry IRStart"]),
                BuildCommandMapEntry(grouped, "CaptureSessionControl", 4, "instant-replay-stop", "Turns Instant Replay off / stops replay buffering.", "high", ["followed by CaptureState 69, Mode 1", "correlates with telemetry IRStop"]),
                BuildCommandMapEntry(grouped, "CaptureSessionControl", 5, "save-replay", "Likely saves the current replay buffer.", "medium", ["rare", "seen while Instant Replay was active"]),
                BuildCommandMapEntry(grouped, "CaptureSessionControl", 14, "set-ansel-freestyle", "Likely related to Freestyle / Ansel enable-state changes.", "medium", ["clusters near SetAnselEnable activity"])
            ];

            return new
            {
                readOnly = false,
                entries
            };
        }
    }

    /// <summary>
    /// Checks for a key of the form "CaptureSessionControl|3", ignoring case. It rebuilds the
    /// grouping from the queue on every call.
    /// </summary>
    public bool HasObservedCaptureSessionCommand(string operation, int command)
    {
        lock (_gate)
        {
            var grouped = BuildCaptureSessionGroupedObservations();
            return grouped.ContainsKey($"{operation}|{command}");
        }
    }

    public InstantReplaySnapshot ReadInstantReplaySnapshot()
    {
        lock (_gate)
        {
            return BuildInstantReplaySnapshot();
        }
    }

    /// <summary>
    /// Bundles all four read-side snapshots, built under one lock acquisition so they reflect the
    /// same state.
    /// </summary>
    public OverlayDiagnosticsCompatibilitySnapshot GetDiagnosticsCompatibilitySnapshot()
    {
        lock (_gate)
        {
            return new OverlayDiagnosticsCompatibilitySnapshot(
                Kind: "compatibility-snapshot",
                Authority: "diagnostics-only",
                InstantReplay: BuildInstantReplaySnapshot(),
                Recording: BuildRecordingSnapshot(),
                Microphone: BuildMicrophoneSnapshot(),
                Storage: BuildStorageDiagnosis());
        }
    }

    /// <summary>
    /// Builds a snapshot from caller-supplied runtime values without changing stored state. The raw
    /// status block is not consulted, even when runtimeObservedAt is null.
    /// </summary>
    public InstantReplaySnapshot CreateInstantReplaySnapshot(bool? runtimeRunning, DateTimeOffset? runtimeObservedAt, string? runtimeSource)
    {
        lock (_gate)
        {
            return BuildInstantReplaySnapshot(runtimeRunning, runtimeObservedAt, runtimeSource, bypassFallbackQuery: true);
        }
    }

    /// <summary>
    /// Shorthand that uses the source as the raw kind and a confidence of 1.0, with no evidence id
    /// or build.
    /// </summary>
    public InstantReplaySnapshot ApplyRuntimeObservation(bool runtimeRunning, DateTimeOffset observedAt, string runtimeSource)
    {
        return ApplyRuntimeObservation(runtimeRunning, observedAt, runtimeSource, runtimeSource, 1.0, null, null);
    }

    public InstantReplaySnapshot ApplyRuntimeObservation(bool runtimeRunning, DateTimeOffset observedAt, string runtimeSource, string rawKind, double confidence, string? evidenceId, string? sourceBuild)
    {
        lock (_gate)
        {
            UpdateInstantReplayRunning(runtimeRunning, observedAt, runtimeSource, rawKind, confidence, evidenceId, sourceBuild);
            // Records the observation, then reports the stored state rather than the arguments. An
            // observation older than the current state is logged in the observation list but does
            // not replace it.
            return BuildInstantReplaySnapshot(_instantReplayRunning, _lastInstantReplayStateAt, _lastInstantReplayStateSource ?? "unknown", bypassFallbackQuery: true);
        }
    }

    public RecordingSnapshot ReadRecordingSnapshot()
    {
        lock (_gate)
        {
            return BuildRecordingSnapshot();
        }
    }

    public MicrophoneSnapshot ReadMicrophoneSnapshot()
    {
        lock (_gate)
        {
            return BuildMicrophoneSnapshot();
        }
    }

    public HotkeyBinding? GetShortcutBinding(string name)
    {
        lock (_gate)
        {
            return BuildShortcutBinding(name);
        }
    }

    public StorageDiagnosis ReadStorageDiagnosis()
    {
        lock (_gate)
        {
            return BuildStorageDiagnosis();
        }
    }

    /// <summary>
    /// Write control is offered only through configured shortcuts. If none of the three bindings
    /// parses, mode becomes "disabled" and supportedActions is empty.
    /// </summary>
    public object GetCapabilities()
    {
        lock (_gate)
        {
            var dvrToggleBinding = BuildShortcutBinding("DVRToggle");
            var recordToggleBinding = BuildShortcutBinding("RecordToggle");
            var saveBinding = BuildShortcutBinding("DVRSave");
            var hasConfiguredCaptureControls = dvrToggleBinding is not null || recordToggleBinding is not null || saveBinding is not null;
            var supportedActions = new[]
            {
                dvrToggleBinding is null ? null : (object)new
                {
                    name = dvrToggleBinding.Name,
                    display = dvrToggleBinding.DisplayText,
                    virtualKeys = dvrToggleBinding.VirtualKeys
                },
                recordToggleBinding is null ? null : (object)new
                {
                    name = recordToggleBinding.Name,
                    display = recordToggleBinding.DisplayText,
                    virtualKeys = recordToggleBinding.VirtualKeys
                },
                saveBinding is null ? null : (object)new
                {
                    name = saveBinding.Name,
                    display = saveBinding.DisplayText,
                    virtualKeys = saveBinding.VirtualKeys
                }
            }.Where(item => item is not null).ToArray();

            return new
            {
                checks = new
                {
                    shareSettings = true,
                    ugcTracker = true,
                    consoleLog = true,
                    debugLog = true,
                    cxNativeLog = true,
                    captureCoreLog = true,
                    instantReplay = true,
                    recording = true,
                    microphone = true
                },
                writeControl = new
                {
                    available = hasConfiguredCaptureControls,
                    mode = hasConfiguredCaptureControls ? "hotkey" : "disabled",
                    preferHotkeys = false,
                    dvrToggle = dvrToggleBinding != null,
                    recordToggle = recordToggleBinding != null,
                    dvrSave = saveBinding != null,
                    nativeIpc = false,
                    directCommand = false,
                    supportedActions
                },
                captureSessionCommands = new[]
                {
                    new { operation = "CaptureSessionControl", command = 3 },
                    new { operation = "CaptureSessionControl", command = 4 },
                    new { operation = "CaptureSessionControl", command = 1 },
                    new { operation = "CaptureSessionControl", command = 2 },
                    new { operation = "CaptureSessionControl", command = 5 }
                },
                notes = new[]
                {
                    "Read-side state is implemented and tested.",
                    hasConfiguredCaptureControls
                        ? "Runtime capture control is available through NVIDIA's configured hotkeys in ShareSettings.json."
                        : "No configured NVIDIA capture shortcuts were found in ShareSettings.json, so runtime write control is unavailable.",
                    "The direct internal command path is still inferred from logs rather than reproduced as a native IPC call."
                }
            };
        }
    }

    public object GetFileStatus()
    {
        lock (_gate)
        {
            return new
            {
                shareSettings = _shareSettingsStatus,
                ugcTracker = _ugcTrackerStatus,
                consoleLog = _consoleLogStatus,
                debugLog = _debugLogStatus,
                cxNativeLog = _cxNativeLogStatus,
                captureCoreLog = _captureCoreLogStatus
            };
        }
    }

    public object GetStorageDiagnosis()
    {
        lock (_gate)
        {
            return BuildStorageDiagnosis();
        }
    }

    /// <summary>
    /// Uses the stored runtime state and allows the fallback to the newest
    /// "GetInstantReplayRunningStatus returns:" block when no runtime time is stored.
    /// </summary>
    private InstantReplaySnapshot BuildInstantReplaySnapshot()
    {
        return BuildInstantReplaySnapshot(
            _instantReplayRunning,
            _lastInstantReplayStateAt,
            _lastInstantReplayStateSource ?? "unknown",
            bypassFallbackQuery: false);
    }

    /// <summary>
    /// Combines the runtime state with the configured irEnabled and irBufferLength settings, a
    /// quality grade, a reason text, the latest evidence and the observation history. The freshness
    /// rule itself comes from InstantReplayStateEvaluator.
    /// </summary>
    private InstantReplaySnapshot BuildInstantReplaySnapshot(bool? runtimeRunning, DateTimeOffset? runtimeObservedAt, string runtimeSource, bool bypassFallbackQuery)
    {
        bool? queryRunning = runtimeRunning;
        DateTimeOffset? queryObservedAt = runtimeObservedAt;
        string queryRuntimeSource = runtimeSource;

        // Used only when no runtime observation time exists: a parsable "status" true or false
        // from the newest status block becomes the runtime state, dated at that block's event
        // timestamp.
        if (!bypassFallbackQuery && !queryObservedAt.HasValue)
        {
            var rawStatusBlock = FindLatestRawBlock("GetInstantReplayRunningStatus returns:");
            if (TryGetFieldFromBlock(rawStatusBlock, "status", out var statusValue) &&
                bool.TryParse(statusValue, out var parsedStatus))
            {
                queryRunning = parsedStatus;
                queryObservedAt = rawStatusBlock?.Timestamp;
                queryRuntimeSource = "query-status";
            }
        }

        var runtimeFresh = InstantReplayStateEvaluator.IsRuntimeFresh(queryObservedAt, DateTimeOffset.Now);
        // Runtime is known only when both a value and a time exist. A null state with a time, or a
        // value without one, counts as unknown.
        var runtimeKnown = queryRunning.HasValue && queryObservedAt.HasValue;
        var configuredEnabled = GetSettingBool(_shareSettings, "video", "irEnabled");
        // Quality is graded from the same fields before the reason text exists, so this snapshot
        // carries empty quality and reason strings.
        var stateQuality = InstantReplayStateEvaluator.GetStateQuality(new InstantReplaySnapshot(
            configuredEnabled,
            queryRunning,
            runtimeKnown,
            runtimeFresh,
            queryObservedAt,
            queryRuntimeSource,
            string.Empty,
            string.Empty,
            GetSettingInt(_shareSettings, "video", "irBufferLength"),
            _lastCaptureAction,
            _lastCaptureAt));
        var stateReason = BuildInstantReplayStateReason(
            configuredEnabled,
            queryRunning,
            runtimeKnown,
            runtimeFresh,
            queryObservedAt,
            queryRuntimeSource);

        return new InstantReplaySnapshot(
            configuredEnabled,
            queryRunning,
            runtimeKnown,
            runtimeFresh,
            queryObservedAt,
            queryRuntimeSource,
            stateQuality,
            stateReason,
            GetSettingInt(_shareSettings, "video", "irBufferLength"),
            _lastCaptureAction,
            _lastCaptureAt,
            BuildRuntimeEvidence(queryRuntimeSource),
            BuildRecentRuntimeObservations());
    }

    private RecordingSnapshot BuildRecordingSnapshot()
    {
        return new RecordingSnapshot(
            _manualRecordingActive,
            _lastRecordingState,
            _lastCaptureAction,
            _lastCaptureAt);
    }

    /// <summary>
    /// Derives mic mode, device list, selection and an initialized verdict from settings and the
    /// newest raw log blocks. Each field's newer log data takes precedence over the settings file.
    /// </summary>
    private MicrophoneSnapshot BuildMicrophoneSnapshot()
    {
        var mode = GetSettingString(_shareSettings, "micmode", "mode");
        var micModeBlock = FindLatestRawBlock("GetMicMode returns:");
        var micModeNode = ParseJsonNodeFromBlock(micModeBlock);
        // A mode found in the newest "GetMicMode returns:" block, either as parsed JSON or as a
        // raw field, overrides the micmode.mode setting.
        if (TryGetJsonString(micModeNode, "mode", out var currentMode) || TryGetFieldFromBlock(micModeBlock, "mode", out currentMode))
        {
            mode = currentMode;
        }

        var allMicBlock = FindLatestRawBlock("All Mic Data:", 120);
        var currentIndexEvent = _events.Reverse().FirstOrDefault(e =>
            e.Message.Contains("Current Index:", StringComparison.OrdinalIgnoreCase));
        var currentIndex = currentIndexEvent is null
            ? null
            : ParseIntFromRegex(CurrentIndexRegex, currentIndexEvent.Message, "index");
        var devices = ParseMicrophoneDevices(allMicBlock);
        var selectedDevice = currentIndex is not null && currentIndex >= 0
            ? devices.FirstOrDefault(x => x.Index == currentIndex)
            : null;
        var enabledDeviceCount = devices.Count(x => x.Enabled == true);
        var settingsErrorBlock = FindLatestRawBlock("GetMicSettings error:");
        var settingsErrorNode = ParseJsonNodeFromBlock(settingsErrorBlock);
        // Each error field is read from the parsed JSON block first, then from the first matching
        // line of the same block via regex.
        var settingsErrorCode = GetNodeInt(settingsErrorNode?["code"]) ?? ParseIntFromBlockRegex(settingsErrorBlock, JsonErrorCodeRegex, "code");
        var settingsErrorMessage = GetNodeString(settingsErrorNode?["message"]) ?? ParseStringFromBlockRegex(settingsErrorBlock, JsonErrorMessageRegex, "message");
        var settingsRequestIndex = GetInt(settingsErrorNode, "request", "payload", "index") ?? ParseIntFromBlockRegex(settingsErrorBlock, JsonIndexRegex, "index");
        // Without an error block, the time of the newest GetMicSettings event logged at error
        // level, or containing "failed", is used instead.
        var lastSettingsErrorAt = settingsErrorBlock?.Timestamp ?? _events.Reverse().FirstOrDefault(e =>
            e.Message.Contains("GetMicSettings", StringComparison.OrdinalIgnoreCase) &&
            (e.Level.Contains("error", StringComparison.OrdinalIgnoreCase) || e.Message.Contains("failed", StringComparison.OrdinalIgnoreCase)))?.Timestamp;
        var initializationSignal = _events.Reverse().FirstOrDefault(e =>
            e.Message.Contains("GetMic", StringComparison.OrdinalIgnoreCase) ||
            e.Message.Contains("MicMode", StringComparison.OrdinalIgnoreCase) ||
            e.Message.Contains("All Mic Data", StringComparison.OrdinalIgnoreCase) ||
            e.Message.Contains("Current Index", StringComparison.OrdinalIgnoreCase))?.Timestamp;
        // For example, a mic event logged 90 seconds ago counts as recent, while one logged three
        // minutes ago does not.
        var hasRecentDiagnostics = initializationSignal.HasValue && DateTimeOffset.Now - initializationSignal.Value <= MicDiagnosticsFreshWindow;
        var initialized = true;
        var initializationReason = "NVIDIA microphone state looks initialized.";
        // The checks run in order and the first match wins: no devices, no index, negative index,
        // unnamed selection, then a settings error no older than the current-index event. The last
        // three require recent diagnostics.
        if (devices.Count <= 0)
        {
            initialized = false;
            initializationReason = "NVIDIA did not return any microphone devices yet.";
        }
        else if (currentIndex is null)
        {
            initialized = false;
            initializationReason = "NVIDIA did not report a current microphone index yet.";
        }
        else if (currentIndex < 0 && hasRecentDiagnostics)
        {
            initialized = false;
            initializationReason = settingsRequestIndex is not null
                ? $"NVIDIA returned no active mic index while querying mic settings for index {settingsRequestIndex}."
                : "NVIDIA returned no active microphone index.";
        }
        else if (string.IsNullOrWhiteSpace(selectedDevice?.Name) && hasRecentDiagnostics)
        {
            initialized = false;
            initializationReason = $"NVIDIA selected microphone index {currentIndex}, but no matching device details were returned.";
        }
        else if (lastSettingsErrorAt.HasValue && hasRecentDiagnostics && (currentIndexEvent is null || lastSettingsErrorAt.Value >= currentIndexEvent.Timestamp))
        {
            initialized = false;
            initializationReason = $"NVIDIA mic settings query failed: {settingsErrorMessage ?? "Unknown error"}.";
        }
        else if (!hasRecentDiagnostics && devices.Count > 0 && enabledDeviceCount > 0)
        {
            initialized = true;
            initializationReason = "No recent NVIDIA mic diagnostics were emitted; using the last known enabled microphone list.";
        }

        return new MicrophoneSnapshot(
            mode,
            currentIndex,
            devices.Count,
            enabledDeviceCount,
            selectedDevice?.Name,
            selectedDevice?.Id,
            initialized,
            initializationReason,
            settingsErrorCode,
            settingsErrorMessage,
            settingsRequestIndex,
            initializationSignal,
            lastSettingsErrorAt);
    }

    /// <summary>
    /// Resolves the capture folder, measures free space on its drive and folds in the newest logged
    /// storage error. A fresh log error overrides any reason computed from disk space.
    /// </summary>
    private StorageDiagnosis BuildStorageDiagnosis()
    {
        var directory = ResolveCaptureDirectory(out var directorySource);
        // Path.GetPathRoot reduces, for example, D:\Captures\Game to "D:\", which DriveInfo
        // accepts.
        var driveRoot = string.IsNullOrWhiteSpace(directory) ? null : Path.GetPathRoot(directory);
        var storageEvent = FindLatestStorageIssueEvent();
        long? freeBytes = null;
        long? totalBytes = null;
        var freeGiB = default(double?);
        var low = false;
        var blocked = false;
        var hasRecentIssue = InstantReplayStateEvaluator.IsRuntimeFresh(storageEvent?.Timestamp, DateTimeOffset.Now);
        string? reason = null;

        if (!string.IsNullOrWhiteSpace(driveRoot))
        {
            try
            {
                var drive = new DriveInfo(driveRoot);
                // freeGiB is rounded to two decimals. For example, 1610612736 bytes free gives
                // 1.5, which is low (≤ 2 GiB) but not blocked (> 512 MiB).
                if (drive.IsReady)
                {
                    freeBytes = drive.AvailableFreeSpace;
                    totalBytes = drive.TotalSize;
                    freeGiB = Math.Round(drive.AvailableFreeSpace / 1024d / 1024d / 1024d, 2);
                    low = drive.AvailableFreeSpace <= StorageWarningBytes;
                    blocked = drive.AvailableFreeSpace <= StorageBlockingBytes;
                }
                else
                {
                    // A drive that is not ready is treated as blocked, with no space figures.
                    blocked = true;
                    reason = $"Capture drive {drive.Name} is not ready.";
                }
            }
            catch (Exception ex)
            {
                // Any failure while inspecting the drive also marks storage as blocked and keeps
                // the exception message as the reason.
                blocked = true;
                reason = $"Unable to inspect capture drive {driveRoot}: {ex.Message}";
            }
        }
        else
        {
            reason = "Unable to resolve the NVIDIA capture directory.";
        }

        // A storage issue event only counts while the evaluator considers its timestamp fresh; an
        // older one is still reported by time and message but does not block.
        if (storageEvent is not null && hasRecentIssue)
        {
            blocked = true;
            reason = $"NVIDIA logs indicate a storage problem: {storageEvent.Message}";
        }
        else if (blocked && string.IsNullOrWhiteSpace(reason) && freeGiB.HasValue)
        {
            reason = $"Capture drive is critically low on space ({freeGiB:0.##} GiB free).";
        }
        else if (low && string.IsNullOrWhiteSpace(reason) && freeGiB.HasValue)
        {
            reason = $"Capture drive is running low on space ({freeGiB:0.##} GiB free).";
        }

        return new StorageDiagnosis(
            directory,
            driveRoot,
            directorySource,
            freeBytes,
            totalBytes,
            freeGiB,
            low,
            blocked,
            hasRecentIssue || blocked,
            reason,
            storageEvent?.Timestamp,
            storageEvent?.Message);
    }

    private static object ToInstantReplayStateObject(InstantReplaySnapshot snapshot)
    {
        var effectivelyEnabled = InstantReplayStateEvaluator.IsEffectivelyEnabled(snapshot);
        // enabled and running repeat configuredEnabled and runtimeRunning under shorter names. The
        // display state, effective enablement and mismatch flag come from
        // InstantReplayStateEvaluator.
        return new
        {
            enabled = snapshot.ConfiguredEnabled,
            running = snapshot.RuntimeRunning,
            configuredEnabled = snapshot.ConfiguredEnabled,
            runtimeRunning = snapshot.RuntimeRunning,
            runtimeKnown = snapshot.RuntimeKnown,
            runtimeFresh = snapshot.RuntimeFresh,
            runtimeObservedAt = snapshot.RuntimeObservedAt,
            runtimeSource = snapshot.RuntimeSource,
            stateQuality = snapshot.StateQuality,
            stateReason = snapshot.StateReason,
            recentRuntimeObservations = snapshot.RecentRuntimeObservations ?? Array.Empty<InstantReplayRuntimeObservation>(),
            displayState = InstantReplayStateEvaluator.GetDisplayState(snapshot),
            effectivelyEnabled,
            configMismatch = InstantReplayStateEvaluator.IsConfigRuntimeMismatch(snapshot),
            bufferLengthSeconds = snapshot.BufferLengthSeconds,
            lastCaptureAction = snapshot.LastCaptureAction,
            lastCaptureAt = snapshot.LastCaptureAt
        };
    }

    private static object ToRecordingStateObject(RecordingSnapshot snapshot)
    {
        return new
        {
            active = snapshot.Active,
            lastRecordingState = snapshot.LastRecordingState,
            lastCaptureAction = snapshot.LastCaptureAction,
            lastCaptureAt = snapshot.LastCaptureAt
        };
    }

    /// <summary>
    /// Reads shortcuts.&lt;name&gt; as an array of virtual-key codes from the settings object or
    /// the document root. For example, [17, 18, 122] becomes keys {17,18,122} shown as
    /// "Ctrl+Alt+F11".
    /// </summary>
    private HotkeyBinding? BuildShortcutBinding(string name)
    {
        if (Traverse(_shareSettings?["settings"] ?? _shareSettings, "shortcuts", name) is not JsonArray shortcut)
        {
            return null;
        }

        if (shortcut.Count == 0)
        {
            return null;
        }

        var keys = new int[shortcut.Count];
        for (var i = 0; i < shortcut.Count; i++)
        {
            var value = GetNodeInt(shortcut[i]);
            // A single missing, non-integer, zero or negative code rejects the whole binding, so
            // partial shortcuts are not reported.
            if (value is null || value <= 0)
            {
                return null;
            }

            keys[i] = value.Value;
        }

        return new HotkeyBinding(name, keys, string.Join("+", keys.Select(FormatVirtualKey)));
    }

    /// <summary>
    /// Codes 48–57 and 65–90 map to the characters '0'–'9' and 'A'–'Z'. 112–135 map to F1–F24 (for
    /// example, 123 − 111 gives F12). Unknown codes are shown as "VK_&lt;n&gt;".
    /// </summary>
    private static string FormatVirtualKey(int key)
    {
        return key switch
        {
            >= 48 and <= 57 => ((char)key).ToString(),
            >= 65 and <= 90 => ((char)key).ToString(),
            >= 112 and <= 135 => $"F{key - 111}",
            16 => "Shift",
            17 => "Ctrl",
            18 => "Alt",
            192 => "`",
            _ => $"VK_{key}"
        };
    }

    /// <summary>
    /// Returns the file status taken before reading. A missing file clears the target node.
    /// </summary>
    private FileStatus ReadJsonFile(string path, ref JsonNode? target)
    {
        var status = GetFileStatus(path);
        if (!status.Exists)
        {
            target = null;
            return status;
        }

        try
        {
            var text = File.ReadAllText(path);
            target = JsonNode.Parse(text);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to read JSON file {Path}", path);
        }

        return status;
    }

    /// <summary>
    /// Reparses every queued message for capture-session commands and copies each event's time,
    /// source, level and message onto the observation.
    /// </summary>
    private IReadOnlyList<CaptureSessionObservation> BuildCaptureSessionObservations()
    {
        var observations = new List<CaptureSessionObservation>();
        foreach (var item in _events)
        {
            if (TryParseCaptureSessionMessage(item.Message, out var observation))
            {
                observations.Add(observation with
                {
                    Timestamp = item.Timestamp,
                    Source = item.Source,
                    Level = item.Level,
                    Message = item.Message,
                });
            }
        }

        return observations;
    }

    /// <summary>
    /// Keeps only the newest observation for each "operation|command" key, ignoring case, for
    /// lookups by GetCommandMap and HasObservedCaptureSessionCommand.
    /// </summary>
    private IReadOnlyDictionary<string, CaptureSessionObservation> BuildCaptureSessionGroupedObservations()
    {
        return BuildCaptureSessionObservations()
            .GroupBy(x => $"{x.Operation}|{x.Command}", StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(x => x.Timestamp).First(),
                StringComparer.OrdinalIgnoreCase);
    }

    private static object BuildCommandMapEntry(IReadOnlyDictionary<string, CaptureSessionObservation> grouped, string operation, int command, string inferredMeaning, string description, string confidence, string[] evidence)
    {
        grouped.TryGetValue($"{operation}|{command}", out var observed);
        return new
        {
            operation,
            command,
            inferredMeaning,
            description,
            confidence,
            observed = observed is not null,
            lastSeen = observed?.Timestamp,
            sample = observed?.Message,
            evidence
        };
    }

    /// <summary>
    /// Reads lines appended since the stored offset and hands each non-blank line to lineHandler,
    /// then stores the new offset. The file is opened with read/write/delete sharing so the writing
    /// process is not blocked.
    /// </summary>
    private FileStatus TrackTextFile(string path, ref long position, bool resetPosition, Action<string> lineHandler, int initialTailBytes = InitialTailBytes)
    {
        var status = GetFileStatus(path);
        if (!status.Exists)
        {
            position = 0;
            return status;
        }

        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // A reset, or a stored offset past the current length (for example, after the log was
            // truncated or replaced), restarts at the tail. The first line read after such a seek
            // can be a fragment and is handled like any other line.
            if (resetPosition || position > stream.Length)
            {
                // For example, a 2,000,000-byte file starts at 2,000,000 − 524,288 = 1,475,712; a
                // file smaller than 524,288 bytes starts at 0.
                position = initialTailBytes > 0
                    ? Math.Max(0, stream.Length - initialTailBytes)
                    : stream.Length;
            }

            stream.Seek(position, SeekOrigin.Begin);
            using var reader = new StreamReader(stream);

            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                lineHandler(line);
            }

            // The reader has consumed the stream to its end here, so the stored offset is the file
            // length at read time.
            position = stream.Position;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to track text file {Path}", path);
        }

        return status;
    }

    /// <summary>
    /// Each console line goes through several independent steps: telemetry or keyword-based state
    /// updates, capture actions, recording state, filters and IPC methods. The line itself is then
    /// queued under its own source and level.
    /// </summary>
    private void ParseConsoleLogLine(string line)
    {
        var match = TimestampLogRegex.Match(line);
        if (!match.Success)
        {
            // An unparsable line is queued as console/raw with the current time. These raw events
            // are what FindLatestRawBlock collects after a header line.
            Enqueue("console", "raw", line);
            return;
        }

        var source = match.Groups["source"].Value;
        var level = match.Groups["level"].Value;
        var message = match.Groups["message"].Value;
        // The timestamp is parsed with the current culture; if that fails, the line is dated now.
        var timestamp = DateTimeOffset.TryParse(match.Groups["ts"].Value, out var ts)
            ? ts
            : DateTimeOffset.Now;

        // When the telemetry JSON produced anything, it already applied the capture actions and
        // filters. The keyword and regex heuristics below are then skipped to avoid applying the
        // same actions twice.
        var telemetryFound = TryParseTelemetryEvents(message, source, timestamp);

        if (!telemetryFound)
        {
            // Keyword checks for instant replay. When a message matches both groups, the "on"
            // branch wins because the else-if is not evaluated.
            if (message.Contains("IntantReplay ir state: true", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("IR Started", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("IR Enabled", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("on toggle IR: true", StringComparison.OrdinalIgnoreCase))
            {
                UpdateInstantReplayRunning(true, timestamp, "console-log");
            }
            else if (message.Contains("IntantReplay ir state: false", StringComparison.OrdinalIgnoreCase) ||
                     message.Contains("IRStop", StringComparison.OrdinalIgnoreCase) ||
                     message.Contains("IR Disabled", StringComparison.OrdinalIgnoreCase) ||
                     message.Contains("on toggle IR: false", StringComparison.OrdinalIgnoreCase))
            {
                UpdateInstantReplayRunning(false, timestamp, "console-log");
            }

            // A manual-recording start wins over save or stop when a message mentions both.
            if (message.Contains("Manual Record started", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("\"captureAction\":\"MRStart", StringComparison.OrdinalIgnoreCase))
            {
                UpdateManualRecordingActive(true, timestamp);
            }
            else if (message.Contains("Manual Record saved", StringComparison.OrdinalIgnoreCase) ||
                     message.Contains("\"captureAction\":\"MRSave", StringComparison.OrdinalIgnoreCase) ||
                     message.Contains("\"captureAction\":\"MRStop", StringComparison.OrdinalIgnoreCase))
            {
                UpdateManualRecordingActive(false, timestamp);
            }
        }

        if (!telemetryFound)
        {
            var actionMatch = CaptureActionRegex.Match(message);
            if (actionMatch.Success)
            {
                ApplyCaptureAction(actionMatch.Groups["action"].Value, timestamp, source, message);
            }
        }

        if (message.Contains("Capture Event", StringComparison.OrdinalIgnoreCase))
        {
            var recordStateMatch = RecordingStateRegex.Match(message);
            if (recordStateMatch.Success)
            {
                _lastRecordingState = recordStateMatch.Groups["state"].Value;
            }
        }

        // Filter values are stored from every matching console message. A filter event is queued
        // only when telemetry did not already queue one for this message.
        foreach (Match filterMatch in ProcessingFilterRegex.Matches(message))
        {
            if (!filterMatch.Success)
            {
                continue;
            }

            var key = $"{filterMatch.Groups["filter"].Value} / {filterMatch.Groups["attribute"].Value}";
            var value = filterMatch.Groups["value"].Value;
            _freestyleValues[key] = value;
            if (!telemetryFound)
            {
                Enqueue("telemetry", "filter", $"processingFilter:{key}={value}", timestamp);
            }
        }

        if (TryParseIpcMethodFromMessage(message, out var ipcMethod))
        {
            TouchIpcMethod(ipcMethod.System, ipcMethod.Module, ipcMethod.Method, timestamp, message);
        }

        // The original line is queued after any derived telemetry or filter events, so its cursor
        // is the largest of the group.
        Enqueue(source, level, message, timestamp);
    }

    /// <summary>
    /// Applies the captureAction, recordingState and filter parameters from the first JSON object
    /// in an "events request" message. It returns true only if at least one of them was found, so
    /// the caller's heuristics still run on empty telemetry.
    /// </summary>
    private bool TryParseTelemetryEvents(string message, string source, DateTimeOffset fallbackTimestamp)
    {
        if (!message.Contains("events request", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!TryExtractFirstJsonObject(message, out var json))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            // Messages without an "events" array, or whose JSON fails to parse, count as no
            // telemetry.
            if (!document.RootElement.TryGetProperty("events", out var events) ||
                events.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            var foundAny = false;
            foreach (var item in events.EnumerateArray())
            {
                // Each event uses its own "ts" converted to local time when present and parsable,
                // otherwise the console line's timestamp.
                var eventTimestamp = fallbackTimestamp;
                if (item.TryGetProperty("ts", out var tsElement) &&
                    tsElement.ValueKind == JsonValueKind.String &&
                    DateTimeOffset.TryParse(tsElement.GetString(), out var parsedTs))
                {
                    eventTimestamp = parsedTs.ToLocalTime();
                }

                if (!item.TryGetProperty("parameters", out var parameters) ||
                    parameters.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                if (parameters.TryGetProperty("captureAction", out var actionElement) &&
                    actionElement.ValueKind == JsonValueKind.String)
                {
                    var action = actionElement.GetString();
                    if (!string.IsNullOrWhiteSpace(action))
                    {
                        ApplyCaptureAction(action, eventTimestamp, source, message);
                        Enqueue("telemetry", "capture-action", $"captureAction:{action}", eventTimestamp);
                        foundAny = true;
                    }
                }

                if (parameters.TryGetProperty("recordingState", out var recordingElement) &&
                    recordingElement.ValueKind == JsonValueKind.String)
                {
                    _lastRecordingState = recordingElement.GetString();
                    foundAny = true;
                }

                if (TryGetTelemetryFilter(parameters, out var filterKey, out var filterValue))
                {
                    _freestyleValues[filterKey] = filterValue;
                    Enqueue("telemetry", "filter", $"processingFilter:{filterKey}={filterValue}", eventTimestamp);
                    foundAny = true;
                }
            }

            return foundAny;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Debug log lines are queued unparsed under source and level "debug", dated at read time.
    /// </summary>
    private void ParseDebugLogLine(string line)
    {
        Enqueue("debug", "debug", line);
    }

    /// <summary>
    /// Lines without the cxnative prefix are queued with level info and the current time.
    /// </summary>
    private void ParseCxNativeLogLine(string line)
    {
        var timestamp = DateTimeOffset.Now;
        var level = "info";
        var message = line;

        var match = CxNativeTimestampRegex.Match(line);
        if (match.Success)
        {
            if (DateTime.TryParseExact(
                match.Groups["ts"].Value,
                "yyyy-MM-dd'T'HH:mm:ss.fff",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal,
                out var ts))
            {
                timestamp = new DateTimeOffset(ts);
            }

            message = match.Groups["message"].Value;
            level = match.Groups["level"].Value switch
            {
                "D" => "debug",
                "E" => "error",
                "W" => "warn",
                _ => "info"
            };
        }

        // Capture-saved notifications advance _lastCaptureAt without changing _lastCaptureAction.
        // A later-processed capture action with an older timestamp then cannot overwrite the
        // action.
        if (message.Contains("SP Capture saved notification", StringComparison.OrdinalIgnoreCase))
        {
            if (!_lastCaptureAt.HasValue || timestamp >= _lastCaptureAt.Value)
            {
                _lastCaptureAt = timestamp;
            }

            TouchCommand("CaptureSaved", "cxnative", message, timestamp);
            Enqueue("cxnative", "capture-saved", message, timestamp);
            return;
        }

        // Ansel responses are tallied and queued with level "ansel", then parsing of that line
        // stops.
        if (message.Contains("Set Ansel Enabled Response notification", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("anselEnabledResponse", StringComparison.OrdinalIgnoreCase))
        {
            TouchCommand("SetAnselEnable", "cxnative", message, timestamp);
            Enqueue("cxnative", "ansel", message, timestamp);
            return;
        }

        // Control lines feed the command tally by keyword. A numeric CaptureSessionControl command
        // 1–5 is also applied as a capture action, so command 3, for example, marks instant replay
        // as running.
        if (message.Contains("CaptureSessionControl", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("SetCaptureSessionParam", StringComparison.OrdinalIgnoreCase))
        {
            var commandMatch = CaptureControlKeywordRegex.Match(message);
            if (commandMatch.Success)
            {
                TouchCommand(commandMatch.Groups["command"].Value, "cxnative", message, timestamp);
            }

            if (TryParseCaptureSessionMessage(message, out var captureSessionObservation) &&
                captureSessionObservation.Operation.Equals("CaptureSessionControl", StringComparison.OrdinalIgnoreCase) &&
                TryMapCaptureSessionCommandToAction(captureSessionObservation.Command, out var mappedAction))
            {
                ApplyCaptureAction(mappedAction, timestamp, "cxnative", message);
            }
        }

        // Any line with a CaptureState pair, including control lines, can also update recording or
        // replay state before being queued.
        if (TryParseCaptureState(message, out var captureState))
        {
            UpdateCaptureStatesFromObservation(captureState, timestamp);
        }

        Enqueue("cxnative", level, message, timestamp);
    }

    /// <summary>
    /// The three patterns are checked independently, and a line matching several is queued once per
    /// match. State changes apply only to timestamps that are still fresh, but matching lines are
    /// queued either way.
    /// </summary>
    private void ParseCaptureCoreLogLine(string line)
    {
        var timestamp = ParseCaptureCoreTimestamp(line);
        var handled = false;
        var controlMatch = CaptureCoreControlRegex.Match(line);
        if (controlMatch.Success)
        {
            handled = true;
            var command = controlMatch.Groups["cmd"].Value.ToUpperInvariant();
            // Replaying an old log tail at startup therefore queues old IR_START and IR_STOP lines
            // without changing the current runtime state.
            var isFresh = IsFreshCaptureCoreRuntimeSignal(timestamp);
            if (isFresh && command == "IR_START")
            {
                ApplyCaptureAction("IRStart", timestamp, "capturecore", line);
            }
            else if (isFresh && command == "IR_STOP")
            {
                ApplyCaptureAction("IRStop", timestamp, "capturecore", line);
            }

            Enqueue("capturecore", "capture-session", line, timestamp);
        }

        var dvrMatch = CaptureCoreDvrActiveRegex.Match(line);
        if (dvrMatch.Success)
        {
            handled = true;
            var active = string.Equals(dvrMatch.Groups["active"].Value, "true", StringComparison.OrdinalIgnoreCase);
            if (IsFreshCaptureCoreRuntimeSignal(timestamp))
            {
                UpdateInstantReplayRunning(active, timestamp, "capturecore-log");
            }

            Enqueue("capturecore", "dvr-state", line, timestamp);
        }

        var statusMatch = CaptureCoreGetStatusRegex.Match(line);
        if (statusMatch.Success)
        {
            handled = true;
            // A running value of 2 or 3 means running and 1 means stopped. Other values leave the
            // state unchanged.
            if (IsFreshCaptureCoreRuntimeSignal(timestamp) &&
                int.TryParse(statusMatch.Groups["running"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var runningState) &&
                TryMapCaptureCoreRunningStatus(runningState, out var runningIrState))
            {
                UpdateInstantReplayRunning(runningIrState, timestamp, "capturecore-status");
            }

            Enqueue("capturecore", "status", line, timestamp);
        }

        // Lines not matched by any pattern but still containing one of these markers are queued as
        // traces; every other capture-core line is dropped.
        if (!handled && (line.Contains("GetStatus: OUT enabled(", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("PluginCallback: Received message 7", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("IsShadowPlayStateChanged", StringComparison.OrdinalIgnoreCase)))
        {
            Enqueue("capturecore", "trace", line, timestamp);
        }
    }

    private static bool IsFreshCaptureCoreRuntimeSignal(DateTimeOffset timestamp)
    {
        return InstantReplayStateEvaluator.IsRuntimeFresh(timestamp, DateTimeOffset.Now);
    }

    private static bool TryMapCaptureCoreRunningStatus(int running, out bool runtimeRunning)
    {
        if (running is 2 or 3)
        {
            runtimeRunning = true;
            return true;
        }

        if (running == 1)
        {
            runtimeRunning = false;
            return true;
        }

        runtimeRunning = false;
        return false;
    }

    /// <summary>
    /// Builds a local time from the day-of-month and clock in the line prefix, choosing the current
    /// or the previous month. Any missing or invalid part falls back to now.
    /// </summary>
    private static DateTimeOffset ParseCaptureCoreTimestamp(string line)
    {
        var now = DateTimeOffset.Now;
        var match = CaptureCoreTimestampRegex.Match(line);
        if (!match.Success)
        {
            return now;
        }

        if (!int.TryParse(match.Groups["day"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var day) ||
            !int.TryParse(match.Groups["hour"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hour) ||
            !int.TryParse(match.Groups["minute"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minute) ||
            !int.TryParse(match.Groups["second"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var second) ||
            !int.TryParse(match.Groups["millisecond"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var millisecond))
        {
            return now;
        }

        try
        {
            // If the day does not exist in the current month, the previous month is used. For
            // example, day 31 read in a 30-day month resolves to the 31st of the month before.
            var month = day > DateTime.DaysInMonth(now.Year, now.Month) ? now.AddMonths(-1) : now;
            var local = new DateTime(month.Year, month.Month, day, hour, minute, second, millisecond, DateTimeKind.Local);
            var candidate = new DateTimeOffset(local);
            // A result more than a minute in the future is treated as last month. For example, day
            // 28 read on the 3rd becomes the 28th of the previous month.
            return candidate > now.AddMinutes(1) ? candidate.AddMonths(-1) : candidate;
        }
        catch (ArgumentOutOfRangeException)
        {
            return now;
        }
    }

    /// <summary>
    /// The first sighting starts at count 0 with FirstSeen and LastSeen set to at, then the
    /// increment makes it 1. Later calls keep FirstSeen and update LastSeen and Sample, even when
    /// at is older.
    /// </summary>
    private void TouchIpcMethod(string system, string module, string method, DateTimeOffset at, string sample)
    {
        var key = $"{system}|{module}|{method}";
        if (!_ipcMethods.TryGetValue(key, out var existing))
        {
            existing = new ObservedIpcMethod(system, module, method, 0, at, at, sample);
        }

        _ipcMethods[key] = existing with
        {
            Count = existing.Count + 1,
            LastSeen = at,
            Sample = sample
        };
    }

    /// <summary>
    /// Works like TouchIpcMethod, and also moves Source to the latest caller's value.
    /// </summary>
    private void TouchCommand(string name, string source, string sample, DateTimeOffset at)
    {
        if (!_commands.TryGetValue(name, out var existing))
        {
            existing = new ObservedCommand(name, source, 0, at, at, sample);
        }

        _commands[name] = existing with
        {
            Count = existing.Count + 1,
            LastSeen = at,
            Sample = sample,
            Source = source
        };
    }

    /// <summary>
    /// Every action updates the last-action fields and the command tally. Only IRStart, IRStop,
    /// MRStart, MRSave and MRStop also change replay or recording state; others such as SaveReplay
    /// only record.
    /// </summary>
    private void ApplyCaptureAction(string action, DateTimeOffset at, string source, string sample)
    {
        UpdateLastCaptureAction(action, at);
        TouchCommand(action, source, sample, at);

        switch (action)
        {
            case "IRStart":
                UpdateInstantReplayRunning(true, at, "capture-action");
                break;
            case "IRStop":
                UpdateInstantReplayRunning(false, at, "capture-action");
                break;
            case "MRStart":
                UpdateManualRecordingActive(true, at);
                break;
            case "MRSave":
            case "MRStop":
                UpdateManualRecordingActive(false, at);
                break;
        }
    }

    /// <summary>
    /// Codes 1–5 map to action names and anything else maps to an empty string, which makes the
    /// method return false.
    /// </summary>
    private static bool TryMapCaptureSessionCommandToAction(int command, out string action)
    {
        action = command switch
        {
            1 => "MRStart",
            2 => "MRStop",
            3 => "IRStart",
            4 => "IRStop",
            5 => "SaveReplay",
            _ => string.Empty
        };

        return !string.IsNullOrWhiteSpace(action);
    }

    /// <summary>
    /// The cursor is taken before enqueueing, so cursors are unique and increase over time.
    /// Concurrent callers may enqueue in a different order than their cursors.
    /// </summary>
    private void Enqueue(string source, string level, string message, DateTimeOffset? at = null)
    {
        var cursor = Interlocked.Increment(ref _nextCursor);
        var item = new OverlayEvent(cursor, at ?? DateTimeOffset.Now, source, level, message);
        _events.Enqueue(item);

        // Dequeues from the front until the count is back at the cap, discarding the oldest
        // events.
        while (_events.Count > MaxEventQueueSize && _events.TryDequeue(out _))
        {
        }
    }

    private OverlayEvent? LatestEventContaining(string term)
    {
        return _events.Reverse().FirstOrDefault(e => e.Message.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The newest event containing any storage term; null when none is in the queue.
    /// </summary>
    private OverlayEvent? FindLatestStorageIssueEvent()
    {
        return _events.Reverse().FirstOrDefault(e =>
            StorageIssueTerms.Any(term => e.Message.Contains(term, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Only the newest freestyleActive event counts. If it holds neither "TRUE" nor "FALSE" in the
    /// quoted form, the result is null, and older events are not consulted.
    /// </summary>
    private bool? ParseFreestyleActiveFromEvents()
    {
        var evt = _events.Reverse().FirstOrDefault(e => e.Message.Contains("freestyleActive", StringComparison.OrdinalIgnoreCase));
        if (evt is null)
        {
            return null;
        }

        if (evt.Message.Contains("\"freestyleActive\":\"TRUE\"", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (evt.Message.Contains("\"freestyleActive\":\"FALSE\"", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return null;
    }

    /// <summary>
    /// Finds the newest event containing the header, then appends up to maxFollowing immediately
    /// following console/raw events. It stops at the first event of another kind or at a lone
    /// closing bracket line.
    /// </summary>
    private RawBlock? FindLatestRawBlock(string startContains, int maxFollowing = 40)
    {
        var events = _events.ToArray();
        for (var i = events.Length - 1; i >= 0; i--)
        {
            if (!events[i].Message.Contains(startContains, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var lines = new List<string> { events[i].Message };
            // With maxFollowing 40, a header at index i collects at most events i+1 through i+40.
            for (var j = i + 1; j < events.Length && j <= i + maxFollowing; j++)
            {
                var next = events[j];
                if (!next.Source.Equals("console", StringComparison.OrdinalIgnoreCase) ||
                    !next.Level.Equals("raw", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                lines.Add(next.Message);
                // A trimmed line of exactly "}", "]" or "]," ends the block; nested closers inside
                // the JSON can end it early.
                if (next.Message.Trim() is "}" or "} " or "]" or "],")
                {
                    break;
                }
            }

            return new RawBlock(events[i].Timestamp, lines.ToArray());
        }

        return null;
    }

    private static bool? GetNodeBool(JsonNode? node)
    {
        return node is JsonValue value && value.TryGetValue<bool>(out var result) ? result : null;
    }

    /// <summary>
    /// Takes the first line that contains the quoted key and returns the text after that line's
    /// first colon, trimmed of spaces, a trailing comma and quotes. For example, "status": true,
    /// yields "true".
    /// </summary>
    private static bool TryGetFieldFromBlock(RawBlock? block, string key, out string value)
    {
        value = string.Empty;
        if (block is null)
        {
            return false;
        }

        foreach (var rawLine in block.Lines)
        {
            var trimmed = rawLine.Trim();
            if (!trimmed.Contains($"\"{key}\"", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var colon = trimmed.IndexOf(':');
            if (colon < 0)
            {
                continue;
            }

            var raw = trimmed[(colon + 1)..].Trim().TrimEnd(',').Trim();
            value = raw.Trim('"');
            return true;
        }

        return false;
    }

    private static int? ParseIntFromRegex(Regex regex, string input, string groupName)
    {
        var match = regex.Match(input);
        if (!match.Success)
        {
            return null;
        }

        // Returns null when the match fails or the captured text is not a valid int.
        return int.TryParse(match.Groups[groupName].Value, out var value) ? value : null;
    }

    /// <summary>
    /// Returns the first line in the block that yields an integer, so an earlier matching line wins
    /// over later ones.
    /// </summary>
    private static int? ParseIntFromBlockRegex(RawBlock? block, Regex regex, string groupName)
    {
        if (block is null)
        {
            return null;
        }

        foreach (var line in block.Lines)
        {
            var value = ParseIntFromRegex(regex, line, groupName);
            if (value is not null)
            {
                return value;
            }
        }

        return null;
    }

    private static string? ParseStringFromBlockRegex(RawBlock? block, Regex regex, string groupName)
    {
        if (block is null)
        {
            return null;
        }

        foreach (var line in block.Lines)
        {
            var match = regex.Match(line);
            if (match.Success)
            {
                return match.Groups[groupName].Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Parses the JSON from the first '{' to the last '}' in a QUERY_IPC_EXTENSION_MESSAGE line.
    /// All three of system, module and method must be present.
    /// </summary>
    private static bool TryParseIpcMethodFromMessage(string message, out ParsedIpcMethod method)
    {
        method = new ParsedIpcMethod(string.Empty, string.Empty, string.Empty, null);
        if (!message.Contains("QUERY_IPC_EXTENSION_MESSAGE", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var jsonStart = message.IndexOf('{');
        if (jsonStart < 0)
        {
            return false;
        }

        var candidate = message[jsonStart..].Trim();
        var jsonEnd = candidate.LastIndexOf('}');
        if (jsonEnd < 0)
        {
            return false;
        }

        candidate = candidate[..(jsonEnd + 1)];

        try
        {
            using var document = JsonDocument.Parse(candidate);
            if (!document.RootElement.TryGetProperty("system", out var systemElement) ||
                !document.RootElement.TryGetProperty("module", out var moduleElement) ||
                !document.RootElement.TryGetProperty("method", out var methodElement))
            {
                return false;
            }

            method = new ParsedIpcMethod(
                systemElement.GetString() ?? string.Empty,
                moduleElement.GetString() ?? string.Empty,
                methodElement.GetString() ?? string.Empty,
                document.RootElement.TryGetProperty("payload", out var payloadElement) ? payloadElement.GetRawText() : null);
            return true;
        }
        catch
        {
            if (TryExtractQuotedField(message, "system", out var system) &&
                TryExtractQuotedField(message, "module", out var module) &&
                TryExtractQuotedField(message, "method", out var methodName))
            {
                method = new ParsedIpcMethod(system, module, methodName, null);
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// On a match, time, source, level and message are left blank for the caller to fill via a
    /// with-expression. An unparsable cmd becomes 0, and pid stays null when absent.
    /// </summary>
    private static bool TryParseCaptureSessionMessage(string message, out CaptureSessionObservation observation)
    {
        observation = new CaptureSessionObservation(default, string.Empty, 0, null, null, string.Empty, string.Empty, string.Empty);
        var match = CaptureSessionRegex.Match(message);
        if (!match.Success)
        {
            return false;
        }

        var command = int.TryParse(match.Groups["cmd"].Value, out var parsedCommand) ? parsedCommand : 0;
        int? pid = null;
        if (int.TryParse(match.Groups["pid"].Value, out var parsedPid))
        {
            pid = parsedPid;
        }

        observation = new CaptureSessionObservation(
            default,
            match.Groups["op"].Value,
            command,
            match.Groups["session"].Value,
            pid,
            string.Empty,
            string.Empty,
            message);
        return true;
    }

    private static bool TryParseCallbackNotification(string message, out CallbackObservation callback)
    {
        callback = new CallbackObservation(default, 0, 0, 0, 0, default, string.Empty, string.Empty);
        var match = CallbackNotificationRegex.Match(message);
        if (!match.Success)
        {
            return false;
        }

        // Count starts at 1 so the first sighting counts once in GetTraceCaptureSession.
        callback = new CallbackObservation(
            default,
            int.Parse(match.Groups["id"].Value),
            long.Parse(match.Groups["wparam"].Value),
            long.Parse(match.Groups["lparam"].Value),
            1,
            default,
            string.Empty,
            message);
        return true;
    }

    private static bool TryParseCaptureState(string message, out ParsedCaptureState state)
    {
        state = new ParsedCaptureState(0, 0);
        var match = CaptureStateRegex.Match(message);
        if (!match.Success)
        {
            return false;
        }

        state = new ParsedCaptureState(
            int.Parse(match.Groups["state"].Value),
            int.Parse(match.Groups["mode"].Value));
        return true;
    }

    /// <summary>
    /// Length and last write time are filled only when the file exists; otherwise they are 0 and
    /// null.
    /// </summary>
    private static FileStatus GetFileStatus(string path)
    {
        var file = new FileInfo(path);
        return new FileStatus
        {
            Path = path,
            Exists = file.Exists,
            Length = file.Exists ? file.Length : 0,
            LastWriteTime = file.Exists ? file.LastWriteTime : null,
        };
    }

    private static bool TryExtractQuotedField(string input, string key, out string value)
    {
        // Builds a regex for "key": "value" with the key escaped. Values containing quotes do not
        // match.
        var pattern = "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"(?<value>[^\"]+)\"";
        var match = Regex.Match(input, pattern, RegexOptions.IgnoreCase);
        value = match.Success ? match.Groups["value"].Value : string.Empty;
        return match.Success;
    }

    /// <summary>
    /// Returns the first brace-balanced object, ignoring braces inside strings and escaped quotes.
    /// For example, x {"a":"}","b":{}} y yields {"a":"}","b":{}}; an unbalanced object returns
    /// false.
    /// </summary>
    private static bool TryExtractFirstJsonObject(string input, out string json)
    {
        json = string.Empty;
        var start = input.IndexOf('{');
        if (start < 0)
        {
            return false;
        }

        var depth = 0;
        var inString = false;
        var escaped = false;

        for (var i = start; i < input.Length; i++)
        {
            var ch = input[i];
            if (inString)
            {
                // A backslash inside a string escapes exactly the next character, so \" does not
                // end the string.
                if (escaped)
                {
                    escaped = false;
                    continue;
                }

                if (ch == '\\')
                {
                    escaped = true;
                }
                else if (ch == '"')
                {
                    inString = false;
                }

                continue;
            }

            if (ch == '"')
            {
                inString = true;
                continue;
            }

            if (ch == '{')
            {
                depth++;
            }
            else if (ch == '}')
            {
                depth--;
                if (depth == 0)
                {
                    json = input[start..(i + 1)];
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// All three properties must be non-blank strings. The key format matches the one used for
    /// console regex matches, so both paths update the same _freestyleValues entry.
    /// </summary>
    private static bool TryGetTelemetryFilter(JsonElement parameters, out string key, out string value)
    {
        key = string.Empty;
        value = string.Empty;

        if (!parameters.TryGetProperty("processingFilter", out var filterElement) ||
            !parameters.TryGetProperty("processingFilterAttribute", out var attributeElement) ||
            !parameters.TryGetProperty("processingFilterAttributeValue", out var valueElement) ||
            filterElement.ValueKind != JsonValueKind.String ||
            attributeElement.ValueKind != JsonValueKind.String ||
            valueElement.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        var filter = filterElement.GetString();
        var attribute = attributeElement.GetString();
        var parsedValue = valueElement.GetString();
        if (string.IsNullOrWhiteSpace(filter) || string.IsNullOrWhiteSpace(attribute) || string.IsNullOrWhiteSpace(parsedValue))
        {
            return false;
        }

        key = $"{filter} / {attribute}";
        value = parsedValue;
        return true;
    }

    /// <summary>
    /// Rebuilds JSON from a raw block, starting at the first '{' or '[' and keeping every later
    /// line. If the last line does not end with the matching closer, one closer is appended, so a
    /// block cut off after a header like "returns: {" can still parse.
    /// </summary>
    private static JsonNode? ParseJsonNodeFromBlock(RawBlock? block)
    {
        if (block is null)
        {
            return null;
        }

        var jsonLines = new List<string>();
        foreach (var rawLine in block.Lines)
        {
            var trimmed = rawLine.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                continue;
            }

            var jsonStart = trimmed.IndexOfAny(['{', '[']);
            if (jsonLines.Count == 0 && jsonStart >= 0)
            {
                jsonLines.Add(trimmed[jsonStart..]);
                continue;
            }

            if (jsonLines.Count > 0)
            {
                jsonLines.Add(trimmed);
            }
        }

        if (jsonLines.Count == 0)
        {
            return null;
        }

        var first = jsonLines[0].TrimStart();
        var last = jsonLines[^1].TrimEnd();
        // Only one closer is added, so a block cut off inside a nested object or array fails to
        // parse and yields null.
        if (first.StartsWith("[", StringComparison.Ordinal) && !last.EndsWith("]", StringComparison.Ordinal))
        {
            jsonLines.Add("]");
        }
        else if (first.StartsWith("{", StringComparison.Ordinal) && !last.EndsWith("}", StringComparison.Ordinal))
        {
            jsonLines.Add("}");
        }

        try
        {
            return JsonNode.Parse(string.Join(Environment.NewLine, jsonLines));
        }
        catch
        {
            return null;
        }
    }

    private static bool TryGetJsonString(JsonNode? node, string key, out string value)
    {
        value = string.Empty;
        if (node is not JsonObject obj)
        {
            return false;
        }

        if (obj[key] is JsonValue jsonValue &&
            jsonValue.TryGetValue<string>(out var result))
        {
            value = result;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Expects a JSON array of objects. Non-object items are skipped, and missing or mistyped
    /// fields become null on the device rather than dropping it.
    /// </summary>
    private static IReadOnlyList<MicrophoneDevice> ParseMicrophoneDevices(RawBlock? block)
    {
        var node = ParseJsonNodeFromBlock(block);
        if (node is not JsonArray array)
        {
            return [];
        }

        var devices = new List<MicrophoneDevice>();
        foreach (var item in array)
        {
            if (item is not JsonObject obj)
            {
                continue;
            }

            devices.Add(new MicrophoneDevice(
                GetNodeInt(obj["index"]),
                GetNodeString(obj["name"]),
                GetNodeString(obj["id"]),
                GetNodeBool(obj["muted"]),
                GetNodeBool(obj["enabled"]),
                GetNodeInt(obj["volumePercent"]),
                GetNodeInt(obj["boostPercent"])));
        }

        return devices;
    }

    /// <summary>
    /// Mode 0 drives manual recording and mode 1 drives instant replay. State 1 means on and state
    /// 0 or 69 means off; any other state or mode changes nothing.
    /// </summary>
    private void UpdateCaptureStatesFromObservation(ParsedCaptureState captureState, DateTimeOffset at)
    {
        switch (captureState.Mode)
        {
            case 0:
                if (captureState.State == 1)
                {
                    UpdateManualRecordingActive(true, at);
                }
                else if (captureState.State == 0 || captureState.State == 69)
                {
                    UpdateManualRecordingActive(false, at);
                }
                break;
            case 1:
                if (captureState.State == 1)
                {
                    UpdateInstantReplayRunning(true, at, "capture-state");
                }
                else if (captureState.State == 0 || captureState.State == 69)
                {
                    UpdateInstantReplayRunning(false, at, "capture-state");
                }
                break;
        }
    }

    /// <summary>
    /// Every call is logged in the observation history. The current state is replaced only when at
    /// is not older than the stored time, so an equal timestamp from a later call wins.
    /// </summary>
    private void UpdateInstantReplayRunning(bool value, DateTimeOffset at, string source, string? rawKind = null, double? confidence = null, string? evidenceId = null, string? sourceBuild = null)
    {
        RecordInstantReplayRuntimeObservation(value, at, source, rawKind, confidence, evidenceId, sourceBuild);

        if (!_lastInstantReplayStateAt.HasValue || at >= _lastInstantReplayStateAt.Value)
        {
            _instantReplayRunning = value;
            _lastInstantReplayStateAt = at;
            _lastInstantReplayStateSource = source;
            // Defaults mirror RecordInstantReplayRuntimeObservation: the raw kind falls back to
            // the source and confidence to 1.0.
            _lastInstantReplayRawKind = rawKind ?? source;
            _lastInstantReplayConfidence = confidence ?? 1.0;
            _lastInstantReplayEvidenceId = evidenceId;
            _lastInstantReplaySourceBuild = sourceBuild;
        }
    }

    /// <summary>
    /// Skips an entry that repeats an existing one's value, time, source and raw kind (ignoring
    /// case), so re-reading a log tail does not duplicate observations.
    /// </summary>
    private void RecordInstantReplayRuntimeObservation(bool value, DateTimeOffset at, string source, string? rawKind, double? confidence, string? evidenceId, string? sourceBuild)
    {
        if (_instantReplayRuntimeObservations.Any(item =>
            item.RuntimeRunning == value &&
            item.ObservedAt == at &&
            item.Source.Equals(source, StringComparison.OrdinalIgnoreCase) &&
            item.RawKind.Equals(rawKind ?? source, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        _instantReplayRuntimeObservations.Add(new InstantReplayRuntimeObservation(
            value,
            at,
            source,
            rawKind ?? source,
            confidence ?? 1.0,
            evidenceId,
            sourceBuild));
        // The list is re-sorted newest-first after each insert, then trimmed. The 65th and older
        // entries are removed, even if the new one was older than them all.
        _instantReplayRuntimeObservations.Sort((left, right) => right.ObservedAt.CompareTo(left.ObservedAt));
        if (_instantReplayRuntimeObservations.Count > MaxRuntimeObservationCount)
        {
            _instantReplayRuntimeObservations.RemoveRange(MaxRuntimeObservationCount, _instantReplayRuntimeObservations.Count - MaxRuntimeObservationCount);
        }
    }

    private IReadOnlyList<InstantReplayRuntimeObservation> BuildRecentRuntimeObservations()
    {
        return _instantReplayRuntimeObservations.ToArray();
    }

    /// <summary>
    /// Returns null until a runtime update has been applied. Until then, snapshots built only from
    /// the query-status fallback carry no evidence.
    /// </summary>
    private RuntimeEvidence? BuildRuntimeEvidence(string runtimeSource)
    {
        if (!_lastInstantReplayStateAt.HasValue || string.IsNullOrWhiteSpace(runtimeSource) || string.IsNullOrWhiteSpace(_lastInstantReplayRawKind) || !_lastInstantReplayConfidence.HasValue)
        {
            return null;
        }

        return new RuntimeEvidence(
            runtimeSource,
            _lastInstantReplayRawKind,
            _lastInstantReplayConfidence.Value,
            _lastInstantReplayEvidenceId,
            _lastInstantReplaySourceBuild);
    }

    /// <summary>
    /// Known runtime state decides the text first, phrased as fresh or stale. Otherwise the
    /// configured flag and whether any observation time exists choose among the three remaining
    /// messages.
    /// </summary>
    private static string BuildInstantReplayStateReason(bool? configuredEnabled, bool? runtimeRunning, bool runtimeKnown, bool runtimeFresh, DateTimeOffset? runtimeObservedAt, string? runtimeSource)
    {
        if (runtimeKnown && runtimeRunning == true)
        {
            return runtimeFresh
                ? $"Fresh runtime state reports Instant Replay on via {runtimeSource ?? "unknown"} at {runtimeObservedAt:O}."
                : $"Last known runtime state reports Instant Replay on via {runtimeSource ?? "unknown"} at {runtimeObservedAt:O}, but that observation is stale.";
        }

        if (runtimeKnown && runtimeRunning == false)
        {
            return runtimeFresh
                ? $"Fresh runtime state reports Instant Replay off via {runtimeSource ?? "unknown"} at {runtimeObservedAt:O}."
                : $"Last known runtime state reports Instant Replay off via {runtimeSource ?? "unknown"} at {runtimeObservedAt:O}, but that observation is stale.";
        }

        if (!runtimeObservedAt.HasValue && configuredEnabled == true)
        {
            return "NVIDIA is configured to keep Instant Replay enabled, but no runtime state has been observed yet.";
        }

        if (configuredEnabled == true)
        {
            return "NVIDIA is configured to keep Instant Replay enabled, but no fresh runtime state is available.";
        }

        return "No fresh runtime state is available for Instant Replay.";
    }

    private void UpdateManualRecordingActive(bool value, DateTimeOffset at)
    {
        if (!_lastManualRecordingStateAt.HasValue || at >= _lastManualRecordingStateAt.Value)
        {
            _manualRecordingActive = value;
            _lastManualRecordingStateAt = at;
        }
    }

    /// <summary>
    /// Keeps the action with the newest timestamp; an equal timestamp from a later call replaces
    /// the earlier one.
    /// </summary>
    private void UpdateLastCaptureAction(string action, DateTimeOffset at)
    {
        if (!_lastCaptureAt.HasValue || at >= _lastCaptureAt.Value)
        {
            _lastCaptureAction = action;
            _lastCaptureAt = at;
        }
    }

    private static string? GetNodeString(JsonNode? node)
    {
        return node is JsonValue value && value.TryGetValue<string>(out var result) ? result : null;
    }

    /// <summary>
    /// Accepts values stored as int, or as long when they fit in int. Anything else, including
    /// fractions and strings, gives null.
    /// </summary>
    private static int? GetNodeInt(JsonNode? node)
    {
        if (node is not JsonValue value)
        {
            return null;
        }

        if (value.TryGetValue<int>(out var intValue))
        {
            return intValue;
        }

        if (value.TryGetValue<long>(out var longValue) && longValue >= int.MinValue && longValue <= int.MaxValue)
        {
            return (int)longValue;
        }

        return null;
    }

    private static int CountArray(JsonNode? node)
    {
        return node is JsonArray array ? array.Count : 0;
    }

    /// <summary>
    /// Prefers the folder of the newest UGC entry with a rooted path. Next come the first rooted
    /// path among four settings in fixed order, then a fixed subfolder of the user's Videos folder.
    /// The source string reports which case applied.
    /// </summary>
    private string ResolveCaptureDirectory(out string source)
    {
        if (_ugcTracker?["UGC"] is JsonArray ugc)
        {
            foreach (var item in ugc.Reverse())
            {
                var path = GetNodeString(item?["path"]);
                if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
                {
                    continue;
                }

                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    source = "ugc-history";
                    return directory;
                }
            }
        }

        var candidates = new[]
        {
            GetSettingString(_shareSettings, "video", "galleryPath"),
            GetSettingString(_shareSettings, "video", "savePath"),
            GetSettingString(_shareSettings, "video", "videoPath"),
            GetSettingString(_shareSettings, "gallery", "path")
        };

        foreach (var candidate in candidates)
        {
            if (!string.IsNullOrWhiteSpace(candidate) && Path.IsPathRooted(candidate))
            {
                source = "share-settings";
                return candidate;
            }
        }

        source = "default-videos";
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "NVIDIA");
    }

    /// <summary>
    /// These follow the path with Traverse and read the leaf as the requested type. A missing path
    /// gives null, but a value of another JSON type makes GetValue throw.
    /// </summary>
    private static bool? GetBool(JsonNode? node, params string[] path)
    {
        return Traverse(node, path)?.GetValue<bool>();
    }

    private static int? GetInt(JsonNode? node, params string[] path)
    {
        return Traverse(node, path)?.GetValue<int>();
    }

    private static string? GetString(JsonNode? node, params string[] path)
    {
        return Traverse(node, path)?.GetValue<string>();
    }

    /// <summary>
    /// Looks under the "settings" property when the document has one, otherwise at the root,
    /// matching the layout handling in GetShareSettings.
    /// </summary>
    private static bool? GetSettingBool(JsonNode? node, params string[] path)
    {
        return GetBool(node?["settings"] ?? node, path);
    }

    private static int? GetSettingInt(JsonNode? node, params string[] path)
    {
        return GetInt(node?["settings"] ?? node, path);
    }

    private static string? GetSettingString(JsonNode? node, params string[] path)
    {
        return GetString(node?["settings"] ?? node, path);
    }

    /// <summary>
    /// Indexes one segment at a time and returns null at the first missing segment or null input.
    /// For example, ("video", "irEnabled") reads node["video"]["irEnabled"].
    /// </summary>
    private static JsonNode? Traverse(JsonNode? node, params string[] path)
    {
        JsonNode? current = node;
        foreach (var segment in path)
        {
            current = current?[segment];
            if (current is null)
            {
                return null;
            }
        }

        return current;
    }

    /// <summary>
    /// Serializes the node to text and deserializes it as object, which yields a JsonElement
    /// independent of the stored node. Later refreshes therefore do not change values already
    /// returned.
    /// </summary>
    private static object? ToPlainObject(JsonNode? node)
    {
        if (node is null)
        {
            return null;
        }

        var json = node.ToJsonString();
        return JsonSerializer.Deserialize<object>(json, JsonOptions);
    }
}
