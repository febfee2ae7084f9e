using Lorrino.Services;

namespace Lorrino.Tests;

public class ProjectRunnerTests
{
    private static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lorrino-runner-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static async Task<bool> Raised(ProjectRunnerService runner, Action change)
    {
        var raised = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        runner.StateChanged += () => raised.TrySetResult();
        change();
        return await Task.WhenAny(raised.Task, Task.Delay(5000)) == raised.Task;
    }

    [Fact]
    public async Task ChangeToGsdStateReachesTheOwner()
    {
        var root = NewFolder();
        Directory.CreateDirectory(Path.Combine(root, ".gsd"));
        File.WriteAllText(Path.Combine(root, ".gsd", "STATE.md"), "## Current Step\nPlan\n");
        using var runner = new ProjectRunnerService();
        runner.Watch(root);

        Assert.True(await Raised(runner, () => File.WriteAllText(Path.Combine(root, ".gsd", "STATE.md"), "## Current Step\nExecute\n")));
    }

    [Fact]
    public async Task StateFolderCreatedAfterStartIsWatchedAndStopEndsReports()
    {
        var root = NewFolder();
        using var runner = new ProjectRunnerService();
        runner.Watch(root);

        Assert.True(await Raised(runner, () =>
        {
            Directory.CreateDirectory(Path.Combine(root, ".planning"));
            Thread.Sleep(100);
            File.WriteAllText(Path.Combine(root, ".planning", "STATE.md"), "## Current Step\nDiscuss\n");
        }));

        runner.StopWatching();
        var late = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        runner.StateChanged += () => late.TrySetResult();
        File.WriteAllText(Path.Combine(root, ".planning", "STATE.md"), "## Current Step\nPlan\n");
        Assert.NotSame(late.Task, await Task.WhenAny(late.Task, Task.Delay(700)));
    }
}
