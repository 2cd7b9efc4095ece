/// <summary>
/// Runs one way of acquiring observer events, publishing them into the given sink.
/// </summary>
internal interface IObserverAcquisitionMode
{
    Task RunAsync(IObserverEventSink sink, CancellationToken cancellationToken);
}
