/*
 * Contract for running the observer inside this process, with options, an event sink, a logger and
 * cancellation.
 */
using Microsoft.Extensions.Logging;

internal interface IInProcessObserverRuntime
{
    Task RunAsync(
        OverlayOptions options,
        IObserverEventSink sink,
        ILogger logger,
        CancellationToken cancellationToken);
}
