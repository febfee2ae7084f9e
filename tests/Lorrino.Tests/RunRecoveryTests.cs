/*
 * Checks the run journal that RunRecoveryService keeps in a folder: which runs ListRecoverable
 * offers after Begin, Checkpoint, Interrupt, Finish, Dismiss and a resumed Begin. Each test builds
 * its journal and project folders with NewFolder and fills in the run details with Draft. Some
 * tests open a second service on the same folder to show that state is read back from disk. The
 * optional second constructor argument decides whether a running run's owner still counts as
 * alive.
 */
using Lorrino.Services;

namespace Lorrino.Tests;

public class RunRecoveryTests
{
    private static string NewFolder()
    {
        // A GUID suffix keeps the folders of different tests and runs apart.
        var dir = Path.Combine(Path.GetTempPath(), "lorrino-recovery-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static RecoverableRun Draft(string workDir) => new()
    {
        Kind = "agent", AgentKey = "claude", Command = "claude", Arguments = "--model sonnet", Task = "Dopiš testy", WorkingDirectory = workDir
    };

    [Fact]
    public void InterruptedRunIsListedFinishedIsNotDismissedDisappears()
    {
        var journal = NewFolder();
        var project = NewFolder();
        Directory.CreateDirectory(Path.Combine(project, ".gsd"));
        var recovery = new RunRecoveryService(journal);

        var interrupted = recovery.Begin(Draft(project));
        // The state file is written after Begin, and the test expects the following Checkpoint to
        // pick up the phase and step from it.
        File.WriteAllText(Path.Combine(project, ".gsd", "STATE.md"), "## Current Phase\n2 — Build\n\n## Current Step\nExecute\n");
        recovery.Checkpoint(interrupted.Id);
        recovery.Interrupt(interrupted.Id);
        var finished = recovery.Begin(Draft(project));
        // Exit code 0 with stopped false is a clean finish, which must not be listed.
        recovery.Finish(finished.Id, 0, stopped: false);

        var listed = Assert.Single(recovery.ListRecoverable());
        Assert.Equal(interrupted.Id, listed.Id);
        Assert.Equal(LocalRunStatus.Interrupted, listed.Status);
        Assert.Equal("2 — Build", listed.Phase);
        Assert.Equal("Execute", listed.Step);

        recovery.Dismiss(interrupted.Id);
        Assert.Empty(recovery.ListRecoverable());
    }

    [Fact]
    public void RunningRunIsListedOnlyWhenItsOwnerIsGone()
    {
        var journal = NewFolder();
        var run = new RunRecoveryService(journal, (_, _) => true).Begin(Draft(NewFolder()));

        // The delegate returns true, so the running run's owner counts as alive and nothing is
        // offered.
        Assert.Empty(new RunRecoveryService(journal, (_, _) => true).ListRecoverable());
        var orphaned = Assert.Single(new RunRecoveryService(journal, (_, _) => false).ListRecoverable());
        Assert.Equal(run.Id, orphaned.Id);
    }

    [Fact]
    public void ContinuedRunLeavesTheListAndCannotBeContinuedAgain()
    {
        var recovery = new RunRecoveryService(NewFolder());
        var project = NewFolder();
        var failed = recovery.Begin(Draft(project));
        recovery.Finish(failed.Id, 1, stopped: false);
        Assert.Equal(LocalRunStatus.Failed, Assert.Single(recovery.ListRecoverable()).Status);

        // Passing the failed run's id links the new run to it and takes the old run off the list.
        // A second resume of the same id is expected to throw IOException.
        var resumed = recovery.Begin(Draft(project), failed.Id);

        Assert.Equal(failed.Id, resumed.ParentRunId);
        Assert.Empty(recovery.ListRecoverable());
        Assert.Throws<IOException>(() => recovery.Begin(Draft(project), failed.Id));
    }

    [Fact]
    public void CorruptRecordIsSkippedWithWarning()
    {
        var journal = NewFolder();
        var recovery = new RunRecoveryService(journal);
        var stopped = recovery.Begin(Draft(NewFolder()));
        // Exit 137 with stopped set stays recoverable, unlike the clean finish in the first test.
        recovery.Finish(stopped.Id, 137, stopped: true);
        // An unreadable journal file must not hide the valid record; it only sets Warning.
        File.WriteAllText(Path.Combine(journal, Guid.NewGuid().ToString("N") + ".json"), "{ nedokončený");

        Assert.Equal(stopped.Id, Assert.Single(recovery.ListRecoverable()).Id);
        Assert.NotEqual("", recovery.Warning);
    }
}
