namespace Lorrino.Services;

/// <summary>One problem found by the onboarding health check, with its proposed solution.</summary>
public sealed class HealthIssue
{
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Solution { get; set; } = "";
}
