/*
 * Maps a runtime number and scope to the directory where that runtime keeps its GSD files, then
 * reads the installed version from gsd-core/VERSION inside it. ConfigDirectory derives a slug from
 * the runtime's CLI flag and tries, in order, a project-local folder, an environment override,
 * per-slug fallbacks and finally a dot folder in the home directory. Read builds on
 * ConfigDirectory and, for runtime 18, aggregates runtimes 1 to 17. Home and environment lookup
 * can be passed in, so paths can be resolved without the real profile or process environment.
 */
using System;
using System.IO;
using System.Linq;
using Lorrino.Services.Platform;

namespace Lorrino.Services;

/// <summary>Resolves runtime-specific GSD installation directories.</summary>
internal static class GsdInstallation
{
    /// <summary>
    /// Project scope always returns an absolute path under projectPath. Global scope checks the
    /// slug's override variable before any fallback, and a blank variable counts as unset.
    /// </summary>
    internal static string ConfigDirectory(string projectPath, bool global, int runtime, string? home = null, Func<string, string?>? env = null)
    {
        home ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        env ??= Environment.GetEnvironmentVariable;
        // The slug is the runtime flag without its first two characters and drives every switch
        // below.
        var slug = GsdCliService.RuntimeFlag(runtime)[2..];
        // Runtime 19 bypasses the slug rules: globally it uses WINDSURF_CONFIG_DIR or
        // home/.codeium/windsurf, and locally projectPath/.devin.
        if (runtime == 19) return global ? env("WINDSURF_CONFIG_DIR") is { } path && !string.IsNullOrWhiteSpace(path) ? ExpandHome(path, home) : Path.Combine(home, ".codeium", "windsurf") : Path.GetFullPath(Path.Combine(projectPath, ".devin"));
        var localDirectory = slug switch { "antigravity" => ".agents", "kimi" => ".kimi-code", "copilot" => ".github", _ => $".{slug}" };
        if (!global) return Path.GetFullPath(Path.Combine(projectPath, localDirectory));
        var variable = slug switch { "claude" => "CLAUDE_CONFIG_DIR", "codex" => "CODEX_HOME", "hermes" => "HERMES_HOME", "pi" => "PI_CODING_AGENT_DIR", _ => slug.ToUpperInvariant() + "_CONFIG_DIR" };
        var value = env(variable);
        if (string.IsNullOrWhiteSpace(value) && slug == "copilot") value = env("COPILOT_HOME");
        if (!string.IsNullOrWhiteSpace(value)) return ExpandHome(value, home);
        if (slug == "antigravity")
        {
            var directories = new[] { "antigravity", "antigravity-ide", "antigravity-cli" }.Select(name => Path.Combine(home, ".gemini", name)).ToArray();
            // Prefer an existing GSD installation, then an existing directory.
            return directories.FirstOrDefault(path => File.Exists(Path.Combine(path, "gsd-core", "VERSION"))) ??
                   directories.FirstOrDefault(Directory.Exists) ??
                   directories[0];
        }
        if (slug is "kilo" or "opencode")
        {
            // These variables name a config file, so the directory returned is that file's parent.
            // Without one, the slug folder sits under XDG_CONFIG_HOME, or under home/.config when
            // that variable is unset or empty.
            var variableName = slug.ToUpperInvariant() + "_CONFIG";
            var value2 = env(variableName);
            return !string.IsNullOrWhiteSpace(value2) ? Path.GetDirectoryName(ExpandHome(value2, home))!
                : Path.Combine(ExpandHome(env("XDG_CONFIG_HOME") is { Length: > 0 } xdgHome ? xdgHome : Path.Combine(home, ".config"), home), slug);
        }
        if (slug == "kimi")
        {
            // Only a null XDG_CONFIG_HOME falls back to home/.config here. The agents folder under
            // it is chosen only when it already has a skills subfolder.
            var xdg = Path.Combine(env("XDG_CONFIG_HOME") ?? Path.Combine(home, ".config"), "agents");
            return Directory.Exists(Path.Combine(xdg, "skills")) ? xdg : Path.Combine(home, ".agents");
        }
        // Example: slug pi with no PI_CODING_AGENT_DIR gives home/.pi/agent, and slug gemini with
        // no GEMINI_CONFIG_DIR gives home/.gemini.
        var global2 = slug switch { "antigravity" => ".gemini/antigravity", "pi" => ".pi/agent", "windsurf" => ".codeium/windsurf", _ => $".{slug}" };
        return Path.Combine(home, global2);
    }

    /// <summary>
    /// Expands a bare ~, or a ~/ or ~\ prefix, against home, so ~/cfg becomes home/cfg. Any other
    /// relative path is made absolute against the current directory.
    /// </summary>
    static string ExpandHome(string path, string home) => Path.GetFullPath(path == "~" ? home : path.StartsWith("~/") || path.StartsWith("~\\") ? Path.Combine(home, path[2..]) : path);

    internal static CliInstallerService.CliStatus Read(string projectPath, bool global, int runtime, string latest = "", string? home = null, Func<string, string?>? env = null)
    {
        if (runtime == 18)
        {
            // Runtime 18 checks runtimes 1 to 17 and counts as installed only when every one of
            // them is. Its version field joins the distinct installed versions, and its third
            // field reads like 5/17 runtimes.
            var statuses = Enumerable.Range(1, 17).Select(runtime => Read(projectPath, global, runtime, latest, home, env)).ToArray();
            var installed = statuses.All(status => status.Installed);
            var versions = string.Join(", ", statuses.Where(status => status.Installed).Select(status => status.Version).Distinct());
            return new(installed, versions, $"{statuses.Count(status => status.Installed)}/{statuses.Length} runtimes", latest);
        }
        // Path and file-access errors are reported as not installed, with an empty version and
        // path, instead of being thrown.
        try
        {
            // Installed means the VERSION file exists and has non-blank text after trimming. The
            // third field carries the checked path.
            var path = Path.Combine(ConfigDirectory(projectPath, global, runtime, home, env), "gsd-core", "VERSION");
            var version = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            return new(!string.IsNullOrWhiteSpace(version), version, path, latest);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return new(false, "", "", latest); }
    }
}
