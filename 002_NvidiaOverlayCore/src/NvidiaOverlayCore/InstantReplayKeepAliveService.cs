using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace NvidiaOverlayCore;

internal sealed class InstantReplayKeepAliveService : BackgroundService
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan BaseRecoveryCooldown = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MaxRecoveryCooldown = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan SameBootTolerance = TimeSpan.FromMinutes(1);
    private const int MaxRecentEvents = 50;

    private readonly ILogger<InstantReplayKeepAliveService> _logger;
    private readonly OverlayStateStore _store;
    private readonly NvidiaObserverStateStore _observerStore;
    private readonly OverlayControlService _control;
    private readonly AlwaysOnPolicyStore _policyStore;
    private readonly IProcessInventory _processInventory;
    private readonly IInstantReplayRuntimeRefresh _runtimeRefresh;
    private readonly InstantReplayEvidenceResolver _evidenceResolver;
    private readonly object _gate = new();
    private readonly SemaphoreSlim _evaluationGate = new(1, 1);
    private readonly SemaphoreSlim _wakeSignal = new(0, 1);
    private readonly List<KeepAliveEventEntry> _recentEvents = [];
    private readonly DateTimeOffset _startedAt = DateTimeOffset.Now;

    private DateTimeOffset? _lastCheckAt;
    private ProcessRuleVerdict _processRules = new(true, "The process rules have not been evaluated yet.", []);
    private bool _storageBlocking;
    private bool _enforcementInProgress;
    private DateTimeOffset? _verificationStartedAt;
    private DateTimeOffset? _lastUnknownRecoveryAttemptAt;
    private DateTimeOffset? _lastEnforcementAt;
    private bool? _lastEnforcementRequestedEnable;
    private string? _lastEnforcementOutcome;
    private string? _lastEnforcementSummary;
    private int _consecutiveFailures;
    private DateTimeOffset? _nextRecoveryAllowedAt;
    private string? _lastMonitorState;

    public InstantReplayKeepAliveService(
        ILogger<InstantReplayKeepAliveService> logger,
        OverlayStateStore store,
        NvidiaObserverStateStore observerStore,
        OverlayControlService control,
        AlwaysOnPolicyStore policyStore,
        IProcessInventory processInventory,
        IInstantReplayRuntimeRefresh runtimeRefresh,
        InstantReplayEvidenceResolver evidenceResolver)
    {
        _logger = logger;
        _store = store;
        _observerStore = observerStore;
        _control = control;
        _policyStore = policyStore;
        _processInventory = processInventory;
        _runtimeRefresh = runtimeRefresh;
        _evidenceResolver = evidenceResolver;
    }

    public object SetEnabled(bool enabled)
    {
        _policyStore.SetEnabled(enabled);
        RecordExternalEvent(
            enabled ? "always-on-enabled" : "always-on-disabled",
            enabled ? "Always-on guard turned on" : "Always-on guard turned off",
            enabled ? "Instant Replay Guard keeps Instant Replay on." : "Instant Replay Guard no longer re-enables Instant Replay.");
        return GetStatus();
    }

    public object SetPollingIntervalSeconds(int seconds)
    {
        var state = _policyStore.SetPollIntervalSeconds(seconds);
        RecordExternalEvent("poll-interval-changed", "Poll interval changed", $"Instant Replay Guard checks every {state.PollIntervalSeconds} seconds.");
        lock (_gate)
        {
            if (_wakeSignal.CurrentCount == 0)
            {
                _wakeSignal.Release();
            }
        }

        return GetStatus();
    }

    public object SetStartupMicRecoveryEnabled(bool enabled)
    {
        _policyStore.SetStartupMicRecoveryEnabled(enabled);
        RecordExternalEvent(
            "startup-mic-recovery-changed",
            enabled ? "Startup microphone recovery turned on" : "Startup microphone recovery turned off",
            enabled ? "Instant Replay is restarted once per boot when NVIDIA has not opened the microphone." : "Instant Replay is not restarted for the microphone.");
        return GetStatus();
    }

    public object SetProcessRules(string mode, string rulesText)
    {
        var state = _policyStore.SetProcessRules(mode, (rulesText ?? string.Empty).Split(['\r', '\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        RecordExternalEvent("process-rules-changed", "Process rules changed", $"Mode {state.ProcessMode} with {state.ProcessRules.Length} rule(s): {string.Join(", ", state.ProcessRules)}.");
        return GetStatus();
    }

    public void RecordExternalEvent(string kind, string title, string detail)
    {
        lock (_gate)
        {
            _recentEvents.Insert(0, new KeepAliveEventEntry(DateTimeOffset.Now, kind, title, detail));
            if (_recentEvents.Count > MaxRecentEvents)
            {
                _recentEvents.RemoveAt(_recentEvents.Count - 1);
            }
        }
    }

    public object GetStatus()
    {
        var policy = _policyStore.GetState();
        lock (_gate)
        {
            return new
            {
                enabled = policy.Enabled,
                processMode = policy.ProcessMode,
                processRules = policy.ProcessRules,
                pollIntervalSeconds = policy.PollIntervalSeconds,
                supportedPollIntervals = KeepAlivePollingIntervals.Supported,
                startupMicRecoveryEnabled = policy.StartupMicRecoveryEnabled,
                lastStartupMicRecoveryBootUtc = policy.LastStartupMicRecoveryBootUtc,
                policyPath = _policyStore.SettingsPath,
                lastCheckAt = _lastCheckAt,
                processRulesAllowEnforcement = _processRules.AllowEnforcement,
                processRulesReason = _processRules.Reason,
                matchedProcesses = _processRules.MatchedProcesses,
                lastEnforcementAt = _lastEnforcementAt,
                lastEnforcementRequestedEnable = _lastEnforcementRequestedEnable,
                lastEnforcementOutcome = _lastEnforcementOutcome,
                lastEnforcementSummary = _lastEnforcementSummary,
                consecutiveFailures = _consecutiveFailures,
                nextRecoveryAllowedAt = _nextRecoveryAllowedAt,
                recentEvents = _recentEvents.ToArray()
            };
        }
    }

    public NvidiaObserverSnapshot GetObserverSnapshot() => _observerStore.Read();

    public InstantReplayMonitorStatus GetMonitorStatus(InstantReplaySnapshot snapshot)
        => Assess(snapshot, _policyStore.GetState(), DateTimeOffset.Now).Status;

    public InstantReplayResolvedEvidence GetResolvedEvidence(InstantReplaySnapshot snapshot)
        => Assess(snapshot, _policyStore.GetState(), DateTimeOffset.Now).Evidence;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await EvaluateAsync(DateTimeOffset.Now, stoppingToken);
            await _wakeSignal.WaitAsync(TimeSpan.FromSeconds(_policyStore.GetState().PollIntervalSeconds), stoppingToken);
        }
    }

    internal async Task EvaluateAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        await _evaluationGate.WaitAsync(cancellationToken);
        try
        {
            var policy = _policyStore.GetState();
            var processRules = ProcessRuleEvaluator.Evaluate(policy.ProcessMode, policy.ProcessRules, _processInventory.Capture());
            var storageBlocking = _store.ReadStorageDiagnosis().Blocking;
            lock (_gate)
            {
                _lastCheckAt = now;
                _processRules = processRules;
                _storageBlocking = storageBlocking;
            }

            var snapshot = _store.ReadInstantReplaySnapshot();
            var (status, _) = Assess(snapshot, policy, now);
            TrackVerification(status, now);
            if (status.NeedsRuntimeRefresh
                && (!status.VerificationPending || status.VerificationGraceElapsed)
                && InstantReplayStateEvaluator.CanRetryUnknownRecovery(_lastUnknownRecoveryAttemptAt, now))
            {
                lock (_gate)
                {
                    _lastUnknownRecoveryAttemptAt = now;
                }

                var refresh = await _runtimeRefresh.TryRefreshAsync(snapshot, cancellationToken);
                _logger.LogInformation("Instant Replay runtime refresh: {Outcome}. {Summary}", refresh.Outcome, refresh.Summary);
                if (refresh.Refreshed)
                {
                    RecordExternalEvent("runtime-refreshed", "Instant Replay state verified", refresh.Summary);
                }

                snapshot = refresh.Snapshot ?? _store.ReadInstantReplaySnapshot();
                (status, _) = Assess(snapshot, policy, now);
                TrackVerification(status, now);
            }

            RecordMonitorStateChange(status);
            if (status.ShouldAttemptRecovery)
            {
                await RecoverAsync(now, cancellationToken);
            }

            await RecoverMicrophoneAsync(policy, snapshot, status, now, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "The always-on guard check failed.");
            RecordExternalEvent("guard-check-failed", "Always-on guard check failed", ex.Message);
        }
        finally
        {
            _evaluationGate.Release();
        }
    }

    private (InstantReplayMonitorStatus Status, InstantReplayResolvedEvidence Evidence) Assess(InstantReplaySnapshot snapshot, AlwaysOnPolicyState policy, DateTimeOffset now)
    {
        InstantReplayMonitorDecision decision;
        InstantReplayResolvedEvidence evidence;
        DateTimeOffset? verificationStartedAt;
        DateTimeOffset? lastUnknownRecoveryAttemptAt;
        lock (_gate)
        {
            verificationStartedAt = _verificationStartedAt;
            lastUnknownRecoveryAttemptAt = _lastUnknownRecoveryAttemptAt;
            decision = InstantReplayStateEvaluator.BuildMonitorDecision(
                snapshot,
                policy.Enabled,
                _processRules.AllowEnforcement,
                _storageBlocking,
                now - _startedAt < StartupDelay,
                _enforcementInProgress,
                _nextRecoveryAllowedAt > now,
                _nextRecoveryAllowedAt,
                now,
                verificationStartedAt,
                lastUnknownRecoveryAttemptAt);
            evidence = _evidenceResolver.Analyze(
                snapshot,
                _observerStore.Read(),
                policy.Enabled,
                now,
                _lastEnforcementAt,
                _lastEnforcementRequestedEnable,
                _lastEnforcementOutcome).ResolvedEvidence;
        }

        var status = new InstantReplayMonitorStatus(
            decision.State,
            decision.EffectiveEnabled,
            decision.ExplicitOff,
            decision.ConfigRuntimeMismatch,
            decision.RequiresVerification,
            decision.NeedsRuntimeRefresh,
            decision.RuntimeNeverObserved,
            decision.RuntimeStale,
            decision.VerificationPending,
            decision.VerificationGraceElapsed,
            decision.RecoveryPending,
            decision.RecoveryBlockedByCooldown,
            decision.RecoveryBlockedByStartupDelay,
            decision.RecoveryBlockedByEnforcement,
            decision.RecoveryBlockedByRules,
            decision.RecoveryBlockedByStorage,
            decision.ShouldAttemptRecovery && !evidence.ToggleRecoverySafe,
            decision.ShouldAttemptRecovery && evidence.ToggleRecoverySafe,
            verificationStartedAt,
            lastUnknownRecoveryAttemptAt,
            decision.NextRecoveryAllowedAt,
            decision.RecoveryReasonCode,
            decision.Reason);
        return (status, evidence);
    }

    private void TrackVerification(InstantReplayMonitorStatus status, DateTimeOffset now)
    {
        lock (_gate)
        {
            _verificationStartedAt = status.VerificationPending ? _verificationStartedAt ?? now : null;
        }
    }

    private void RecordMonitorStateChange(InstantReplayMonitorStatus status)
    {
        var state = status.State == "blocked" ? status.RecoveryReasonCode : status.State;
        if (state == _lastMonitorState)
        {
            return;
        }

        _lastMonitorState = state;
        var title = state switch
        {
            "on" => "Instant Replay is on",
            "recovering" => "Instant Replay is off",
            "blocked-storage" => "Guard blocked by storage",
            "blocked-rules" => "Guard paused by process rules",
            "off" => "Instant Replay is off and left off",
            _ => "Verifying Instant Replay"
        };
        RecordExternalEvent($"monitor-{state}", title, status.Reason);
    }

    private async Task RecoverAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            _enforcementInProgress = true;
        }

        try
        {
            var plan = await _control.PlanInstantReplayAsync(true, execute: true, cancellationToken);
            var succeeded = plan.Outcome is "executed" or "already-desired";
            lock (_gate)
            {
                _lastEnforcementAt = now;
                _lastEnforcementRequestedEnable = true;
                _lastEnforcementOutcome = plan.Outcome;
                _lastEnforcementSummary = plan.Summary;
                _consecutiveFailures = succeeded ? 0 : _consecutiveFailures + 1;
                _nextRecoveryAllowedAt = succeeded
                    ? null
                    : now + TimeSpan.FromTicks(Math.Min(MaxRecoveryCooldown.Ticks, BaseRecoveryCooldown.Ticks << Math.Min(_consecutiveFailures - 1, 10)));
            }

            RecordExternalEvent(
                succeeded ? "recovery-succeeded" : "recovery-failed",
                succeeded ? "Instant Replay re-enabled" : "Instant Replay recovery failed",
                plan.Summary);
        }
        finally
        {
            lock (_gate)
            {
                _enforcementInProgress = false;
            }
        }
    }

    private async Task RecoverMicrophoneAsync(AlwaysOnPolicyState policy, InstantReplaySnapshot snapshot, InstantReplayMonitorStatus status, DateTimeOffset now, CancellationToken cancellationToken)
    {
        if (!policy.StartupMicRecoveryEnabled
            || status.RecoveryBlockedByStartupDelay
            || !(snapshot.RuntimeKnown && snapshot.RuntimeFresh && snapshot.RuntimeRunning == true))
        {
            return;
        }

        var bootUtc = now.ToUniversalTime() - TimeSpan.FromMilliseconds(Environment.TickCount64);
        if (policy.LastStartupMicRecoveryBootUtc is { } lastBootUtc && (bootUtc - lastBootUtc).Duration() < SameBootTolerance)
        {
            return;
        }

        var microphone = _store.ReadMicrophoneSnapshot();
        if (!microphone.Initialized)
        {
            lock (_gate)
            {
                _enforcementInProgress = true;
            }

            try
            {
                var off = await _control.PlanInstantReplayAsync(false, execute: true, cancellationToken);
                var on = off.Outcome == "executed" ? await _control.PlanInstantReplayAsync(true, execute: true, cancellationToken) : off;
                var succeeded = off.Outcome == "executed" && on.Outcome == "executed";
                RecordExternalEvent(
                    succeeded ? "startup-mic-recovery" : "startup-mic-recovery-failed",
                    succeeded ? "Instant Replay restarted for the microphone" : "Microphone recovery restart failed",
                    $"{microphone.InitializationReason} {on.Summary}");
            }
            finally
            {
                lock (_gate)
                {
                    _enforcementInProgress = false;
                }
            }
        }

        _policyStore.MarkStartupMicRecoveryEvaluated(bootUtc);
    }
}
