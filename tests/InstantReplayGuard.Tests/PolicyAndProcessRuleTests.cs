/*
 * Tests the policy store's file handling and the process rule helpers on their own, with no worker
 * running. Each test gets its own temp folder, which Dispose removes, so the store tests never
 * share a policy file. One store writes or changes the file and a new store on the same path reads
 * it back, which shows what persists. The evaluator cases cover each mode: always, allow-list and
 * block-list, with and without a matching running process.
 */
namespace InstantReplayGuard.Tests;

public sealed class PolicyAndProcessRuleTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per test instance keeps parallel tests from sharing a policy file.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "irg-policy-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The "policy" subfolder does not exist at first, so the store must create the folder as well
    /// as the file.
    /// </summary>
    private string PolicyPath => Path.Combine(_dir, "policy", "always-on-policy.json");

    public void Dispose()
    {
        // Tests that never touch the store leave no folder, so the delete is guarded.
        if (Directory.Exists(_dir))
        {
            Directory.Delete(_dir, recursive: true);
        }
    }

    [Fact]
    public void NewPathWritesDefaults()
    {
        // Just building the store and reading its state is enough to write the default file.
        var state = new AlwaysOnPolicyStore(PolicyPath).GetState();

        Assert.True(File.Exists(PolicyPath));
        Assert.True(state.Enabled);
        Assert.Equal(2, state.PollIntervalSeconds);
        Assert.Equal("always", state.ProcessMode);
    }

    [Fact]
    public void ChangesPersistForANewStoreOnTheSameFile()
    {
        var store = new AlwaysOnPolicyStore(PolicyPath);
        store.SetEnabled(false);
        store.SetProcessRules("block-list", ["game"]);
        // The store is asked for 7 and the returned state shows 5, so the stored interval is not
        // always the value requested.
        Assert.Equal(5, store.SetPollIntervalSeconds(7).PollIntervalSeconds);

        var reloaded = new AlwaysOnPolicyStore(PolicyPath).GetState();

        Assert.False(reloaded.Enabled);
        Assert.Equal("block-list", reloaded.ProcessMode);
        Assert.Equal(["game"], reloaded.ProcessRules);
        Assert.Equal(5, reloaded.PollIntervalSeconds);
    }

    [Fact]
    public void CorruptFileGivesDefaultsAndIsLeftAsIs()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PolicyPath)!);
        // A file that fails to parse must not be replaced by defaults on disk.
        File.WriteAllText(PolicyPath, "{ not json");

        var state = new AlwaysOnPolicyStore(PolicyPath).GetState();

        Assert.True(state.Enabled);
        Assert.Equal("always", state.ProcessMode);
        Assert.Equal(2, state.PollIntervalSeconds);
        Assert.Equal("{ not json", File.ReadAllText(PolicyPath));
    }

    [Fact]
    public void SetProcessRulesNormalizesModeAndRules()
    {
        var store = new AlwaysOnPolicyStore(PolicyPath);

        // The unknown mode "sometimes" falls back to "always". Blank entries are dropped. The
        // quoted path and "GAME" both become "game" and count once. The result is sorted, giving
        // alpha, game, zed.
        var state = store.SetProcessRules("sometimes", [" \"C:\\Games\\Game.EXE\" ", "", "   ", "GAME", "zed.exe", "Alpha"]);

        Assert.Equal("always", state.ProcessMode);
        Assert.Equal(["alpha", "game", "zed"], state.ProcessRules);
    }

    [Theory]
    [InlineData(" \"C:\\Games\\Game.EXE\" ", "game")]
    [InlineData("'/opt/obs/OBS64.exe'", "obs64")]
    [InlineData("Discord", "discord")]
    [InlineData("   ", "")]
    public void NormalizeRuleKeepsTheLowerCaseNameWithoutExe(string rule, string expected)
    {
        // Trimming, stripping quotes and folders, dropping ".exe" and lowercasing turn "
        // \"C:\\Games\\Game.EXE\" " into "game". An all-blank rule becomes "".
        Assert.Equal(expected, ProcessRuleEvaluator.NormalizeRule(rule));
    }

    [Theory]
    [InlineData("always", "game", "explorer", true, "")]
    [InlineData("allow-list", "", "explorer", true, "")]
    [InlineData("allow-list", "game,obs", "explorer,GAME", true, "game")]
    [InlineData("allow-list", "game", "explorer", false, "")]
    [InlineData("block-list", "game,obs", "explorer,GAME", false, "game")]
    [InlineData("block-list", "game", "explorer", true, "")]
    public void EvaluateAppliesTheModeToRunningProcesses(string mode, string rules, string running, bool allowed, string matches)
    {
        // Running "explorer,GAME" against rules "game,obs" matches once, and the match is reported
        // lowercase as "game". In allow-list mode that allows enforcement and in block-list mode
        // it denies it. An allow-list with no rules allows.
        var snapshot = new ProcessInventorySnapshot(DateTimeOffset.Now, Split(running));

        var verdict = ProcessRuleEvaluator.Evaluate(mode, Split(rules), snapshot);

        Assert.Equal(allowed, verdict.AllowEnforcement);
        Assert.Equal(Split(matches), verdict.MatchedProcesses);
    }

    /// <summary>
    /// RemoveEmptyEntries turns "" into an empty array, so an empty rule list or match list can be
    /// written as "".
    /// </summary>
    private static string[] Split(string csv) => csv.Split(',', StringSplitOptions.RemoveEmptyEntries);
}
