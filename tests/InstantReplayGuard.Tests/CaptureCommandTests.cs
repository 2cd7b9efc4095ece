using System.Text.Json.Nodes;

namespace InstantReplayGuard.Tests;

[Collection("worker")]
public sealed class CaptureCommandTests
{
    [Fact]
    public async Task InstantReplayOnAndOffPressTheToggleOnlyWhenNeeded()
    {
        // The guard is off so that only the commands under test press anything.
        await using var worker = new TestWorker(guardEnabled: false);
        worker.AppendCaptureCore("DVR Active = false");
        await worker.StartAsync();

        var on = await worker.PayloadAsync("capture.instant-replay-on");
        var status = await worker.PayloadAsync("get-app-status");
        // The second request must see the state left by the first and report already-desired
        // without pressing.
        var again = await worker.PayloadAsync("capture.instant-replay-on");
        var pressesAfterAgain = worker.CaptureCoreCount("(IR_START)");
        var off = await worker.PayloadAsync("capture.instant-replay-off");

        Assert.Equal("executed", on["Outcome"]!.GetValue<string>());
        Assert.True(status["instantReplay"]!["runtimeRunning"]!.GetValue<bool>());
        Assert.Contains("instant-replay-on", AlwaysOnGuardTests.Kinds(status));
        Assert.Equal("already-desired", again["Outcome"]!.GetValue<string>());
        Assert.Equal(1, pressesAfterAgain);
        Assert.Equal("executed", off["Outcome"]!.GetValue<string>());
        Assert.Equal(1, worker.CaptureCoreCount("(IR_STOP)"));
        Assert.False((await worker.PayloadAsync("get-app-status"))["instantReplay"]!["runtimeRunning"]!.GetValue<bool>());
    }

    [Fact]
    public async Task RecordingAndReplaySaveAreSeenInTheStateTheyChange()
    {
        await using var worker = new TestWorker(guardEnabled: false);
        worker.AppendCaptureCore("DVR Active = true");
        await worker.StartAsync();

        var recordingOn = await worker.PayloadAsync("capture.recording-on");
        var activeAfterOn = (await worker.PayloadAsync("get-app-status"))["recording"]!["active"]!.GetValue<bool>();
        var recordingOff = await worker.PayloadAsync("capture.recording-off");
        // The capture time is taken before the save. A missing value compares as MinValue, so a
        // first save still counts as newer.
        var before = worker.Get<OverlayStateStore>().ReadInstantReplaySnapshot().LastCaptureAt;
        var save = await worker.PayloadAsync("capture.save-replay");

        Assert.Equal(["executed", "executed", "executed"], new[] { recordingOn, recordingOff, save }.Select(plan => plan["Outcome"]!.GetValue<string>()));
        Assert.True(activeAfterOn);
        Assert.False(worker.Get<OverlayStateStore>().ReadRecordingSnapshot().Active);
        Assert.True(worker.Get<OverlayStateStore>().ReadInstantReplaySnapshot().LastCaptureAt > (before ?? DateTimeOffset.MinValue));
    }

    [Theory]
    [InlineData("""{"RecordToggle":[18,120],"DVRSave":[18,121]}""", "DVR Active = false", "blocked-shortcut-missing")]
    [InlineData(TestWorker.AllShortcuts, null, "blocked-state-unknown")]
    public async Task InstantReplayToggleIsNotPressedWithoutShortcutOrKnownState(string shortcuts, string? captureCoreLine, string outcome)
    {
        await using var worker = new TestWorker(shortcuts, guardEnabled: false);
        if (captureCoreLine is not null)
        {
            worker.AppendCaptureCore(captureCoreLine);
        }

        await worker.StartAsync();

        var plan = await worker.PayloadAsync("capture.instant-replay-on");

        Assert.Equal(outcome, plan["Outcome"]!.GetValue<string>());
        Assert.Equal(0, worker.CaptureCoreCount("(IR_START)"));
        Assert.Contains("instant-replay-on-failed", AlwaysOnGuardTests.Kinds(await worker.PayloadAsync("get-app-status")));
    }

    [Fact]
    public async Task FallbackModeRunsThroughTheFallbackExecutorToTheHotkeys()
    {
        await using var worker = new TestWorker(guardEnabled: false);
        worker.AppendCaptureCore("DVR Active = false");
        // "fallback" write mode must wire FallbackOverlayCommandExecutor as the executor, and
        // still reach the hotkeys.
        await worker.StartAsync(("Overlay:ExperimentalWriteMode", "fallback"));

        var plan = await worker.PayloadAsync("capture.instant-replay-on");

        Assert.IsType<FallbackOverlayCommandExecutor>(worker.Get<IOverlayCommandExecutor>());
        Assert.Equal("executed", plan["Outcome"]!.GetValue<string>());
        Assert.Equal(1, worker.CaptureCoreCount("(IR_START)"));
    }

    [Fact]
    public async Task LiveStatusQueryReadsTheStandInAndTheRefreshFallsBackToTheDiskWithoutIt()
    {
        await using var worker = new TestWorker(guardEnabled: false);
        // The line is ten minutes old; the live query is expected to resolve it anyway.
        worker.AppendCaptureCore("DVR Active = true", DateTime.Now.AddMinutes(-10));
        await worker.StartAsync();
        var query = worker.Get<IShadowPlayStatusQuery>();

        var on = query.TryQueryStatus();
        // A later off line must flip the next query's answer, so the query follows the newest
        // line.
        worker.AppendCaptureCore("DVR Active = false", DateTime.Now.AddMinutes(-10));
        var off = query.TryQueryStatus();

        Assert.Equal((true, true, "status-on"), (on.Resolved, on.RuntimeRunning!.Value, on.Outcome));
        Assert.Equal((true, false, "status-off"), (off.Resolved, off.RuntimeRunning!.Value, off.Outcome));

        await using var withoutLibrary = new TestWorker(guardEnabled: false);
        withoutLibrary.AppendCaptureCore("DVR Active = true", DateTime.Now.AddMinutes(-10));
        // No library is placed at this path, so the query is expected to fail with dll-not-found.
        await withoutLibrary.StartAsync(("Overlay:ShadowPlayApiPath", Path.Combine(withoutLibrary.Root, "nvspapi64.dll")));

        var missing = withoutLibrary.Get<IShadowPlayStatusQuery>().TryQueryStatus();
        // A current line gives the disk fallback fresh evidence once the live query fails.
        withoutLibrary.AppendCaptureCore("DVR Active = true");
        var refresh = await withoutLibrary.Get<IInstantReplayRuntimeRefresh>().TryRefreshAsync(null, CancellationToken.None);

        Assert.Equal((false, "dll-not-found"), (missing.Resolved, missing.Outcome));
        Assert.Equal("refreshed-on", refresh.Outcome);
        Assert.Contains("live NVIDIA status query gave no answer", refresh.Summary);
    }
}
