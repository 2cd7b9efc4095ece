using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

sealed class ObserverDiagnosticsStore : IObserverDiagnosticsSink
{
    private readonly object _gate = new();
    private ObserverDiagnosticsSnapshot _snapshot = ObserverDiagnosticsSnapshot.Unknown();

    public ObserverDiagnosticsSnapshot Read()
    {
        lock (_gate)
        {
            return _snapshot;
        }
    }

    public void Update(Func<ObserverDiagnosticsSnapshot, ObserverDiagnosticsSnapshot> update)
    {
        lock (_gate)
        {
            _snapshot = update(_snapshot);
        }
    }
}

static class ObserverBuildFingerprintGate
{
    private const string DefaultNvspApiPath = @"C:\Program Files\NVIDIA Corporation\NVIDIA App\ShadowPlay\nvspapi64.dll";

    public static bool TryReadSourceBuildVersion(string configuredShadowPlayApiPath, out string version, out string reason)
    {
        version = string.Empty;
        var path = ResolveDllPath(configuredShadowPlayApiPath);
        if (!File.Exists(path))
        {
            reason = $"dll-not-found:{path}";
            return false;
        }

        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            version = info.ProductVersion ?? info.FileVersion ?? string.Empty;
            if (string.IsNullOrWhiteSpace(version))
            {
                reason = $"version-missing:{path}";
                return false;
            }

            reason = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            reason = $"version-read-failed:{ex.GetType().Name}";
            return false;
        }
    }

    public static bool IsVersionAllowed(string version, string configuredAllowList, out string normalizedAllowList)
    {
        normalizedAllowList = string.Join(",", ParseAllowList(configuredAllowList));
        if (string.IsNullOrWhiteSpace(version))
        {
            return false;
        }

        foreach (var prefix in ParseAllowList(configuredAllowList))
        {
            if (version.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static string DescribeAllowList(string configuredAllowList) => string.Join(",", ParseAllowList(configuredAllowList));

    private static IReadOnlyList<string> ParseAllowList(string configuredAllowList)
    {
        var raw = string.IsNullOrWhiteSpace(configuredAllowList) ? "11.0.6." : configuredAllowList;
        return raw.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static string ResolveDllPath(string configuredShadowPlayApiPath)
    {
        if (!string.IsNullOrWhiteSpace(configuredShadowPlayApiPath))
        {
            return configuredShadowPlayApiPath;
        }

        return DefaultNvspApiPath;
    }
}
