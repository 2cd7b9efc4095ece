/// <summary>
/// Applies diagnostics changes as a function mapping the current snapshot to its replacement.
/// </summary>
internal interface IObserverDiagnosticsSink
{
    void Update(Func<ObserverDiagnosticsSnapshot, ObserverDiagnosticsSnapshot> update);
}
