/*
 * Keeps one always-on policy record in memory and mirrors it to a JSON file using
 * OverlayStateStore's serializer options. The constructor resolves the file path, creates its
 * directory and loads the record; it writes defaults to disk only when no file existed. Each
 * setter builds a new record with `with`, stamps UpdatedAt, rewrites the whole file and returns
 * the new record. Setters do all of this while holding _gate, and GetState takes the same lock, so
 * changes are applied one at a time.
 */
using System.Text.Json;

internal sealed class AlwaysOnPolicyStore
{
    private readonly string _settingsPath;
    private AlwaysOnPolicyState _state;
    private readonly object _gate = new();

    /// <summary>
    /// A null or whitespace path becomes always-on-policy.json in the GuardAppDataPaths root, which
    /// is created first. A bare file name has no parent directory, so nothing is created and the
    /// path stays relative to the working directory.
    /// </summary>
    public AlwaysOnPolicyStore(string? settingsPath = null)
    {
        if (string.IsNullOrWhiteSpace(settingsPath))
        {
            var root = GuardAppDataPaths.GetRootPath();
            Directory.CreateDirectory(root);
            _settingsPath = Path.Combine(root, "always-on-policy.json");
        }
        else
        {
            var parent = Path.GetDirectoryName(settingsPath);
            if (!string.IsNullOrWhiteSpace(parent))
            {
                Directory.CreateDirectory(parent);
            }

            _settingsPath = settingsPath;
        }

        // The file is loaded only here. Changes made to it on disk while the process runs are not
        // seen and are overwritten by the next setter.
        var loadResult = Load();
        _state = loadResult.State;
        if (loadResult.ShouldPersist)
        {
            Save(_state);
        }
    }

    public string SettingsPath => _settingsPath;

    public AlwaysOnPolicyState GetState()
    {
        lock (_gate)
        {
            return _state;
        }
    }

    public AlwaysOnPolicyState SetEnabled(bool enabled)
    {
        lock (_gate)
        {
            _state = _state with { Enabled = enabled, UpdatedAt = DateTimeOffset.Now };
            Save(_state);
            return _state;
        }
    }

    public AlwaysOnPolicyState SetProcessRules(string mode, IEnumerable<string> rules)
    {
        var normalizedMode = ProcessRuleModes.Normalize(mode);
        // Example: if NormalizeRule yields "b.exe", "B.EXE", "" and "a.exe", the stored rules are
        // ["a.exe", "b.exe"]. Blanks are dropped, the first of each case-insensitive duplicate is
        // kept, and the result is sorted ignoring case. This work runs before the lock is taken.
        var normalizedRules = rules
            .Select(ProcessRuleEvaluator.NormalizeRule)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        lock (_gate)
        {
            _state = _state with
            {
                ProcessMode = normalizedMode,
                ProcessRules = normalizedRules,
                UpdatedAt = DateTimeOffset.Now
            };
            Save(_state);
            return _state;
        }
    }

    public AlwaysOnPolicyState SetPollIntervalSeconds(int seconds)
    {
        // The value is snapped to a supported interval before it is stored; for example, 7 is
        // stored as 5.
        var normalized = KeepAlivePollingIntervals.Normalize(seconds);
        lock (_gate)
        {
            _state = _state with { PollIntervalSeconds = normalized, UpdatedAt = DateTimeOffset.Now };
            Save(_state);
            return _state;
        }
    }

    public AlwaysOnPolicyState SetStartupMicRecoveryEnabled(bool enabled)
    {
        lock (_gate)
        {
            _state = _state with { StartupMicRecoveryEnabled = enabled, UpdatedAt = DateTimeOffset.Now };
            Save(_state);
            return _state;
        }
    }

    /// <summary>
    /// The boot time is stored exactly as passed in.
    /// </summary>
    public AlwaysOnPolicyState MarkStartupMicRecoveryEvaluated(DateTimeOffset bootUtc)
    {
        lock (_gate)
        {
            _state = _state with { LastStartupMicRecoveryBootUtc = bootUtc, UpdatedAt = DateTimeOffset.Now };
            Save(_state);
            return _state;
        }
    }

    private PolicyLoadResult Load()
    {
        try
        {
            if (!File.Exists(_settingsPath))
            {
                // Only a missing file causes defaults to be written immediately.
                return new PolicyLoadResult(AlwaysOnPolicyState.CreateDefault(), ShouldPersist: true);
            }

            var json = File.ReadAllText(_settingsPath);
            // A file that holds JSON null also yields defaults, but the file is not rewritten.
            return new PolicyLoadResult(JsonSerializer.Deserialize<AlwaysOnPolicyState>(json, OverlayStateStore.JsonOptions) ?? AlwaysOnPolicyState.CreateDefault(), ShouldPersist: false);
        }
        catch
        {
            // Any read or parse failure yields defaults without writing, so the unreadable file
            // stays on disk until a setter replaces it.
            return new PolicyLoadResult(AlwaysOnPolicyState.CreateDefault(), ShouldPersist: false);
        }
    }

    /// <summary>
    /// Write exceptions are not caught here. In a setter, such an exception reaches the caller
    /// after _state already holds the new value.
    /// </summary>
    private void Save(AlwaysOnPolicyState state)
    {
        var json = JsonSerializer.Serialize(state, OverlayStateStore.JsonOptions);
        File.WriteAllText(_settingsPath, json);
    }

    private sealed record PolicyLoadResult(AlwaysOnPolicyState State, bool ShouldPersist);
}
