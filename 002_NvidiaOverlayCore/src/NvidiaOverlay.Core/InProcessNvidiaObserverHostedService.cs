/*
 * Runs the in-process observer runtime as a background loop and feeds each event it publishes into
 * the observer state through a sink that shifts sequence numbers past what the store already
 * holds. When a run returns or throws, an ObserverDisconnected event is applied. The loop then
 * waits five seconds and starts a fresh run, and it keeps doing this until the host stops. If the
 * option is off, the service logs this once and does nothing else.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NvidiaOverlay.Core;

internal sealed class InProcessNvidiaObserverHostedService : BackgroundService
{
    /// <summary>
    /// Pause between a stopped or failed run and the next start, so a runtime that fails at once is
    /// not restarted in a tight loop.
    /// </summary>
    private static readonly TimeSpan RestartDelay = TimeSpan.FromSeconds(5);
    private readonly ILogger<InProcessNvidiaObserverHostedService> _logger;
    private readonly OverlayOptions _options;
    private readonly NvidiaObserverStateStore _observerStore;
    private readonly NvidiaObserverEventApplicator _applicator;
    private readonly IInProcessObserverRuntime _runtime;

    public InProcessNvidiaObserverHostedService(
        ILogger<InProcessNvidiaObserverHostedService> logger,
        IOptions<OverlayOptions> options,
        NvidiaObserverStateStore observerStore,
        NvidiaObserverEventApplicator applicator,
        IInProcessObserverRuntime runtime)
    {
        _logger = logger;
        _options = options.Value;
        _observerStore = observerStore;
        _applicator = applicator;
        _runtime = runtime;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.EnableObserverRuntime)
        {
            _logger.LogInformation("The in-process NVIDIA observer is disabled by Overlay:EnableObserverRuntime.");
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A new sink is built on each pass and reads the store's latest sequence again, so
                // events from the restarted run are numbered after earlier runs and after the
                // disconnect marker.
                await _runtime.RunAsync(_options, new ApplicatorSink(_observerStore, _applicator), _logger, stoppingToken);
                _logger.LogWarning("The in-process NVIDIA observer stopped and will be restarted.");
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Only a cancellation caused by host shutdown ends the service quietly; any other
                // OperationCanceledException reaches the general handler and the runtime is
                // restarted.
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "The in-process NVIDIA observer failed and will be restarted.");
            }

            // Applied straight to the applicator rather than through a sink, so its sequence is
            // just one past the store's last one, e.g. 41 after 40.
            _applicator.Apply(new NvidiaObserverEvent(
                NvidiaObserverEventKinds.ObserverDisconnected,
                _observerStore.Read().LastSequence + 1,
                DateTimeOffset.UtcNow,
                "in-process-observer-stopped",
                1.0));
            await Task.Delay(RestartDelay, stoppingToken);
        }
    }

    private sealed class ApplicatorSink : IObserverEventSink
    {
        private readonly NvidiaObserverEventApplicator _applicator;
        /// <summary>
        /// Store's last sequence when the sink was built; each event's own sequence is added to it,
        /// so with an offset of 40 an event numbered 3 is applied as 43.
        /// </summary>
        private readonly long _sequenceOffset;

        public ApplicatorSink(NvidiaObserverStateStore observerStore, NvidiaObserverEventApplicator applicator)
        {
            _applicator = applicator;
            _sequenceOffset = observerStore.Read().LastSequence;
        }

        public Task PublishAsync(NvidiaObserverEvent evt, CancellationToken cancellationToken)
        {
            _applicator.Apply(evt with { Sequence = _sequenceOffset + evt.Sequence });
            return Task.CompletedTask;
        }
    }
}
