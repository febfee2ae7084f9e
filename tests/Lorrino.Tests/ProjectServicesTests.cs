using Lorrino.Models;
using Lorrino.Services;

namespace Lorrino.Tests;

/// <summary>Opening, detecting, remembering, editing, resuming and converting projects (the .planning files).</summary>
public class ProjectServicesTests
{
    [Fact]
    public void OpeningAProjectReadsPhasesPlansAndState()
    {
        using var sample = new SampleProject();

        var project = new PlanningReaderService().Load(sample.Root);
        var state = StateParser.Parse(Path.Combine(project.PlanningPath, "STATE.md"))!;

        Assert.Equal(["1", "2", "2.1", "3"], project.Phases.Select(p => p.NumberLabel));
        Assert.Equal([1, 2, 2, 3], project.Phases.Select(p => p.Number));
        Assert.Equal([PhaseStatus.Done, PhaseStatus.InProgress, PhaseStatus.Pending, PhaseStatus.Pending],
            project.Phases.Select(p => p.Status));
        Assert.Equal(["02-01 Login API", "02-02 Login UI"], project.Phases[1].Plans.Select(p => p.Name));
        Assert.Equal(3, project.Phases.SelectMany(p => p.Plans).Count(p => p.Done));
        Assert.Equal("1/4 fází hotovo", project.StatusSummary);
        Assert.False(project.HasGit);

        Assert.Equal("Phase 2: Auth", state.CurrentPhase);
        Assert.Equal("Plan: 02-02 · In progress — executing", state.CurrentStep);
        Assert.Equal((60, "Execute"), (state.ProgressPercent, state.ProgressStep));
        Assert.Equal(["Completed 02-01 Login API", "Phase 2 started", "Plan 02-01 done"], state.Timeline.Select(e => e.Text));
        Assert.Equal(new DateTime(2026, 7, 20, 20, 37, 0), state.Timeline[1].Timestamp);
    }

    [Fact]
    public void DroppedFolderIsDetectedAsEmptyCodeOrResumableProject()
    {
        using var sample = new SampleProject();
        var reader = new PlanningReaderService();
        var empty = Directory.CreateDirectory(Path.Combine(sample.Temp, "empty")).FullName;
        var code = Directory.CreateDirectory(Path.Combine(sample.Temp, "code")).FullName;
        File.WriteAllText(Path.Combine(code, "main.py"), "print(1)\n");
        File.WriteAllText(Path.Combine(code, "ROADMAP.md"), "# old roadmap\n");

        var emptyKind = ProjectStateDetector.Detect(empty, reader.Load(empty), envReady: true);
        var codeProject = reader.Load(code);
        var codeKind = ProjectStateDetector.Detect(code, codeProject, envReady: true);
        var gsd = ProjectStateDetector.Detect(sample.Root, reader.Load(sample.Root), envReady: true);

        Assert.Equal((ProjectStateDetector.Kind.Empty, "wizard"), (emptyKind.State, emptyKind.PrimaryActionKind));
        Assert.Equal((ProjectStateDetector.Kind.ExistingCode, "onboarding"), (codeKind.State, codeKind.PrimaryActionKind));
        Assert.True(codeProject.IsNonGsdProject);
        Assert.Equal(["ROADMAP.md"], new ConversionService().DetectExistingFiles(code));
        Assert.Equal((ProjectStateDetector.Kind.Resumable, "GSD projekt · fáze 2/4", "▶ Auth", "resume"),
            (gsd.State, gsd.Headline, gsd.SubText, gsd.PrimaryActionKind));
        Assert.Equal(ProjectStateDetector.Kind.EnvNotReady, ProjectStateDetector.Detect(sample.Root, null, envReady: false).State);
        Assert.Equal(ProjectStateDetector.Kind.Invalid, ProjectStateDetector.Detect(Path.Combine(sample.Temp, "gone"), null, true).State);
    }

    [Fact]
    public void RecentProjectsAreRememberedReopenedAndRemoved()
    {
        using var sample = new SampleProject();
        var other = Directory.CreateDirectory(Path.Combine(sample.Temp, "other")).FullName;
        var recent = new RecentProjectsService();

        var list = recent.AddOrUpdate(recent.Load(), "sample", sample.Root + "/", "1/4 fází hotovo");
        list = recent.UpdateLastAgent(list, sample.Root, "claude");
        list = recent.AddOrUpdate(list, "other", other, "bez ROADMAP");
        recent.AddOrUpdate(list, "sample", sample.Root, "2/4 fází hotovo");

        var reopened = new RecentProjectsService().Load();
        Assert.Equal(sample.Root, reopened[0].Path);
        Assert.Equal(("2/4 fází hotovo", "claude"), (reopened[0].StatusSummary, reopened[0].LastAgent));
        Assert.Equal(other, reopened[1].Path);
        Assert.Single(reopened, e => RecentProjectsService.SamePath(e.Path, sample.Root));

        recent.Remove(reopened, sample.Root + "/");
        Assert.DoesNotContain(new RecentProjectsService().Load(), e => RecentProjectsService.SamePath(e.Path, sample.Root));
        recent.Remove(recent.Load(), other);
    }

    [Fact]
    public void NewStepReplacesAStepThatSpansTwoLines()
    {
        using var sample = new SampleProject();
        var state = Path.Combine(sample.Planning, "GUIDED.md");
        File.WriteAllText(state, "# State\n\n## Current Step\nReady for\nexecution\n\n## Timeline\n- 2026-07-20 20:37 — start\n");

        Assert.True(new StateWriterService().SetCurrentStep(state, "Verify"));

        var read = StateParser.Parse(state)!;
        Assert.Equal(("Verify", "start"), (read.CurrentStep, read.Timeline.Single().Text));
    }

    [Fact]
    public void TickedPlanInRoadmapReadsBackDone()
    {
        using var sample = new SampleProject();
        var roadmap = Path.Combine(sample.Planning, "ROADMAP.md");
        var writer = new RoadmapWriterService();

        Assert.True(writer.TogglePlan(roadmap, "Auth", "02-02 Login UI"));
        var phases = new PlanningReaderService().Load(sample.Root).Phases;

        Assert.Equal(PhaseStatus.Done, phases[1].Status);
        Assert.Equal(PhaseStatus.Pending, phases[2].Status);
        var before = File.ReadAllText(roadmap);
        Assert.False(writer.TogglePlan(roadmap, "Auth", "02-02 Login"));
        Assert.Equal(before, File.ReadAllText(roadmap));
        Assert.True(writer.TogglePlan(roadmap, "Auth", "02-02 Login UI"));
        Assert.Contains("- [ ] 02-02 Login UI", File.ReadAllText(roadmap));
    }

    [Fact]
    public void ResumePromptIsSlashCommandWithFreshCheckpointElseBuiltFromPlanning()
    {
        using var sample = new SampleProject();
        var continueHere = Path.Combine(sample.Planning, "continue-here.md");
        var resume = new ResumeService();

        var context = resume.DetectContext(sample.Root)!;
        Assert.Equal(("Phase 2: Auth", "Execute", 60, true),
            (context.CurrentPhase, context.CurrentStep, context.ProgressPercent, context.IsInterrupted));

        File.SetLastWriteTimeUtc(continueHere, DateTime.UtcNow.AddHours(-1));
        Assert.Equal("/gsd-resume-work", resume.BuildResumePrompt(sample.Root));

        File.SetLastWriteTimeUtc(continueHere, DateTime.UtcNow.AddDays(-10));
        var prompt = resume.BuildResumePrompt(sample.Root);
        Assert.Contains("- Current step: Execute", prompt);
        Assert.Contains("Vize: demo projekt pro Lorrino.", prompt);
        Assert.Contains("## Phase 2: Auth", prompt);
        Assert.Contains("- [ ] 02-02 Login UI", prompt);
        Assert.DoesNotContain("Auth hardening", prompt);
        Assert.Contains("Paused in 02-02 Login UI", prompt);

        File.Delete(continueHere);
        Assert.DoesNotContain("continue-here.md", resume.BuildResumePrompt(sample.Root));
    }

    [Fact]
    public async Task ConvertingBacksUpRootPlanningFilesAndInitGitMakesFirstCommit()
    {
        using var sample = new SampleProject();
        SampleProject.EnsureGitIdentity();
        var code = Directory.CreateDirectory(Path.Combine(sample.Temp, "code")).FullName;
        File.WriteAllText(Path.Combine(code, "main.py"), "print(1)\n");
        File.WriteAllText(Path.Combine(code, "PROJECT.md"), "# Old project\n");
        File.WriteAllText(Path.Combine(code, "ROADMAP.md"), "# Old roadmap\n");
        var conversion = new ConversionService();
        var output = new List<string>();
        conversion.OutputReceived += line => { lock (output) output.Add(line); };

        var first = conversion.BackupExistingFiles(code);
        var second = conversion.BackupExistingFiles(code);

        Assert.Equal([Path.Combine(code, "PROJECT.md.bak"), Path.Combine(code, "ROADMAP.md.bak")], first);
        Assert.All(second, bak => Assert.Matches(@"\.md\.bak\.\d{8}-\d{6}$", bak));
        Assert.Equal("# Old roadmap\n", File.ReadAllText(Path.Combine(code, "ROADMAP.md.bak")));

        Assert.True(await conversion.InitGitAsync(code));
        Assert.True(new PlanningReaderService().Load(code).HasGit);
        Assert.Equal("Initial commit (pre-GSD conversion)", SampleProject.Git(code, "log", "--format=%s").Trim());
        Assert.Contains("main.py", SampleProject.Git(code, "ls-files"));
        Assert.Contains("[git] Počáteční commit vytvořen.", output);
    }
}
