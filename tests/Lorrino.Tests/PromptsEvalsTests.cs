/*
 * Exercises three view models against files written into a temporary folder: the prompt library
 * reading and saving Markdown under .planning/prompts, the evals screen reading JSON reports under
 * .planning/evals, and the agents overview checking which agent programs resolve on PATH. The
 * class joins the PATH collection so that the PATH change made by StandInEnvironment cannot
 * overlap other tests. Dispose deletes the temporary root after each test.
 */
using Lorrino.ViewModels;

namespace Lorrino.Tests;

[Collection("PATH")]
public class PromptsEvalsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts from its own empty root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lorrino-pe-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void PromptLibraryListsOpensAndSavesNewPrompt()
    {
        var dir = Path.Combine(_root, ".planning", "prompts");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "review-code.md"), "# Review\nřádek 2\n3\n4\n5\n6\n7");
        var vm = new PromptsViewModel();

        // LoadPrompts is given the project root, not the prompts folder.
        vm.LoadPrompts(_root);
        var row = Assert.Single(vm.Prompts);
        Assert.Equal(("review-code", "review", "v1"), (row.Name, row.Category, row.Version));

        vm.SelectPromptCommand.Execute(row);
        Assert.StartsWith("# Review", vm.EditorText);
        Assert.Equal(5, vm.Metadata.Count);

        vm.NewPromptCommand.Execute(null);
        // The title has spaces and non-ASCII letters. Saving is expected to replace the spaces
        // with hyphens and keep the letters, write the .md file, add a second row and show the
        // cleaned name in the editor.
        vm.EditorTitle = "Můj nový prompt";
        vm.SavePromptCommand.Execute(null);
        Assert.True(File.Exists(Path.Combine(dir, "Můj-nový-prompt.md")));
        Assert.Equal(2, vm.Prompts.Count);
        Assert.Equal("Můj-nový-prompt", vm.EditorTitle);
    }

    [Fact]
    public void EvalsReadSuitesBarsAndDatasetsAndSkipBrokenFiles()
    {
        var dir = Path.Combine(_root, ".planning", "evals");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "a.json"), """
            {"name":"core","pass":40,"fail":5,"time":"1m 20s",
             "suites":[{"name":"safety","pass":5,"fail":0}],
             "bars":[{"height":120,"color":"#89b4fa"},{"height":0}],
             "datasets":[{"name":"golden","count":"1.2k","updated":"včera"}]}
            """);
        // Invalid JSON must be skipped rather than fail the whole load, so every value asserted
        // below comes from a.json alone.
        File.WriteAllText(Path.Combine(dir, "b.json"), "{ broken");
        var vm = new EvalsViewModel();

        vm.LoadEvals(_root);

        Assert.Equal(["core", "safety"], vm.Suites.Select(s => s.Name));
        // Only one bar is expected; the other entry in a.json has height 0.
        Assert.Single(vm.Bars);
        Assert.Equal(("golden", "1.2k"), (vm.Datasets[0].Name, vm.Datasets[0].Count));
        // The core report's 40 passes plus the safety suite's 5 make 45 passes, against 5
        // failures: 45 / 50 = 90.0 %.
        Assert.Equal("90.0 %", vm.Accuracy);
        Assert.Equal("45 ✓ / 5 ✗", vm.AccuracyDelta);

        // A report with bars and datasets but no suite is shown without accuracy.
        File.WriteAllText(Path.Combine(dir, "a.json"), """{"bars":[{"height":80}],"datasets":[{"name":"golden","count":"3"}]}""");
        vm.LoadEvals(_root);
        Assert.Equal((0, 1, 1, "—"), (vm.Suites.Count, vm.Bars.Count, vm.Datasets.Count, vm.Accuracy));
    }

    [Fact]
    public void AgentsOverviewMarksInstalledAgentCliAsAvailable()
    {
        // This puts stubs/bin first on PATH, so claude and pi resolve there. Other agents count
        // only if the machine's own PATH has them, which is why the expected note is built from
        // the counted rows instead of a fixed number.
        using var env = new StandInEnvironment();
        var vm = new AgentsViewModel();

        Assert.Equal("Dostupný", vm.Agents.Single(a => a.Role == "claude").StatusText);
        Assert.Equal("Dostupný", vm.Agents.Single(a => a.Role == "pi").StatusText);
        var available = vm.Agents.Count(a => a.StatusText == "Dostupný");
        Assert.Equal($"{available} z {vm.Agents.Count} agentů je na PATH.", vm.FlowNote);
        Assert.Equal(vm.Agents.Count, vm.Nodes.Count);
    }
}
