/*
 * Streams worker state to pipe clients by polling about every 100 ms and publishing status, health
 * or latest-activity events only when their serialized JSON differs from the last one sent.
 * StartAsync seeds the last-seen snapshots and starts a single background loop. ConnectAsync gives
 * each new subscriber the current snapshot straight away, so it does not wait for a change. The
 * loop and its token source are guarded by a lock so that start and dispose do not race, and after
 * DisposeAsync a later StartAsync can start a new loop.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

internal sealed class DesktopWorkerEventPump : IAsyncDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

    private readonly OverlayStateStore _store;
    private readonly InstantReplayKeepAliveService _keepAlive;
    private readonly ObserverDiagnosticsStore _observerDiagnostics;
    private readonly OverlayOptions _options;
    private readonly NamedPipeEventPublisher _publisher;
    private readonly object _gate = new();
    /// <summary>
    /// Linked to the token passed to StartAsync, so either that token or DisposeAsync stops the
    /// loop.
    /// </summary>
    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;
    /// <summary>
    /// Last published JSON per event kind, compared ordinally in the loop; a null activity key
    /// means no recent event existed at the last check.
    /// </summary>
    private string? _lastStatusJson;
    private string? _lastHealthJson;
    private string? _lastRecentActivityKey;

    public DesktopWorkerEventPump(
        OverlayStateStore store,
        InstantReplayKeepAliveService keepAlive,
        ObserverDiagnosticsStore observerDiagnostics,
        Microsoft.Extensions.Options.IOptions<OverlayOptions> options,
        NamedPipeEventPublisher publisher)
    {
        _store = store;
        _keepAlive = keepAlive;
        _observerDiagnostics = observerDiagnostics;
        _options = options.Value;
        _publisher = publisher;
    }

    /// <summary>
    /// A second call while a loop exists returns without effect. Seeding the snapshots first means
    /// the loop's first pass publishes nothing unless the state changed after startup.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            if (_loopTask is not null)
            {
                return Task.CompletedTask;
            }

            _lastStatusJson = Serialize(BuildStatusPayload());
            _lastHealthJson = Serialize(BuildHealthPayload());
            _lastRecentActivityKey = GetRecentActivityKey();
            _loopCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // CancellationToken.None lets Task.Run always start the delegate; cancellation is
            // handled inside the loop through the linked token.
            _loopTask = Task.Run(() => RunLoopAsync(_loopCts.Token), CancellationToken.None);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Registering before the sends means this subscriber also receives any loop publishes that
    /// happen meanwhile. The initial status, health and activity go only to this subscription's
    /// channel, not to other clients.
    /// </summary>
    public async ValueTask<NamedPipeEventSubscription> ConnectAsync(CancellationToken cancellationToken = default)
    {
        var subscription = _publisher.Subscribe();
        await subscription.PublishAsync(BuildStatusEnvelope(), cancellationToken);
        await subscription.PublishAsync(BuildHealthEnvelope(), cancellationToken);

        var recentActivity = BuildRecentActivityEnvelope();
        if (recentActivity is not null)
        {
            await subscription.PublishAsync(recentActivity, cancellationToken);
        }

        return subscription;
    }

    /// <summary>
    /// The fields are swapped out under the lock, but cancel and the await happen outside it, so
    /// StartAsync is not blocked while the loop winds down.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task? loopTask;
        CancellationTokenSource? loopCts;
        lock (_gate)
        {
            loopTask = _loopTask;
            loopCts = _loopCts;
            _loopTask = null;
            _loopCts = null;
        }

        if (loopCts is not null)
        {
            loopCts.Cancel();
            loopCts.Dispose();
        }

        if (loopTask is not null)
        {
            try
            {
                // Cancellation surfaces as OperationCanceledException from Task.Delay or a
                // publish, which is expected here and swallowed; other exceptions from the loop
                // propagate.
                await loopTask;
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        // Each pass compares status, health and activity independently, so one tick can publish
        // zero to three events.
        while (!cancellationToken.IsCancellationRequested)
        {
            await Task.Delay(PollInterval, cancellationToken);

            var nextStatus = Serialize(BuildStatusPayload());
            if (!string.Equals(nextStatus, _lastStatusJson, StringComparison.Ordinal))
            {
                _lastStatusJson = nextStatus;
                await _publisher.PublishAsync(BuildStatusEnvelope(), cancellationToken);
            }

            var nextHealth = Serialize(BuildHealthPayload());
            if (!string.Equals(nextHealth, _lastHealthJson, StringComparison.Ordinal))
            {
                _lastHealthJson = nextHealth;
                await _publisher.PublishAsync(BuildHealthEnvelope(), cancellationToken);
            }

            var nextActivityKey = GetRecentActivityKey();
            // When recent events become empty, the key turns null and is stored, but no event is
            // sent, so clients keep showing the last activity.
            if (!string.Equals(nextActivityKey, _lastRecentActivityKey, StringComparison.Ordinal))
            {
                _lastRecentActivityKey = nextActivityKey;
                var recentActivity = BuildRecentActivityEnvelope();
                if (recentActivity is not null)
                {
                    await _publisher.PublishAsync(recentActivity, cancellationToken);
                }
            }
        }
    }

    private NamedPipeEnvelope BuildStatusEnvelope()
    {
        return NamedPipeEnvelope.CreateEvent("app-status-changed", SerializeNode(BuildStatusPayload()));
    }

    private NamedPipeEnvelope BuildHealthEnvelope()
    {
        return NamedPipeEnvelope.CreateEvent("health-changed", SerializeNode(BuildHealthPayload()));
    }

    private NamedPipeEnvelope? BuildRecentActivityEnvelope()
    {
        var payload = GetLatestRecentActivity();
        return payload is null ? null : NamedPipeEnvelope.CreateEvent("recent-activity", payload);
    }

    private object BuildStatusPayload()
    {
        return OverlayRuntimeServices.BuildAppStatusPayload(_store, _keepAlive, _observerDiagnostics, _options);
    }

    private object BuildHealthPayload()
    {
        return OverlayRuntimeServices.BuildHealthPayload(_store);
    }

    /// <summary>
    /// Serializes the whole keep-alive status and takes element 0 of "recentEvents", treating it as
    /// the latest entry. Reparsing its JSON text gives a node with no parent, which can then be
    /// placed in an envelope without belonging to the temporary array.
    /// </summary>
    private JsonNode? GetLatestRecentActivity()
    {
        var recentEvents = SerializeNode(_keepAlive.GetStatus())?["recentEvents"] as JsonArray;
        var firstEvent = recentEvents is not null && recentEvents.Count > 0 ? recentEvents[0] : null;
        return firstEvent is null
            ? null
            : JsonNode.Parse(firstEvent.ToJsonString());
    }

    private string? GetRecentActivityKey()
    {
        return GetLatestRecentActivity()?.ToJsonString();
    }

    private static JsonNode SerializeNode(object value)
    {
        return JsonSerializer.SerializeToNode(value, OverlayStateStore.IpcJsonOptions)
            ?? throw new InvalidOperationException("Worker event payload could not be serialized.");
    }

    private static string Serialize(object value)
    {
        return JsonSerializer.Serialize(value, OverlayStateStore.IpcJsonOptions);
    }
}
