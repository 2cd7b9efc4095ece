/// <summary>
/// Immutable always-on policy record. New instances, and deserialized ones missing a property, get
/// these defaults: enabled, process mode "always", no rules, a 2-second poll interval, startup mic
/// recovery off.
/// </summary>
internal sealed record AlwaysOnPolicyState
{
    public bool Enabled { get; init; } = true;

    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.Now;

    public string ProcessMode { get; init; } = "always";

    public string[] ProcessRules { get; init; } = Array.Empty<string>();

    public int PollIntervalSeconds { get; init; } = KeepAlivePollingIntervals.Default;

    public bool StartupMicRecoveryEnabled { get; init; }

    public DateTimeOffset? LastStartupMicRecoveryBootUtc { get; init; }

    public static AlwaysOnPolicyState CreateDefault()
    {
        return new AlwaysOnPolicyState();
    }
}
