namespace Lorrino.ViewModels;

/// <summary>Members the agent and project screens bind that no other piece defines.</summary>
public partial class MainViewModel
{
    /// <summary>The .planning documents the Browser view offers (the names SelectedDocMarkdown knows).</summary>
    public IReadOnlyList<string> PlanningDocNames { get; } = ["PROJECT.md", "REQUIREMENTS.md", "ROADMAP.md", "STATE.md", "config.json"];

    private string _resumeSelectedModelProfile = "Balanced";
    public string ResumeSelectedModelProfile { get => _resumeSelectedModelProfile; set => Set(ref _resumeSelectedModelProfile, value); }
}
