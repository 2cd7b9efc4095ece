/*
 * Holds control-status data as one immutable record whose instances compare by value.
 */
namespace NvidiaOverlayCore.Instant_Replay_Controls
{
    /// <summary>
    /// The three state fields are typed object?, so they accept any value or null.
    /// </summary>
    internal sealed record ControlStatus(
        bool ExperimentalWriteEnabled,
        string ExecutionMode,
        bool VerifiedWriteControl,
        bool InternalCommandPathVerified,
        object? InstantReplay,
        object? ManualRecording,
        object? SaveReplay,
        string[] Notes
    );
}
