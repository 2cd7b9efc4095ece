/*
 * Declares the contract for subsystem inspectors, which turn an OverlayState into a
 * SubsystemResult, and internal records for planning and reporting a control action.
 * ControlExecutionResult and ControlExecutorStatus repeat the plan's mode and verification flags,
 * and the result adds whether execution happened.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Runtime.InteropServices;

namespace NvidiaOverlayCore;

public interface ISubsystemInspector
{
    string Name { get; }
    Task<SubsystemResult> InspectAsync(OverlayState overlayState, CancellationToken cancellationToken);
}

/// <summary>
/// Both observed states are typed as object, so an observation of any shape fits.
/// </summary>
internal sealed record CaptureActionPlan(
    Guid AttemptId,
    DateTimeOffset Timestamp,
    string Control,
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
    string[] Notes);

internal sealed record ControlExecutionResult(
    bool Executed,
    bool VerifiedWriteControl,
    bool InternalCommandPathVerified,
    bool CanExecute,
    string Outcome,
    string Summary,
    string ExecutionMode,
    object? ObservedState,
    HotkeyBinding? Hotkey,
    string[] Notes);

/// <summary>
/// Command is a plain integer, paired with its Meaning text, a Confidence label and the Evidence
/// behind it.
/// </summary>
internal sealed record ControlCandidate(
    string Operation,
    int Command,
    string Meaning,
    string Confidence,
    bool Observed,
    string[] Evidence);

internal sealed record ControlExecutorStatus(
    string Mode,
    bool VerifiedWriteControl,
    bool InternalCommandPathVerified,
    bool CanExecute,
    string Summary,
    string[] Notes,
    HotkeyBinding? Hotkey);
