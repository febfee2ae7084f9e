/*
 * Shows the tests, worktrees, MCP and prompt screens in a headless window over one MainViewModel
 * whose audit and recovery data live in a temporary folder. It checks that each screen reads and
 * writes the selected project's files. Each test builds its own project folder under that root,
 * selects it on the view model, navigates, and then shows the view. Buttons are pressed through
 * their automation peer rather than with the mouse, and the texts of all TextBlocks are searched
 * to see what a screen displays. Dispose closes the window, shuts the view model down and deletes
 * the folder.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lorrino.Models;
using Lorrino.Services;
using Lorrino.ViewModels;
using Lorrino.Views;

namespace Lorrino.Tests;

/// <summary>The workflow and tools screens, each shown in a window over one workspace tab.</summary>
public sealed class ScreenViewsBTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lorrino-screens-b-").FullName;
    private readonly MainViewModel _vm;
    /// <summary>
    /// The window stays null until Show runs, so Dispose closes it only when a test has shown a
    /// view.
    /// </summary>
    private Window? _window;

    public ScreenViewsBTests()
    {
        _vm = new MainViewModel(new MainViewModelOptions
        {
            InitializeEnvironment = false, RestoreAccount = false, RestoreProject = false,
            AuditDirectory = Path.Combine(_dir, "audit"),
            Recovery = new RunRecoveryService(Path.Combine(_dir, "recovery")),
        });
    }

    public void Dispose()
    {
        _window?.Close();
        _vm.Shutdown();
        Directory.Delete(_dir, true);
    }

    private T Show<T>(T view, object? context = null) where T : Control
    {
        // Each call builds a new window. The context defaults to the main view model; the prompt
        // screen passes its own.
        _window = new Window { Content = view, DataContext = context ?? _vm, Width = 1400, Height = 900 };
        _window.Show();
        Dispatcher.UIThread.RunJobs();
        return view;
    }

    /// <summary>Clicks as a screen reader does (the theme's brushes, which make a button hit-testable, are not loaded here).</summary>
    private static void Click(Button button) =>
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();


    /// <summary>
    /// Yields every TextBlock's text in the view, visible or not, with nulls kept.
    /// </summary>
    private static IEnumerable<string?> Texts(Visual view) => view.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text);

    [AvaloniaFact]
    public async Task TestsScreenRunsTheProjectsTestsAndShowsTheCounts()
    {
        var project = Directory.CreateDirectory(Path.Combine(_dir, "app")).FullName;
        // The script prints five passes and two failures and then exits with 1, so the shown
        // counts must come from the output.
        File.WriteAllText(Path.Combine(project, "package.json"), """{ "name": "app", "scripts": { "test": "node check.js" } }""");
        File.WriteAllText(Path.Combine(project, "check.js"), "console.log('Passed: 5'); console.log('Failed: 2'); process.exit(1);");
        _vm.SelectedProjectPath = project;
        _vm.GoTests.Execute(null);
        var view = Show(new TestsView());
        // npm test is expected to be detected from the test script in package.json.
        Assert.Contains("Testovací příkaz: npm test", Texts(view));

        Click(view.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "▶ Spustit testy"));
        // This is checked right after the click, so the run must already count as in progress
        // before the wait.
        Assert.True(_vm.TestsRunning);
        await Wait.Until(() => !_vm.TestsRunning);

        Assert.Equal(("5", "2"), (view.FindControl<TextBlock>("PassedText")!.Text, view.FindControl<TextBlock>("FailedText")!.Text));
        Assert.Contains(Texts(view), t => t?.Contains("Passed: 5") == true);
        // The duration text ends in s and must match the value the view model holds.
        Assert.Contains(Texts(view), t => t?.EndsWith('s') == true && t == _vm.TestsDuration);
    }

    [AvaloniaFact]
    public async Task WorktreesScreenListsTheWorktreesOfTheOpenedRepository()
    {
        var repo = Directory.CreateDirectory(Path.Combine(_dir, "repo")).FullName;
        // The repository gets one commit and a second worktree on branch gsd/phase-2, so two
        // worktrees in all.
        SampleProject.Git(repo, "init", "-q");
        File.WriteAllText(Path.Combine(repo, "README.md"), "# repo\n");
        SampleProject.Git(repo, "add", "-A");
        SampleProject.Git(repo, "commit", "-q", "-m", "první commit");
        SampleProject.Git(repo, "worktree", "add", "-q", "-b", "gsd/phase-2", Path.Combine(_dir, "phase-2"));
        _vm.SelectedProjectPath = repo;
        var view = Show(new WorktreesView());
        // Selecting the project alone lists no worktrees. They appear only after GoWorktrees, and
        // the test waits for them.
        Assert.Contains("Žádné worktrees", Texts(view));

        _vm.GoWorktrees.Execute(null);
        await Wait.Until(() => _vm.Worktrees.Count == 2);

        var texts = Texts(view).ToList();
        Assert.Contains("2 worktrees", texts);
        Assert.Contains("phase-2", texts);
        Assert.Contains("gsd/phase-2", texts);
        Assert.Contains(texts, t => t?.Contains("první commit") == true);
        // The empty-state text stays in the tree but must be hidden once worktrees are listed.
        Assert.False(view.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == "Žádné worktrees").IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public void McpToggleSwitchesAServerOffAndReportsABrokenConfig()
    {
        var project = Directory.CreateDirectory(Path.Combine(_dir, "mcp")).FullName;
        var config = Path.Combine(project, ".mcp.json");
        File.WriteAllText(config, """{ "mcpServers": { "docs": { "command": "node", "args": ["docs-server.js"] } } }""");
        _vm.SelectedProjectPath = project;
        _vm.GoMcp.Execute(null);
        var view = Show(new McpView());
        // Finds the Grid for the docs server that holds the toggle button, looked up afresh on
        // each call.
        Grid Row() => view.GetVisualDescendants().OfType<Grid>()
            .Single(g => g.DataContext is McpServer { Name: "docs" } && g.Children.OfType<Button>().Any());
        // The row contains both the ON and OFF texts; only their visibility shows the state.
        bool Shows(string state) => Row().GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == state).IsEffectivelyVisible;
        Assert.True(Shows("ON"));

        Click(Row().Children.OfType<Button>().Single());
        Dispatcher.UIThread.RunJobs();

        // Turning the server off must write disabled: true into its entry in .mcp.json.
        Assert.Equal(true, (bool?)JsonNode.Parse(File.ReadAllText(config))!["mcpServers"]!["docs"]!["disabled"]);
        Assert.False(_vm.McpServers.Single(s => s.Name == "docs").IsEnabled);
        Assert.True(Shows("OFF"));
        Assert.False(Shows("ON"));

        // Valid JSON that repeats a server name is as unreadable as a broken file.
        File.WriteAllText(config, """{ "mcpServers": { "docs": { "command": "npx" }, "docs": { "command": "uvx" } } }""");
        // The file now repeats a key, so the toggle must leave it unchanged and report this in
        // StatusMessage. Reloading then lists no docs server.
        Click(Row().Children.OfType<Button>().Single());
        Dispatcher.UIThread.RunJobs();
        Assert.StartsWith("MCP nebylo změněno: ", _vm.StatusMessage);
        _vm.GoMcp.Execute(null);
        Assert.DoesNotContain(_vm.McpServers, s => s.Name == "docs");
    }

    [AvaloniaFact]
    public void PromptLibraryOpensTheChosenPromptInTheEditor()
    {
        var project = Directory.CreateDirectory(Path.Combine(_dir, "prompts")).FullName;
        var prompts = Directory.CreateDirectory(Path.Combine(project, ".planning", "prompts")).FullName;
        File.WriteAllText(Path.Combine(prompts, "review-code.md"), "# Review\n\nZkontroluj změny.\n");
        File.WriteAllText(Path.Combine(prompts, "plan-phase.md"), "# Plan\n");
        _vm.SelectedProjectPath = project;
        _vm.GoPrompty.Execute(null);
        // The prompt view binds to the prompts view model, not to the main one.
        var view = Show(new PromptyView(), _vm.PromptsVm);

        // Each list entry is a button whose parameter is its PromptRow.
        Click(view.GetVisualDescendants().OfType<Button>().Single(b => b.CommandParameter is PromptRow { Name: "review-code" }));
        Dispatcher.UIThread.RunJobs();

        var editors = view.GetVisualDescendants().OfType<TextBox>().Select(t => t.Text).ToList();
        // The two text boxes are the title and the body, in that order.
        Assert.Equal(["review-code", "# Review\n\nZkontroluj změny.\n"], editors);
        Assert.Contains("Zkontroluj změny.", Texts(view));
    }
}
