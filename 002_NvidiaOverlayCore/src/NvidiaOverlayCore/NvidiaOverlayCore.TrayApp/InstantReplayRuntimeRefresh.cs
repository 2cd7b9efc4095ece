internal interface IInstantReplayRuntimeRefresh
{
    Task<InstantReplayRuntimeRefreshResult> TryRefreshAsync(
        InstantReplaySnapshot? currentSnapshot,
        CancellationToken cancellationToken);
}
