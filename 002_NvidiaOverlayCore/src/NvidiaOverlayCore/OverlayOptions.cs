/*
 * Mutable settings for the overlay host, with every default applied when each instance is
 * constructed.
 */
namespace NvidiaOverlayCore;

internal sealed class OverlayOptions
{
    /// <summary>
    /// This single field backs both EnableObserverRuntime and EnableObserverBridge, so setting
    /// either one changes what both return.
    /// </summary>
    private bool _enableObserverRuntime = true;

    public string? OverlayDirectory { get; set; }

    public string? CaptureCoreLogPath { get; set; }

    public string? ShadowPlayApiPath { get; set; }

    public string? AlwaysOnPolicyPath { get; set; }

    public bool EnableObserverRuntime
    {
        get => _enableObserverRuntime;
        set => _enableObserverRuntime = value;
    }

    /// <summary>
    /// This is an alias of EnableObserverRuntime: it reads and writes the same field, and the last
    /// write through either property wins.
    /// </summary>
    public bool EnableObserverBridge
    {
        get => _enableObserverRuntime;
        set => _enableObserverRuntime = value;
    }

    public bool EnableObserverBootstrapProbes { get; set; }

    public string ObserverMode { get; set; } = "compatibility";

    public bool EnableExperimentalObserverModes { get; set; } = true;

    public bool EnableRealCallbackMode { get; set; } = true;

    public bool EnableObserverCallbackRegistration { get; set; } = true;

    public string ObserverCallbackBuildAllowList { get; set; } = "11.0.6.";

    public bool EnableExperimentalWrite { get; set; } = true;

    public bool EnableDeveloperEndpoints { get; set; }

    public bool AllowNonLoopbackHttpBinding { get; set; }

    /// <summary>
    /// The environment variable is read once, when the instance is created. The default is true
    /// only if the variable holds non-whitespace text, and later changes to it do not affect an
    /// existing instance.
    /// </summary>
    public bool ForceDryRunExecution { get; set; } = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("CODEX_THREAD_ID"));

    public string ExperimentalWriteMode { get; set; } = "hotkey";

    public int WriteVerificationTimeoutMs { get; set; } = 5000;

    public int WriteVerificationPollIntervalMs { get; set; } = 150;
}
