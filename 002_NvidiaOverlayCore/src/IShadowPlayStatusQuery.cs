/// <summary>
/// Status query whose result says whether it was attempted and resolved, and whether the runtime is
/// running.
/// </summary>
internal interface IShadowPlayStatusQuery
{
    ShadowPlayStatusQueryResult TryQueryStatus();
}

/// <summary>
/// RuntimeRunning is nullable, so a result can leave the running state unknown.
/// </summary>
internal sealed record ShadowPlayStatusQueryResult(
    bool Attempted,
    bool Resolved,
    bool? RuntimeRunning,
    string Outcome,
    string Summary);
