/*
 * Carries one immutable decision result: a state label, flags on enabled state, verification and
 * blocked recovery, whether recovery should be attempted, an optional next allowed recovery time,
 * and reason texts.
 */
namespace NvidiaOverlay.Core.Application;

/// <summary>
/// As a positional record, two decisions with the same field values compare equal, and changed
/// copies are made with "with" expressions.
/// </summary>
internal sealed record InstantReplayMonitorDecision(
    string State,
    bool EffectiveEnabled,
    bool ExplicitOff,
    bool ConfigRuntimeMismatch,
    bool RequiresVerification,
    bool NeedsRuntimeRefresh,
    bool RuntimeNeverObserved,
    bool RuntimeStale,
    bool VerificationPending,
    bool VerificationGraceElapsed,
    bool RecoveryPending,
    bool RecoveryBlockedByCooldown,
    bool RecoveryBlockedByStartupDelay,
    bool RecoveryBlockedByEnforcement,
    bool RecoveryBlockedByRules,
    bool RecoveryBlockedByStorage,
    bool RecoveryBlockedByObserver,
    bool ShouldAttemptRecovery,
    DateTimeOffset? NextRecoveryAllowedAt,
    string RecoveryReasonCode,
    string Reason);
