/*
 * Runs TestsService against throwaway folders: detecting a test command from project files,
 * running a real test script whose output streams on two threads, and listing CI runs for a git
 * repository's origin remote. Each instance gets its own temp folder, which Dispose deletes
 * recursively.
 */
using Lorrino.Services;

namespace Lorrino.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another, so this environment-changing class
/// never overlaps with others in it.
/// </summary>
[Collection("PATH")]
public sealed class TestsServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lorrino-tests-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task TestCommandIsDetectedAndRunWithPassedAndFailedCounts()
    {
        File.WriteAllText(Path.Combine(_root, "package.json"), """{ "name": "demo", "scripts": { "test": "node check.js" } }""");
        // Both streams at once: their lines arrive on two threads.
        File.WriteAllText(Path.Combine(_root, "check.js"), """
            for (let i = 0; i < 20000; i++) { process.stdout.write(`out ${i}\n`); process.stderr.write(`err ${i}\n`); }
            console.log('Passed: 3'); console.log('Failed: 1'); process.exitCode = 1;
            """);
        var tests = new TestsService();
        var streamed = new List<string>();

        Assert.Equal("npm test", tests.DetectTestCommand(_root));
        // The callback is called from both stream threads, so each add is locked; List is not
        // thread-safe and could lose lines.
        var result = await tests.RunTestsAsync(_root, line => { lock (streamed) streamed.Add(line); });

        // Total is 3 + 1 = 4 from the printed Passed and Failed lines, and with exit code 1 the
        // run must report no success.
        Assert.Equal((3, 1, 4, false), (result.Passed, result.Failed, result.Total, result.Success));
        Assert.Contains("Passed: 3", streamed);
        // 20000 stdout plus 20000 stderr lines make 40000, so Output must keep every line from
        // both streams.
        Assert.Equal(40000, result.Output.Split('\n').Count(l => l.StartsWith("out ") || l.StartsWith("err ")));
        Assert.EndsWith("s", result.Duration);
    }

    [Fact]
    public void WithoutAKnownProjectFileNoTestCommandIsFound()
    {
        File.WriteAllText(Path.Combine(_root, "package.json"), """{ "name": "demo" }""");
        // A package.json without a test script gives an empty command; adding go.mod then yields
        // the Go command.
        Assert.Equal("", new TestsService().DetectTestCommand(_root));
        File.WriteAllText(Path.Combine(_root, "go.mod"), "module demo\n");
        Assert.Equal("go test ./...", new TestsService().DetectTestCommand(_root));
    }

    [Fact]
    public async Task CiListShowsTheRunsGhReports()
    {
        var store = Path.Combine(_root, "gh");
        Directory.CreateDirectory(Path.Combine(store, "o", "r"));
        File.WriteAllText(Path.Combine(store, "o", "r", "runs.json"), """
            [{"name":"CI","status":"completed","conclusion":"failure","headBranch":"main","headSha":"0123456789abcdef0123456789abcdef01234567","url":"https://github.com/o/r/actions/runs/1","createdAt":"2026-01-02T03:04:05Z"},
             {"name":"Deploy","status":"in_progress","conclusion":null,"headBranch":"dev","headSha":"89abcdef","url":"https://github.com/o/r/actions/runs/2","createdAt":"2026-01-03T00:00:00Z"}]
            """);
        var repo = Directory.CreateDirectory(Path.Combine(_root, "repo")).FullName;
        var tests = new TestsService();
        using var env = new StandInEnvironment(null, ("GH_STANDIN_DIR", store));

        // Before git init there is no origin remote, so no runs come back.
        Assert.Empty(await tests.GetCiRunsAsync(repo));
        SampleProject.Git(repo, "init", "-q");
        SampleProject.Git(repo, "remote", "add", "origin", "https://github.com/o/r.git");
        var runs = await tests.GetCiRunsAsync(repo);

        // Runs keep file order, with each commit hash cut to its first seven characters.
        Assert.Equal(new[] { ("CI", "failure", "main", "0123456"), ("Deploy", "in_progress", "dev", "89abcde") },
            runs.Select(r => (r.Name, r.Status, r.Branch, r.Sha)));
        Assert.Equal("https://github.com/o/r/actions/runs/1", runs[0].Url);
        Assert.Equal("2026-01-02T03:04:05Z", runs[0].AgoText);
    }
}
