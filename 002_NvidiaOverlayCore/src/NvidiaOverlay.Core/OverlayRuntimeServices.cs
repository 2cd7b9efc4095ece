/*
 * Registers the overlay core's services in the dependency-injection container and builds the
 * payloads reported for health and app status. Most registrations are singletons, so
 * OverlayStateStore, NvidiaObserverStateStore and ObserverDiagnosticsStore are shared by every
 * consumer that resolves them, including the hosted services. Factory registrations supply
 * explicit constructor arguments, choose a command executor from configuration, or let one
 * instance serve two roles. The payload builders read those shared stores and the keep-alive
 * service and flatten their snapshots into anonymous objects with camelCase member names.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

public static class OverlayRuntimeServices
{
    public static void ConfigureCoreServices(IServiceCollection services, IConfiguration configuration)
    {
        // Binds the "Overlay" configuration section to OverlayOptions; the factories below read it
        // through IOptions<OverlayOptions>.Value.
        services.Configure<OverlayOptions>(configuration.GetSection("Overlay"));

        services.AddSingleton<OverlayStateStore>();
        services.AddSingleton<NvidiaObserverStateStore>();
        services.AddSingleton<ObserverDiagnosticsStore>();
        // A factory is used so the applicator receives the same singleton observer and overlay
        // stores that the rest of the container hands out.
        services.AddSingleton(sp => new NvidiaObserverEventApplicator(
            sp.GetRequiredService<NvidiaObserverStateStore>(),
            sp.GetRequiredService<OverlayStateStore>()));
        services.AddSingleton<InstantReplayEvidenceResolver>();
        services.AddSingleton<IProcessInventory, WindowsProcessInventory>();
        services.AddSingleton<HotkeyOverlayCommandExecutor>();
        services.AddSingleton<DisabledOverlayCommandExecutor>();
        // Both concrete executors are resolved on every path, even when the chosen mode uses only
        // one of them; because both are singletons, these are the same instances that consumers
        // resolving them by concrete type receive.
        services.AddSingleton<IOverlayCommandExecutor>(sp =>
        {
            var options = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<OverlayOptions>>().Value;
            // A null mode becomes "hotkey", and trimming plus lower-casing makes a value such as "
            // Hybrid " match "hybrid".
            var mode = options.ExperimentalWriteMode?.Trim().ToLowerInvariant() ?? "hotkey";
            var hotkeyExecutor = sp.GetRequiredService<HotkeyOverlayCommandExecutor>();
            var internalExecutor = sp.GetRequiredService<DisabledOverlayCommandExecutor>();
            // "internal" returns the DisabledOverlayCommandExecutor singleton. "fallback" and
            // "hybrid" build a new FallbackOverlayCommandExecutor, passing that executor first and
            // the hotkey executor second. Any other value, including a string that is empty after
            // trimming, returns the hotkey executor.
            return mode switch
            {
                "internal" => internalExecutor,
                "fallback" or "hybrid" => new FallbackOverlayCommandExecutor(
                    internalExecutor,
                    hotkeyExecutor,
                    sp.GetRequiredService<ILogger<FallbackOverlayCommandExecutor>>()),
                _ => hotkeyExecutor
            };
        });
        // A null or blank AlwaysOnPolicyPath makes the store fall back to always-on-policy.json
        // under the app-data root.
        services.AddSingleton(sp => new AlwaysOnPolicyStore(
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<OverlayOptions>>().Value.AlwaysOnPolicyPath));
        services.AddSingleton<OverlayControlService>();
        services.AddSingleton<IShadowPlayStatusQuery, NvidiaShadowPlayStatusQuery>();
        // Registered under its concrete type, so it can be resolved directly;
        // IInstantReplayRuntimeRefresh maps to the hybrid implementation.
        services.AddSingleton<DiskBackedInstantReplayRuntimeRefresh>();
        services.AddSingleton<IInstantReplayRuntimeRefresh, HybridInstantReplayRuntimeRefresh>();
        services.AddHostedService<OverlayWatcherService>();
        // The observer runtime is created inline instead of being resolved, so this hosted service
        // holds its only instance. The runtime is given the shared ObserverDiagnosticsStore, the
        // same store that BuildAppStatusPayload reads.
        services.AddHostedService(sp => new InProcessNvidiaObserverHostedService(
            sp.GetRequiredService<ILogger<InProcessNvidiaObserverHostedService>>(),
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<OverlayOptions>>(),
            sp.GetRequiredService<NvidiaObserverStateStore>(),
            sp.GetRequiredService<NvidiaObserverEventApplicator>(),
            new DefaultInProcessObserverRuntime(sp.GetRequiredService<ObserverDiagnosticsStore>())));
        // Registered as a plain singleton so that other code, such as BuildAppStatusPayload's
        // keepAlive argument, can receive it directly.
        services.AddSingleton(sp => new InstantReplayKeepAliveService(
            sp.GetRequiredService<ILogger<InstantReplayKeepAliveService>>(),
            sp.GetRequiredService<OverlayStateStore>(),
            sp.GetRequiredService<NvidiaObserverStateStore>(),
            sp.GetRequiredService<OverlayControlService>(),
            sp.GetRequiredService<AlwaysOnPolicyStore>(),
            sp.GetRequiredService<IProcessInventory>(),
            sp.GetRequiredService<IInstantReplayRuntimeRefresh>(),
            sp.GetRequiredService<InstantReplayEvidenceResolver>()));
        // Resolving the singleton here makes the host run that same instance, rather than the
        // separate copy a type-based AddHostedService<T> registration would construct.
        services.AddHostedService(sp => sp.GetRequiredService<InstantReplayKeepAliveService>());
    }

    /// <summary>
    /// ok is always true. at uses local time with its offset, so consumers see the host's time
    /// zone.
    /// </summary>
    internal static object BuildHealthPayload(OverlayStateStore store)
    {
        return new
        {
            ok = true,
            at = DateTimeOffset.Now,
            fileStatus = store.GetFileStatus()
        };
    }

    internal static object BuildAppStatusPayload(
        OverlayStateStore store,
        InstantReplayKeepAliveService keepAlive,
        ObserverDiagnosticsStore diagnosticsStore,
        OverlayOptions options)
    {
        // The replay snapshot is read once and passed to both GetMonitorStatus and
        // GetResolvedEvidence. As a result, the monitor fields and the resolved evidence describe
        // the same snapshot as the raw replay fields.
        var replay = store.ReadInstantReplaySnapshot();
        var observer = keepAlive.GetObserverSnapshot();
        var observerDiagnostics = diagnosticsStore.Read();
        var monitorStatus = keepAlive.GetMonitorStatus(replay);
        var resolvedEvidence = keepAlive.GetResolvedEvidence(replay);
        // enabled and running repeat configuredEnabled and runtimeRunning under second names.
        // realCallbackEnabled is true only when both EnableExperimentalObserverModes and
        // EnableRealCallbackMode are set. A null RecentRuntimeObservations is sent as an empty
        // array. Recording, mic, storage and keepAlive come from separate calls made after the
        // replay snapshot, so they are not part of that snapshot.
        return new
        {
            observer = new
            {
                state = observer.State,
                health = observer.ObserverHealth,
                runtimeRunning = observer.RuntimeRunning,
                allowRecovery = observer.AllowRecovery,
                lastSequence = observer.LastSequence,
                lastEventAt = observer.LastEventAt,
                lastConfirmedAt = observer.LastConfirmedAt,
                lastRawKind = observer.LastRawKind,
                lastEvidenceId = observer.LastEvidenceId,
                lastRuntimeEvidence = observer.LastRuntimeEvidence,
                sourceBuild = observer.SourceBuild,
                mode = options.ObserverMode,
                realCallbackEnabled = options.EnableExperimentalObserverModes && options.EnableRealCallbackMode,
                callbackRegistrationEnabled = options.EnableObserverCallbackRegistration,
                bootstrapProbesEnabled = options.EnableObserverBootstrapProbes,
                callbackBuildAllowList = options.ObserverCallbackBuildAllowList
            },
            observerDiagnostics = new
            {
                requestedMode = observerDiagnostics.RequestedMode,
                resolvedMode = observerDiagnostics.ResolvedMode,
                buildGateDecision = observerDiagnostics.BuildGateDecision,
                buildGateReason = observerDiagnostics.BuildGateReason,
                detectedBuild = observerDiagnostics.DetectedBuild,
                allowList = observerDiagnostics.AllowList,
                bootstrapStatus = observerDiagnostics.BootstrapStatus,
                bootstrapWarnings = observerDiagnostics.BootstrapWarnings,
                bootstrapDiagnostics = observerDiagnostics.BootstrapDiagnostics,
                runtimeResolutionSource = observerDiagnostics.RuntimeResolutionSource,
                lastUpdatedAt = observerDiagnostics.LastUpdatedAt
            },
            instantReplay = new
            {
                configuredEnabled = replay.ConfiguredEnabled,
                runtimeRunning = replay.RuntimeRunning,
                enabled = replay.ConfiguredEnabled,
                running = replay.RuntimeRunning,
                runtimeKnown = replay.RuntimeKnown,
                runtimeFresh = replay.RuntimeFresh,
                runtimeObservedAt = replay.RuntimeObservedAt,
                runtimeSource = replay.RuntimeSource,
                runtimeEvidence = replay.RuntimeEvidence,
                recentRuntimeObservations = replay.RecentRuntimeObservations ?? Array.Empty<InstantReplayRuntimeObservation>(),
                stateQuality = replay.StateQuality,
                monitorReason = monitorStatus.Reason,
                stateReason = replay.StateReason,
                monitorState = monitorStatus.State,
                configRuntimeMismatch = monitorStatus.ConfigRuntimeMismatch,
                effectiveEnabled = monitorStatus.EffectiveEnabled,
                explicitOff = monitorStatus.ExplicitOff,
                requiresVerification = monitorStatus.RequiresVerification,
                needsRuntimeRefresh = monitorStatus.NeedsRuntimeRefresh,
                runtimeNeverObserved = monitorStatus.RuntimeNeverObserved,
                runtimeStale = monitorStatus.RuntimeStale,
                verificationPending = monitorStatus.VerificationPending,
                verificationGraceElapsed = monitorStatus.VerificationGraceElapsed,
                recoveryPending = monitorStatus.RecoveryPending,
                recoveryBlockedByCooldown = monitorStatus.RecoveryBlockedByCooldown,
                recoveryBlockedByStartupDelay = monitorStatus.RecoveryBlockedByStartupDelay,
                recoveryBlockedByEnforcement = monitorStatus.RecoveryBlockedByEnforcement,
                recoveryBlockedByRules = monitorStatus.RecoveryBlockedByRules,
                recoveryBlockedByStorage = monitorStatus.RecoveryBlockedByStorage,
                recoveryBlockedByObserver = monitorStatus.RecoveryBlockedByObserver,
                shouldAttemptRecovery = monitorStatus.ShouldAttemptRecovery,
                verificationStartedAt = monitorStatus.VerificationStartedAt,
                lastUnknownRecoveryAttemptAt = monitorStatus.LastUnknownRecoveryAttemptAt,
                nextRecoveryAllowedAt = monitorStatus.NextRecoveryAllowedAt,
                recoveryReasonCode = monitorStatus.RecoveryReasonCode,
                resolvedEvidence = new
                {
                    state = resolvedEvidence.State,
                    winningSource = resolvedEvidence.WinningSource,
                    winningAuthority = resolvedEvidence.WinningAuthority,
                    hasContradiction = resolvedEvidence.HasContradiction,
                    toggleRecoverySafe = resolvedEvidence.ToggleRecoverySafe,
                    reasonCode = resolvedEvidence.ReasonCode,
                    reason = resolvedEvidence.Reason
                },
                bufferLengthSeconds = replay.BufferLengthSeconds,
                lastCaptureAction = replay.LastCaptureAction,
                lastCaptureAt = replay.LastCaptureAt
            },
            recording = store.GetRecordingState(),
            mic = store.GetMicrophoneState(),
            storage = store.GetStorageDiagnosis(),
            keepAlive = keepAlive.GetStatus()
        };
    }

}
