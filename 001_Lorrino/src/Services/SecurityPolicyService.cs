/*
 * Decides two things from switchable flags: whether a shell command matches destructive patterns
 * and needs confirmation, and whether an agent may start in a given folder. The launch check
 * normalises paths to full form without a trailing separator. It refuses filesystem roots and
 * well-known system or home folders, and it refuses folders outside the project root when one is
 * given. Path comparisons ignore case on Windows and macOS and are exact elsewhere.
 */
using System.Text.RegularExpressions;

namespace Lorrino.Services;

/// <summary>
/// The security rules the settings switch on: the agent sandbox (agents start only inside the open
/// project), confirmation of destructive commands and the lifetime of sign-in tokens.
/// </summary>
public sealed class SecurityPolicyService
{
    public static readonly TimeSpan TokenLifetime = TimeSpan.FromDays(30);

    public bool SandboxEnabled { get; set; } = true;
    public bool DestructiveConfirmEnabled { get; set; } = true;
    public bool TokenExpiryEnabled { get; set; } = true;

    /// <summary>
    /// Matching ignores case except in the branch alternative, where (?-i:-D) keeps -D apart from
    /// lower-case -d. The rm pattern needs both the r and f flags, in either order.
    /// </summary>
    private static readonly Regex Destructive = new(
        @"--force\b|\bpush\b.*\s-f\b|\bworktree\s+remove\b.*\s-f\b|\breset\s+--hard\b|\bclean\s+-[a-z]*f|\bbranch\s+(?-i:-D)\b" +
        @"|\brm\s+-[a-z]*r[a-z]*f|\brm\s+-[a-z]*f[a-z]*r|\brmdir\s+/s\b|\bdel\s+/s\b|\bRemove-Item\b.*-Recurse" +
        @"|\bstash\s+(drop|clear)\b|\bDROP\s+(TABLE|DATABASE)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>True when confirmation is on and the command can destroy work that cannot be got back.</summary>
    public bool NeedsConfirmation(string command) =>
        DestructiveConfirmEnabled && !string.IsNullOrWhiteSpace(command) && Destructive.IsMatch(command);

    /// <summary>
    /// With the sandbox off, the bypass request passes through as given. With it on, bypass is
    /// never granted, and a permitted launch carries a message when a bypass was asked for.
    /// </summary>
    public AgentLaunchVerdict CheckAgentLaunch(string workDir, string? projectRoot, bool bypassRequested)
    {
        if (!SandboxEnabled)
            return new AgentLaunchVerdict(true, bypassRequested, "");

        var dir = Normalize(workDir);
        if (IsProtected(dir))
            return new AgentLaunchVerdict(false, false, $"Sandbox: agent nelze spustit v systémové nebo domovské složce ({dir}).");
        if (!string.IsNullOrWhiteSpace(projectRoot) && !IsInside(dir, Normalize(projectRoot)))
            return new AgentLaunchVerdict(false, false, $"Sandbox: složka {dir} leží mimo otevřený projekt ({Normalize(projectRoot)}).");
        return new AgentLaunchVerdict(true, false, bypassRequested ? "Sandbox je zapnutý — bypass vypnut." : "");
    }

    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private static string Normalize(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full) ?? "";
        // A root such as C:\ or / is returned as is, while C:\work\ becomes C:\work.
        return full.Length > root.Length ? Path.TrimEndingDirectorySeparator(full) : full;
    }

    private static bool IsInside(string dir, string root) =>
        string.Equals(dir, root, PathComparison) ||
        dir.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, PathComparison);

    private static bool IsProtected(string dir)
    {
        if (string.Equals(dir, Path.GetPathRoot(dir), PathComparison)) return true;
        var special = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        };
        var unix = OperatingSystem.IsWindows() ? Array.Empty<string>()
            : new[] { "/bin", "/boot", "/dev", "/etc", "/lib", "/proc", "/sbin", "/sys", "/usr", "/var", "/System", "/Library" };
        // Only an exact match is refused, so a folder below the home folder, such as a project in
        // Documents, still passes. Special folders that resolve to empty on this platform are
        // skipped.
        return special.Concat(unix).Any(p => !string.IsNullOrEmpty(p) && string.Equals(dir, Normalize(p), PathComparison));
    }
}
