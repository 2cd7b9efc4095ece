/*
 * Holds one immutable set of observer-mode diagnostics: requested and resolved mode, build gate
 * outcome and reason, bootstrap status with warnings and diagnostics, runtime resolution source
 * and last update time, plus a placeholder factory.
 */
namespace OmenCore.Services;

/// <summary>
/// Read-only diagnostics snapshot for observer mode.
/// </summary>
internal sealed record ObserverDiagnosticsSnapshot(
    string RequestedMode,
    string ResolvedMode,
    string BuildGateDecision,
    string? BuildGateReason,
    string? DetectedBuild,
    string? AllowList,
    string BootstrapStatus,
    string[] BootstrapWarnings,
    string[] BootstrapDiagnostics,
    string RuntimeResolutionSource,
    DateTimeOffset? LastUpdatedAt)
{
    /// <summary>
    /// Builds a placeholder where every non-null string is "unknown", the nullable fields are null
    /// and both arrays are empty rather than null, so readers of this snapshot can enumerate them
    /// directly.
    /// </summary>
    public static ObserverDiagnosticsSnapshot Unknown() => new(
        "unknown",
        "unknown",
        "unknown",
        null,
        null,
        null,
        "unknown",
        Array.Empty<string>(),
        Array.Empty<string>(),
        "unknown",
        null);
}
