/*
 * Immutable records that carry a replay detection result: the resolved evidence, whether an enable
 * is pending retry, and the individual evidence points behind it.
 */
namespace NvidiaOverlayCore;

internal sealed record InstantReplayDetectionResult(
    InstantReplayResolvedEvidence ResolvedEvidence,
    InstantReplayPendingEnable PendingEnable,
    IReadOnlyList<InstantReplayEvidencePoint> Evidence);

internal sealed record InstantReplayPendingEnable(
    bool IsPending,
    DateTimeOffset? NextRetryAllowedAt,
    string Reason
)
{
    /// <summary>
    /// Shared default meaning nothing is pending: no retry time and an empty reason.
    /// </summary>
    public static InstantReplayPendingEnable None { get; } = new(
        IsPending: false,
        NextRetryAllowedAt: null,
        Reason: string.Empty);
}

internal sealed record InstantReplayEvidencePoint(
    string State,
    string Source,
    string Authority,
    DateTimeOffset ObservedAt,
    bool Fresh,
    bool IsObserver);
