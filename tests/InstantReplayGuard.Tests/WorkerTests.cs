/*
 * Drives the worker end to end through its pipes: health and status queries, event notifications,
 * settings that persist to the policy file, error replies and pipe cleanup on shutdown. Most tests
 * arrange files under a TestWorker folder before starting it, then send requests and inspect the
 * JSON replies or the files on disk. The "worker" collection keeps these tests from running
 * alongside one another. The last test starts the worker as a separate process to check its
 * command-line handling.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace InstantReplayGuard.Tests;

[Collection("worker")]
public sealed class WorkerTests
{
    [Fact]
    public async Task GetHealthListsTheNvidiaFiles()
    {
        // The log line is written before the worker starts, so it is already present on the first
        // read.
        await using var worker = new TestWorker();
        worker.AppendCaptureCore("DVR Active = true");
        await worker.StartAsync();

        var health = await worker.PayloadAsync("get-health");

        Assert.True(health["ok"]!.GetValue<bool>());
        var files = health["fileStatus"]!;
        Assert.True(files["shareSettings"]!["Exists"]!.GetValue<bool>());
        // The reported length must match the file's real size on disk.
        Assert.Equal(new FileInfo(worker.CaptureCoreLog).Length, files["captureCoreLog"]!["Length"]!.GetValue<long>());
        // No console log was written, so its absence is reported instead of failing the request.
        Assert.False(files["consoleLog"]!["Exists"]!.GetValue<bool>());
    }

    [Fact]
    public async Task MissingOverlayFolderIsReportedAndTheWorkerGoesOn()
    {
        await using var worker = new TestWorker();
        // Pointing the overlay folder at a path that does not exist leaves configuredEnabled null
        // instead of stopping the worker.
        await worker.StartAsync(("Overlay:OverlayDirectory", Path.Combine(worker.Root, "missing")));

        var health = await worker.PayloadAsync("get-health");
        var status = await worker.PayloadAsync("get-app-status");

        Assert.False(health["fileStatus"]!["shareSettings"]!["Exists"]!.GetValue<bool>());
        Assert.Null(status["instantReplay"]!["configuredEnabled"]);
    }

    [Fact]
    public async Task AppStatusFollowsTheNvidiaFilesAndTheEventPipeTellsTheChange()
    {
        await using var worker = new TestWorker();
        // The console line is back-dated two seconds and the log line one second, so both are
        // recent when the worker reads them.
        worker.AppendConsole("captureAction:IRStart", DateTime.Now.AddSeconds(-2));
        worker.AppendCaptureCore("DVR Active = true", DateTime.Now.AddSeconds(-1));
        await worker.StartAsync();
        await worker.SendAsync("set-poll-interval", new { seconds = 5 });

        JsonNode status = null!;
        // Status is polled until the observer reaches confirmed-on. The lambda stores the last
        // reply in status for the checks below.
        await TestWorker.WaitUntilAsync(async () => (status = await worker.PayloadAsync("get-app-status"))["observer"]!["state"]!.GetValue<string>() == "confirmed-on");
        var replay = status["instantReplay"]!;
        Assert.True(replay["configuredEnabled"]!.GetValue<bool>());
        Assert.True(replay["runtimeRunning"]!.GetValue<bool>());
        Assert.True(replay["runtimeFresh"]!.GetValue<bool>());
        Assert.Equal("connected", status["observer"]!["health"]!.GetValue<string>());
        Assert.Equal("compatibility", status["observerDiagnostics"]!["resolvedMode"]!.GetValue<string>());
        var evidence = replay["resolvedEvidence"]!;
        Assert.Equal(("on", "capturecore-log", "diagnostics", false), (evidence["state"]!.GetValue<string>(), evidence["winningSource"]!.GetValue<string>(), evidence["winningAuthority"]!.GetValue<string>(), evidence["hasContradiction"]!.GetValue<bool>()));

        using var events = await worker.ConnectEventsAsync();
        // Each ReadEventAsync call resumes where the last one stopped, so these three types must
        // arrive in this order.
        foreach (var type in new[] { "app-status-changed", "health-changed", "recent-activity" })
        {
            await TestWorker.ReadEventAsync(events, envelope => envelope["type"]!.GetValue<string>() == type);
        }

        // A newer log line turning replay off must produce a status event whose runtimeRunning is
        // false.
        worker.AppendCaptureCore("DVR Active = false");
        await TestWorker.ReadEventAsync(events, envelope =>
            envelope["type"]!.GetValue<string>() == "app-status-changed" &&
            envelope["payload"]!["instantReplay"]!["runtimeRunning"]!.GetValue<bool>() == false);
    }

    [Theory]
    [InlineData("set-poll-interval", """{"seconds":7}""", "PollIntervalSeconds", "5")]
    [InlineData("set-startup-mic-recovery", """{"enabled":true}""", "StartupMicRecoveryEnabled", "true")]
    [InlineData("set-process-rules", """{"mode":"Block-List","rulesText":"Game.exe; other\nGAME,"}""", "ProcessRules", """["game","other"]""")]
    public async Task SettingsAreAnsweredAndSavedToThePolicyFile(string type, string payload, string policyKey, string expected)
    {
        await using var worker = new TestWorker();
        await worker.StartAsync();

        var answer = await worker.PayloadAsync(type, JsonNode.Parse(payload));

        Assert.Equal(expected, worker.ReadPolicy()[policyKey]!.ToJsonString());
        // Lowercasing the first letter maps a policy key such as "PollIntervalSeconds" to the
        // reply field "pollIntervalSeconds".
        var answerKey = char.ToLowerInvariant(policyKey[0]) + policyKey[1..];
        Assert.Equal(expected, answer[answerKey]!.ToJsonString());
        if (type == "set-process-rules")
        {
            Assert.Equal("block-list", worker.ReadPolicy()["ProcessMode"]!.GetValue<string>());
        }
    }

    [Fact]
    public async Task MistakesAreAnsweredWithErrorsAndTheWorkerGoesOn()
    {
        await using var worker = new TestWorker();
        await worker.StartAsync();

        var unknown = await worker.SendAsync("no-such-command");
        var missingField = await worker.SendAsync("set-poll-interval", new { minutes = 5 });
        // A line that is not JSON cannot supply an id, which is why that reply's id is null.
        var notJson = await worker.SendLineAsync("this is not json");
        var health = await worker.PayloadAsync("get-health");

        Assert.Equal("request-failed", unknown["error"]!["code"]!.GetValue<string>());
        Assert.Equal("request-failed", missingField["error"]!["code"]!.GetValue<string>());
        Assert.Equal("invalid-json", notJson["error"]!["code"]!.GetValue<string>());
        Assert.Equal(("7", "7", null), (unknown["id"]?.GetValue<string>(), missingField["id"]?.GetValue<string>(), notJson["id"]?.GetValue<string>()));
        // The failed set-poll-interval left the default of 2 in place.
        Assert.Equal(2, worker.Get<AlwaysOnPolicyStore>().GetState().PollIntervalSeconds);
        Assert.True(health["ok"]!.GetValue<bool>());
    }

    [Fact]
    public async Task StoppedWorkerReleasesBothPipes()
    {
        // No using block, because the test disposes the worker itself and then checks the files
        // afterwards.
        var worker = new TestWorker();
        await worker.StartAsync();
        await worker.PayloadAsync("get-health");
        // One request has run, so both socket files are expected to exist at this point.
        Assert.All(worker.PipeFiles, file => Assert.True(File.Exists(file)));

        await worker.DisposeAsync();

        Assert.All(worker.PipeFiles, file => Assert.False(File.Exists(file)));
    }

    [Fact]
    public async Task WorkerWithoutBothPipeNamesSaysSoAndExitsWithOne()
    {
        var root = Directory.CreateTempSubdirectory("irg-test-").FullName;
        // Only --request-pipe is given, which the worker must reject.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "InstantReplayGuard.Windows.Worker.dll"), "--request-pipe", "only-one"])
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        start.Environment["Overlay__OverlayDirectory"] = root;
        start.Environment["Overlay__AlwaysOnPolicyPath"] = Path.Combine(root, "policy.json");
        using var process = Process.Start(start)!;
        // Both output streams are drained so the child cannot block on a full pipe buffer before
        // it exits.
        var standardError = process.StandardError.ReadToEndAsync();
        _ = process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        // The folder is removed before the assertions so that a failing check does not leave it
        // behind.
        Directory.Delete(root, recursive: true);

        Assert.Equal(1, process.ExitCode);
        Assert.Contains("requires both --request-pipe and --event-pipe", await standardError);
    }
}
