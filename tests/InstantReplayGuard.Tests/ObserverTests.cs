/*
 * Tests the observer pipeline from acquisition to stored state. The compatibility and callback
 * acquisition modes publish events into a recording sink, driven either by files in a temporary
 * overlay folder or by a scripted fake of the native interface. The state store and applicator
 * then fold those events into observer state and the overlay store, and the hosted service runs a
 * scripted runtime against the same store. Each test gets its own temporary folder, removed in
 * Dispose. Async runs are bounded by WaitLimit, so a run that never ends fails instead of hanging.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace InstantReplayGuard.Tests;

public sealed class ObserverTests : IDisposable
{
    private static readonly TimeSpan WaitLimit = TimeSpan.FromSeconds(5);
    private readonly string _overlayDirectory = Directory.CreateTempSubdirectory("irg-observer-").FullName;

    public void Dispose() => Directory.Delete(_overlayDirectory, recursive: true);

    [Fact]
    public async Task CompatibilityMode_FreshIrStartLine_ReportsRuntimeRunning()
    {
        // A console line thirty seconds old with the IR start action is expected to count as
        // fresh, so both the connect event and the snapshot report running.
        WriteConsoleLine(DateTime.Now.AddSeconds(-30));
        var sink = new RecordingSink();

        await new CompatibilitySnapshotAcquisitionMode(CompatibilityOptions()).RunAsync(sink, CancellationToken.None).WaitAsync(WaitLimit);

        Assert.Equal(new[] { "observer-connected", "snapshot" }, sink.Events.Select(evt => evt.Kind));
        Assert.All(sink.Events, evt => Assert.True(evt.RuntimeRunning));
        Assert.Equal("compatibility-log-runtime-on", sink.Events[1].RawKind);
    }

    [Fact]
    public async Task CompatibilityMode_StaleLineAndConfigDisabled_ReportsRuntimeOff()
    {
        // At ten minutes old the console line no longer counts, and the settings file's irEnabled
        // false decides the snapshot instead.
        WriteConsoleLine(DateTime.Now.AddMinutes(-10));
        File.WriteAllText(Path.Combine(_overlayDirectory, "ShareSettings.json"), """{"settings":{"video":{"irEnabled":false}}}""");
        var sink = new RecordingSink();

        await new CompatibilitySnapshotAcquisitionMode(CompatibilityOptions()).RunAsync(sink, CancellationToken.None).WaitAsync(WaitLimit);

        Assert.Equal(new[] { "observer-connected", "snapshot" }, sink.Events.Select(evt => evt.Kind));
        Assert.All(sink.Events, evt => Assert.False(evt.RuntimeRunning));
        Assert.Equal("compatibility-config-disabled", sink.Events[1].RawKind);
    }

    [Fact]
    public async Task CallbackMode_CreateInterfaceFails_ReportsVersionMismatchAndEnds()
    {
        // When interface creation fails, the mode publishes one version-mismatch event whose raw
        // kind carries the step and the failure reason, then ends. The zero handle returned by the
        // failed create is still released.
        var native = new FakeNative { CreateSucceeds = false };
        var sink = new RecordingSink();

        await new NvidiaCallbackAcquisitionMode(CallbackOptions(), native).RunAsync(sink, CancellationToken.None).WaitAsync(WaitLimit);

        var evt = Assert.Single(sink.Events);
        Assert.Equal("observer-version-mismatch", evt.Kind);
        Assert.Equal("callback-bootstrap-failed:create-interface-client5:create-failed", evt.RawKind);
        Assert.Equal(new nint[] { 0 }, native.Released);
    }

    [Fact]
    public async Task CallbackMode_BootstrapThenCallbacks_TranslatesUntilReadFails()
    {
        var native = new FakeNative();
        // The scripted reads return a timeout, then one callback with id 4, then a broken pipe.
        // The timeout produces no event and the run continues, the callback becomes ir-off, and
        // the broken pipe ends the run with a disconnect event. Sequences run from 1 to 4 across
        // all events, and the real handle is released once.
        native.Reads.Enqueue((false, default, "timeout"));
        native.Reads.Enqueue((true, new NvidiaShadowPlayCallbackNotification(4, 0, 0, DateTimeOffset.UtcNow), string.Empty));
        native.Reads.Enqueue((false, default, "pipe-broken"));
        var sink = new RecordingSink();

        await new NvidiaCallbackAcquisitionMode(CallbackOptions(), native).RunAsync(sink, CancellationToken.None).WaitAsync(WaitLimit);

        Assert.Equal(new[] { "observer-connected", "snapshot", "ir-off", "observer-disconnected" }, sink.Events.Select(evt => evt.Kind));
        Assert.True(sink.Events[0].RuntimeRunning);
        Assert.True(sink.Events[1].RuntimeRunning);
        Assert.False(sink.Events[2].RuntimeRunning);
        Assert.Equal(new long[] { 1, 2, 3, 4 }, sink.Events.Select(evt => evt.Sequence));
        Assert.Equal("callback-disconnected:pipe-broken", sink.Events[3].RawKind);
        Assert.Equal(new nint[] { FakeNative.Handle }, native.Released);
    }

    [Fact]
    public async Task CallbackMode_StatusUnknown_NewestBufferedCallbackGivesRuntime()
    {
        // Status is unknown and registration fires callbacks 3 and then 4 before returning. With
        // Once set, both published events are expected to report not running, matching the newer
        // callback.
        var native = new FakeNative { Status = null, CallbacksOnRegister = [3, 4] };
        var sink = new RecordingSink();

        await new NvidiaCallbackAcquisitionMode(CallbackOptions() with { Once = true }, native).RunAsync(sink, CancellationToken.None).WaitAsync(WaitLimit);

        Assert.Equal(new bool?[] { false, false }, sink.Events.Select(evt => evt.RuntimeRunning));
    }

    [Fact]
    public void CallbackNative_TwoSignalsBetweenReads_AreReadInOrder()
    {
        var log = Path.Combine(_overlayDirectory, "CaptureCore.log");
        File.WriteAllText(log, "[01:00:00:00:000] CaptureCore started\n");
        // The real native reader tails CaptureCore.log; with only a start line present, the first
        // read finds nothing and returns false.
        var native = new NvidiaShadowPlayNative(CallbackOptions());
        Assert.False(native.TryReadCallback(0, TimeSpan.Zero, out _, out _));

        // Two command lines appended together must come back one per read in append order: the
        // stop line first as id 4, then the start line as id 3.
        File.AppendAllText(log, $"[{DateTime.Now:dd:HH:mm:ss:fff}] CaptureSessionControl: IN 1 cmd: (IR_STOP)\n[{DateTime.Now:dd:HH:mm:ss:fff}] CaptureSessionControl: IN 1 cmd: (IR_START)\n");

        Assert.True(native.TryReadCallback(0, TimeSpan.Zero, out var first, out _));
        Assert.True(native.TryReadCallback(0, TimeSpan.Zero, out var second, out _));
        Assert.Equal((4, 3), (first.CallbackId, second.CallbackId));
    }

    [Fact]
    public void StateStore_IrOn_ConfirmsOnAndFeedsOverlayStore()
    {
        var (store, applicator, overlayStore) = CreateStores();

        // Applying through the applicator updates the observer store and also pushes the runtime
        // state into the overlay store, whose snapshot names the observer event as its source.
        applicator.Apply(new NvidiaObserverEvent("ir-on", 1, DateTimeOffset.UtcNow, "test-on", 1.0, RuntimeRunning: true));

        var snapshot = store.Read();
        Assert.Equal("confirmed-on", snapshot.State);
        Assert.True(snapshot.RuntimeRunning);
        Assert.False(snapshot.AllowRecovery);
        var instantReplay = overlayStore.ReadInstantReplaySnapshot();
        Assert.True(instantReplay.RuntimeRunning);
        Assert.Equal("observer:ir-on", instantReplay.RuntimeSource);
    }

    [Fact]
    public void StateStore_SequenceNotAfterLast_IsDropped()
    {
        var store = new NvidiaObserverStateStore();
        store.Apply(new NvidiaObserverEvent("ir-on", 2, DateTimeOffset.UtcNow, "test-on", 1.0));

        // A sequence equal to the last applied one is ignored, so the earlier on and its raw kind
        // remain.
        store.Apply(new NvidiaObserverEvent("ir-off", 2, DateTimeOffset.UtcNow, "test-off", 1.0));

        Assert.Equal("confirmed-on", store.Read().State);
        Assert.Equal("test-on", store.Read().LastRawKind);
    }

    [Fact]
    public void StateStore_ObserverDisconnected_LosesSignalAndBlocksRecovery()
    {
        var store = new NvidiaObserverStateStore();
        store.Apply(new NvidiaObserverEvent("ir-off", 1, DateTimeOffset.UtcNow, "test-off", 1.0));

        // A disconnect after a confirmed off marks the signal lost and withdraws permission to
        // recover.
        store.Apply(new NvidiaObserverEvent("observer-disconnected", 2, DateTimeOffset.UtcNow, "test-lost", 1.0));

        Assert.Equal("signal-lost", store.Read().ObserverHealth);
        Assert.False(store.Read().AllowRecovery);
    }

    [Fact]
    public async Task HostedService_RestartedRun_IsRenumberedAfterStoreSequence()
    {
        var (store, applicator, _) = CreateStores();
        var firstRuntime = new ScriptedRuntime(
            new NvidiaObserverEvent("observer-connected", 1, DateTimeOffset.UtcNow, "first", 1.0, RuntimeRunning: true),
            new NvidiaObserverEvent("snapshot", 2, DateTimeOffset.UtcNow, "first", 1.0, RuntimeRunning: true));
        await RunUntilPublishedAsync(new InProcessNvidiaObserverHostedService(ServiceLogger, Options.Create(new OverlayOptions()), store, applicator, firstRuntime), firstRuntime);

        // The second runtime starts its numbering at 1 again. The service is expected to renumber
        // it after the store's last sequence of 2, giving 3; kept at 1, the store's rule for
        // non-increasing sequences would drop it.
        var secondRuntime = new ScriptedRuntime(
            new NvidiaObserverEvent("ir-off", 1, DateTimeOffset.UtcNow, "second", 1.0, RuntimeRunning: false));
        await RunUntilPublishedAsync(new InProcessNvidiaObserverHostedService(ServiceLogger, Options.Create(new OverlayOptions()), store, applicator, secondRuntime), secondRuntime);

        Assert.Equal("confirmed-off", store.Read().State);
        Assert.Equal(3, store.Read().LastSequence);
    }

    [Fact]
    public async Task HostedService_RuntimeDisabled_NeverRunsRuntime()
    {
        var (store, applicator, _) = CreateStores();
        var runtime = new ScriptedRuntime();
        var service = new InProcessNvidiaObserverHostedService(
            ServiceLogger, Options.Create(new OverlayOptions { EnableObserverRuntime = false }), store, applicator, runtime);

        // With the runtime disabled, the execute task should finish by itself. It is awaited
        // directly before stopping, and the runtime must never be called.
        await service.StartAsync(CancellationToken.None);
        await service.ExecuteTask!.WaitAsync(WaitLimit);
        await service.StopAsync(CancellationToken.None);

        Assert.Equal(0, runtime.Calls);
    }

    private static ILogger<InProcessNvidiaObserverHostedService> ServiceLogger => NullLogger<InProcessNvidiaObserverHostedService>.Instance;

    private static async Task RunUntilPublishedAsync(InProcessNvidiaObserverHostedService service, ScriptedRuntime runtime)
    {
        // Waiting for Published before stopping ensures every scripted event reached the store
        // before cancellation.
        await service.StartAsync(CancellationToken.None);
        await runtime.Published.Task.WaitAsync(WaitLimit);
        await service.StopAsync(CancellationToken.None).WaitAsync(WaitLimit);
    }

    private void WriteConsoleLine(DateTime localTime)
    {
        var stamp = localTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        File.WriteAllText(Path.Combine(_overlayDirectory, "console.log"), $"{stamp} INFO telemetry captureAction:IRStart\n");
    }

    /// <summary>
    /// Compatibility mode with Once set, so in these tests RunAsync returns after its first
    /// snapshot; experimental modes stay off.
    /// </summary>
    private ObserverOptions CompatibilityOptions()
        => new(_overlayDirectory, "test-pipe", "compatibility", Once: true, EnableExperimentalObserverModes: false, EnableRealCallbackMode: false);

    /// <summary>
    /// Turns on the experimental, real callback and bootstrap probe modes. Once is off, so the run
    /// lasts until a read fails.
    /// </summary>
    private ObserverOptions CallbackOptions()
        => new(_overlayDirectory, "test-pipe", "callback", Once: false, EnableExperimentalObserverModes: true, EnableRealCallbackMode: true, EnableBootstrapProbes: true);

    private (NvidiaObserverStateStore Store, NvidiaObserverEventApplicator Applicator, OverlayStateStore OverlayStore) CreateStores()
    {
        // The overlay store reads from the same temporary folder, so what the applicator writes
        // can be checked through it.
        var overlayStore = new OverlayStateStore(
            Options.Create(new OverlayOptions
            {
                OverlayDirectory = _overlayDirectory,
                CaptureCoreLogPath = Path.Combine(_overlayDirectory, "CaptureCore.log")
            }),
            NullLogger<OverlayStateStore>.Instance);
        overlayStore.Initialize();
        var store = new NvidiaObserverStateStore();
        return (store, new NvidiaObserverEventApplicator(store, overlayStore), overlayStore);
    }

    private sealed class RecordingSink : IObserverEventSink
    {
        public List<NvidiaObserverEvent> Events { get; } = new();

        public Task PublishAsync(NvidiaObserverEvent evt, CancellationToken cancellationToken)
        {
            Events.Add(evt);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// A fake native interface. Creation success, status and the callbacks fired at registration
    /// are set per test, reads come from a queue, and released handles are recorded.
    /// </summary>
    private sealed class FakeNative : INvidiaShadowPlayNative
    {
        public const nint Handle = 42;

        public bool CreateSucceeds { get; init; } = true;

        public bool? Status { get; init; } = true;

        public int[] CallbacksOnRegister { get; init; } = [];

        public Queue<(bool Ok, NvidiaShadowPlayCallbackNotification Notification, string Reason)> Reads { get; } = new();

        public List<nint> Released { get; } = new();

        public bool TryCreateClient5Interface(out nint handle, out string failureReason)
        {
            handle = CreateSucceeds ? Handle : 0;
            failureReason = CreateSucceeds ? string.Empty : "create-failed";
            return CreateSucceeds;
        }

        public bool TryGetStatus(nint handle, out bool? runtimeRunning, out string failureReason)
        {
            // Always succeeds, so an unknown runtime is modelled by a null status rather than by a
            // failure.
            runtimeRunning = Status;
            failureReason = string.Empty;
            return true;
        }

        public bool TrySetCaptureSessionParam23(nint handle, out string failureReason)
        {
            failureReason = string.Empty;
            return true;
        }

        public bool TryGetRuntimeRunningHint(out bool runtimeRunning, out string failureReason)
        {
            // Always fails, so no hint ever supplies the runtime state in these tests.
            runtimeRunning = false;
            failureReason = "no-hint";
            return false;
        }

        public bool TryRegisterCallback(nint handle, int callbackType, NvidiaShadowPlayCallback callback, nint context, out string failureReason)
        {
            // The callbacks fire synchronously inside registration, so they have already been
            // delivered when registration returns.
            foreach (var callbackId in CallbacksOnRegister)
            {
                callback(callbackId, 0, 0);
            }

            failureReason = string.Empty;
            return true;
        }

        /// <summary>
        /// Once the queue is empty, each read fails with script-exhausted, so a run that reads past
        /// its script still gets a failure instead of blocking.
        /// </summary>
        public bool TryReadCallback(nint handle, TimeSpan timeout, out NvidiaShadowPlayCallbackNotification notification, out string failureReason)
        {
            (var ok, notification, failureReason) = Reads.Count > 0 ? Reads.Dequeue() : (false, default, "script-exhausted");
            return ok;
        }

        public void ReleaseInterface(nint handle) => Released.Add(handle);

        public string GetSourceBuild() => "11.0.6.0";
    }

    private sealed class ScriptedRuntime : IInProcessObserverRuntime
    {
        private readonly NvidiaObserverEvent[] _events;

        public ScriptedRuntime(params NvidiaObserverEvent[] events) => _events = events;

        public int Calls { get; private set; }

        /// <summary>
        /// Continuations run asynchronously, so the test awaiting Published does not resume inline
        /// on the runtime's publishing path.
        /// </summary>
        public TaskCompletionSource Published { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public async Task RunAsync(OverlayOptions options, IObserverEventSink sink, ILogger logger, CancellationToken cancellationToken)
        {
            Calls++;
            foreach (var evt in _events)
            {
                await sink.PublishAsync(evt, cancellationToken);
            }

            Published.TrySetResult();
            // After publishing, the runtime stays alive until the service cancels it, as a
            // long-running runtime would.
            await Task.Delay(Timeout.Infinite, cancellationToken);
        }
    }
}
