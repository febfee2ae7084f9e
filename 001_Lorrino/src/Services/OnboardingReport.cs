/*
 * Bundles a project path with its map, docs result and health report.
 */
namespace Lorrino.Services;

public sealed class OnboardingReport
{
    public string ProjectPath { get; set; } = "";
    public CodebaseMap Map { get; set; } = new();
    public DocIngestResult Docs { get; set; } = new();
    public HealthReport Health { get; set; } = new();
}
