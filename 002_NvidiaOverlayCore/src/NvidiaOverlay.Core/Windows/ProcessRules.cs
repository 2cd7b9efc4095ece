/*
 * Decides whether the Instant Replay guard should act, based on a rule mode, a list of
 * process-name rules and a snapshot of running process names. Capture reduces each running
 * process's name with the same NormalizeRule that turns rule text into a bare lower-case name.
 * Evaluate matches the rules against that snapshot and picks a verdict by mode.
 */
using System.Diagnostics;

internal static class ProcessRuleModes
{
    public const string Always = "always";
    public const string AllowList = "allow-list";
    public const string BlockList = "block-list";

    public static string Normalize(string? mode)
    {
        var normalized = mode?.Trim().ToLowerInvariant();
        // Case and surrounding spaces are ignored, and null, blank or unknown modes fall back to
        // always, e.g. " Block-List" gives block-list and "deny" gives always.
        return normalized is AllowList or BlockList ? normalized : Always;
    }
}

internal sealed record ProcessInventorySnapshot(DateTimeOffset CapturedAt, string[] ProcessNames);

internal sealed record ProcessRuleVerdict(bool AllowEnforcement, string Reason, string[] MatchedProcesses);

internal static class ProcessRuleEvaluator
{
    public static string NormalizeRule(string rule)
    {
        // Quotes are removed and backslashes become slashes before only the last path segment is
        // kept, so "C:\Games\Foo.EXE" in quotes becomes Foo.EXE here and foo after the lines
        // below.
        var name = Path.GetFileName(rule.Trim().Replace("\"", string.Empty).Replace("'", string.Empty).Replace('\\', '/')).Trim();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^4];
        }

        return name.ToLowerInvariant();
    }

    public static ProcessRuleVerdict Evaluate(string mode, IReadOnlyCollection<string> rules, ProcessInventorySnapshot processes)
    {
        // Each rule is compared as written, ignoring case only, so a rule still carrying a path or
        // an .exe suffix matches nothing, and a duplicate rule appears twice in matched.
        var matched = rules.Where(rule => processes.ProcessNames.Contains(rule, StringComparer.OrdinalIgnoreCase)).ToArray();
        // Arm order matters: the empty allow-list case must come before the no-match case, or an
        // empty list would pause the guard; any other mode always allows enforcement.
        return ProcessRuleModes.Normalize(mode) switch
        {
            ProcessRuleModes.AllowList when rules.Count == 0 => new(true, "The allow-list is empty, so Instant Replay is guarded always.", matched),
            ProcessRuleModes.AllowList when matched.Length == 0 => new(false, "No process from the allow-list is running, so the guard is paused.", matched),
            ProcessRuleModes.AllowList => new(true, $"A process from the allow-list is running: {string.Join(", ", matched)}.", matched),
            ProcessRuleModes.BlockList when matched.Length > 0 => new(false, $"A process from the block-list is running, so the guard is paused: {string.Join(", ", matched)}.", matched),
            ProcessRuleModes.BlockList => new(true, "No process from the block-list is running.", matched),
            _ => new(true, "Instant Replay is guarded always.", matched)
        };
    }
}

internal sealed class WindowsProcessInventory : IProcessInventory
{
    public ProcessInventorySnapshot Capture()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // The case-insensitive set keeps one entry for several processes with the same
                // name, and each Process object is disposed once its name is read.
                names.Add(ProcessRuleEvaluator.NormalizeRule(process.ProcessName));
            }
        }

        return new ProcessInventorySnapshot(DateTimeOffset.Now, names.ToArray());
    }
}
