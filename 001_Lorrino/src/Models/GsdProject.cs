namespace Lorrino.Models;

public sealed class GsdProject
{
    public string Name { get; set; } = "";
    public string RootPath { get; set; } = "";
    public string PlanningPath => Path.Combine(RootPath, ".planning");
    public bool HasPlanning => Directory.Exists(PlanningPath);
    public bool IsNonGsdProject => Directory.Exists(RootPath) && !HasPlanning;
    public bool HasGit => Directory.Exists(Path.Combine(RootPath, ".git")) || File.Exists(Path.Combine(RootPath, ".git"));
    public string? ProjectMd { get; set; }
    public string? RequirementsMd { get; set; }
    public string? RoadmapMd { get; set; }
    public string? StateMd { get; set; }
    public string? ConfigJson { get; set; }
    public DateTimeOffset? LastModified { get; set; }
    public List<Phase> Phases { get; } = new();

    public string StatusSummary => Phases.Count == 0
        ? "bez ROADMAP"
        : $"{Phases.Count(p => p.Status == PhaseStatus.Done)}/{Phases.Count} fází hotovo";
}

public sealed class Phase
{
    public int Number { get; set; }
    public string NumberLabel { get; set; } = "";
    public string Name { get; set; } = "";
    public List<Plan> Plans { get; } = new();
    public PhaseStatus Status { get; set; }
}

public sealed class Plan
{
    public string Name { get; set; } = "";
    public bool Done { get; set; }
}

/// <summary>The reader writes Planned/Active/Complete, every other file reads Pending/InProgress/Done.</summary>
public enum PhaseStatus { Pending, InProgress, Done, Planned = Pending, Active = InProgress, Complete = Done }

public enum RunnerMode { Auto, Discuss, Execute, Iterate, Guided, Orchestrated, Autonomous }

public sealed class McpServer
{
    public string Name { get; set; } = "";
    public string Transport { get; set; } = "stdio";
    public string Scope { get; set; } = "";
    public string Command { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public bool IsEnabled { get; set; } = true;
}
