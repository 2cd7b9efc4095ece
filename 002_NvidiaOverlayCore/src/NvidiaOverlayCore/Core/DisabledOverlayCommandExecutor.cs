/*
 * Command executor that refuses every candidate. Its status always reports mode "disabled" with
 * CanExecute false, and execution returns a completed "blocked-unimplemented" result without
 * contacting anything. Both messages include the candidate's Operation and Command so the refusal
 * can be traced.
 */
namespace NvidiaOverlayCore;

internal sealed class DisabledOverlayCommandExecutor : IOverlayCommandExecutor
{
    public ControlExecutorStatus GetStatus(ControlCandidate candidate)
    {
        return new ControlExecutorStatus(
            Mode: "disabled",
            VerifiedWriteControl: false,
            InternalCommandPathVerified: false,
            CanExecute: false,
            Summary: $"Execution path for {candidate.Operation} cmd {candidate.Command} is not implemented.",
            Notes: new[]
            {
                "This is a backend scaffold only.",
                "No NVIDIA command will be issued until a concrete executor is registered.",
            },
            Hotkey: null);
    }

    /// <summary>
    /// Returns an already-completed task; the cancellation token is never checked, so cancelling
    /// has no effect.
    /// </summary>
    public Task<ControlExecutionResult> ExecuteAsync(ControlCandidate candidate, CancellationToken cancellationToken)
    {
        return Task.FromResult(new ControlExecutionResult(
            Executed: false,
            VerifiedWriteControl: false,
            InternalCommandPathVerified: false,
            CanExecute: false,
            Outcome: "blocked-unimplemented",
            Summary: $"Execution path for {candidate.Operation} cmd {candidate.Command} is not implemented.",
            ExecutionMode: "disabled",
            ObservedState: null,
            Hotkey: null,
            Notes: new[]
            {
                "This is a backend scaffold only.",
                "No NVIDIA command was issued.",
                "Replace this executor with a real implementation only after isolated verification.",
            }));
    }
}
