/*
 * Checks how the fallback executor chooses between a primary and a fallback route. An accepted
 * primary result is returned without touching the fallback. A failed primary hands over to the
 * fallback and stays skipped on later calls. An unavailable primary passes the fallback result
 * through unchanged, and status reports no execution when neither route can run. Each test builds
 * new fakes that count their executions, so the counts show which route actually ran.
 */
using Microsoft.Extensions.Logging.Abstractions;

namespace InstantReplayGuard.Tests;

public sealed class FallbackOverlayCommandExecutorTests
{
    /// <summary>
    /// One shared candidate serves every test, because the fakes ignore it and only their own mode,
    /// readiness and outcome matter.
    /// </summary>
    private static readonly ControlCandidate Candidate = new("CaptureSessionControl", 3, "instant-replay-start", "high", true, []);

    [Fact]
    public async Task AcceptedPrimaryResultSkipsTheFallback()
    {
        var primary = new FakeExecutor("primary", canExecute: true, outcome: "executed");
        var fallback = new FakeExecutor("fallback", canExecute: true, outcome: "executed");

        var result = await Create(primary, fallback).ExecuteAsync(Candidate, CancellationToken.None);

        Assert.Equal("executed", result.Outcome);
        Assert.Equal("primary+fallback-ready", result.ExecutionMode);
        Assert.Equal(1, primary.Executions);
        Assert.Equal(0, fallback.Executions);
    }

    [Fact]
    public async Task FailedPrimaryFallsBackAndIsSuppressedOnTheNextCall()
    {
        var primary = new FakeExecutor("primary", canExecute: true, outcome: "execution-failed");
        var fallback = new FakeExecutor("fallback", canExecute: true, outcome: "executed");
        var executor = Create(primary, fallback);

        // The first call records the handover as primary->fallback. The second call does not run
        // the primary at all, so its mode gains the suppressed marker, the primary count stays at
        // one and the fallback count reaches two.
        var first = await executor.ExecuteAsync(Candidate, CancellationToken.None);
        var second = await executor.ExecuteAsync(Candidate, CancellationToken.None);

        Assert.Equal("executed", first.Outcome);
        Assert.Equal("primary->fallback-fallback", first.ExecutionMode);
        Assert.Equal("primary-suppressed->fallback-fallback", second.ExecutionMode);
        Assert.Equal(1, primary.Executions);
        Assert.Equal(2, fallback.Executions);
    }

    [Fact]
    public async Task UnavailablePrimaryReturnsTheFallbackResultAsIs()
    {
        var primary = new FakeExecutor("primary", canExecute: false, outcome: "executed");
        var fallback = new FakeExecutor("fallback", canExecute: true, outcome: "executed");

        var result = await Create(primary, fallback).ExecuteAsync(Candidate, CancellationToken.None);

        Assert.Same(fallback.Result, result);
        Assert.Equal(0, primary.Executions);
    }

    [Fact]
    public void StatusCannotExecuteWhenNeitherRouteCan()
    {
        var executor = Create(new FakeExecutor("primary", false, "executed"), new FakeExecutor("fallback", false, "executed"));

        Assert.False(executor.GetStatus(Candidate).CanExecute);
    }

    private static FallbackOverlayCommandExecutor Create(IOverlayCommandExecutor primary, IOverlayCommandExecutor fallback) =>
        new(primary, fallback, NullLogger<FallbackOverlayCommandExecutor>.Instance);

    private sealed class FakeExecutor(string mode, bool canExecute, string outcome) : IOverlayCommandExecutor
    {
        public int Executions { get; private set; }

        /// <summary>
        /// Built once per fake, so every ExecuteAsync call returns the same instance, which is what
        /// lets the unavailable-primary test check identity with Assert.Same.
        /// </summary>
        public ControlExecutionResult Result { get; } = new(
            outcome == "executed", false, false, canExecute, outcome, $"The {mode} route reported {outcome}.", mode, null, null, []);

        public ControlExecutorStatus GetStatus(ControlCandidate candidate) =>
            new(mode, false, false, canExecute, $"The {mode} route is {(canExecute ? "ready" : "unavailable")}.", [], null);

        public Task<ControlExecutionResult> ExecuteAsync(ControlCandidate candidate, CancellationToken cancellationToken)
        {
            Executions++;
            return Task.FromResult(Result);
        }
    }
}
