/// <summary>
/// Picks an acquisition mode from the options: "compatibility" and "callback" (in any case) select
/// their modes directly. Any other mode string gives callback mode only when both the experimental
/// and real-callback flags are set, and compatibility mode otherwise.
/// </summary>
internal sealed class ObserverCapabilityDetector
{
    private readonly ObserverOptions _options;

    public ObserverCapabilityDetector(ObserverOptions options)
    {
        _options = options;
    }

    public IObserverAcquisitionMode Resolve()
    {
        var experimentalCallbackAllowed = _options.EnableExperimentalObserverModes && _options.EnableRealCallbackMode;

        return _options.Mode.ToLowerInvariant() switch
        {
            "compatibility" => new CompatibilitySnapshotAcquisitionMode(_options),
            "callback" => new NvidiaCallbackAcquisitionMode(_options),
            _ => experimentalCallbackAllowed
                ? new NvidiaCallbackAcquisitionMode(_options)
                : new CompatibilitySnapshotAcquisitionMode(_options)
        };
    }
}
