/*
 * Immutable records that carry inspection data: a snapshot of one process's state, a named
 * subsystem's result with its observed key/value pairs, candidate controls and issues, hotkey
 * bindings, and timestamped events. EventQueryOptions is the one mutable type, a set of optional
 * filters and a limit for reading events back.
 */
using System.ComponentModel;

namespace NvidiaOverlayCore;

public sealed record OverlayState(
    bool ProcessRunning,
    bool ProcessCreatedByUs,
    int? ProcessId,
    string? ProcessPath,
    DateTimeOffset CheckedAt,
    string Status,
    string Notes);

public sealed record SubsystemResult(
    string Name,
    DateTimeOffset CheckedAt,
    string Status,
    Dictionary<string, string?> Observed,
    IEnumerable<SubsystemControlCandidate> ControlCandidates,
    IEnumerable<string> Issues);

public sealed record SubsystemControlCandidate(
    string Control,
    string ControlType,
    string DisplayName,
    string CurrentState,
    IReadOnlyList<string> SuggestedStates,
    bool IsExperimentalTarget,
    IReadOnlyList<string> EvidenceSources,
    IReadOnlyList<string> WriteUncertaintyReasons,
    string? AtomicWriteUnit = null,
    string? AtomicReadUnit = null,
    string? LiveApplyState = null,
    IReadOnlyList<string>? SubOptions = null)
{
    /// <summary>
    /// Redeclaring the positional parameter as an explicit init property lets DefaultValue sit on
    /// the property, and the initializer takes the constructor argument, so leaving it out still
    /// gives null. The attribute sets nothing itself; it only reports null as the default to tools
    /// that read it.
    /// </summary>
    [DefaultValue(null)]
    public string? AtomicWriteUnit { get; init; } = AtomicWriteUnit;

    [DefaultValue(null)]
    public string? AtomicReadUnit { get; init; } = AtomicReadUnit;

    [DefaultValue(null)]
    public string? LiveApplyState { get; init; } = LiveApplyState;

    [DefaultValue(null)]
    public IReadOnlyList<string>? SubOptions { get; init; } = SubOptions;
}

public sealed record ObservedHotkeyBinding(
    string Action,
    string Gesture,
    string TargetProcess,
    string TargetFocus,
    IReadOnlyList<string> EvidenceSources,
    bool Verified,
    string? ExecutionPolicy = null)
{
    /// <summary>
    /// Same pattern as the optional members of SubsystemControlCandidate.
    /// </summary>
    [DefaultValue(null)]
    public string? ExecutionPolicy { get; init; } = ExecutionPolicy;
}

public sealed record AppEvent(
    string EventId,
    DateTimeOffset Timestamp,
    string Source,
    string Surface,
    string Action,
    string? ControlName,
    string? ControlState,
    Dictionary<string, object?>? Metadata)
{
    /// <summary>
    /// Fills every field when an event is built without arguments: a fresh id of 32 hex digits with
    /// no hyphens, the current UTC time, "unknown" for source, surface and action, and null for the
    /// rest.
    /// </summary>
    public AppEvent() : this(
            Guid.NewGuid().ToString("N"),
            DateTimeOffset.UtcNow,
            "unknown",
            "unknown",
            "unknown",
            null,
            null,
            null)
    {
    }
}

public sealed class EventQueryOptions
{
    public string? Source { get; set; }
    public string? Surface { get; set; }
    public string? Action { get; set; }
    public string? Control { get; set; }
    public DateTimeOffset? Since { get; set; }
    public DateTimeOffset? Until { get; set; }
    public int? Limit { get; set; }
}
