/*
 * Drives the agent, plans, home and wizard screens through their real Avalonia views in a headless
 * window. All of them are bound to one MainViewModel tab that has a fresh copy of the sample
 * project open. The constructor turns off environment, account and project restoring and points
 * audit and recovery storage into the project's temporary folder. StandInEnvironment puts
 * stubs/bin on PATH for the agent runs, which is why the class shares the PATH collection. Show
 * binds a view to the tab and drains the UI queue. Dispose shuts the tab down before restoring
 * PATH and deleting the folder.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Iciclecreek.Terminal;
using Lorrino.Models;
using Lorrino.Services;
using Lorrino.ViewModels;
using Lorrino.Views;

namespace Lorrino.Tests;

/// <summary>The agent and project screens, driven through their views on a tab that has the sample project open.</summary>
[Collection("PATH")]
public sealed class ScreenViewsATests : IDisposable
{
    private readonly SampleProject _project = new();
    /// <summary>
    /// Field initializers run before the constructor body, so PATH already includes stubs/bin when
    /// the tab is created.
    /// </summary>
    private readonly StandInEnvironment _path = new();
    private readonly Window _window = new() { Width = 1400, Height = 1800 };
    private readonly MainViewModel _tab;

    public ScreenViewsATests()
    {
        _tab = new MainViewModel(new MainViewModelOptions
        {
            InitializeEnvironment = false, RestoreAccount = false, RestoreProject = false,
            AuditDirectory = Path.Combine(_project.Temp, "audit"),
            Recovery = new RunRecoveryService(Path.Combine(_project.Temp, "recovery")),
            // A signed-in free account, as a second tab gets it (CreateWorkspace).
            InitialLicense = new LicenseInfo("jana@firma.cz", "Jana", "", "user", "free", "active", null, "token"),
        });
        // The agent runs in this folder, as the terminal output checked in the first test shows.
        _tab.SelectedProjectPath = _project.Root;
    }

    public void Dispose()
    {
        // Teardown runs in the reverse of the creation order: tab, window, PATH, then the project
        // folder.
        _tab.Shutdown();
        _window.Close();
        _path.Dispose();
        _project.Dispose();
    }

    private T Show<T>(T view) where T : Control
    {
        view.DataContext = _tab;
        _window.Content = view;
        _window.Show();
        // RunJobs processes the queued layout and binding work, so the visual tree can be searched
        // straight after.
        Dispatcher.UIThread.RunJobs();
        return view;
    }

    /// <summary>
    /// Agent processes start asynchronously, so waits poll for up to 15 seconds.
    /// </summary>
    private static Task Until(Func<bool> condition) => Wait.Until(condition, 15000);

    [AvaloniaFact]
    public async Task AgentScreenRunsTheAgentInItsTerminalAndStopsIt()
    {
        var view = Show(new AgentView());
        // Choosing the preset in the combo box is expected to fill in the agent command.
        view.FindControl<ComboBox>("AgentPresetSelector")!.SelectedItem = "Claude Code";
        Assert.Equal("claude", _tab.AgentCommand);

        _tab.AgentStart.Execute(null);
        var terminal = view.GetVisualDescendants().OfType<TerminalControl>().Single();
        // The terminal shows its screen as a single SelectableTextBlock, whose text is read afresh
        // on each poll.
        string Shown() => terminal.GetVisualDescendants().OfType<SelectableTextBlock>().Single().Text ?? "";
        // The output line includes the working directory, which must be the open project's root.
        await Until(() => Shown().Contains("claude (stand-in) cwd: " + _project.Root));
        Assert.True(_tab.AgentIsRunning);
        Assert.Equal("Běží", _tab.AgentRunStateText);

        _tab.AgentStop.Execute(null);
        await Until(() => !_tab.AgentIsRunning);
        // After a stop, the status is expected to begin with this text followed by the exit code.
        Assert.StartsWith("stopped (exit", _tab.AgentStatus);
    }

    [AvaloniaFact]
    public async Task AgentScreenShowsTheSessionStatCardsAndAClaudeRunSetsThemToZero()
    {
        var view = Show(new AgentView());
        // Each stat card is a Border with class stat; its TextBlocks are joined into one string,
        // label then value.
        string[] Cards() => [.. view.GetVisualDescendants().OfType<Border>().Where(b => b.Classes.Contains("stat"))
            .Select(b => string.Join(" ", b.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text)))];
        // Before any run the cards show a dash; a started Claude run then sets all three to 0.
        Assert.Equal(["Zprávy —", "Tokeny —", "Nástroje —"], Cards());

        view.FindControl<ComboBox>("AgentPresetSelector")!.SelectedItem = "Claude Code";
        _tab.AgentStart.Execute(null);
        await Until(() => _tab.AgentIsRunning);
        Assert.Equal(["Zprávy 0", "Tokeny 0", "Nástroje 0"], Cards());

        _tab.AgentStop.Execute(null);
        await Until(() => !_tab.AgentIsRunning);
    }

    [AvaloniaFact]
    public async Task PlansScreenListsThePhasesAndTickingAPlanWritesTheRoadmap()
    {
        // The plans screen is selected on the tab before its view is built and shown.
        _tab.GoPlans.Execute(null);
        var view = Show(new PlansView());
        var boxes = view.GetVisualDescendants().OfType<CheckBox>().ToList();
        // These plans come from the sample project's roadmap in order, including the decimal phase
        // 2.1.
        Assert.Equal(["01-01 Project skeleton", "01-02 CI pipeline", "02-01 Login API", "02-02 Login UI", "02.1-01 Rate limiting"],
            boxes.Select(b => b.Content as string));
        Assert.Equal([true, true, true, false, false], boxes.Select(b => b.IsChecked == true));
        Assert.Contains("Fáze 2.1", view.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));

        // The fourth box, plan 02-02, starts unticked.
        var box = boxes[3];
        // Picks a point 8 pixels in from the left edge at half height and converts it to window
        // coordinates, so the simulated mouse lands on the box itself.
        var centre = box.TranslatePoint(new Point(8, box.Bounds.Height / 2), _window)!.Value;
        _window.MouseDown(centre, MouseButton.Left);
        _window.MouseUp(centre, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();

        // The click must reach the file: the roadmap line is rewritten as ticked, and the total
        // becomes 4 of 5 plans, 80%.
        Assert.Contains("- [x] 02-02 Login UI", await File.ReadAllTextAsync(Path.Combine(_project.Planning, "ROADMAP.md")));
        Assert.True(box.IsChecked);
        Assert.Equal("Celkem: 4/5 plánů hotových (80%)", _tab.PlansOverallProgress);
    }

    /// <summary>
    /// Returns the one visible button with the given label; Single fails if none or several are
    /// visible.
    /// </summary>
    private static Button Shown(Control view, string content) =>
        view.GetVisualDescendants().OfType<Button>().Single(b => b.IsEffectivelyVisible && Equals(b.Content, content));

    [AvaloniaFact]
    public void HomeShowsTheDetectedFolderWithItsActionAndOffersGitInitAndConversion()
    {
        var code = Directory.CreateDirectory(Path.Combine(_project.Temp, "kod")).FullName;
        File.WriteAllText(Path.Combine(code, "main.py"), "print('ahoj')\n");
        var view = Show(new HomeView());

        // The folder holds code but no GSD files.
        _tab.RunSmartDetection(code);
        Dispatcher.UIThread.RunJobs();

        var texts = view.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains("kod", texts);
        Assert.Contains("Existující kód bez GSD", texts);
        // The buttons are compared by command instance, which checks their wiring and not just
        // their labels.
        Assert.Same(_tab.InitGit, Shown(view, "Inicializovat git").Command);
        Assert.Same(_tab.ConvertToGsd, Shown(view, "Převést na GSD").Command);
        Shown(view, "Onboardovat projekt").Command!.Execute(null);
        Assert.Equal(MainViewModel.ViewKind.Onboarding, _tab.CurrentView);
    }

    [AvaloniaFact]
    public void DismissingARecoveredRunRemovesItForGood()
    {
        // This is the same folder the tab's recovery service uses, so the tab sees a run written
        // here after RefreshRecovery.
        var journal = Path.Combine(_project.Temp, "recovery");
        var recovery = new RunRecoveryService(journal);
        var run = recovery.Begin(new RecoverableRun { Kind = "agent", AgentKey = "claude", Command = "claude", Task = "Dopiš testy", WorkingDirectory = _project.Root });
        recovery.Interrupt(run.Id);
        _tab.RefreshRecovery.Execute(null);
        var view = Show(new HomeView());

        var dismiss = Shown(view, "Zahodit");
        // The command is invoked with the button's own parameter, as a click would pass it.
        dismiss.Command!.Execute(dismiss.CommandParameter);

        Assert.Empty(_tab.RecoverableRuns);
        // A new service reading the same journal shows that the dismissal was written to disk.
        Assert.Empty(new RunRecoveryService(journal).ListRecoverable());
    }

    [AvaloniaFact]
    public void WizardStepTwoStartsTheAgentWhereStepOneInstalled()
    {
        var target = Directory.CreateDirectory(Path.Combine(_project.Temp, "novy")).FullName;
        _tab.Config.TargetPath = target;
        _tab.Config.ProjectName = "Aplikace";

        // The project must open at the target folder itself, without creating a subfolder named
        // after the project.
        _tab.LaunchClaudeNewProject.Execute(null);

        Assert.Equal(target, _tab.CurrentProject?.RootPath);
        Assert.False(Directory.Exists(Path.Combine(target, "Aplikace")));
    }
}
