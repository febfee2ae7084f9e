/*
 * Prepares a project folder for Hermes Agent by writing a context file at the root and a GSD
 * workflow skill under .hermes/skills. Both texts carry the same marker line. Ensure uses that
 * marker to tell files it wrote earlier, which are left alone, from foreign files at the same
 * path, which make setup fail.
 */
namespace Lorrino.Services;

internal static class HermesGsdIntegration
{
    private const string Marker = "<!-- Lorrino: Hermes + GSD Core -->";

    internal static string ContextPath(string root) => Path.Combine(root, ".hermes.md");
    internal static string SkillPath(string root) => Path.Combine(root, ".hermes", "skills", "gsd-core-workflow", "SKILL.md");

    /// <summary>Configure Hermes project context and GSD skill. Idempotent.</summary>
    internal static HermesSetupResult ConfigureProject(string root)
    {
        // Checked first so that a mistyped root fails here, instead of CreateDirectory in Ensure
        // quietly building the whole tree under it.
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException("Projektový adresář neexistuje.");

        // The context file is handled before the skill. If a foreign file blocks the skill path,
        // .hermes.md may already be written, and a rerun reports it as not created.
        var contextCreated = Ensure(ContextPath(root), BuildContext());
        var skillCreated = Ensure(SkillPath(root), BuildSkill());
        return new HermesSetupResult(contextCreated, skillCreated);
    }

    /// <summary>
    /// Returns true when the file was written, false when an Lorrino-marked file is already there,
    /// and throws when an unmarked file occupies the path.
    /// </summary>
    private static bool Ensure(string path, string content)
    {
        if (File.Exists(path))
        {
            // Ownership is recognised by the marker text alone, so an existing Lorrino file is
            // left as is even if its content differs from what would be built now.
            if (File.ReadAllText(path).Contains(Marker, StringComparison.Ordinal)) return false;
            throw new InvalidOperationException("Soubor již existuje a nebyl vytvořen Lorrino: " + path);
        }

        // Needed for the skill, whose nested folders usually do not exist yet. CreateDirectory
        // does nothing when they do.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // AtomicFile.WriteAllText reports failure by returning false, so a failed write is raised
        // as an IOException rather than passed back as a bool.
        if (!AtomicFile.WriteAllText(path, content)) throw new IOException("Soubor se nepodařilo zapsat: " + path);
        return true;
    }

    /// <summary>
    /// The marker is written both first and last. Either copy is enough for Ensure to recognise the
    /// file later.
    /// </summary>
    private static string BuildContext() => string.Join(Environment.NewLine,
        Marker,
        "# Lorrino project context for Hermes Agent",
        "",
        "This project uses GSD Core. The canonical workflow state is in `.planning/`.",
        "For non-trivial work follow Discuss -> Plan -> Execute -> Verify -> Ship.",
        "Before editing, read `.planning/PROJECT.md`, `.planning/STATE.md`, `.planning/ROADMAP.md`, and the active phase artifacts.",
        "Use existing GSD skills from `.agents/skills/` or `.hermes/skills/` when applicable.",
        "Do not create a parallel plan format. Never claim checks that were not run.",
        "Ask before destructive operations, publishing, production changes, or ambiguous requirements.",
        Marker,
        "");

    /// <summary>
    /// The marker follows the front matter block instead of leading the file, so the file still
    /// starts with its --- line.
    /// </summary>
    private static string BuildSkill() => string.Join(Environment.NewLine,
        "---",
        "name: gsd-core-workflow",
        "description: Use the project's GSD Core planning and verification workflow",
        "---",
        "",
        Marker,
        "# GSD Core workflow",
        "",
        "1. Read `.planning/PROJECT.md`, `.planning/STATE.md`, and `.planning/ROADMAP.md`.",
        "2. Inspect the active phase plan and relevant code before editing.",
        "3. Use the matching project GSD skill from `.agents/skills/` when available.",
        "4. Make the smallest complete change.",
        "5. Run relevant tests and report the exact commands and results.",
        "6. Update `.planning/STATE.md` or phase artifacts when the workflow requires it.",
        "",
        "`.planning/` and existing GSD skills are authoritative. This Hermes skill is only an adapter.",
        "");
}
