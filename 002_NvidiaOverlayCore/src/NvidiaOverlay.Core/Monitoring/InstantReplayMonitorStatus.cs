/*
 * Declares two immutable positional records that carry instant replay state as plain data, with no
 * logic. One is a status snapshot of flags, optional timestamps and reason strings; the other
 * names the state, winning source and authority behind a result. Both compare by value.
 */
using System;

namespace NvidiaOverlay.Core.Monitoring;

/// <summary>
/// Each positional parameter becomes an init-only property; the three DateTimeOffset? fields may be
/// null.
/// </summary>
internal sealed record InstantReplayMonitorStatus(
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
    DateTimeOffset? VerificationStartedAt,
    DateTimeOffset? LastUnknownRecoveryAttemptAt,
    DateTimeOffset? NextRecoveryAllowedAt,
    string RecoveryReasonCode,
    string Reason);

/// <summary>
/// Two instances with equal field values compare equal.
/// </summary>
internal sealed record InstantReplayResolvedEvidence(
    string State,
    string WinningSource,
    string WinningAuthority,
    bool HasContradiction,
    bool ToggleRecoverySafe,
    string ReasonCode,
    string Reason);
