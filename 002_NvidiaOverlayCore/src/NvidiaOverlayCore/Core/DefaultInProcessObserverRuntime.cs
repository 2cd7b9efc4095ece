/*
 * Runs the in-process observer after choosing which observer mode it may use. A blank requested
 * mode becomes "compatibility". Any other mode is kept only if a build version can be read from
 * ShadowPlayApiPath and that version is in the configured allow-list; otherwise it falls back to
 * "compatibility". Each decision is logged and written to the optional diagnostics sink. The gate
 * must finish before ObserverCapabilityDetector is built, because the detector only receives the
 * resolved mode.
 */
using Microsoft.Extensions.Logging;

namespace NvidiaOverlayCore;

internal sealed class DefaultInProcessObserverRuntime : IInProcessObserverRuntime
{
    /// <summary>
    /// Fills the PipeName slot of ObserverOptions; RunAsync passes it there and nothing else in
    /// this class reads it.
    /// </summary>
    private const string UnusedStandalonePipeName = "InstantReplayGuard.Observer";
    /// <summary>
    /// Optional; when null, WriteDiagnostics does nothing and only the logger records gate
    /// decisions.
    /// </summary>
    private readonly IObserverDiagnosticsSink? _diagnosticsSink;

    public DefaultInProcessObserverRuntime(IObserverDiagnosticsSink? diagnosticsSink = null)
    {
        _diagnosticsSink = diagnosticsSink;
    }

    public Task RunAsync(
        OverlayOptions options,
        IObserverEventSink sink,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // Null, empty or whitespace becomes "compatibility"; otherwise the value is trimmed, so "
        // Experimental " becomes "Experimental" and keeps its casing for the later
        // case-insensitive checks.
        var requestedMode = string.IsNullOrWhiteSpace(options.ObserverMode)
            ? "compatibility"
            : options.ObserverMode.Trim();
        var resolvedMode = ResolveModeWithBuildGate(options, logger, requestedMode);

        // A null OverlayDirectory is passed as an empty string, and the mode is the gated one,
        // never the raw request.
        var detector = new ObserverCapabilityDetector(new ObserverOptions(
            OverlayDirectory: options.OverlayDirectory ?? string.Empty,
            PipeName: UnusedStandalonePipeName,
            Mode: resolvedMode,
            false,
            EnableExperimentalObserverModes: options.EnableExperimentalObserverModes,
            EnableRealCallbackMode: options.EnableRealCallbackMode,
            EnableCallbackRegistration: options.EnableObserverCallbackRegistration,
            EnableBootstrapProbes: options.EnableObserverBootstrapProbes,
            ShadowPlayApiPath: options.ShadowPlayApiPath,
            DiagnosticsSink: _diagnosticsSink));

        // Resolve picks the concrete observer and its RunAsync task is returned without awaiting,
        // so its exceptions and cancellation reach the caller directly.
        return detector.Resolve().RunAsync(sink, cancellationToken);
    }

    /// <summary>
    /// Returns either "compatibility" or the requested mode, and records the matching decision
    /// "not-needed", "downgraded" or "allowed".
    /// </summary>
    private string ResolveModeWithBuildGate(OverlayOptions options, ILogger logger, string requestedMode)
    {
        // Compatibility needs no fingerprint, so the build file is never read on this path and the
        // diagnostics carry no detected build.
        if (string.Equals(requestedMode, "compatibility", StringComparison.OrdinalIgnoreCase))
        {
            WriteDiagnostics(
                requestedMode,
                "compatibility",
                "not-needed",
                null,
                null,
                ObserverBuildFingerprintGate.DescribeAllowList(options.ObserverCallbackBuildAllowList));
            return "compatibility";
        }

        // The reason text from the read failure is logged and stored as the diagnostics reason.
        if (!ObserverBuildFingerprintGate.TryReadSourceBuildVersion(options.ShadowPlayApiPath, out var build, out var reason))
        {
            logger.LogWarning(
                "Observer mode {Mode} downgraded to compatibility because NVIDIA build fingerprint could not be read ({Reason}).",
                requestedMode,
                reason);
            WriteDiagnostics(
                requestedMode,
                "compatibility",
                "downgraded",
                reason,
                null,
                ObserverBuildFingerprintGate.DescribeAllowList(options.ObserverCallbackBuildAllowList));
            return "compatibility";
        }

        // normalizedAllowList comes from the gate and is what the log and diagnostics show on a
        // miss; the stored reason reads "allow-list-miss:" followed by the build.
        if (!ObserverBuildFingerprintGate.IsVersionAllowed(build, options.ObserverCallbackBuildAllowList, out var normalizedAllowList))
        {
            logger.LogWarning(
                "Observer mode {Mode} downgraded to compatibility because NVIDIA build {Version} is not in allow-list {AllowList}.",
                requestedMode,
                build,
                normalizedAllowList);
            WriteDiagnostics(
                requestedMode,
                "compatibility",
                "downgraded",
                $"allow-list-miss:{build}",
                build,
                normalizedAllowList);
            return "compatibility";
        }

        logger.LogInformation(
            "Observer mode {Mode} allowed for NVIDIA build {Version} using allow-list {AllowList}.",
            requestedMode,
            build,
            ObserverBuildFingerprintGate.DescribeAllowList(options.ObserverCallbackBuildAllowList));
        WriteDiagnostics(
            requestedMode,
            requestedMode,
            "allowed",
            null,
            build,
            ObserverBuildFingerprintGate.DescribeAllowList(options.ObserverCallbackBuildAllowList));

        // The trimmed request is returned as given, for example "Experimental" rather than a
        // lower-cased form.
        return requestedMode;
    }

    private void WriteDiagnostics(
        string requestedMode,
        string resolvedMode,
        string buildGateDecision,
        string? buildGateReason,
        string? detectedBuild,
        string? allowList)
    {
        // Update receives a function of the current record, and the `with` copy keeps every field
        // not listed here, while LastUpdatedAt is stamped on every call.
        _diagnosticsSink?.Update(current => current with
        {
            RequestedMode = requestedMode,
            ResolvedMode = resolvedMode,
            BuildGateDecision = buildGateDecision,
            BuildGateReason = buildGateReason,
            DetectedBuild = detectedBuild,
            AllowList = allowList,
            LastUpdatedAt = DateTimeOffset.UtcNow,
        });
    }
}
