/*
 * Connects to the native interface through INvidiaShadowPlayNative and runs a bootstrap step list
 * chosen by two option flags. It then works out whether the runtime is running, publishes
 * connected and snapshot events, and streams translated callback events to the sink. RunAsync runs
 * each planned step through TryRunBootstrapStep and sorts tolerated failures into warnings or
 * "diagnostic:" entries. Runtime state is then taken from status, buffered callbacks, a short live
 * read or a native hint, in that order, with the first success winning. Callbacks delivered
 * through the registered delegate are queued and drained before the loop polls TryReadCallback,
 * and the interface handle is released in a finally block.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Runtime.InteropServices;

internal sealed class NvidiaCallbackAcquisitionMode : IObserverAcquisitionMode
{
    /// <summary>
    /// Each retrying probe makes at most this many attempts.
    /// </summary>
    private const int BootstrapProbeAttemptCount = 2;

    private static readonly TimeSpan BootstrapProbeRetryDelay = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// A soft failure is retried only when the failed attempt finished within this duration; a
    /// slower failure stops retrying at once.
    /// </summary>
    private static readonly TimeSpan BootstrapProbeRetryEligibleDuration = TimeSpan.FromMilliseconds(750);
    /// <summary>
    /// The live read waits this long for one callback when runtime state is still unknown after
    /// bootstrap.
    /// </summary>
    private static readonly TimeSpan BootstrapRuntimeSignalTimeout = TimeSpan.FromMilliseconds(150);

    private readonly ObserverOptions _options;
    private readonly INvidiaShadowPlayNative _native;
    /// <summary>
    /// Holding the delegate in a field keeps it reachable for as long as this instance lives, and
    /// every registration reuses this same instance.
    /// </summary>
    private readonly NvidiaShadowPlayCallback _callbackDelegate;
    /// <summary>
    /// OnNativeCallback and TryResolveRuntimeFromLiveSignal add to this queue, and the read loop
    /// drains it, so both sides can reach it from different threads.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<NvidiaShadowPlayCallbackNotification> _callbackQueue = new();

    public NvidiaCallbackAcquisitionMode(ObserverOptions options, INvidiaShadowPlayNative? native = null)
    {
        _options = options;
        // When no native implementation is injected, a default one is built from the same options.
        _native = native ?? new NvidiaShadowPlayNative(options);
        _callbackDelegate = OnNativeCallback;
    }

    public async Task RunAsync(IObserverEventSink sink, CancellationToken cancellationToken)
    {
        // The sequence advances only when an event is actually published, so skipped callbacks do
        // not use up a number.
        var sequence = 1L;
        // The handle stays zero if interface creation fails, and the finally block still passes it
        // to ReleaseInterface.
        var handle = IntPtr.Zero;
        // A null value means the runtime state is unknown, and each later resolver acts only while
        // it is still null.
        bool? runtimeRunning = null;
        var runtimeResolutionSource = "unknown";
        var bootstrapWarnings = new List<string>();
        // Maps step names to diagnostic text with the "diagnostic:" prefix removed; keys are
        // compared case-insensitively.
        var bootstrapDiagnostics = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // The registration flag decides whether a callback is registered, and the probe flag
            // adds get-status (plus set-param-23 when registering). For example, both flags true
            // gives four steps (create, get-status, set-param-23, register type 2), and both false
            // gives create only.
            var sequenceSteps = _options.EnableCallbackRegistration
                ? (_options.EnableBootstrapProbes
                    ? NvidiaCallbackBootstrapPlanner.BuildRecoveredClient5Sequence()
                    : NvidiaCallbackBootstrapPlanner.BuildCallbackRegistrationSequence())
                : (_options.EnableBootstrapProbes
                    ? NvidiaCallbackBootstrapPlanner.BuildReadOnlyProbeSequence()
                    : NvidiaCallbackBootstrapPlanner.BuildCallbackReadOnlySequence());

            foreach (var step in sequenceSteps)
            {
                // A false return aborts bootstrap, while a true return may still carry a non-empty
                // reason that describes a tolerated failure.
                if (!TryRunBootstrapStep(step, ref handle, ref runtimeRunning, out var bootstrapFailureReason))
                {
                    WriteDiagnostics(
                        "failed",
                        bootstrapWarnings,
                        bootstrapDiagnostics,
                        runtimeResolutionSource);

                    // The failure is published as a version-mismatch event naming the step and
                    // reason, and the method returns without entering the read loop.
                    await sink.PublishAsync(
                        new NvidiaObserverEvent(
                            "observer-version-mismatch",
                            sequence++,
                            DateTimeOffset.UtcNow,
                            $"callback-bootstrap-failed:{step.Name}:{bootstrapFailureReason}",
                            Confidence: 1.0,
                            RuntimeRunning: runtimeRunning,
                            EvidenceId: step.Name,
                            SourceBuild: _native.GetSourceBuild()),
                        cancellationToken);
                    return;
                }

                if (!string.IsNullOrWhiteSpace(bootstrapFailureReason))
                {
                    // Reasons with the "diagnostic:" prefix are stored under the step name, and
                    // other non-empty reasons become warnings; only warnings change
                    // connectedReason.
                    if (TryGetDiagnosticReason(bootstrapFailureReason, out var diagnosticReason))
                    {
                        bootstrapDiagnostics[step.Name] = diagnosticReason;
                    }
                    else
                    {
                        bootstrapWarnings.Add($"{step.Name}:{bootstrapFailureReason}");
                    }
                }
            }

            if (runtimeRunning.HasValue)
            {
                runtimeResolutionSource = "get-status";
            }

            // If set-param-23 ended with a soft failure it is tried once more, and a clean result
            // removes its diagnostic entry.
            ReconcileSoftProbeDiagnostics(ref handle, ref runtimeRunning, bootstrapDiagnostics);

            // Each resolver returns false when runtimeRunning already has a value, so the first
            // one that succeeds decides both the value and runtimeResolutionSource.
            if (TryResolveRuntimeFromBufferedCallbacks(ref runtimeRunning))
            {
                runtimeResolutionSource = "buffered-callback";
            }

            // Any notification read here is queued again, so the read loop still publishes it.
            if (TryResolveRuntimeFromLiveSignal(handle, ref runtimeRunning))
            {
                runtimeResolutionSource = "live-callback";
            }

            if (!runtimeRunning.HasValue
                && _native.TryGetRuntimeRunningHint(out var hintedRunning, out _))
            {
                runtimeRunning = hintedRunning;
                runtimeResolutionSource = "runtime-hint";
            }

            // This marks in diagnostics that every resolver left the state unknown.
            if (!runtimeRunning.HasValue
                && string.Equals(runtimeResolutionSource, "unknown", StringComparison.Ordinal))
            {
                runtimeResolutionSource = "bootstrap-runtime-null";
            }

            var connectedAt = DateTimeOffset.UtcNow;
            var connectedReason = bootstrapWarnings.Count == 0
                ? "callback-bootstrap-validated"
                : "callback-bootstrap-validated-with-warnings";
            // Warnings take precedence as evidence: when any warning exists, diagnostics are left
            // out of EvidenceId.
            var validationQualifierEvidence = bootstrapWarnings.Count == 0
                ? null
                : string.Join(" | ", bootstrapWarnings);
            var validationDiagnosticEvidence = bootstrapDiagnostics.Count == 0
                ? null
                : $"diagnostic:{string.Join(" | ", bootstrapDiagnostics.Select(static item => $"{item.Key}:{item.Value}"))}";
            var validationEvidence = validationQualifierEvidence ?? validationDiagnosticEvidence;

            // This status counts both warnings and diagnostics, whereas connectedReason looks only
            // at warnings.
            WriteDiagnostics(
                bootstrapWarnings.Count == 0 && bootstrapDiagnostics.Count == 0
                    ? "validated"
                    : "validated-with-warnings",
                bootstrapWarnings,
                bootstrapDiagnostics,
                runtimeResolutionSource);

            await sink.PublishAsync(
                new NvidiaObserverEvent(
                    "observer-connected",
                    sequence++,
                    connectedAt,
                    connectedReason,
                    Confidence: 1.0,
                    RuntimeRunning: runtimeRunning,
                    EvidenceId: validationEvidence,
                    SourceBuild: _native.GetSourceBuild()),
                cancellationToken);

            var connectedSnapshotReason = bootstrapWarnings.Count == 0
                ? "callback-reconciliation-snapshot"
                : "callback-reconciliation-snapshot-with-warnings";

            // The snapshot is timestamped 5 ms after the connected event, so it follows that event
            // in time as well as in sequence.
            await sink.PublishAsync(
                new NvidiaObserverEvent(
                    "snapshot",
                    sequence++,
                    connectedAt.AddMilliseconds(5),
                    connectedSnapshotReason,
                    Confidence: 1.0,
                    RuntimeRunning: runtimeRunning,
                    EvidenceId: validationEvidence,
                    SourceBuild: _native.GetSourceBuild()),
                cancellationToken);

            // In Once mode the method stops after the connected and snapshot events.
            if (_options.Once)
            {
                return;
            }

            while (!cancellationToken.IsCancellationRequested)
            {
                // Queued callbacks are drained first, and because || short-circuits, the native
                // read waits up to 250 ms only when the queue is empty.
                if (TryDequeueCallback(out var dequeuedNotification)
                    || _native.TryReadCallback(handle, TimeSpan.FromMilliseconds(250), out dequeuedNotification, out var callbackReadFailureReason))
                {
                    var translated = NvidiaCallbackEventTranslator.Translate(
                        dequeuedNotification.CallbackId,
                        dequeuedNotification.WParam,
                        dequeuedNotification.LParam,
                        sequence,
                        dequeuedNotification.TimestampUtc == default ? DateTimeOffset.UtcNow : dequeuedNotification.TimestampUtc,
                        _native.GetSourceBuild());

                    // Callback ids the translator does not know are dropped without advancing the
                    // sequence.
                    if (translated is null)
                    {
                        continue;
                    }

                    sequence++;
                    await sink.PublishAsync(translated, cancellationToken);
                    continue;
                }

                // A timeout just loops again; any other read failure publishes a disconnected
                // event and ends the method.
                if (!string.Equals(callbackReadFailureReason, "timeout", StringComparison.OrdinalIgnoreCase))
                {
                    await sink.PublishAsync(
                        new NvidiaObserverEvent(
                            "observer-disconnected",
                            sequence++,
                            DateTimeOffset.UtcNow,
                            $"callback-disconnected:{callbackReadFailureReason}",
                            Confidence: 1.0,
                            SourceBuild: _native.GetSourceBuild()),
                        cancellationToken);
                    return;
                }
            }
        }
        finally
        {
            // This runs on every exit, including exceptions thrown by the sink, and uses a zero
            // handle if creation never ran.
            _native.ReleaseInterface(handle);
        }
    }

    /// <summary>
    /// Steps are dispatched by name only, and only the create step writes the handle that later
    /// steps use.
    /// </summary>
    private bool TryRunBootstrapStep(
        NvidiaBootstrapStep step,
        ref nint handle,
        ref bool? runtimeRunning,
        out string failureReason)
    {
        switch (step.Name)
        {
            case "create-interface-client5":
                return _native.TryCreateClient5Interface(out handle, out failureReason);
            case "get-status":
                return TryGetStatusWithRetries(handle, ref runtimeRunning, out failureReason);
            case "set-capture-session-param-23":
                return TrySetCaptureSessionParam23WithRetries(handle, out failureReason);
            case "register-callback-type-2":
            case "register-callback-type-1":
                // Registration steps need a CallbackType, so a step built without one fails
                // bootstrap.
                if (!step.CallbackType.HasValue)
                {
                    failureReason = "callback-type-missing";
                    return false;
                }

                return _native.TryRegisterCallback(
                    handle,
                    step.CallbackType.Value,
                    _callbackDelegate,
                    IntPtr.Zero,
                    out failureReason);
            // An unknown step name fails bootstrap.
            default:
                failureReason = $"unsupported-bootstrap-step:{step.Name}";
                return false;
        }
    }

    /// <summary>
    /// This runs on whatever thread the native side calls from, and each notification is stamped
    /// with its arrival time.
    /// </summary>
    private void OnNativeCallback(int callbackId, long wParam, long lParam)
    {
        _callbackQueue.Enqueue(new NvidiaShadowPlayCallbackNotification(callbackId, wParam, lParam, DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Only soft failures are retried, and any other failure returns false with the native reason.
    /// For example, if the first attempt soft-fails in 200 ms, the method sleeps 100 ms and tries
    /// again; if the first attempt took 900 ms, it does not retry. When soft failures run out, the
    /// method still returns true with a "diagnostic:" reason.
    /// </summary>
    private bool TryGetStatusWithRetries(nint handle, ref bool? runtimeRunning, out string failureReason)
    {
        failureReason = string.Empty;
        string? lastFailure = null;

        for (var attempt = 1; attempt <= BootstrapProbeAttemptCount; attempt++)
        {
            var attemptStartedAtUtc = DateTime.UtcNow;
            // Every attempt overwrites runtimeRunning through the out parameter.
            if (_native.TryGetStatus(handle, out runtimeRunning, out failureReason))
            {
                failureReason = string.Empty;
                return true;
            }

            var attemptDuration = DateTime.UtcNow - attemptStartedAtUtc;
            lastFailure = failureReason;
            if (!IsSoftGetStatusFailure(failureReason))
            {
                return false;
            }

            if (attempt >= BootstrapProbeAttemptCount || attemptDuration > BootstrapProbeRetryEligibleDuration)
            {
                break;
            }

            // Thread.Sleep blocks the thread that is running RunAsync for the whole delay.
            Thread.Sleep(BootstrapProbeRetryDelay);
        }

        // Any value left by a failed attempt is discarded, so the runtime state stays unknown.
        runtimeRunning = null;
        // Returning true with this reason lets bootstrap continue, and RunAsync files the reason
        // as a diagnostic under "get-status".
        failureReason = $"diagnostic:status-soft-failure:0x80004005 ({lastFailure})";
        return true;
    }

    /// <summary>
    /// This uses the same retry rules as TryGetStatusWithRetries, but a failure counts as soft when
    /// it matches either of two codes.
    /// </summary>
    private bool TrySetCaptureSessionParam23WithRetries(nint handle, out string failureReason)
    {
        failureReason = string.Empty;
        string? lastFailure = null;

        for (var attempt = 1; attempt <= BootstrapProbeAttemptCount; attempt++)
        {
            var attemptStartedAtUtc = DateTime.UtcNow;
            if (_native.TrySetCaptureSessionParam23(handle, out failureReason))
            {
                failureReason = string.Empty;
                return true;
            }

            var attemptDuration = DateTime.UtcNow - attemptStartedAtUtc;
            lastFailure = failureReason;
            if (!IsSoftSetCaptureSessionParam23Failure(failureReason))
            {
                return false;
            }

            if (attempt >= BootstrapProbeAttemptCount || attemptDuration > BootstrapProbeRetryEligibleDuration)
            {
                break;
            }

            Thread.Sleep(BootstrapProbeRetryDelay);
        }

        failureReason = $"diagnostic:set-param23-soft-failure ({lastFailure})";
        return true;
    }

    private static bool IsSoftGetStatusFailure(string failureReason)
    {
        // This is a case-insensitive substring match, so extra text around the code still counts
        // as soft.
        return failureReason.Contains("status-failed:0x80004005", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSoftSetCaptureSessionParam23Failure(string failureReason)
    {
        return failureReason.Contains("set-param23-failed:0x80004005", StringComparison.OrdinalIgnoreCase)
            || failureReason.Contains("set-param23-failed:0x80070057", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For example, "diagnostic:abc" yields "abc", while a reason without the prefix yields false
    /// and an empty string.
    /// </summary>
    private static bool TryGetDiagnosticReason(string failureReason, out string diagnosticReason)
    {
        if (failureReason.StartsWith("diagnostic:", StringComparison.OrdinalIgnoreCase))
        {
            diagnosticReason = failureReason["diagnostic:".Length..];
            return true;
        }

        diagnosticReason = string.Empty;
        return false;
    }

    private void ReconcileSoftProbeDiagnostics(
        ref nint handle,
        ref bool? runtimeRunning,
        Dictionary<string, string> diagnostics)
    {
        // Only set-param-23 is re-run here.
        ReconcileSoftProbeDiagnostic("set-capture-session-param-23", ref handle, ref runtimeRunning, diagnostics);
    }

    private void ReconcileSoftProbeDiagnostic(
        string stepName,
        ref nint handle,
        ref bool? runtimeRunning,
        Dictionary<string, string> diagnostics)
    {
        if (!diagnostics.ContainsKey(stepName))
        {
            return;
        }

        var step = new NvidiaBootstrapStep(stepName);
        // If the re-run fails hard, the earlier diagnostic is kept unchanged.
        if (!TryRunBootstrapStep(step, ref handle, ref runtimeRunning, out var failureReason))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(failureReason))
        {
            diagnostics.Remove(stepName);
            return;
        }

        // If the re-run soft-fails again, the entry is replaced with the new text.
        if (TryGetDiagnosticReason(failureReason, out var diagnosticReason))
        {
            diagnostics[stepName] = diagnosticReason;
        }
    }

    private bool TryDequeueCallback(out NvidiaShadowPlayCallbackNotification notification)
    {
        return _callbackQueue.TryDequeue(out notification);
    }

    /// <summary>
    /// Reads at most one notification: id 3 means running, id 4 means stopped, and any other id
    /// leaves the state unknown.
    /// </summary>
    private bool TryResolveRuntimeFromLiveSignal(nint handle, ref bool? runtimeRunning)
    {
        if (runtimeRunning.HasValue)
        {
            return false;
        }

        // Any read failure, including a timeout, leaves the state unknown.
        if (!_native.TryReadCallback(handle, BootstrapRuntimeSignalTimeout, out var notification, out _))
        {
            return false;
        }

        _callbackQueue.Enqueue(notification);

        if (notification.CallbackId == 3)
        {
            runtimeRunning = true;
            return true;
        }

        if (notification.CallbackId == 4)
        {
            runtimeRunning = false;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The queue is scanned newest to oldest without removing anything, so the latest on/off
    /// callback decides. For example, ids queued in the order 3 then 4 give false.
    /// </summary>
    private bool TryResolveRuntimeFromBufferedCallbacks(ref bool? runtimeRunning)
    {
        if (runtimeRunning.HasValue)
        {
            return false;
        }

        foreach (var notification in _callbackQueue.Reverse())
        {
            if (notification.CallbackId == 3)
            {
                runtimeRunning = true;
                return true;
            }

            if (notification.CallbackId == 4)
            {
                runtimeRunning = false;
                return true;
            }
        }

        return false;
    }

    private void WriteDiagnostics(
        string bootstrapStatus,
        List<string> bootstrapWarnings,
        Dictionary<string, string> bootstrapDiagnostics,
        string runtimeResolutionSource)
    {
        // Nothing happens when no diagnostics sink is configured, and diagnostics are written as
        // "key:value" strings.
        _options.DiagnosticsSink?.Update(current => current with
        {
            BootstrapStatus = bootstrapStatus,
            BootstrapWarnings = bootstrapWarnings.ToArray(),
            BootstrapDiagnostics = bootstrapDiagnostics
                .Select(static pair => $"{pair.Key}:{pair.Value}")
                .ToArray(),
            RuntimeResolutionSource = runtimeResolutionSource,
            LastUpdatedAt = DateTimeOffset.UtcNow
        });
    }
}

/// <summary>
/// TryRunBootstrapStep reads Name to choose the behaviour and CallbackType for registration steps.
/// </summary>
internal sealed record NvidiaBootstrapStep(
    string Name,
    int? CallbackType = null,
    uint? ParamCommand = null);

/// <summary>
/// Every sequence starts with create-interface-client5 because the later steps need the handle it
/// produces.
/// </summary>
internal static class NvidiaCallbackBootstrapPlanner
{
    public static IReadOnlyList<NvidiaBootstrapStep> BuildCallbackReadOnlySequence()
    {
        return new[]
        {
            new NvidiaBootstrapStep("create-interface-client5")
        };
    }

    public static IReadOnlyList<NvidiaBootstrapStep> BuildCallbackRegistrationSequence()
    {
        return new[]
        {
            new NvidiaBootstrapStep("create-interface-client5"),
            new NvidiaBootstrapStep("register-callback-type-2", CallbackType: 2)
        };
    }

    public static IReadOnlyList<NvidiaBootstrapStep> BuildReadOnlyProbeSequence()
    {
        return new[]
        {
            new NvidiaBootstrapStep("create-interface-client5"),
            new NvidiaBootstrapStep("get-status")
        };
    }

    public static IReadOnlyList<NvidiaBootstrapStep> BuildRecoveredClient5Sequence()
    {
        return new[]
        {
            new NvidiaBootstrapStep("create-interface-client5"),
            new NvidiaBootstrapStep("get-status"),
            new NvidiaBootstrapStep("set-capture-session-param-23", ParamCommand: 23),
            new NvidiaBootstrapStep("register-callback-type-2", CallbackType: 2)
        };
    }
}

internal static class NvidiaCallbackEventTranslator
{
    public static NvidiaObserverEvent? Translate(
        int callbackId,
        long wParam,
        long lParam,
        long sequence,
        DateTimeOffset timestamp,
        string sourceBuild)
    {
        // Ids outside 1 to 5 map to null, so the caller drops those callbacks.
        var eventType = callbackId switch
        {
            1 => "manual-record-on",
            2 => "manual-record-off",
            3 => "ir-on",
            4 => "ir-off",
            5 => "save-replay",
            _ => null
        };

        return eventType is null
            ? null
            : new NvidiaObserverEvent(
                eventType,
                sequence,
                timestamp,
                $"callback:{callbackId} wParam:{wParam} lParam:{lParam}",
                1.0,
                RuntimeRunning: callbackId switch { 3 => true, 4 => false, _ => null },
                EvidenceId: null,
                SourceBuild: sourceBuild);
    }
}
