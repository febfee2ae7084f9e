/*
 * Holds what the docs ingest found: an optional README path with its text, and lists of docs, ADR,
 * planning and spec file paths.
 */
namespace Lorrino.Services;

/// <summary>Existing documentation found by the onboarding docs ingest (step 3).</summary>
public sealed class DocIngestResult
{
    public string? ReadmePath { get; set; }
    public string ReadmeContent { get; set; } = "";
    public List<string> DocsFiles { get; set; } = new();
    public List<string> AdrFiles { get; set; } = new();
    public List<string> ExistingPlanningFiles { get; set; } = new();
    public List<string> SpecFiles { get; set; } = new();

    /// <summary>
    /// ReadmeContent is not consulted, so a found README counts even when its text is empty.
    /// </summary>
    public bool HasAny => ReadmePath != null || DocsFiles.Count > 0 || AdrFiles.Count > 0
                          || ExistingPlanningFiles.Count > 0 || SpecFiles.Count > 0;
}
