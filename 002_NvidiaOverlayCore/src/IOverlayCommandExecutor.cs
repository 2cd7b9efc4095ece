/// <summary>
/// Reports a status for a control candidate and executes it asynchronously, returning an execution
/// result.
/// </summary>
internal interface IOverlayCommandExecutor
{
    ControlExecutorStatus GetStatus(ControlCandidate candidate);

    Task<ControlExecutionResult> ExecuteAsync(
        ControlCandidate candidate,
        CancellationToken cancellationToken);
}
