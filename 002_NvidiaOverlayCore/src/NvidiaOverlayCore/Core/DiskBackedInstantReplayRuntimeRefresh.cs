/*
 * Refreshes the Instant Replay runtime state by reloading the OverlayStateStore from disk. It then
 * compares the new disk snapshot with the caller's snapshot. It reports "refreshed-on" or
 * "refreshed-off" only when the disk holds known, fresh running data that is newer or different.
 * Otherwise it reports "refresh-unavailable".
 */
namespace NvidiaOverlayCore;

internal sealed class DiskBackedInstantReplayRuntimeRefresh : IInstantReplayRuntimeRefresh
{
    private readonly OverlayStateStore _store;

    public DiskBackedInstantReplayRuntimeRefresh(OverlayStateStore store)
    {
        _store = store;
    }

    public Task<InstantReplayRuntimeRefreshResult> TryRefreshAsync(
        InstantReplaySnapshot currentSnapshot,
        CancellationToken cancellationToken)
    {
        // The work is synchronous, so the token is discarded and the refresh cannot be cancelled
        // partway.
        _ = cancellationToken;

        // Log positions are kept, so the store continues reading logs from where it stopped
        // instead of rescanning them.
        _store.RefreshFromDisk(resetLogPositions: false);
        var diskSnapshot = _store.ReadInstantReplaySnapshot();
        // True when the disk has a timestamp and the current one is missing or older; for example,
        // a disk time of 10:05 against a current time of 10:00 gives true, and equal times give
        // false.
        var hasNewRuntimeObservation =
            diskSnapshot.RuntimeObservedAt.HasValue
            && (!currentSnapshot.RuntimeObservedAt.HasValue
                || diskSnapshot.RuntimeObservedAt.Value > currentSnapshot.RuntimeObservedAt.Value);

        // Unknown, stale or null running data never counts as refreshed, even if it differs from
        // the current snapshot.
        if (diskSnapshot.RuntimeKnown
            && diskSnapshot.RuntimeFresh
            && diskSnapshot.RuntimeRunning.HasValue
            && (hasNewRuntimeObservation
                || diskSnapshot.RuntimeRunning != currentSnapshot.RuntimeRunning
                || diskSnapshot.RuntimeFresh != currentSnapshot.RuntimeFresh))
        {
            var state = diskSnapshot.RuntimeRunning.Value ? "on" : "off";
            return Task.FromResult(new InstantReplayRuntimeRefreshResult(
                Attempted: true,
                Refreshed: true,
                RuntimeRunning: diskSnapshot.RuntimeRunning,
                Outcome: $"refreshed-{state}",
                Summary: $"A fresh NVIDIA runtime status check resolved Instant Replay as {state}.",
                Snapshot: diskSnapshot));
        }

        // The disk snapshot is still returned, so the caller receives the latest reload even when
        // RuntimeRunning is null.
        return Task.FromResult(new InstantReplayRuntimeRefreshResult(
            Attempted: true,
            Refreshed: false,
            RuntimeRunning: null,
            Outcome: "refresh-unavailable",
            Summary: "No fresh NVIDIA runtime status was available from the local log sources.",
            Snapshot: diskSnapshot));
    }
}
