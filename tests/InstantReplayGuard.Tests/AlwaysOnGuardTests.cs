using System.Diagnostics;
using System.Text.Json.Nodes;

namespace InstantReplayGuard.Tests;

/// <summary>
/// Tests in the "worker" collection never run in parallel with each other, so each test's worker
/// runs alone.
/// </summary>
[Collection("worker")]
public sealed class AlwaysOnGuardTests
{
    /// <summary>
    /// Elapsed time handed to the guard; these tests expect the startup delay to be over by thirty
    /// seconds.
    /// </summary>
    private static readonly TimeSpan AfterStartupDelay = TimeSpan.FromSeconds(30);

    [Fact]
    public async Task FreshOffIsReEnabledOnceAfterTheStartupDelay()
    {
        await using var worker = new TestWorker();
        worker.AppendCaptureCore("DVR Active = false");
        await worker.StartAsync();

        // At zero elapsed the startup delay is still pending, so no press may happen yet.
        await worker.EvaluateGuardAsync(TimeSpan.Zero);
        var pressesDuringDelay = worker.CaptureCoreCount("(IR_START)");
        await worker.EvaluateGuardAsync(AfterStartupDelay);
        // One second after the recovery the runtime reads as on, so this pass must not press a
        // second time.
        await worker.EvaluateGuardAsync(AfterStartupDelay + TimeSpan.FromSeconds(1));
        var status = await worker.PayloadAsync("get-app-status");

        Assert.Equal(0, pressesDuringDelay);
        Assert.Equal(1, worker.CaptureCoreCount("(IR_START)"));
        Assert.Equal(("on", "healthy"), (status["instantReplay"]!["monitorState"]!.GetValue<string>(), status["instantReplay"]!["recoveryReasonCode"]!.GetValue<string>()));
        Assert.Contains("recovery-succeeded", Kinds(status));
    }

    [Fact]
    public async Task DisabledGuardLeavesAFreshOffOffAcrossRestarts()
    {
        await using var worker = new TestWorker();
        worker.AppendCaptureCore("DVR Active = false");
        await worker.StartAsync();

        // The guard is disabled before any evaluation past the delay, so it never gets a chance to
        // press.
        var answer = await worker.PayloadAsync("set-always-on", new { enabled = false });
        await worker.EvaluateGuardAsync(AfterStartupDelay);
        // The restart checks that the disabled policy was persisted, not just held in memory.
        await worker.RestartAsync();
        await worker.EvaluateGuardAsync(AfterStartupDelay);
        var status = await worker.PayloadAsync("get-app-status");

        Assert.False(answer["enabled"]!.GetValue<bool>());
        Assert.False(worker.ReadPolicy()["Enabled"]!.GetValue<bool>());
        Assert.False(status["keepAlive"]!["enabled"]!.GetValue<bool>());
        Assert.Equal("off", status["instantReplay"]!["monitorState"]!.GetValue<string>());
        Assert.Equal(0, worker.CaptureCoreCount("(IR_START)"));
    }

    [Theory]
    [InlineData("block-list", true, 0)]
    [InlineData("allow-list", false, 0)]
    [InlineData("always", true, 1)]
    public async Task ProcessRulesDecideWhetherTheGuardPresses(string mode, bool nameTheRunningProcess, int presses)
    {
        await using var worker = new TestWorker();
        worker.AppendCaptureCore("DVR Active = false");
        await worker.StartAsync();
        // Naming this test process makes the block-list match and block. The allow-list names
        // nothing running, so it blocks too. "always" ignores the rule text.
        var rule = nameTheRunningProcess ? Process.GetCurrentProcess().ProcessName + ".exe" : "no-such-game.exe";

        await worker.SendAsync("set-process-rules", new { mode, rulesText = rule });
        await worker.EvaluateGuardAsync(AfterStartupDelay);
        var status = await worker.PayloadAsync("get-app-status");

        Assert.Equal(presses, worker.CaptureCoreCount("(IR_START)"));
        Assert.Equal(presses == 0 ? "blocked-rules" : "healthy", status["instantReplay"]!["recoveryReasonCode"]!.GetValue<string>());
        Assert.Equal(presses != 0, status["keepAlive"]!["processRulesAllowEnforcement"]!.GetValue<bool>());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task UnknownStateIsVerifiedThenRefreshedWithoutToggling(bool withStatusLibrary)
    {
        await using var worker = new TestWorker();
        // The on line is ten minutes old, so it is stale evidence and the state starts as unknown.
        worker.AppendCaptureCore("DVR Active = true", DateTime.Now.AddMinutes(-10));
        // Empty overrides keep the default status library. Otherwise the API path points into the
        // worker root, where no library is written.
        await worker.StartAsync(withStatusLibrary ? [] : [("Overlay:ShadowPlayApiPath", Path.Combine(worker.Root, "nvspapi64.dll"))]);

        await worker.EvaluateGuardAsync(TimeSpan.Zero);
        var verifying = (await worker.PayloadAsync("get-app-status"))["instantReplay"]!;
        // The grace window has passed, so the guard may run its non-destructive refresh.
        await worker.EvaluateGuardAsync(InstantReplayStateEvaluator.VerificationGraceWindow + TimeSpan.FromSeconds(1));
        var refreshed = (await worker.PayloadAsync("get-app-status"))["instantReplay"]!;

        Assert.True(verifying["verificationPending"]!.GetValue<bool>());
        Assert.Null(verifying["lastUnknownRecoveryAttemptAt"]);
        Assert.NotNull(refreshed["lastUnknownRecoveryAttemptAt"]);
        Assert.Equal(withStatusLibrary ? "status-query" : "unknown", refreshed["runtimeSource"]!.GetValue<string>());
        // "(IR_" counts start and stop alike; verification and refresh must never toggle.
        Assert.Equal(0, worker.CaptureCoreCount("(IR_"));
    }

    [Fact]
    public async Task FailedRecoveryIsRecordedAndCoolsDownWithoutAPressStorm()
    {
        // This shortcut set has no entry for the instant replay toggle, so the recovery press
        // fails.
        await using var worker = new TestWorker("""{"RecordToggle":[18,120]}""");
        worker.AppendCaptureCore("DVR Active = false");
        await worker.StartAsync();

        await worker.EvaluateGuardAsync(AfterStartupDelay);
        // Five seconds later the cooldown from the failure must hold back any further press.
        await worker.EvaluateGuardAsync(AfterStartupDelay + TimeSpan.FromSeconds(5));
        var status = await worker.PayloadAsync("get-app-status");

        Assert.Contains("recovery-failed", Kinds(status));
        Assert.Equal(1, status["keepAlive"]!["consecutiveFailures"]!.GetValue<int>());
        Assert.NotNull(status["keepAlive"]!["nextRecoveryAllowedAt"]);
        Assert.True(status["instantReplay"]!["recoveryBlockedByCooldown"]!.GetValue<bool>());
        Assert.Equal(0, worker.CaptureCoreCount("(IR_START)"));
    }

    [Fact]
    public async Task StartupMicRecoveryRestartsInstantReplayOncePerBoot()
    {
        await using var worker = new TestWorker();
        // The runtime is already on, so the mic recovery must stop it and then start it again.
        worker.AppendCaptureCore("DVR Active = true");
        await worker.StartAsync();

        await worker.SendAsync("set-startup-mic-recovery", new { enabled = true });
        await worker.EvaluateGuardAsync(AfterStartupDelay);
        await worker.EvaluateGuardAsync(AfterStartupDelay + TimeSpan.FromSeconds(5));
        var status = await worker.PayloadAsync("get-app-status");

        Assert.Equal((1, 1), (worker.CaptureCoreCount("(IR_STOP)"), worker.CaptureCoreCount("(IR_START)")));
        Assert.Contains("startup-mic-recovery", Kinds(status));
        // The persisted boot marker is what limits this recovery to once per boot.
        Assert.NotNull(worker.ReadPolicy()["LastStartupMicRecoveryBootUtc"]);
        Assert.True(status["instantReplay"]!["runtimeRunning"]!.GetValue<bool>());
    }

    /// <summary>
    /// Shared with CaptureCommandTests; reads the Kind of each entry in keepAlive.recentEvents.
    /// </summary>
    internal static string[] Kinds(JsonNode status)
        => status["keepAlive"]!["recentEvents"]!.AsArray().Select(entry => entry!["Kind"]!.GetValue<string>()).ToArray();
}
