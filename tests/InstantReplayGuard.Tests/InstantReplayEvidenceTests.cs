/*
 * Exercises the detection engine and the state evaluator with fixed inputs. The engine resolves a
 * diagnostics snapshot and an observer snapshot into one state with a winning authority, a reason
 * code and a recovery-safe flag. The evaluator turns a snapshot plus guard conditions into a
 * monitor decision. Every timestamp is derived from one fixed Now that is passed in explicitly, so
 * ages and grace windows do not depend on the clock. The private helpers at the bottom build
 * minimal snapshots, so each test sets only the values it is about.
 */
namespace InstantReplayGuard.Tests;

public sealed class InstantReplayEvidenceTests
{
    private static readonly DateTimeOffset Now = new(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Snapshots with no running value, used where a source should contribute nothing.
    /// </summary>
    private static readonly InstantReplaySnapshot NoDiagnostics = Diagnostics(null, null, fresh: false);
    private static readonly NvidiaObserverSnapshot NoObserver = Observer(null, null, "uninitialized");

    [Fact]
    public void Analyze_WithoutEvidence_IsUnknownAndNotSafe()
    {
        var resolved = Analyze(NoDiagnostics, NoObserver).ResolvedEvidence;

        Assert.Equal("unknown", resolved.State);
        Assert.Equal("none", resolved.WinningAuthority);
        Assert.Equal("no-runtime-evidence", resolved.ReasonCode);
        Assert.False(resolved.ToggleRecoverySafe);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Analyze_FreshOff_IsSafeOnlyWhenEnableIsRequested(bool requestedEnabled)
    {
        // A fresh off from the observer wins, and the test expects the recovery-safe flag to
        // simply follow requestedEnabled.
        var resolved = Analyze(NoDiagnostics, Observer(false, Now.AddMinutes(-1)), requestedEnabled).ResolvedEvidence;

        Assert.Equal("off", resolved.State);
        Assert.Equal("observer", resolved.WinningAuthority);
        Assert.Equal("observer-reports-off", resolved.ReasonCode);
        Assert.Equal(requestedEnabled, resolved.ToggleRecoverySafe);
    }

    [Theory]
    [InlineData("connected", 6)]
    [InlineData("disconnected", 1)]
    public void Analyze_StaleObserverOnly_IsUnknown(string health, int minutesAgo)
    {
        // Both rows are stale for different reasons. A connected observer confirmed six minutes
        // ago is too old, and a disconnected observer is stale even at one minute, so the single
        // evidence entry is marked not fresh.
        var result = Analyze(NoDiagnostics, Observer(false, Now.AddMinutes(-minutesAgo), health));

        Assert.Equal("unknown", result.ResolvedEvidence.State);
        Assert.Equal("runtime-evidence-stale", result.ResolvedEvidence.ReasonCode);
        Assert.False(result.ResolvedEvidence.ToggleRecoverySafe);
        Assert.False(Assert.Single(result.Evidence).Fresh);
    }

    [Fact]
    public void Analyze_FreshOnAgainstFreshOff_IsContradictionAndNotSafe()
    {
        // Diagnostics say on 30 seconds ago while the observer says off 10 seconds ago; the
        // observer's off is kept as the state, yet the disagreement is flagged and blocks
        // recovery.
        var resolved = Analyze(
            Diagnostics(true, Now.AddSeconds(-30), fresh: true),
            Observer(false, Now.AddSeconds(-10))).ResolvedEvidence;

        Assert.Equal("off", resolved.State);
        Assert.Equal("observer", resolved.WinningAuthority);
        Assert.True(resolved.HasContradiction);
        Assert.Equal("evidence-contradiction", resolved.ReasonCode);
        Assert.False(resolved.ToggleRecoverySafe);
    }

    [Fact]
    public void Analyze_TieAtSameObservedAt_ObserverWins()
    {
        var at = Now.AddSeconds(-10);
        // Both sources report on at the same instant. The observer still wins, its last runtime
        // evidence supplies the winning source name, and agreeing sources raise no contradiction.
        var observer = Observer(true, at) with
        {
            LastRuntimeEvidence = new RuntimeEvidence("shadowplay-callback", "replay-on", 1.0, null, null)
        };

        var resolved = Analyze(Diagnostics(true, at, fresh: true), observer).ResolvedEvidence;

        Assert.Equal("on", resolved.State);
        Assert.Equal("observer", resolved.WinningAuthority);
        Assert.Equal("shadowplay-callback", resolved.WinningSource);
        Assert.False(resolved.HasContradiction);
        Assert.Equal("observer-reports-on", resolved.ReasonCode);
    }

    [Fact]
    public void Analyze_RecentExecutedEnableWithoutOnSince_IsPendingAndNotSafe()
    {
        var enforcedAt = Now.AddSeconds(-5);

        // An enable enforcement executed five seconds ago, so the fresh off is reported as
        // enable-pending rather than a plain off. The next retry is set to the enforcement time
        // plus the grace window.
        var result = Analyze(NoDiagnostics, Observer(false, Now.AddMinutes(-1)), enforcedAt: enforcedAt);

        Assert.Equal("off", result.ResolvedEvidence.State);
        Assert.Equal("enable-pending", result.ResolvedEvidence.ReasonCode);
        Assert.False(result.ResolvedEvidence.ToggleRecoverySafe);
        Assert.True(result.PendingEnable.IsPending);
        Assert.Equal(enforcedAt + InstantReplayStateEvaluator.VerificationGraceWindow, result.PendingEnable.NextRetryAllowedAt);
    }

    [Fact]
    public void Analyze_ExecutedEnableOlderThanGraceWindow_IsNoLongerPending()
    {
        // One second past the grace window the enforcement no longer holds back the off, so the
        // reason falls back to observer-reports-off and recovery becomes safe.
        var enforcedAt = Now - InstantReplayStateEvaluator.VerificationGraceWindow - TimeSpan.FromSeconds(1);

        var result = Analyze(NoDiagnostics, Observer(false, Now.AddMinutes(-1)), enforcedAt: enforcedAt);

        Assert.False(result.PendingEnable.IsPending);
        Assert.Equal("observer-reports-off", result.ResolvedEvidence.ReasonCode);
        Assert.True(result.ResolvedEvidence.ToggleRecoverySafe);
    }

    [Theory]
    [InlineData("fresh-on", "", "on", "healthy", false)]
    [InlineData("fresh-off", "", "recovering", "runtime-off", true)]
    [InlineData("fresh-off", "startup-delay", "recovering", "startup-delay", false)]
    [InlineData("fresh-off", "cooldown", "recovering", "cooldown", false)]
    [InlineData("fresh-off", "enforcing", "recovering", "enforcement-in-progress", false)]
    [InlineData("fresh-off", "rules", "blocked", "blocked-rules", false)]
    [InlineData("fresh-off", "storage", "blocked", "blocked-storage", false)]
    [InlineData("fresh-off", "policy-off", "off", "manual-off", false)]
    [InlineData("stale-on", "", "on", "runtime-on-stale", false)]
    public void BuildMonitorDecision_AppliesGuardRules(
        string runtime, string condition, string expectedState, string expectedReason, bool expectedRecovery)
    {
        // Only fresh-on and fresh-off are fresh; any other runtime value gives a ten-minute-old on
        // marked stale.
        var snapshot = runtime switch
        {
            "fresh-on" => Diagnostics(true, Now.AddSeconds(-10), fresh: true),
            "fresh-off" => Diagnostics(false, Now.AddSeconds(-10), fresh: true),
            _ => Diagnostics(true, Now.AddMinutes(-10), fresh: false)
        };

        // Each condition string sets exactly one guard, with policy-off and rules clearing a flag
        // instead of setting one; the empty string leaves every guard clear. Only fresh-off with
        // no guard expects a recovery attempt, with reason runtime-off.
        var decision = InstantReplayStateEvaluator.BuildMonitorDecision(
            snapshot,
            policyEnabled: condition != "policy-off",
            allowEnableEnforcement: condition != "rules",
            storageBlocking: condition == "storage",
            startupDelayPending: condition == "startup-delay",
            enforcementInProgress: condition == "enforcing",
            cooldownPending: condition == "cooldown",
            nextRecoveryAllowedAt: null,
            Now,
            verificationStartedAt: null,
            lastUnknownRecoveryAttemptAt: null);

        Assert.Equal(expectedState, decision.State);
        Assert.Equal(expectedReason, decision.RecoveryReasonCode);
        Assert.Equal(expectedRecovery, decision.ShouldAttemptRecovery);
    }

    [Theory]
    [InlineData(false, false, "runtime-never-observed")]
    [InlineData(true, false, "verification-refresh-ready")]
    [InlineData(true, true, "runtime-never-observed")]
    public void BuildMonitorDecision_NothingObserved_VerifiesBeforeRefresh(
        bool graceElapsed, bool recentUnknownAttempt, string expectedReason)
    {
        var grace = InstantReplayStateEvaluator.VerificationGraceWindow;
        // When the grace window has elapsed, verification started exactly one window ago, so the
        // boundary itself counts as elapsed; otherwise it started one second short. A recent
        // unknown attempt sits one second inside the retry window, which keeps the reason at
        // runtime-never-observed even after grace.
        var verificationStartedAt = graceElapsed ? Now - grace : Now - grace + TimeSpan.FromSeconds(1);
        DateTimeOffset? lastUnknownAttemptAt = recentUnknownAttempt
            ? Now - InstantReplayStateEvaluator.UnknownRecoveryRetryWindow + TimeSpan.FromSeconds(1)
            : null;

        var decision = InstantReplayStateEvaluator.BuildMonitorDecision(
            NoDiagnostics,
            policyEnabled: true,
            allowEnableEnforcement: true,
            storageBlocking: false,
            startupDelayPending: false,
            enforcementInProgress: false,
            cooldownPending: false,
            nextRecoveryAllowedAt: null,
            Now,
            verificationStartedAt,
            lastUnknownAttemptAt);

        Assert.Equal("verifying", decision.State);
        Assert.True(decision.VerificationPending);
        Assert.Equal(graceElapsed, decision.VerificationGraceElapsed);
        Assert.Equal(expectedReason, decision.RecoveryReasonCode);
        // The reason text mentions a non-destructive refresh only in the refresh-ready case, and
        // no case asks for a full recovery attempt.
        Assert.Equal(expectedReason == "verification-refresh-ready", decision.Reason.Contains("will attempt a non-destructive runtime refresh"));
        Assert.False(decision.ShouldAttemptRecovery);
    }

    /// <summary>
    /// The rows cover a value between supported steps, zero, a value far above the range and an
    /// exact supported value.
    /// </summary>
    [Theory]
    [InlineData(7, 5)]
    [InlineData(0, 2)]
    [InlineData(1000, 60)]
    [InlineData(15, 15)]
    public void KeepAlivePollingIntervals_Normalize_SnapsToSupportedValue(int seconds, int expected)
        => Assert.Equal(expected, KeepAlivePollingIntervals.Normalize(seconds));

    /// <summary>
    /// A non-null enforcedAt also passes true and "executed" for the two following arguments,
    /// modelling an enable enforcement that ran; without it all three are null.
    /// </summary>
    private static InstantReplayDetectionResult Analyze(
        InstantReplaySnapshot diagnostics,
        NvidiaObserverSnapshot observer,
        bool requestedEnabled = true,
        DateTimeOffset? enforcedAt = null)
        => new InstantReplayDetectionEngine().Analyze(
            diagnostics,
            observer,
            requestedEnabled,
            Now,
            enforcedAt,
            enforcedAt is null ? null : true,
            enforcedAt is null ? null : "executed");

    private static InstantReplaySnapshot Diagnostics(bool? running, DateTimeOffset? observedAt, bool fresh)
        => new(null, running, running.HasValue, fresh, observedAt, "diagnostics-log", "", "", null, "", null);

    /// <summary>
    /// The confirmation time fills two positions, and the remaining fields are fixed to empty or
    /// constant values.
    /// </summary>
    private static NvidiaObserverSnapshot Observer(bool? running, DateTimeOffset? confirmedAt, string health = "connected")
        => new("", health, running, true, 0, confirmedAt, confirmedAt);
}
