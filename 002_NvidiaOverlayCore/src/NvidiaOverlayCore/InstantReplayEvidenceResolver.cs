/*
 * Thin entry point over a detection engine: Analyze forwards every input unchanged to the engine,
 * and Resolve is a shortcut that supplies the current time and keeps only the resolved evidence.
 */
namespace NvidiaOverlayCore;

internal sealed class InstantReplayEvidenceResolver
{
    /// <summary>
    /// One engine per resolver, created with it and reused by every call.
    /// </summary>
    private readonly InstantReplayDetectionEngine _engine = new();

    public InstantReplayResolvedEvidence Resolve(
        InstantReplaySnapshot diagnosticSnapshot,
        NvidiaObserverSnapshot observerSnapshot,
        bool requestedEnabled,
        DateTimeOffset? lastEnforcementAt,
        bool? lastEnforcementRequestedEnable,
        string? lastEnforcementOutcome)
    {
        // Stamps the check with DateTimeOffset.Now, the local clock, and drops the pending-enable
        // state and evidence list; call Analyze to pass a fixed time or keep them.
        return Analyze(diagnosticSnapshot, observerSnapshot, requestedEnabled, DateTimeOffset.Now, lastEnforcementAt, lastEnforcementRequestedEnable, lastEnforcementOutcome).ResolvedEvidence;
    }

    public InstantReplayDetectionResult Analyze(
        InstantReplaySnapshot diagnosticSnapshot,
        NvidiaObserverSnapshot observerSnapshot,
        bool requestedEnabled,
        DateTimeOffset now,
        DateTimeOffset? lastEnforcementAt,
        bool? lastEnforcementRequestedEnable,
        string? lastEnforcementOutcome)
    {
        return _engine.Analyze(diagnosticSnapshot, observerSnapshot, requestedEnabled, now, lastEnforcementAt, lastEnforcementRequestedEnable, lastEnforcementOutcome);
    }
}
