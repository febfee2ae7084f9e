using System.Reflection;

namespace Lorrino.Services;

/// <summary>
/// Locates the compliance/security docs bundled with the app.
///
/// A folder of Markdown files next to the application (or further up the
/// directory tree) is used when present; otherwise the docs embedded as
/// resources under `compliance/` are extracted into a per-version temp folder.
/// </summary>
public static class ComplianceDocs
{
    private const string ResourcePrefix = "compliance/";

    /// <summary>
    /// Returns the first on-disk folder holding at least one .md file, else the embedded copy; null
    /// when neither yields any Markdown.
    /// </summary>
    public static string? Resolve()
    {
        foreach (var c in DiskCandidates())
        {
            var full = Path.GetFullPath(c);
            if (Directory.Exists(full) && Directory.EnumerateFiles(full, "*.md").Any())
                return full;
        }
        return ExtractEmbedded();
    }

    private static IEnumerable<string> DiskCandidates()
    {
        string baseDir = AppContext.BaseDirectory;
        yield return Path.Combine(baseDir, "compliance");
        // Walks four levels up from the output folder, which reaches a folder beside the project
        // when running from a build output directory.
        yield return Path.Combine(baseDir, "..", "..", "..", "..", "compliance");
        yield return Path.Combine(baseDir, "..", "..", "..", "compliance");
    }

    private static string? ExtractEmbedded()
    {
        var asm = Assembly.GetExecutingAssembly();
        var names = asm.GetManifestResourceNames()
                       .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal))
                       .ToArray();
        if (names.Length == 0)
            return null;

        // A missing assembly version falls back to "0", so such builds share one cache folder.
        string version = asm.GetName().Version?.ToString() ?? "0";
        string dir = Path.Combine(Path.GetTempPath(), "Lorrino-compliance-" + version);
        try
        {
            Directory.CreateDirectory(dir);
            foreach (string name in names)
            {
                string rel = name[ResourcePrefix.Length..];
                string dest = Path.Combine(dir, rel);
                // A non-empty file from an earlier run of the same version is reused; an empty one
                // is rewritten.
                if (File.Exists(dest) && new FileInfo(dest).Length > 0)
                    continue;   // same-version cache; resources are immutable per build

                using Stream? s = asm.GetManifestResourceStream(name);
                if (s is null)
                    continue;

                using var fs = File.Create(dest);
                s.CopyTo(fs);
            }
            return Directory.EnumerateFiles(dir, "*.md").Any() ? dir : null;
        }
        catch
        {
            // Any IO failure during extraction means no docs rather than a crash.
            return null;
        }
    }
}
