/*
 * Refreshes Instant Replay's runtime state by trying a live status query first. When the query
 * gives no definite running value, it falls back to the disk-backed refresh and adds the query's
 * reason to that refresh's summary.
 */
namespace NvidiaOverlayCore;

internal sealed class HybridInstantReplayRuntimeRefresh : IInstantReplayRuntimeRefresh
{
    private readonly IShadowPlayStatusQuery _statusQuery;
    private readonly DiskBackedInstantReplayRuntimeRefresh _diskRefresh;
    private readonly OverlayStateStore _store;

    public HybridInstantReplayRuntimeRefresh(
        IShadowPlayStatusQuery statusQuery,
        DiskBackedInstantReplayRuntimeRefresh diskRefresh,
        OverlayStateStore store)
    {
        _statusQuery = statusQuery;
        _diskRefresh = diskRefresh;
        _store = store;
    }

    public async Task<InstantReplayRuntimeRefreshResult> TryRefreshAsync(
        InstantReplaySnapshot? currentSnapshot,
        CancellationToken cancellationToken)
    {
        var query = _statusQuery.TryQueryStatus();
        // A query that resolved but carries no running value still falls through to the disk path.
        if (query.Resolved && query.RuntimeRunning is { } runtimeRunning)
        {
            // The query's answer is stored as a runtime observation stamped now, with status-query
            // as its source.
            var snapshot = _store.ApplyRuntimeObservation(runtimeRunning, DateTimeOffset.Now, "status-query");
            return new InstantReplayRuntimeRefreshResult(true, true, runtimeRunning, query.Outcome, query.Summary, snapshot);
        }

        // When no snapshot is passed in, the store's current Instant Replay snapshot serves as the
        // baseline for the disk refresh.
        var diskResult = await _diskRefresh.TryRefreshAsync(currentSnapshot ?? _store.ReadInstantReplaySnapshot(), cancellationToken);
        return diskResult with { Summary = $"{diskResult.Summary} The live NVIDIA status query gave no answer: {query.Summary}" };
    }
}
