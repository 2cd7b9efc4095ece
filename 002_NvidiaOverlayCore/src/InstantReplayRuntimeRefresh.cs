/// <summary>
/// Refreshes instant-replay state asynchronously from the current snapshot, which may be null. The
/// result carries attempt and refresh flags, the running state, outcome text and a new snapshot
/// that may also be null.
/// </summary>
internal interface IInstantReplayRuntimeRefresh
{
    Task<InstantReplayRuntimeRefreshResult> TryRefreshAsync(
        InstantReplaySnapshot? currentSnapshot,
        CancellationToken cancellationToken);
}

internal sealed record InstantReplayRuntimeRefreshResult(
    bool Attempted,
    bool Refreshed,
    bool? RuntimeRunning,
    string Outcome,
    string Summary,
    InstantReplaySnapshot? Snapshot);
