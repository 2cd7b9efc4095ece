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

internal sealed record CaptureActionPlan(
    Guid AttemptId,
    DateTimeOffset CreatedAt,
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
    object? CurrentState,
    object? ObservedState,
    ControlCandidate? Candidate,
    HotkeyBinding? Hotkey,
    string[] Preconditions,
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
