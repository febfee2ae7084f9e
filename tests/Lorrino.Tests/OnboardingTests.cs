using Avalonia.Headless.XUnit;
using Lorrino.Services;
using Lorrino.ViewModels;

namespace Lorrino.Tests;

public sealed class OnboardingTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lorrino-onboarding-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [AvaloniaFact]
    public async Task CodeFolderIsMappedPlannedDocumentedAndCheckedStepByStep()
    {
        Directory.CreateDirectory(Path.Combine(_root, "src"));
        File.WriteAllText(Path.Combine(_root, "src", "app.py"), "import redis\nprint('hi')\n");
        File.WriteAllText(Path.Combine(_root, "README.md"), "# Shop\n");
        Directory.CreateDirectory(Path.Combine(_root, ".planning"));
        File.WriteAllText(Path.Combine(_root, ".planning", "PROJECT.md"), "# Můj projekt\n");
        var vm = new OnboardingViewModel { ProjectPath = _root };
        var steps = new List<int>();
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.CurrentStep)) steps.Add(vm.CurrentStep); };

        vm.StartCommand.Execute(null);
        for (var i = 0; i < 200 && !vm.HasReport; i++) await Task.Delay(50, TestContext.Current.CancellationToken);

        Assert.True(vm.HasReport, string.Join("\n", vm.LogLines));
        Assert.Equal(new[] { 1, 2, 3, 4 }, steps);
        Assert.All(vm.Steps, s => Assert.Equal((StepState.Done, "✅", true), (s.Status, s.Icon, s.HasDetail)));
        Assert.Equal(100, vm.ProgressPercent);
        Assert.False(vm.Running);
        Assert.Contains("Python", vm.ReportLanguages);

        var planning = Path.Combine(_root, ".planning");
        Assert.Equal("# Můj projekt\n", File.ReadAllText(Path.Combine(planning, "PROJECT.md")));
        foreach (var written in new[] { "codebase/MAP.md", "ROADMAP.md", "STATE.md", "onboarding/DOCS.md", "onboarding/HEALTH.md", "onboarding/SUMMARY.md" })
            Assert.True(File.Exists(Path.Combine(planning, written)), written);
        Assert.Contains("Python", File.ReadAllText(Path.Combine(planning, "codebase", "MAP.md")));
    }

    [Fact]
    public async Task EnvFileInAGitProjectWithoutAnyGitignoreIsACriticalIssue()
    {
        Directory.CreateDirectory(Path.Combine(_root, ".git"));
        File.WriteAllText(Path.Combine(_root, ".env"), "API_KEY=abc\n");
        var service = new OnboardingService();

        var report = await service.HealthCheckAsync(_root, await service.MapCodebaseAsync(_root, TestContext.Current.CancellationToken), TestContext.Current.CancellationToken);

        Assert.Contains(report.Critical, issue => issue.Title == ".env není v .gitignore");
    }
}
