/*
 * Wraps a primary and a fallback IOverlayCommandExecutor behind one executor. Status and execution
 * both query each side's status, then apply a shared cooldown. The cooldown begins after the
 * primary returns "execution-failed" and blocks the primary for two minutes. During it, calls go
 * straight to the fallback, or are blocked if the fallback cannot run. Outside the cooldown, the
 * primary runs first when it can, and its result is kept only for accepted outcomes; otherwise the
 * fallback is tried. Each result's ExecutionMode and Notes are rewritten to record which route was
 * taken.
 */
using Microsoft.Extensions.Logging;

namespace NvidiaOverlayCore;

internal sealed class FallbackOverlayCommandExecutor : IOverlayCommandExecutor
{
    /// <summary>
    /// Length of the suppression window that starts when the primary reports "execution-failed".
    /// </summary>
    private static readonly TimeSpan PrimaryFailureCooldown = TimeSpan.FromMinutes(2);
    private readonly IOverlayCommandExecutor _primary;
    private readonly IOverlayCommandExecutor _fallback;
    private readonly ILogger<FallbackOverlayCommandExecutor> _logger;
    /// <summary>
    /// Guards the two suppression fields, which concurrent status and execution calls read and
    /// write.
    /// </summary>
    private readonly object _stateGate = new();
    /// <summary>
    /// Null means the primary is not suppressed; a past value is treated as expired and cleared on
    /// the next check.
    /// </summary>
    private DateTimeOffset? _primarySuppressedUntilUtc;
    private string? _primarySuppressionReason;

    public FallbackOverlayCommandExecutor(
        IOverlayCommandExecutor primary,
        IOverlayCommandExecutor fallback,
        ILogger<FallbackOverlayCommandExecutor> logger)
    {
        _primary = primary;
        _fallback = fallback;
        _logger = logger;
    }

    public ControlExecutorStatus GetStatus(ControlCandidate candidate)
    {
        var primaryStatus = _primary.GetStatus(candidate);
        var fallbackStatus = _fallback.GetStatus(candidate);
        // During suppression the primary status is rewritten to CanExecute false, so the two
        // branches below judge only the fallback.
        if (TryGetPrimarySuppression(out var suppressionSummary))
        {
            primaryStatus = primaryStatus with
            {
                CanExecute = false,
                Summary = suppressionSummary,
                Notes = primaryStatus.Notes.Concat(new[] { "Primary route is temporarily suppressed due to a recent runtime failure." }).ToArray(),
            };
        }

        // The Hotkey prefers the primary's value here, but the fallback-only branch below uses the
        // fallback's hotkey alone.
        if (primaryStatus.CanExecute)
        {
            return new ControlExecutorStatus(
                Mode: $"{primaryStatus.Mode}+fallback-{fallbackStatus.Mode}",
                VerifiedWriteControl: primaryStatus.VerifiedWriteControl || fallbackStatus.VerifiedWriteControl,
                InternalCommandPathVerified: primaryStatus.InternalCommandPathVerified,
                CanExecute: true,
                Summary: $"{primaryStatus.Summary} If the internal route fails at runtime, the API will fall back to {fallbackStatus.Mode}.",
                Notes: primaryStatus.Notes
                    .Concat(new[] { $"Automatic fallback to {fallbackStatus.Mode} is enabled when the primary route fails." })
                    .Concat(fallbackStatus.Notes)
                    .ToArray(),
                Hotkey: primaryStatus.Hotkey ?? fallbackStatus.Hotkey);
        }

        if (fallbackStatus.CanExecute)
        {
            return new ControlExecutorStatus(
                Mode: $"{primaryStatus.Mode}+fallback-{fallbackStatus.Mode}",
                VerifiedWriteControl: primaryStatus.VerifiedWriteControl || fallbackStatus.VerifiedWriteControl,
                InternalCommandPathVerified: primaryStatus.InternalCommandPathVerified,
                CanExecute: true,
                Summary: $"Primary route unavailable ({primaryStatus.Summary}) Falling back to {fallbackStatus.Summary}",
                Notes: primaryStatus.Notes.Concat(fallbackStatus.Notes).ToArray(),
                Hotkey: fallbackStatus.Hotkey);
        }

        // Neither side can run; the combined status still lists both summaries and notes.
        return new ControlExecutorStatus(
            Mode: $"{primaryStatus.Mode}+fallback-{fallbackStatus.Mode}",
            VerifiedWriteControl: primaryStatus.VerifiedWriteControl || fallbackStatus.VerifiedWriteControl,
            InternalCommandPathVerified: primaryStatus.InternalCommandPathVerified,
            CanExecute: false,
            Summary: $"{primaryStatus.Summary} Fallback unavailable: {fallbackStatus.Summary}",
            Notes: primaryStatus.Notes.Concat(fallbackStatus.Notes).ToArray(),
            Hotkey: primaryStatus.Hotkey ?? fallbackStatus.Hotkey);
    }

    public async Task<ControlExecutionResult> ExecuteAsync(ControlCandidate candidate, CancellationToken cancellationToken)
    {
        var primaryStatus = _primary.GetStatus(candidate);
        var fallbackStatus = _fallback.GetStatus(candidate);
        // Suppression is checked before the primary's own CanExecute, so a suppressed primary is
        // never executed.
        if (TryGetPrimarySuppression(out var suppressionSummary))
        {
            if (!fallbackStatus.CanExecute)
            {
                return new ControlExecutionResult(
                    Executed: false,
                    VerifiedWriteControl: primaryStatus.VerifiedWriteControl || fallbackStatus.VerifiedWriteControl,
                    InternalCommandPathVerified: primaryStatus.InternalCommandPathVerified,
                    CanExecute: false,
                    Outcome: "blocked-unavailable",
                    Summary: $"{suppressionSummary} Fallback route unavailable: {fallbackStatus.Summary}",
                    ExecutionMode: $"{primaryStatus.Mode}+fallback-{fallbackStatus.Mode}",
                    ObservedState: null,
                    Hotkey: primaryStatus.Hotkey ?? fallbackStatus.Hotkey,
                    Notes: primaryStatus.Notes
                        .Concat(new[] { "Primary execution is suppressed until the cooldown expires." })
                        .Concat(fallbackStatus.Notes)
                        .ToArray());
            }

            // The fallback result's outcome and summary are kept; only the mode, for example
            // "x-suppressed->fallback-y", and the notes are rewritten.
            var directFallbackResult = await _fallback.ExecuteAsync(candidate, cancellationToken);
            return directFallbackResult with
            {
                ExecutionMode = $"{primaryStatus.Mode}-suppressed->fallback-{directFallbackResult.ExecutionMode}",
                Notes = primaryStatus.Notes
                    .Concat(new[] { suppressionSummary })
                    .Concat(directFallbackResult.Notes)
                    .ToArray(),
            };
        }

        if (primaryStatus.CanExecute)
        {
            var primaryResult = await _primary.ExecuteAsync(candidate, cancellationToken);
            // Results marked "executed", "already-desired" or "blocked-unsupported" are returned
            // as the final answer, and the fallback is not tried.
            if (ShouldAccept(primaryResult))
            {
                return primaryResult with
                {
                    ExecutionMode = $"{primaryResult.ExecutionMode}+fallback-ready",
                    Notes = primaryResult.Notes.Concat(new[] { "Fallback was available but not needed for this execution." }).ToArray(),
                };
            }

            _logger.LogWarning(
                "Primary control executor failed for {Meaning} with outcome {Outcome}; trying fallback executor",
                candidate.Meaning,
                primaryResult.Outcome);

            // Only this outcome starts the cooldown; other rejected outcomes still try the
            // fallback but leave the primary usable on the next call.
            if (primaryResult.Outcome.Equals("execution-failed", StringComparison.OrdinalIgnoreCase))
            {
                SuppressPrimary(primaryResult.Summary);
            }

            // fallbackStatus was read before the primary ran, and GetStatus is called again inside
            // the notes only to name the mode.
            if (fallbackStatus.CanExecute)
            {
                var fallbackResult = await _fallback.ExecuteAsync(candidate, cancellationToken);
                return fallbackResult with
                {
                    ExecutionMode = $"{primaryStatus.Mode}->fallback-{fallbackResult.ExecutionMode}",
                    Notes = primaryResult.Notes
                        .Concat(new[] { $"Primary route outcome: {primaryResult.Outcome}. Falling back to {_fallback.GetStatus(candidate).Mode}." })
                        .Concat(fallbackResult.Notes)
                        .ToArray(),
                };
            }

            // The failed primary result is returned with its own outcome and a note explaining why
            // no fallback ran.
            return primaryResult with
            {
                ExecutionMode = $"{primaryResult.ExecutionMode}+fallback-unavailable",
                Notes = primaryResult.Notes.Concat(new[] { $"Fallback route was unavailable: {fallbackStatus.Summary}" }).ToArray(),
            };
        }

        // The primary cannot run and is not suppressed, so the fallback is called without checking
        // its CanExecute, and its result is returned unmodified.
        return await _fallback.ExecuteAsync(candidate, cancellationToken);
    }

    /// <summary>
    /// Returns true with a message while the cooldown is active; otherwise it clears any expired
    /// state and returns an empty summary.
    /// </summary>
    private bool TryGetPrimarySuppression(out string summary)
    {
        lock (_stateGate)
        {
            if (_primarySuppressedUntilUtc is not null && _primarySuppressedUntilUtc > DateTimeOffset.UtcNow)
            {
                var remaining = _primarySuppressedUntilUtc.Value - DateTimeOffset.UtcNow;
                var reason = _primarySuppressionReason ?? "recent execution failure";
                // UtcNow is read twice, so remaining can drop to zero or below; Max keeps at least
                // 1. For example, 90.2 s shows as "91s" and 0.3 s shows as "1s".
                summary = $"Primary route temporarily suppressed for {Math.Max(1, Math.Ceiling(remaining.TotalSeconds))}s: {reason}";
                return true;
            }

            _primarySuppressedUntilUtc = null;
            _primarySuppressionReason = null;
        }

        summary = string.Empty;
        return false;
    }

    /// <summary>
    /// A later failure restarts the full two-minute window and replaces the stored reason.
    /// </summary>
    private void SuppressPrimary(string reason)
    {
        lock (_stateGate)
        {
            _primarySuppressedUntilUtc = DateTimeOffset.UtcNow.Add(PrimaryFailureCooldown);
            _primarySuppressionReason = reason;
        }
    }

    /// <summary>
    /// Outcomes are compared exactly and case-sensitively, unlike the case-insensitive
    /// "execution-failed" check.
    /// </summary>
    private static bool ShouldAccept(ControlExecutionResult result)
    {
        return result.Outcome is "executed" or "already-desired" or "blocked-unsupported";
    }
}
