/*
 * Holds the observer process's settings and builds them from command-line arguments in a single
 * left-to-right pass. Switches turn their setting on, and options that take a value read the next
 * argument. Matching ignores case, unrecognised arguments are skipped, and when an option repeats,
 * the last value wins. Parse never sets the diagnostics sink, so records built from arguments
 * carry null there.
 */
namespace NvidiaOverlayCore;

/// <summary>
/// Immutable configuration for the separate observer process.
/// </summary>
internal sealed record ObserverOptions(
    string OverlayDirectory,
    string PipeName,
    string Mode,
    bool Once,
    bool EnableExperimentalObserverModes,
    bool EnableRealCallbackMode,
    bool EnableCallbackRegistration = true,
    bool EnableBootstrapProbes = false,
    string? ShadowPlayApiPath = null,
    IObserverDiagnosticsSink? DiagnosticsSink = null)
{
    public static ObserverOptions Parse(string[] args)
    {
        // These are the defaults used when an option is absent. An empty overlay directory means
        // no directory was passed.
        var overlayDirectory = string.Empty;
        var pipeName = "InstantReplayGuard.Observer";
        var mode = "auto";
        var once = false;
        var enableExperimental = false;
        var enableRealCallback = false;
        var enableBootstrapProbes = false;
        var enableCallbackRegistration = true;
        string? shadowPlayApiPath = null;
        // Each argument is checked against the switches first and then against the value options,
        // so a token is handled by at most one branch.
        for (var i = 0; i < args.Length; i++)
        {
            var value = args[i];
            if (string.Equals(value, "--once", StringComparison.OrdinalIgnoreCase))
            {
                once = true;
            }
            else if (string.Equals(value, "--enable-experimental", StringComparison.OrdinalIgnoreCase))
            {
                enableExperimental = true;
            }
            else if (string.Equals(value, "--enable-real-callback", StringComparison.OrdinalIgnoreCase))
            {
                enableRealCallback = true;
            }
            else if (string.Equals(value, "--enable-bootstrap-probes", StringComparison.OrdinalIgnoreCase))
            {
                enableBootstrapProbes = true;
            }
            else if (string.Equals(value, "--enable-callback-registration", StringComparison.OrdinalIgnoreCase))
            {
                enableCallbackRegistration = true;
            }
            else if (string.Equals(value, "--pipe-name", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                // The prefix increment consumes the value so the loop does not read it again as a
                // switch. For "--mode --once", the mode becomes "--once" and once stays false. A
                // value option given as the last argument fails the bounds check and is ignored.
                pipeName = args[++i];
            }
            else if (string.Equals(value, "--overlay-directory", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                overlayDirectory = args[++i];
            }
            else if (string.Equals(value, "--shadowplay-api", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                shadowPlayApiPath = args[++i];
            }
            else if (string.Equals(value, "--mode", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                mode = args[++i];
            }
        }

        // Arguments bind to the record's parameters by position. Bootstrap probes comes after
        // callback registration here, and swapping the two would silently exchange those flags.
        return new ObserverOptions(
            overlayDirectory,
            pipeName,
            mode,
            once,
            enableExperimental,
            enableRealCallback,
            enableCallbackRegistration,
            enableBootstrapProbes,
            shadowPlayApiPath);
    }
}
