/// <summary>
/// Shared string identifiers for observer event kinds, so producers and consumers match on the same
/// exact text.
/// </summary>
internal static class NvidiaObserverEventKinds
{
    public const string ObserverConnected = "observer-connected";

    public const string ObserverDisconnected = "observer-disconnected";

    public const string ObserverVersionMismatch = "observer-version-mismatch";

    /// <summary>
    /// The "ir-" prefix marks the instant-replay on/off pair, which parallels the manual-record
    /// pair.
    /// </summary>
    public const string InstantReplayOn = "ir-on";

    public const string InstantReplayOff = "ir-off";

    public const string ManualRecordOn = "manual-record-on";

    public const string ManualRecordOff = "manual-record-off";

    public const string SaveReplay = "save-replay";

    public const string Snapshot = "snapshot";
}
