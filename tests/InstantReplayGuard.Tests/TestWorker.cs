/*
 * Runs the worker in-process for tests. It lays out a temp folder with a settings file and a
 * policy file, builds the host from configuration overrides, and serves the request and event
 * pipes under random names. Each request opens a fresh client connection, writes one JSON line and
 * reads one reply line. Events are read from a separate connection that the caller owns.
 * StartAsync must come before Get, EvaluateGuardAsync or any pipe call. StopAsync disposes the
 * server before it stops the host, and DisposeAsync then deletes the whole temp folder.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace InstantReplayGuard.Tests;

/// <summary>
/// setenv changes the environment of the whole test process, so the tests that start workers must
/// not overlap.
/// </summary>
[CollectionDefinition("worker", DisableParallelization = true)]
public sealed class WorkerCollection;

/// <summary>The worker as the desktop app runs it: its own host and pipes, on a temp overlay folder and the NVIDIA App stand-in.</summary>
internal sealed class TestWorker : IAsyncDisposable
{
    /// <summary>
    /// This JSON is spliced raw into the "shortcuts" property of the generated settings file, so
    /// any value passed to the constructor must itself be valid JSON.
    /// </summary>
    public const string AllShortcuts = """{"DVRToggle":[18,16,121],"RecordToggle":[18,120],"DVRSave":[18,121]}""";
    /// <summary>
    /// This one limit bounds pipe connects, reply reads, event searches and polling.
    /// </summary>
    private static readonly TimeSpan WaitLimit = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Configuration keys for the host. Overrides passed to StartAsync stay in here, so a restart
    /// keeps them.
    /// </summary>
    private readonly Dictionary<string, string?> _settings;
    /// <summary>
    /// Twelve hex characters of a new GUID give each worker pipe names that tests cannot share. The
    /// same names fix the socket paths in PipeFiles.
    /// </summary>
    private readonly string _requestPipe = "irg-test-" + Guid.NewGuid().ToString("N")[..12];
    private readonly string _eventPipe = "irg-test-" + Guid.NewGuid().ToString("N")[..12];
    private WorkerHost? _host;
    private NamedPipeWorkerServer? _server;

    /// <summary>
    /// Root is a property initializer and runs before this body, so the overlay and policy paths
    /// already point into a real folder.
    /// </summary>
    public TestWorker(string shortcuts = AllShortcuts, bool guardEnabled = true)
    {
        Directory.CreateDirectory(OverlayDirectory);
        // The generated settings enable the replay buffer with a length of 300 and use the given
        // shortcuts.
        File.WriteAllText(Path.Combine(OverlayDirectory, "ShareSettings.json"), """{"settings":{"video":{"irEnabled":true,"irBufferLength":300},"shortcuts":""" + shortcuts + "}}");
        // The policy file holds only the Enabled flag, so every other policy value comes from the
        // store's defaults.
        File.WriteAllText(PolicyPath, guardEnabled ? """{"Enabled":true}""" : """{"Enabled":false}""");
        _settings = new()
        {
            ["Overlay:OverlayDirectory"] = OverlayDirectory,
            ["Overlay:CaptureCoreLogPath"] = CaptureCoreLog,
            ["Overlay:ShadowPlayApiPath"] = StandInLibrary,
            ["Overlay:AlwaysOnPolicyPath"] = PolicyPath,
            ["Overlay:ForceDryRunExecution"] = "false",
        };
    }

    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder under the temp path each time.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("irg-test-").FullName;
    public string OverlayDirectory => Path.Combine(Root, "overlay");
    public string CaptureCoreLog => Path.Combine(OverlayDirectory, "CaptureCore.log");
    public string PolicyPath => Path.Combine(Root, "always-on-policy.json");

    /// <summary>The Unix sockets behind the two named pipes.</summary>
    public string[] PipeFiles => [Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + _requestPipe), Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + _eventPipe)];

    /// <summary>The stand-in built by the README's test command (stubs/user32.dll.so); it also serves the ShadowPlay API.</summary>
    public static string StandInLibrary
    {
        get
        {
            // Searches upward from the test output folder through every parent until one holds
            // stubs/user32.dll.so. It throws only after the file-system root has been checked.
            for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
            {
                var candidate = Path.Combine(folder.FullName, "stubs", "user32.dll.so");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            throw new InvalidOperationException("Build the stand-in first: see the README's test command.");
        }
    }

    public async Task StartAsync(params (string Key, string? Value)[] overrides)
    {
        foreach (var (key, value) in overrides)
        {
            // A repeated key overwrites the earlier value and a new key is added.
            _settings[key] = value;
        }

        // The variables are written into the native process environment with overwrite 1, so a
        // value left by an earlier worker is replaced. The overlay folder follows any override,
        // but the log path stays under the default folder.
        SetNativeEnvironment("Overlay__OverlayDirectory", _settings["Overlay:OverlayDirectory"]!, 1);
        SetNativeEnvironment("Overlay__CaptureCoreLogPath", CaptureCoreLog, 1);
        _host = WorkerHostFactory.Create(_settings);
        await _host.StartAsync();
        // The server factory is resolved from the running host, so the host has to start first.
        _server = _host.GetRequiredService<NamedPipeWorkerServerFactory>().Create(_requestPipe, _eventPipe);
        await _server.StartAsync();
    }

    public async Task RestartAsync()
    {
        // The same pipe names, folder and accumulated settings are reused. Files in Root survive
        // the restart.
        await StopAsync();
        await StartAsync();
    }

    /// <summary>
    /// Before StartAsync, _host is null and this throws.
    /// </summary>
    public T Get<T>() where T : notnull => _host!.GetRequiredService<T>();

    /// <summary>
    /// Passing a time in the future makes the guard evaluate as though that much time has passed,
    /// without waiting.
    /// </summary>
    public Task EvaluateGuardAsync(TimeSpan after) => Get<InstantReplayKeepAliveService>().EvaluateAsync(DateTimeOffset.Now + after, CancellationToken.None);

    public async Task<JsonNode> SendLineAsync(string line)
    {
        // Each request uses its own connection, so calls never read one another's replies.
        await using var pipe = new NamedPipeClientStream(".", _requestPipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync((int)WaitLimit.TotalMilliseconds);
        using var reader = new StreamReader(pipe);
        // AutoFlush sends the line at once. Without it the worker would wait for a request still
        // held in the buffer while this side waits for the answer.
        await using var writer = new StreamWriter(pipe) { AutoFlush = true };
        await writer.WriteLineAsync(line);
        using var timeout = new CancellationTokenSource(WaitLimit);
        return JsonNode.Parse((await reader.ReadLineAsync(timeout.Token))!)!;
    }

    public Task<JsonNode> SendAsync(string type, object? payload = null)
        => SendLineAsync(JsonSerializer.Serialize(new { version = 1, type, id = "7", payload = payload ?? new { } }));

    public async Task<JsonNode> PayloadAsync(string type, object? payload = null) => (await SendAsync(type, payload))["payload"]!;

    /// <summary>
    /// The reader owns the pipe, so disposing the returned reader closes the event connection.
    /// </summary>
    public async Task<StreamReader> ConnectEventsAsync()
    {
        var pipe = new NamedPipeClientStream(".", _eventPipe, PipeDirection.In, PipeOptions.Asynchronous);
        await pipe.ConnectAsync((int)WaitLimit.TotalMilliseconds);
        return new StreamReader(pipe);
    }

    public static async Task<JsonNode> ReadEventAsync(StreamReader events, Func<JsonNode, bool> match)
    {
        // The timeout covers the whole search, not each line, so a stream of non-matching events
        // still ends after 15 seconds.
        using var timeout = new CancellationTokenSource(WaitLimit);
        while (true)
        {
            var envelope = JsonNode.Parse((await events.ReadLineAsync(timeout.Token))!)!;
            if (match(envelope))
            {
                return envelope;
            }
        }
    }

    public static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow + WaitLimit;
        // The condition runs at least once. Between tries it waits 50 ms, and once the deadline
        // has passed a false result fails the assertion.
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The worker did not reach the expected state in time.");
            await Task.Delay(50);
        }
    }

    public void AppendCaptureCore(string message, DateTime? at = null)
        => File.AppendAllText(CaptureCoreLog, $"[{at ?? DateTime.Now:dd:HH:mm:ss:fff}] {message}\n");

    public void AppendConsole(string message, DateTime? at = null)
        => File.AppendAllText(Path.Combine(OverlayDirectory, "console.log"), $"{at ?? DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} INFO telemetry {message}\n");

    public int CaptureCoreCount(string text)
        => File.Exists(CaptureCoreLog) ? File.ReadAllLines(CaptureCoreLog).Count(line => line.Contains(text, StringComparison.Ordinal)) : 0;

    public JsonNode ReadPolicy() => JsonNode.Parse(File.ReadAllText(PolicyPath))!;

    public async ValueTask DisposeAsync()
    {
        // The worker stops first so nothing is still using files in Root when it is deleted.
        await StopAsync();
        Directory.Delete(Root, recursive: true);
    }

    private async Task StopAsync()
    {
        if (_server is not null)
        {
            // Disposing the server first closes both pipes before the host and its services stop.
            await _server.DisposeAsync();
        }

        if (_host is not null)
        {
            await _host.StopAsync();
            await _host.DisposeAsync();
        }
    }

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNativeEnvironment(string name, string value, int overwrite);
}
