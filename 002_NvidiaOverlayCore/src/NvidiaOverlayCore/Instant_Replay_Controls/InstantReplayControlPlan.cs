/*
 * Captures one replay-control attempt as an immutable record: its identity, time, requested state,
 * gating flags, outcome and observed states.
 */
using System;

namespace NvidiaOverlayCore.Instant_Replay_Controls
{
    /// <summary>
    /// CanExecute is stored as passed in; nothing in this record derives it from the other flags.
    /// </summary>
    internal sealed record InstantReplayControlPlan(
        Guid AttemptId,
        DateTimeOffset Timestamp,
        string RequestedState,
        bool ExecuteRequested,
        bool ExperimentalWriteEnabled,
        string ExecutionMode,
        bool VerifiedWriteControl,
        bool InternalCommandPathVerified,
        bool CanExecute,
        string Outcome,
        string Summary,
        object? CurrentObservedState,
        object? ObservedState,
        ControlCandidate? Candidate,
        HotkeyBinding? Hotkey,
        string[] Confirmation,
        string[] Notes
    );
}
