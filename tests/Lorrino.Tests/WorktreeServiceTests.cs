/*
 * Exercises WorktreeService on a fresh git repository: adding a worktree on a new branch, listing
 * it through WorktreeViewModel, refusing to remove it while dirty unless forced, and passing on
 * git's error for a branch that cannot be added. The constructor builds a repo on main with one
 * commit for each test, and Dispose deletes the whole temp folder.
 */
using Lorrino.Services.Work;
using Lorrino.ViewModels;

namespace Lorrino.Tests;

public class WorktreeServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lorrino-wt-").FullName;
    private readonly string _repo;

    public WorktreeServiceTests()
    {
        _repo = Path.Combine(_dir, "app");
        Directory.CreateDirectory(_repo);
        Git(_repo, "init", "-q", "-b", "main");
        File.WriteAllText(Path.Combine(_repo, "a.txt"), "a");
        Git(_repo, "add", "-A");
        Git(_repo, "commit", "-q", "-m", "první commit");
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static void Git(string dir, params string[] args) => SampleProject.Git(dir, args);

    [Fact]
    public async Task AddListAndRemoveWorktreeDirtyOneNeedsForce()
    {
        var service = new WorktreeService();
        var slug = WorktreeService.Slugify("Fáze 2 — UI");
        var path = Path.Combine(_dir, slug);

        var added = await service.AddAsync(_repo, $"gsd/{slug}", path, "main");
        Assert.True(added.Success, added.Error);

        var list = (await service.ListAsync(_repo)).Select(w => new WorktreeViewModel(w)).ToList();
        // Two entries: the repository's own worktree plus the new one.
        Assert.Equal(2, list.Count);
        var card = list.Single(w => w.Name == "faze-2-ui");
        Assert.Equal("gsd/faze-2-ui", card.Branch);
        // Head shows eight characters; the last-commit text starts with its first seven and
        // contains the commit subject.
        Assert.Equal(8, card.Head.Length);
        Assert.StartsWith(card.Head[..7], card.LastCommit);
        Assert.Contains("první commit", card.LastCommit);

        // Editing a tracked file makes the worktree dirty, which the last-commit text then
        // reports.
        File.WriteAllText(Path.Combine(path, "a.txt"), "změna");
        Assert.Contains("necommitnuté", new WorktreeViewModel((await service.ListAsync(_repo)).Single(w => w.Branch == "gsd/faze-2-ui")).LastCommit);

        var refused = await service.RemoveAsync(_repo, path);
        Assert.False(refused.Success);
        Assert.NotEmpty(refused.Error);
        Assert.True(Directory.Exists(path));

        var forced = await service.RemoveAsync(_repo, path, force: true);
        Assert.True(forced.Success, forced.Error);
        Assert.False(Directory.Exists(path));
        Assert.Single(await service.ListAsync(_repo));
    }

    [Fact]
    public async Task AddingExistingBranchFailsWithGitsError()
    {
        // Branch main is already checked out in the repository itself, so git refuses another
        // worktree on it.
        var result = await new WorktreeService().AddAsync(_repo, "main", Path.Combine(_dir, "second"), null);
        Assert.False(result.Success);
        Assert.Contains("main", result.Error);
    }
}
