/*
 * Exercises DocsService on a temporary folder that each test instance creates and Dispose deletes.
 * LoadDocuments lists the planning and compliance documents under a project root, and LoadContent
 * reads one of them back. The second test covers missing paths: reading one gives an error text
 * and listing one gives no documents.
 */
using Lorrino.Services;

namespace Lorrino.Tests;

public sealed class DocsServiceTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory gives every test instance its own freshly named folder, so files
    /// written by one test never show up in another's listing.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lorrino-docs-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Creates any missing parent folders first, because most of the relative paths are nested one
    /// or more levels deep.
    /// </summary>
    private void Write(string relative, string text)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Fact]
    public void PlanningDocumentsAreListedAndOneOpens()
    {
        Write(".planning/phases/01-setup/01-01-PLAN.md", "# Plán\n");
        Write(".planning/STATE.md", "# Stav\n");
        Write(".planning/PROJECT.md", "# Projekt\n");
        Write(".planning/config.json", "{}");
        Write("AGENTS.md", "# Agenti\n");
        Write("compliance/SECURITY.md", "# Bezpečnost\n");
        Write("src/notes.md", "ne\n");
        var docs = new DocsService();

        var entries = docs.LoadDocuments(_root);

        // The expected sequence fixes both which files count and their order; src/notes.md is
        // absent even though it is markdown.
        Assert.Equal(new[] { ".planning/config.json", ".planning/PROJECT.md", ".planning/STATE.md", ".planning/phases/01-setup/01-01-PLAN.md", "AGENTS.md", "compliance/SECURITY.md" },
            entries.Select(e => e.Title));
        var state = entries.Single(e => e.Title == ".planning/STATE.md");
        Assert.Equal("# Stav\n", docs.LoadContent(state.Path));
    }

    [Fact]
    public void UnreadableDocumentGivesAnErrorTextAndMissingProjectNoDocuments()
    {
        var docs = new DocsService();
        Assert.StartsWith("Dokument nelze načíst", docs.LoadContent(Path.Combine(_root, "gone.md")));
        Assert.Empty(docs.LoadDocuments(Path.Combine(_root, "gone")));
    }
}
