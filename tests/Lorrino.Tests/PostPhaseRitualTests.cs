using Avalonia.Headless.XUnit;
using Lorrino.Services;
using static Lorrino.Services.PostPhaseRitualService;

namespace Lorrino.Tests;

/// <summary>The post-phase ritual in a temporary git repository, the claude stand-in of stubs/bin on PATH.</summary>
[Collection("PATH")]
public sealed class PostPhaseRitualTests : IDisposable
{
    private static readonly AgentLaunchInfo Claude = new("claude", "claude", "QuotedArg", null);
    private readonly string _temp = Directory.CreateTempSubdirectory("lorrino-ritual-").FullName;
    private readonly StandInEnvironment _path = new();

    public void Dispose()
    {
        _path.Dispose();
        Directory.Delete(_temp, recursive: true);
    }

    /// <summary>A project after phase 1 (summary, STATE.md, MemPalace enabled), optionally with a bare origin.</summary>
    private string Project(bool origin = true, bool summary = true, string config = """{ "mempalace": { "enabled": true } }""")
    {
        var root = Path.Combine(_temp, "project");
        var phase = Path.Combine(root, ".planning", "phases", "01-setup");
        Directory.CreateDirectory(phase);
        File.WriteAllText(Path.Combine(root, ".planning", "STATE.md"), "# State\n\n## Timeline\n");
        File.WriteAllText(Path.Combine(root, ".planning", "config.json"), config);
        File.WriteAllText(Path.Combine(phase, "01-01-PLAN.md"), "# Plan\n");
        if (summary) File.WriteAllText(Path.Combine(phase, "01-01-SUMMARY.md"), "# Summary\n");
        SampleProject.Git(root, "init", "-q", "-b", "main");
        if (origin)
        {
            SampleProject.Git(_temp, "init", "-q", "--bare", "origin.git");
            SampleProject.Git(root, "remote", "add", "origin", Path.Combine(_temp, "origin.git"));
        }
        return root;
    }

    private static async Task<(RitualState State, List<string> Output)> Run(string root, AgentLaunchInfo? agent = null,
        bool skipLearnings = false, bool skipMempalace = false)
    {
        var service = new PostPhaseRitualService();
        var output = new List<string>();
        service.OutputReceived += line => { lock (output) output.Add(line); };
        var state = await service.RunAsync(root, 1, "Setup", agent ?? Claude, skipLearnings, skipMempalace, TestContext.Current.CancellationToken);
        return (state, output);
    }

    [Fact]
    public async Task AllFourStepsSucceedCommitIsPushedAndTimelineWritten()
    {
        var root = Project();
        var service = new PostPhaseRitualService();
        var seen = new List<(int Index, StepStatus Status)>();
        service.StateChanged += s => { if (s.CurrentStepIndex >= 0) seen.Add((s.CurrentStepIndex, s.Results[s.CurrentStepIndex].Status)); };
        var output = new List<string>();
        service.OutputReceived += line => { lock (output) output.Add(line); };

        var state = await service.RunAsync(root, 1, "Setup", Claude, false, false, TestContext.Current.CancellationToken);

        Assert.True(state.IsComplete);
        Assert.False(state.IsBlocked, string.Join("\n", output));
        Assert.All(state.Results, r => Assert.Equal(StepStatus.Success, r.Status));
        Assert.Equal(new[] { 0, 1, 2, 3 }, seen.Where(x => x.Status == StepStatus.Running).Select(x => x.Index));
        Assert.Contains("post-phase ritual — Setup", SampleProject.Git(Path.Combine(_temp, "origin.git"), "log", "--format=%s", "main"));
        Assert.Contains(output, l => l.StartsWith("echo: /gsd-extract-learnings 1"));
        Assert.Contains(output, l => l.StartsWith("echo: /gsd-mempalace-capture .planning/phases/01-setup/01-01-SUMMARY.md"));
        Assert.Contains("Post-phase ritual — Phase 01: hotovo", File.ReadAllText(Path.Combine(root, ".planning", "STATE.md")));
    }

    [AvaloniaFact]
    public async Task ScreenShowsSuccessOnceTheRitualEndsUnblocked()
    {
        var vm = new Lorrino.ViewModels.PostPhaseRitualViewModel(new PostPhaseRitualService());
        vm.PrepareForPhase(Project(), 1, "Fáze 01", "Setup");
        vm.SetAgents([new Lorrino.ViewModels.AgentOption("claude", "Claude Code", "claude", "QuotedArg", "", true)], null);
        var shown = false;
        vm.PropertyChanged += (_, e) => shown |= e.PropertyName == nameof(vm.IsCompleteAndNotBlocked) && vm.IsCompleteAndNotBlocked;

        vm.StartRitual.Execute(null);
        await Wait.Until(() => vm.IsComplete && !vm.IsRunning);

        Assert.True(shown, vm.OutputLog);
    }

    [Fact]
    public async Task WithoutRemoteTheCommitStaysLocalAndPushIsSkippedAsOfflineBranch()
    {
        var root = Project(origin: false);

        var (state, _) = await Run(root);

        Assert.Equal(StepStatus.Skipped, state.Results[1].Status);
        Assert.Equal(OfflineBranch, state.Results[1].SkipReason);
        Assert.Contains("post-phase ritual", SampleProject.Git(root, "log", "--format=%s"));
        Assert.False(state.IsBlocked);
        Assert.Equal(StepStatus.Success, state.Results[3].Status);
    }

    [Fact]
    public async Task MissingPhaseSummaryBlocksTheRestOfTheRitual()
    {
        var root = Project(summary: false);

        var (state, _) = await Run(root);

        Assert.True(state.IsComplete);
        Assert.True(state.IsBlocked);
        Assert.Equal(StepStatus.Failed, state.Results[0].Status);
        Assert.Contains("PHASE-01-SUMMARY.md", state.Results[0].Error);
        Assert.All(state.Results.Skip(1), r => Assert.Equal(StepStatus.Pending, r.Status));
        Assert.Equal("", SampleProject.Git(root, "log", "--all", "--format=%s").Trim());
        Assert.Contains("Post-phase ritual — Phase 01: BLOCKED", File.ReadAllText(Path.Combine(root, ".planning", "STATE.md")));
    }

    [Fact]
    public async Task ExceptionsSkipAgentStepsWithTheirReason()
    {
        var disabled = await Run(Project(config: """{ "mempalace": { "enabled": false } }"""), skipLearnings: true);
        Assert.Equal((StepStatus.Skipped, UserDisallows), (disabled.State.Results[2].Status, disabled.State.Results[2].SkipReason));
        Assert.Equal((StepStatus.Skipped, MempalaceUnavailable), (disabled.State.Results[3].Status, disabled.State.Results[3].SkipReason));
        Assert.False(disabled.State.IsBlocked);
        Assert.DoesNotContain(disabled.Output, l => l.StartsWith("echo: "));
    }

    [Fact]
    public async Task FailingOrMissingAgentBlocksTheRitual()
    {
        var root = Project();
        RitualState failing;
        using (new StandInEnvironment(null, ("FAKE_EXIT", "1")))
            failing = (await Run(root)).State;
        Assert.True(failing.IsBlocked);
        Assert.Equal(StepStatus.Failed, failing.Results[2].Status);
        Assert.Equal(StepStatus.Pending, failing.Results[3].Status);

        var service = new PostPhaseRitualService();
        var none = await service.RunAsync(root, 1, "Setup", null, false, false, TestContext.Current.CancellationToken);
        Assert.True(none.IsBlocked);
        Assert.Equal("Není vybrán AI agent", none.Results[2].Error);
    }

    [Fact]
    public void ConfigDecidesTheStepsAndAProjectWithoutPlanningHasNone()
    {
        var service = new PostPhaseRitualService();
        Assert.Empty(service.LoadConfig(Path.Combine(_temp, "nothing", ".planning")).Steps);

        var root = Project(config: """
            { "post_phase_ritual": { "order_strict": false, "steps": [
                { "order": 2, "name": "Learnings", "skill": "gsd-extract-learnings", "required": false },
                { "order": 1, "name": "Verify", "skill": "verify", "skip_when": ["x"] } ] } }
            """);
        var config = service.LoadConfig(Path.Combine(root, ".planning"));
        Assert.False(config.OrderStrict);
        Assert.False(config.MempalaceEnabled);
        Assert.Equal(new[] { "Verify", "Learnings" }, config.Steps.Select(s => s.Name));
        Assert.Equal((true, "x"), (config.Steps[0].Required, config.Steps[0].SkipWhen));
        Assert.False(config.Steps[1].Required);
    }
}
