/*
 * Holds the current observer snapshot behind a lock and replaces it with a new immutable record
 * whenever an event arrives in sequence order. Apply drops any event whose sequence is not above
 * the last applied one, then builds the next snapshot according to the event kind. On/off events,
 * and snapshot or connected events that carry a runtime flag, rebuild a confirmed snapshot. Health
 * events change health and recovery but keep the known runtime state. Any other kind only advances
 * the bookkeeping fields. Read hands out the current record under the same lock.
 */
namespace NvidiaOverlay.Core;

internal sealed class NvidiaObserverStateStore
{
    private readonly object _gate = new();
    /// <summary>
    /// Starts at sequence 0, so the first event is accepted only if its sequence is at least 1.
    /// </summary>
    private NvidiaObserverSnapshot _snapshot = new(
        State: "unknown",
        ObserverHealth: "uninitialized",
        RuntimeRunning: null,
        AllowRecovery: false,
        LastSequence: 0,
        LastEventAt: null,
        LastConfirmedAt: null);

    public void Apply(NvidiaObserverEvent evt)
    {
        lock (_gate)
        {
            // Equal or older sequences are ignored, so duplicates and replays leave the snapshot
            // untouched. For example, with LastSequence 7, events 5 and 7 are dropped and 8 is
            // applied.
            if (evt.Sequence <= _snapshot.LastSequence)
            {
                return;
            }

            // Arms are tried in order, so a snapshot or observer-connected event that carries a
            // runtime flag takes the confirmed path first. A snapshot event without a flag falls
            // through to the default arm.
            _snapshot = evt.Kind switch
            {
                "ir-on" => BuildConfirmedSnapshot(evt, runtimeRunning: true),
                "ir-off" => BuildConfirmedSnapshot(evt, runtimeRunning: false),
                "snapshot" when evt.RuntimeRunning is { } runtimeRunning => BuildConfirmedSnapshot(evt, runtimeRunning),
                "observer-connected" when evt.RuntimeRunning is { } runtimeRunning => BuildConfirmedSnapshot(evt, runtimeRunning),
                "observer-connected" => _snapshot with
                {
                    ObserverHealth = "connected",
                    AllowRecovery = _snapshot.RuntimeRunning == false,
                    LastSequence = evt.Sequence,
                    LastEventAt = evt.Timestamp,
                    LastRawKind = evt.RawKind,
                    LastEvidenceId = evt.EvidenceId,
                    SourceBuild = evt.SourceBuild ?? _snapshot.SourceBuild,
                    LastRuntimeEvidence = BuildRuntimeEvidence(evt)
                },
                "observer-disconnected" => _snapshot with
                {
                    ObserverHealth = "signal-lost",
                    AllowRecovery = false,
                    LastSequence = evt.Sequence,
                    LastEventAt = evt.Timestamp,
                    LastRawKind = evt.RawKind,
                    LastEvidenceId = evt.EvidenceId,
                    SourceBuild = evt.SourceBuild ?? _snapshot.SourceBuild,
                    LastRuntimeEvidence = BuildRuntimeEvidence(evt)
                },
                "observer-version-mismatch" => _snapshot with
                {
                    ObserverHealth = "version-mismatch",
                    AllowRecovery = false,
                    LastSequence = evt.Sequence,
                    LastEventAt = evt.Timestamp,
                    LastRawKind = evt.RawKind,
                    LastEvidenceId = evt.EvidenceId,
                    SourceBuild = evt.SourceBuild ?? _snapshot.SourceBuild,
                    LastRuntimeEvidence = BuildRuntimeEvidence(evt)
                },
                _ => _snapshot with
                {
                    LastSequence = evt.Sequence,
                    LastEventAt = evt.Timestamp,
                    LastRawKind = evt.RawKind,
                    LastEvidenceId = evt.EvidenceId,
                    SourceBuild = evt.SourceBuild ?? _snapshot.SourceBuild,
                    LastRuntimeEvidence = BuildRuntimeEvidence(evt)
                }
            };
        }
    }

    /// <summary>
    /// Snapshots are immutable, so the caller can use the returned record outside the lock while
    /// later Apply calls swap in new ones.
    /// </summary>
    public NvidiaObserverSnapshot Read()
    {
        lock (_gate)
        {
            return _snapshot;
        }
    }

    /// <summary>
    /// Builds a new record instead of copying the old one, so a null SourceBuild here clears the
    /// previous value. Recovery is allowed exactly when the runtime is off.
    /// </summary>
    private NvidiaObserverSnapshot BuildConfirmedSnapshot(NvidiaObserverEvent evt, bool runtimeRunning)
    {
        return new NvidiaObserverSnapshot(
            State: runtimeRunning ? "confirmed-on" : "confirmed-off",
            ObserverHealth: "connected",
            RuntimeRunning: runtimeRunning,
            AllowRecovery: !runtimeRunning,
            LastSequence: evt.Sequence,
            LastEventAt: evt.Timestamp,
            LastConfirmedAt: evt.Timestamp,
            LastRawKind: evt.RawKind,
            LastEvidenceId: evt.EvidenceId,
            SourceBuild: evt.SourceBuild,
            LastRuntimeEvidence: BuildRuntimeEvidence(evt));
    }

    /// <summary>
    /// The Source value matches the one the applicator passes to the overlay store, so both
    /// describe an event the same way.
    /// </summary>
    private static RuntimeEvidence BuildRuntimeEvidence(NvidiaObserverEvent evt)
        => new(
            Source: "observer:" + evt.Kind,
            RawKind: evt.RawKind,
            Confidence: evt.Confidence,
            EvidenceId: evt.EvidenceId,
            SourceBuild: evt.SourceBuild);
}
