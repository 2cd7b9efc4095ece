namespace NvidiaOverlayCore;

internal static class InstantReplayStateEvaluator
{
    public static readonly TimeSpan RuntimeFreshWindow = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan VerificationGraceWindow = TimeSpan.FromSeconds(12);
    public static readonly TimeSpan UnknownRecoveryRetryWindow = TimeSpan.FromSeconds(45);

    public static bool IsRuntimeFresh(DateTimeOffset? observedAt, DateTimeOffset now)
        => observedAt.HasValue && now - observedAt.Value <= RuntimeFreshWindow;

    public static bool IsRuntimeNeverObserved(InstantReplaySnapshot snapshot)
        => snapshot.RuntimeObservedAt is null;

    public static bool IsRuntimeStale(InstantReplaySnapshot snapshot)
        => snapshot.RuntimeObservedAt is not null && !snapshot.RuntimeFresh;

    public static bool IsStaleKnownOn(InstantReplaySnapshot snapshot)
        => snapshot.RuntimeKnown && !snapshot.RuntimeFresh && snapshot.RuntimeRunning == true;

    public static bool IsStaleKnownOff(InstantReplaySnapshot snapshot)
        => snapshot.RuntimeKnown && !snapshot.RuntimeFresh && snapshot.RuntimeRunning == false;

    public static bool IsEffectivelyEnabled(InstantReplaySnapshot snapshot)
        => snapshot.RuntimeKnown && snapshot.RuntimeRunning == true;

    public static bool CanAttemptEnableEnforcement(InstantReplaySnapshot snapshot)
        => snapshot.RuntimeKnown && snapshot.RuntimeFresh && snapshot.RuntimeRunning == false;

    public static bool RequiresVerification(InstantReplaySnapshot snapshot)
        => !IsEffectivelyEnabled(snapshot)
            && !CanAttemptEnableEnforcement(snapshot)
            && !IsStaleKnownOff(snapshot);

    public static bool NeedsRuntimeRefresh(InstantReplaySnapshot snapshot)
        => IsStaleKnownOff(snapshot) || RequiresVerification(snapshot);

    public static bool IsVerificationGraceElapsed(DateTimeOffset? verificationStartedAt, DateTimeOffset now)
        => verificationStartedAt.HasValue && now - verificationStartedAt.Value >= VerificationGraceWindow;

    public static bool CanRetryUnknownRecovery(DateTimeOffset? lastUnknownRecoveryAttemptAt, DateTimeOffset now)
        => lastUnknownRecoveryAttemptAt is null || now - lastUnknownRecoveryAttemptAt.Value >= UnknownRecoveryRetryWindow;

    public static bool IsConfigRuntimeMismatch(InstantReplaySnapshot snapshot)
        => snapshot.ConfiguredEnabled.HasValue
            && snapshot.RuntimeKnown
            && snapshot.RuntimeFresh
            && snapshot.ConfiguredEnabled.Value != snapshot.RuntimeRunning;

    public static bool IsObserverSignalHealthy(NvidiaObserverSnapshot snapshot)
        => snapshot.ObserverHealth.Equals("connected", StringComparison.OrdinalIgnoreCase);

    public static bool IsObserverSignalDegraded(NvidiaObserverSnapshot snapshot)
        => !snapshot.ObserverHealth.Equals("uninitialized", StringComparison.OrdinalIgnoreCase)
            && !IsObserverSignalHealthy(snapshot);

    public static string GetStateQuality(InstantReplaySnapshot snapshot)
    {
        if (snapshot.RuntimeKnown && snapshot.RuntimeFresh)
        {
            return snapshot.RuntimeRunning == true ? "runtime-on" : "runtime-off";
        }

        if (IsStaleKnownOn(snapshot))
        {
            return "runtime-on-stale";
        }

        if (IsStaleKnownOff(snapshot))
        {
            return "runtime-off-stale";
        }

        if (IsRuntimeStale(snapshot))
        {
            return "runtime-stale";
        }

        if (IsRuntimeNeverObserved(snapshot))
        {
            return "runtime-never-observed";
        }

        return "unknown";
    }

    public static string GetDisplayState(InstantReplaySnapshot snapshot, bool verificationPending = false)
    {
        if (IsEffectivelyEnabled(snapshot))
        {
            return "on";
        }

        if (snapshot.RuntimeKnown && snapshot.RuntimeRunning == false)
        {
            return "off";
        }

        if (verificationPending)
        {
            return "verifying";
        }

        return RequiresVerification(snapshot) ? "unknown" : "off";
    }

    public static InstantReplayMonitorDecision BuildMonitorDecision(
        InstantReplaySnapshot snapshot,
        bool policyEnabled,
        bool allowEnableEnforcement,
        bool storageBlocking,
        bool startupDelayPending,
        bool enforcementInProgress,
        bool cooldownPending,
        DateTimeOffset? nextRecoveryAllowedAt,
        DateTimeOffset now,
        DateTimeOffset? verificationStartedAt,
        DateTimeOffset? lastUnknownRecoveryAttemptAt)
    {
        var runtimeEnabled = IsEffectivelyEnabled(snapshot);
        var runtimeOff = snapshot.RuntimeKnown && snapshot.RuntimeFresh && snapshot.RuntimeRunning == false;
        var staleKnownOn = IsStaleKnownOn(snapshot);
        var staleKnownOff = IsStaleKnownOff(snapshot);
        var rulesBlocked = policyEnabled && !allowEnableEnforcement;
        var storageBlocked = policyEnabled && storageBlocking;
        var runtimeNeverObserved = IsRuntimeNeverObserved(snapshot);
        var runtimeStale = staleKnownOn || staleKnownOff || IsRuntimeStale(snapshot);
        var refreshRecommended = policyEnabled && allowEnableEnforcement && !storageBlocking && NeedsRuntimeRefresh(snapshot);
        var verificationPending = policyEnabled && allowEnableEnforcement && !storageBlocking && !staleKnownOn && !staleKnownOff && RequiresVerification(snapshot);
        var verificationGraceElapsed = verificationPending && IsVerificationGraceElapsed(verificationStartedAt, now);
        var recoveryPending = policyEnabled && !runtimeEnabled && allowEnableEnforcement && !storageBlocking && runtimeOff;
        var recoveryArmed = runtimeOff && recoveryPending && !startupDelayPending && !enforcementInProgress && !cooldownPending;
        var policyState = runtimeEnabled
            ? "on"
            : storageBlocked || rulesBlocked
                ? "blocked"
            : recoveryPending
                ? "recovering"
                : GetDisplayState(snapshot, verificationPending);

        var stateClassification = policyState switch
        {
            "blocked" when storageBlocked => "blocked-storage",
            "blocked" when rulesBlocked => "blocked-rules",
            "on" when staleKnownOn => "runtime-on-stale",
            "recovering" when enforcementInProgress => "enforcement-in-progress",
            "recovering" when startupDelayPending => "startup-delay",
            "recovering" when cooldownPending => "cooldown",
            "recovering" when runtimeOff => "runtime-off",
            "recovering" => "recovering",
            "on" => "healthy",
            "off" when staleKnownOff => "runtime-off-stale",
            "off" => "manual-off",
            "verifying" when verificationGraceElapsed && CanRetryUnknownRecovery(lastUnknownRecoveryAttemptAt, now) => "verification-refresh-ready",
            "verifying" when staleKnownOff => "verification-stale-off",
            "verifying" when runtimeNeverObserved => "runtime-never-observed",
            "verifying" when runtimeStale => "runtime-stale",
            "unknown" when staleKnownOn => "runtime-on-stale",
            "unknown" when staleKnownOff => "runtime-off-stale",
            "unknown" when runtimeNeverObserved => "runtime-never-observed",
            "unknown" when runtimeStale => "runtime-stale",
            _ => "unknown"
        };

        var detail = policyState switch
        {
            "on" when staleKnownOn => $"Last known runtime state is still on, but the observation from {snapshot.RuntimeSource} at {snapshot.RuntimeObservedAt:O} is stale. Instant Replay Guard will preserve the replay buffer instead of forcing recovery.",
            "blocked" when storageBlocked => "Instant Replay Guard is blocked because NVIDIA capture storage is unavailable.",
            "recovering" when enforcementInProgress => "Instant Replay Guard is currently re-enabling Instant Replay.",
            "off" when staleKnownOff => $"Last known runtime state is off via {snapshot.RuntimeSource} at {snapshot.RuntimeObservedAt:O}, but that observation is stale. Instant Replay Guard will verify current state before any recovery.",
            "verifying" when !verificationStartedAt.HasValue => "Instant Replay Guard is verifying current NVIDIA runtime state non-destructively before considering recovery.",
            "verifying" when !verificationGraceElapsed => "Instant Replay Guard is waiting for a fresh runtime signal before attempting a non-destructive refresh.",
            "verifying" when CanRetryUnknownRecovery(lastUnknownRecoveryAttemptAt, now) => "Instant Replay Guard will attempt a non-destructive runtime refresh because NVIDIA runtime state is still unknown.",
            "verifying" when staleKnownOff => $"Last known runtime state is off, but the observation from {snapshot.RuntimeSource} at {snapshot.RuntimeObservedAt:O} is stale. Instant Replay Guard will verify state before recovery.",
            "verifying" => "Instant Replay Guard is waiting before retrying a non-destructive runtime refresh.",
            "unknown" when staleKnownOn => $"Last known runtime state is on, but the observation from {snapshot.RuntimeSource} at {snapshot.RuntimeObservedAt:O} is stale.",
            "unknown" when staleKnownOff => $"Last known runtime state is off, but the observation from {snapshot.RuntimeSource} at {snapshot.RuntimeObservedAt:O} is stale.",
            "unknown" when runtimeNeverObserved => "No NVIDIA runtime state has been observed yet for Instant Replay.",
            "unknown" when runtimeStale => "The last NVIDIA runtime state is stale, so Instant Replay is treated as unknown.",
            "blocked" when rulesBlocked => "Instant Replay Guard is paused by the current process rules.",
            "recovering" when startupDelayPending => "Instant Replay Guard is starting up and will verify or recover Instant Replay shortly.",
            "recovering" when cooldownPending && nextRecoveryAllowedAt.HasValue => $"Instant Replay Guard will retry recovery after {nextRecoveryAllowedAt.Value.LocalDateTime:t}.",
            "recovering" when runtimeOff => "Instant Replay Guard detected that Instant Replay is off and will re-enable it automatically.",
            _ => snapshot.StateReason
        };

        return new InstantReplayMonitorDecision(
            policyState,
            runtimeEnabled,
            runtimeOff,
            IsConfigRuntimeMismatch(snapshot),
            verificationPending,
            refreshRecommended,
            runtimeNeverObserved,
            runtimeStale,
            verificationPending,
            verificationGraceElapsed,
            recoveryPending,
            cooldownPending,
            startupDelayPending,
            enforcementInProgress,
            rulesBlocked,
            storageBlocked,
            false,
            recoveryArmed,
            nextRecoveryAllowedAt,
            stateClassification,
            detail);
    }
}
