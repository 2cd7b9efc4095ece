/// <summary>
/// Asynchronous destination to which observer code publishes events, taking a cancellation token.
/// </summary>
internal interface IObserverEventSink
{
    Task PublishAsync(NvidiaObserverEvent evt, CancellationToken cancellationToken);
}
