/*
 * Builds an ordered list of title and path entries for a project's documents, and reads one file's
 * text. Planning files come first, then AGENTS.md, then compliance markdown. The compliance files
 * come from the project's own compliance folder or, when that folder has no markdown, from the
 * folder ComplianceDocs.Resolve returns.
 */
namespace Lorrino.Services;

/// <summary>
/// Lists a project's documentation (the .planning documents, AGENTS.md, the compliance documents) and reads one.
/// </summary>
public sealed class DocsService
{
    /// <summary>A document: its title (path relative to the project) and full path.</summary>
    public sealed record DocEntry(string Title, string Path);

    public IReadOnlyList<DocEntry> LoadDocuments(string projectRoot)
    {
        var docs = new List<DocEntry>();
        if (!Directory.Exists(projectRoot)) return docs;

        var planning = Path.Combine(projectRoot, ".planning");
        // Sorting is by separator count in the relative path, then by name ignoring case:
        // .planning/ROADMAP.md (one separator) precedes .planning/phases/x/PLAN.md (three).
        if (Directory.Exists(planning))
        {
            // Top-level documents (PROJECT, ROADMAP, STATE, …) come before those in phase folders.
            var files = Directory.EnumerateFiles(planning, "*.md", SearchOption.AllDirectories)
                .Append(Path.Combine(planning, "config.json"))
                .Where(File.Exists)
                .Select(f => (File: f, Rel: Path.GetRelativePath(projectRoot, f)))
                .OrderBy(f => f.Rel.Count(c => c == Path.DirectorySeparatorChar))
                .ThenBy(f => f.Rel, StringComparer.OrdinalIgnoreCase);
            foreach (var (file, rel) in files)
                docs.Add(new DocEntry(rel, file));
        }

        var agents = Path.Combine(projectRoot, "AGENTS.md");
        if (File.Exists(agents)) docs.Add(new DocEntry("AGENTS.md", agents));

        var compliance = Path.Combine(projectRoot, "compliance");
        // The fallback also applies to a folder holding no top-level markdown; a null from Resolve
        // becomes empty and skips the block below.
        if (!Directory.Exists(compliance) || !Directory.EnumerateFiles(compliance, "*.md").Any())
            compliance = ComplianceDocs.Resolve() ?? "";
        if (compliance.Length > 0)
            foreach (var file in Directory.EnumerateFiles(compliance, "*.md").Order(StringComparer.OrdinalIgnoreCase))
                docs.Add(new DocEntry("compliance/" + Path.GetFileName(file), file));

        return docs;
    }

    public string LoadContent(string path)
    {
        try { return File.ReadAllText(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // IO and permission failures come back as message text in place of the content; other
            // exception types still propagate.
            return "Dokument nelze načíst: " + ex.Message;
        }
    }
}
