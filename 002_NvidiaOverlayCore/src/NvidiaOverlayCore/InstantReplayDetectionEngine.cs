namespace NvidiaOverlayCore;

internal sealed class InstantReplayDetectionEngine
{
    public InstantReplayDetectionResult Analyze(
        InstantReplaySnapshot diagnosticSnapshot,
        NvidiaObserverSnapshot observerSnapshot,
        bool requestedEnabled,
        DateTimeOffset now,
        DateTimeOffset? lastEnforcementAt,
        bool? lastEnforcementRequestedEnable,
        string? lastEnforcementOutcome)
    {
        var evidence = new List<InstantReplayEvidencePoint>();
        if (diagnosticSnapshot.RuntimeRunning is { } diagnosticRunning && diagnosticSnapshot.RuntimeObservedAt is { } diagnosticObservedAt)
        {
            evidence.Add(new InstantReplayEvidencePoint(
                diagnosticRunning ? "on" : "off",
                diagnosticSnapshot.RuntimeSource,
                "diagnostics",
                diagnosticObservedAt,
                diagnosticSnapshot.RuntimeFresh,
                IsObserver: false));
        }

        if (observerSnapshot.RuntimeRunning is { } observerRunning && observerSnapshot.LastConfirmedAt is { } confirmedAt)
        {
            evidence.Add(new InstantReplayEvidencePoint(
                observerRunning ? "on" : "off",
                observerSnapshot.LastRuntimeEvidence?.Source ?? "observer",
                "observer",
                confirmedAt,
                InstantReplayStateEvaluator.IsObserverSignalHealthy(observerSnapshot) && InstantReplayStateEvaluator.IsRuntimeFresh(confirmedAt, now),
                IsObserver: true));
        }

        var fresh = evidence.Where(point => point.Fresh).ToArray();
        var winner = fresh.OrderByDescending(point => point.ObservedAt).ThenByDescending(point => point.IsObserver).FirstOrDefault();
        var hasContradiction = fresh.Select(point => point.State).Distinct().Count() > 1;
        var pendingEnable = BuildPendingEnable(diagnosticSnapshot, fresh, now, lastEnforcementAt, lastEnforcementRequestedEnable, lastEnforcementOutcome);
        var state = winner?.State ?? "unknown";

        var (reasonCode, reason) = winner switch
        {
            null when evidence.Count == 0 => ("no-runtime-evidence", "No runtime evidence for Instant Replay has been observed."),
            null => ("runtime-evidence-stale", "All runtime evidence for Instant Replay is stale."),
            _ when hasContradiction => ("evidence-contradiction", $"Fresh runtime evidence disagrees; the newest, from {winner.Source}, reports Instant Replay {state}."),
            _ when pendingEnable.IsPending => ("enable-pending", pendingEnable.Reason),
            _ => ($"{winner.Authority}-reports-{state}", $"Fresh {winner.Authority} evidence from {winner.Source} at {winner.ObservedAt:O} reports Instant Replay {state}.")
        };

        return new InstantReplayDetectionResult(
            new InstantReplayResolvedEvidence(
                state,
                winner?.Source ?? "none",
                winner?.Authority ?? "none",
                hasContradiction,
                requestedEnabled && state == "off" && !hasContradiction && !pendingEnable.IsPending,
                reasonCode,
                reason),
            pendingEnable,
            evidence);
    }

    private static InstantReplayPendingEnable BuildPendingEnable(
        InstantReplaySnapshot diagnosticSnapshot,
        IReadOnlyList<InstantReplayEvidencePoint> fresh,
        DateTimeOffset now,
        DateTimeOffset? lastEnforcementAt,
        bool? lastEnforcementRequestedEnable,
        string? lastEnforcementOutcome)
    {
        if (lastEnforcementRequestedEnable != true
            || lastEnforcementOutcome != "executed"
            || lastEnforcementAt is not { } enforcedAt
            || enforcedAt > now
            || now - enforcedAt >= InstantReplayStateEvaluator.VerificationGraceWindow
            || fresh.Any(point => point.State == "on" && point.ObservedAt >= enforcedAt)
            || (diagnosticSnapshot.RecentRuntimeObservations ?? []).Any(observation => observation.RuntimeRunning && observation.ObservedAt >= enforcedAt))
        {
            return InstantReplayPendingEnable.None;
        }

        return new InstantReplayPendingEnable(
            IsPending: true,
            NextRetryAllowedAt: enforcedAt + InstantReplayStateEvaluator.VerificationGraceWindow,
            Reason: $"Instant Replay was re-enabled at {enforcedAt:O}; the guard waits for NVIDIA to confirm it before toggling again.");
    }
}
