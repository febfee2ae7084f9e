/*
 * Calls LaunchDiagnosticsService.CheckAsync with LaunchRequest values that vary the command, the
 * folder, the fifth flag and whether GSD is needed. It then inspects CanStart, the severity, code,
 * remedy and action of each check, and the reported git branch and worktree. Each test builds its
 * own temporary folders, and ClaudeStandIn points to an executable under the repository's
 * stubs/bin folder so the command check can pass.
 */
using Lorrino.Services;
using Lorrino.Services.Platform;

namespace Lorrino.Tests;

public class LaunchDiagnosticsTests
{
    private static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lorrino-launch-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string ClaudeStandIn() => Path.Combine(SampleProject.RepoRoot, "stubs", "bin", "claude");

    private static Task<LaunchDiagnosticsResult> Check(LaunchRequest request) =>
        new LaunchDiagnosticsService().CheckAsync(request, TestContext.Current.CancellationToken);

    [Fact]
    public async Task EachMissingConditionGivesAnErrorWithRemedy()
    {
        // Each request differs from a good one in a single argument: an unknown command, a folder
        // that does not exist, or false as the fifth argument.
        var missingCommand = await Check(new LaunchRequest("lorrino-no-such-agent", "", NewFolder(), "claude", true, false, false));
        var missingFolder = await Check(new LaunchRequest(ClaudeStandIn(), "", Path.Combine(NewFolder(), "chybí"), "claude", true, false, false));
        var signedOut = await Check(new LaunchRequest(ClaudeStandIn(), "", NewFolder(), "claude", false, false, false));

        // Every case must produce exactly one error with the expected code, a non-empty remedy and
        // the action to offer; the missing folder has no action, so an empty one is expected.
        foreach (var (result, code, action) in new[] { (missingCommand, "command", "tools"), (missingFolder, "folder", ""), (signedOut, "account", "account") })
        {
            Assert.False(result.CanStart);
            var error = Assert.Single(result.Checks, c => c.Severity == DiagnosticSeverity.Error);
            Assert.Equal(code, error.Code);
            Assert.NotEqual("", error.Remedy);
            Assert.Equal(action, error.Action);
        }
    }

    [Fact]
    public async Task GoodRequestInGitRepositoryCanStartWithBranchAndWorktree()
    {
        var repo = NewFolder();
        // Initialising with -b fixes the branch name, so the result can be checked to report it
        // and the folder's full path as the worktree.
        Assert.Equal(0, ProcessLauncher.Run("git", "init -b lorrino-test", repo, 10_000).ExitCode);

        var result = await Check(new LaunchRequest(ClaudeStandIn(), "", repo, "claude", true, false, false));

        Assert.True(result.CanStart);
        Assert.Equal("lorrino-test", result.Branch);
        Assert.Equal(Path.GetFullPath(repo), result.Worktree);
        Assert.All(result.Checks, c => Assert.Equal(DiagnosticSeverity.Passed, c.Severity));
    }

    [Fact]
    public async Task GsdAndProjectStateAreCheckedOnlyWhenTheRunNeedsThem()
    {
        var folder = NewFolder();
        // A folder without git may still start, with git reported only as a warning.
        var plain = await Check(new LaunchRequest(ClaudeStandIn(), "", folder, "claude", true, false, false));
        Assert.True(plain.CanStart);
        Assert.Equal(DiagnosticSeverity.Warning, Assert.Single(plain.Checks, c => c.Code == "git").Severity);

        // A /gsd- prompt and true in the last two arguments make GSD and the project state
        // required; without them exactly the gsd and state checks fail, in that order.
        var needs = await Check(new LaunchRequest(ClaudeStandIn(), "/gsd-plan-phase", folder, "claude", true, true, true));
        Assert.False(needs.CanStart);
        Assert.Equal(new[] { "gsd", "state" }, needs.Checks.Where(c => c.Severity == DiagnosticSeverity.Error).Select(c => c.Code));

        // A VERSION file under .claude/gsd-core plus a .planning folder are enough for both checks
        // to pass on the same folder.
        Directory.CreateDirectory(Path.Combine(folder, ".claude", "gsd-core"));
        File.WriteAllText(Path.Combine(folder, ".claude", "gsd-core", "VERSION"), "1.14.0\n");
        Directory.CreateDirectory(Path.Combine(folder, ".planning"));
        Assert.True((await Check(new LaunchRequest(ClaudeStandIn(), "/gsd-plan-phase", folder, "claude", true, true, true))).CanStart);
    }
}
