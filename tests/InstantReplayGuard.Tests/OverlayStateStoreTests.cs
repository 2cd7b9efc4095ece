/*
 * Tests how the overlay state store turns log and settings files in a temporary overlay folder
 * into snapshots. It takes runtime state from CaptureCore lines and recording state from console
 * and CxNative lines. It also reads capture times, configuration and shortcuts from ShareSettings,
 * storage blocking from disk-full messages, and a trace of capture session commands. Each test
 * writes files first, then creates and initializes a store, or calls RefreshFromDisk after
 * appending. Every test instance gets its own folder, deleted in Dispose.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace InstantReplayGuard.Tests;

public sealed class OverlayStateStoreTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "irg-store-" + Guid.NewGuid().ToString("N"));

    public OverlayStateStoreTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData(1, true)]
    [InlineData(600, false)]
    public void CaptureCoreDvrActiveLineCountsOnlyWhileFresh(int ageSeconds, bool expectedKnown)
    {
        // A one-second-old DVR line counts as known, fresh and running. At ten minutes old it is
        // ignored and the source falls back to unknown.
        WriteCaptureCore($"{CaptureCoreStamp(DateTime.Now.AddSeconds(-ageSeconds))} DVR Active = true");

        var snapshot = CreateStore().ReadInstantReplaySnapshot();

        Assert.Equal(expectedKnown, snapshot.RuntimeKnown);
        Assert.Equal(expectedKnown, snapshot.RuntimeFresh);
        Assert.Equal(expectedKnown ? true : null, snapshot.RuntimeRunning);
        Assert.Equal(expectedKnown ? "capturecore-log" : "unknown", snapshot.RuntimeSource);
    }

    [Fact]
    public void RefreshPicksUpAppendedLinesAndTheNewestWins()
    {
        WriteCaptureCore($"{CaptureCoreStamp(DateTime.Now.AddSeconds(-3))} DVR Active = true");
        var store = CreateStore();
        Assert.True(store.ReadInstantReplaySnapshot().RuntimeRunning);

        // The appended line is two seconds newer than the first, so after a refresh its false
        // replaces the earlier true.
        File.AppendAllText(CaptureCorePath, $"{CaptureCoreStamp(DateTime.Now.AddSeconds(-1))} DVR Active = false\n");
        store.RefreshFromDisk();

        Assert.False(store.ReadInstantReplaySnapshot().RuntimeRunning);
    }

    [Theory]
    [InlineData(2, true)]
    [InlineData(1, false)]
    public void CaptureCoreGetStatusRunningMapsToRuntimeState(int running, bool expected)
    {
        // The test expects running(2) to read as running and running(1) as not running, both
        // fresh.
        WriteCaptureCore($"{CaptureCoreStamp(DateTime.Now.AddSeconds(-1))} GetStatus: OUT enabled(1) user(1) running({running})");

        var snapshot = CreateStore().ReadInstantReplaySnapshot();

        Assert.Equal(expected, snapshot.RuntimeRunning);
        Assert.True(snapshot.RuntimeFresh);
    }

    [Fact]
    public void ConsoleManualRecordLinesDriveRecordingState()
    {
        var consolePath = Path.Combine(_dir, "console.log");
        File.WriteAllText(consolePath, $"{ConsoleStamp(DateTime.Now.AddSeconds(-2))} INFO ShadowPlay Manual Record started\n");
        var store = CreateStore();
        Assert.True(store.ReadRecordingSnapshot().Active);

        // A capture session line between start and save does not end the recording; only the
        // console saved line does.
        WriteCxNative($"{DateTime.Now.AddSeconds(-1.5):yyyy-MM-dd'T'HH:mm:ss.fff}[I] CaptureSessionControl: session: 1, cmd: 5, pid: 42");
        store.RefreshFromDisk();
        Assert.True(store.ReadRecordingSnapshot().Active);

        File.AppendAllText(consolePath, $"{ConsoleStamp(DateTime.Now.AddSeconds(-1))} INFO ShadowPlay Manual Record saved\n");
        store.RefreshFromDisk();

        Assert.False(store.ReadRecordingSnapshot().Active);
    }

    [Fact]
    public void CxNativeCaptureSavedSetsLastCaptureAt()
    {
        var savedAt = new DateTime(2026, 12, 10, 15, 0, 0, 250, DateTimeKind.Local);
        WriteCxNative($"{savedAt:yyyy-MM-dd'T'HH:mm:ss.fff}[I] SP Capture saved notification");

        // The stamp carries no offset, so it is expected back as local time converted with the
        // local offset.
        Assert.Equal(new DateTimeOffset(savedAt), CreateStore().ReadInstantReplaySnapshot().LastCaptureAt);
    }

    [Fact]
    public void ShareSettingsGiveConfigurationAndShortcuts()
    {
        File.WriteAllText(
            Path.Combine(_dir, "ShareSettings.json"),
            """{"settings":{"video":{"irEnabled":true,"irBufferLength":300},"shortcuts":{"DVRToggle":[18,16,121],"DVRSave":[18,0]}}}""");

        var store = CreateStore();
        var snapshot = store.ReadInstantReplaySnapshot();
        var toggle = store.GetShortcutBinding("DVRToggle");

        Assert.True(snapshot.ConfiguredEnabled);
        Assert.Equal(300, snapshot.BufferLengthSeconds);
        Assert.NotNull(toggle);
        Assert.Equal([18, 16, 121], toggle.VirtualKeys);
        Assert.Equal("Alt+Shift+F10", toggle.DisplayText);
        // RecordToggle is absent from the file, and DVRSave, whose key list holds a 0, also yields
        // no binding.
        Assert.Null(store.GetShortcutBinding("RecordToggle"));
        Assert.Null(store.GetShortcutBinding("DVRSave"));
    }

    [Fact]
    public void DiskFullInALogMakesStorageBlocking()
    {
        // The line has no timestamp and still blocks storage.
        File.WriteAllText(Path.Combine(_dir, "debug.log"), "Recording stopped: disk full\n");

        var storage = CreateStore().ReadStorageDiagnosis();

        Assert.True(storage.Blocking);
        Assert.Equal("Recording stopped: disk full", storage.LastStorageEventMessage);
    }

    [Fact]
    public void OldDiskFullInALogDoesNotBlockStorage()
    {
        // At twenty minutes old, the disk-full line is still recorded with its time but no longer
        // blocks.
        File.WriteAllText(Path.Combine(_dir, "console.log"), $"{ConsoleStamp(DateTime.Now.AddMinutes(-20))} ERROR Recording stopped: disk full\n");

        var storage = CreateStore().ReadStorageDiagnosis();

        Assert.False(storage.Blocking);
        Assert.NotNull(storage.LastStorageEventAt);
    }

    [Fact]
    public void TraceCaptureSessionReturnsTheMostRecentObservationsInTimeOrder()
    {
        WriteCxNative(
            "2026-12-10T15:00:00.000[I] CaptureSessionControl: session: 1A, cmd: 3, pid: 42",
            "2026-12-10T15:01:00.000[I] CaptureSessionControl: session: 1A, cmd: 4, pid: 42",
            "2026-12-10T15:02:00.000[I] CaptureSessionControl: session: 1B, cmd: 1, pid: 43");

        // With a limit of 2, only the two newest observations remain, oldest first: commands 4
        // then 1, the newer one from session 1B. The result is read through JSON, so the test
        // depends only on its serialized property names.
        var recent = JsonSerializer.SerializeToElement(CreateStore().GetTraceCaptureSession(2)).GetProperty("recentObservations");

        Assert.Equal([4, 1], recent.EnumerateArray().Select(item => item.GetProperty("Command").GetInt32()));
        Assert.Equal("1B", recent[1].GetProperty("Session").GetString());
    }

    [Fact]
    public void MissingOverlayFolderReportsFilesAsMissing()
    {
        var missing = Path.Combine(_dir, "absent");
        var store = CreateStore(missing);
        // Refreshing against a folder that does not exist is expected to report every tracked file
        // as not existing and to leave the runtime unknown.
        store.RefreshFromDisk();

        var files = JsonSerializer.SerializeToElement(store.GetFileStatus());

        Assert.All(files.EnumerateObject(), file => Assert.False(file.Value.GetProperty("Exists").GetBoolean()));
        Assert.False(store.ReadInstantReplaySnapshot().RuntimeKnown);
    }

    private string CaptureCorePath => Path.Combine(_dir, "CaptureCore.log");

    private OverlayStateStore CreateStore(string? overlayDirectory = null)
    {
        var directory = overlayDirectory ?? _dir;
        var store = new OverlayStateStore(
            Options.Create(new OverlayOptions { OverlayDirectory = directory, CaptureCoreLogPath = Path.Combine(directory, "CaptureCore.log") }),
            NullLogger<OverlayStateStore>.Instance);
        store.Initialize();
        return store;
    }

    private void WriteCaptureCore(string line) => File.WriteAllText(CaptureCorePath, line + "\n");

    private void WriteCxNative(params string[] lines) =>
        File.WriteAllLines(Path.Combine(_dir, "CxNative_NVIDIA Overlay.log"), lines);

    /// <summary>
    /// Quoted colons keep the separators literal regardless of culture, giving a bracketed
    /// day:hour:minute:second:millisecond stamp.
    /// </summary>
    private static string CaptureCoreStamp(DateTime at) => $"[{at:dd':'HH':'mm':'ss':'fff}]";

    private static string ConsoleStamp(DateTime at) => at.ToString("yyyy-MM-dd HH:mm:ss.fff");
}
