/*
 * Runs pre-start checks for an agent or runner and reports each as a severity-tagged entry, along
 * with the git worktree and branch. Callers go through CheckAsync, which runs the blocking file,
 * PATH and git probes on the thread pool. The result allows a start only when no check is an
 * Error, so Warnings such as a missing repository do not block.
 */
using Lorrino.Services.Platform;

namespace Lorrino.Services;

public enum DiagnosticSeverity { Passed, Warning, Error }

/// <summary>What is about to be started. RequiresProjectState: the run continues existing GSD state (.gsd or .planning).</summary>
public sealed record LaunchRequest(
    string Command,
    string Arguments,
    string WorkingDirectory,
    string AgentKey,
    bool IsAuthenticated,
    bool RequiresGsd,
    bool RequiresProjectState);

/// <summary>
/// Worktree and Branch stay empty when the folder is missing or git reports no repository.
/// </summary>
public sealed record LaunchDiagnosticsResult(IReadOnlyList<LaunchDiagnostic> Checks, string Worktree, string Branch)
{
    public bool CanStart => Checks.All(c => c.Severity != DiagnosticSeverity.Error);
}

public interface ILaunchDiagnostics
{
    Task<LaunchDiagnosticsResult> CheckAsync(LaunchRequest request, CancellationToken ct);
}

/// <summary>Checks before an agent or runner start: folder, command, sign-in, GSD Core, project state and git.</summary>
public sealed class LaunchDiagnosticsService : ILaunchDiagnostics
{
    /// <summary>GSD runtime number of an agent key; the inverse of MainViewModel.RuntimeToAgentKey.</summary>
    public static int RuntimeForAgent(string agentKey) => agentKey switch
    {
        "claude" => 1,
        "antigravity" => 2,
        "augment" => 3,
        "cline" => 4,
        "codebuddy" => 5,
        "codex" => 6,
        "copilot" => 7,
        "cursor" => 8,
        "hermes" => 9,
        "kimi" => 10,
        "kilo" => 11,
        "opencode" => 12,
        "pi" => 13,
        "qwen" => 14,
        "trae" => 15,
        "windsurf" => 16,
        "zcode" => 17,
        "devin" => 19,
        "lh-harness" => 20,
        _ => 1,
    };

    /// <summary>
    /// Task.Run moves the synchronous probes off the caller's thread; the token is also checked
    /// between steps inside Check, so cancellation surfaces as an OperationCanceledException.
    /// </summary>
    public Task<LaunchDiagnosticsResult> CheckAsync(LaunchRequest request, CancellationToken ct) => Task.Run(() => Check(request, ct), ct);

    private static LaunchDiagnosticsResult Check(LaunchRequest request, CancellationToken ct)
    {
        var checks = new List<LaunchDiagnostic>();
        var dir = request.WorkingDirectory;
        // Later disk checks depend on this flag: a missing folder fails the GSD version lookup and
        // the project state check, and omits the git entry entirely.
        var folderExists = !string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir);
        // An existing folder is still probed for write access; an empty or whitespace path gets
        // its own message, distinct from a missing folder.
        checks.Add(folderExists
            ? Writable(dir)
                ? new LaunchDiagnostic("folder", "Pracovní složka", DiagnosticSeverity.Passed, dir)
                : new LaunchDiagnostic("folder", "Pracovní složka", DiagnosticSeverity.Error, $"Do složky {dir} nelze zapisovat.",
                    "Zkontroluj oprávnění ke složce nebo vyber jinou.")
            : new LaunchDiagnostic("folder", "Pracovní složka", DiagnosticSeverity.Error,
                string.IsNullOrWhiteSpace(dir) ? "Není vybraná žádná složka." : $"Složka {dir} neexistuje.",
                "Otevři existující projekt nebo vyber jinou složku."));
        // Cancellation is checked after the folder probe, after the project state check, and after
        // the first git call.
        ct.ThrowIfCancellationRequested();

        // On Windows a name not found is retried with .cmd and then .bat; other systems get a
        // single lookup.
        var found = ProcessLauncher.FindOnPath(request.Command)
                    ?? (OperatingSystem.IsWindows() ? ProcessLauncher.FindOnPath(request.Command + ".cmd") ?? ProcessLauncher.FindOnPath(request.Command + ".bat") : null);
        checks.Add(found != null
            ? new LaunchDiagnostic("command", "Příkaz", DiagnosticSeverity.Passed, found)
            : new LaunchDiagnostic("command", "Příkaz", DiagnosticSeverity.Error,
                string.IsNullOrWhiteSpace(request.Command) ? "Není zadaný příkaz." : $"Příkaz „{request.Command}“ nebyl nalezen v PATH.",
                "Nainstaluj nástroj v Nastavení → Nástroje nebo oprav příkaz.", "tools"));

        // Sign-in is taken as given by the caller; nothing is verified here.
        checks.Add(request.IsAuthenticated
            ? new LaunchDiagnostic("account", "Přihlášení", DiagnosticSeverity.Passed, "Přihlášen.")
            : new LaunchDiagnostic("account", "Přihlášení", DiagnosticSeverity.Error, "Nejsi přihlášen.",
                "Přihlas se ke svému účtu.", "account"));

        if (request.RequiresGsd)
        {
            // Unknown agent keys map to runtime 1, so the version lookup falls back to that
            // runtime's folder.
            var runtime = RuntimeForAgent(request.AgentKey);
            // The text of RuntimeFlag after its first two characters names the runtime, both in
            // the message and as the dot-folder in GsdCoreVersion.
            var version = folderExists ? GsdCoreVersion(dir, runtime) : null;
            checks.Add(version != null
                ? new LaunchDiagnostic("gsd", "GSD Core", DiagnosticSeverity.Passed, "Verze " + version)
                : new LaunchDiagnostic("gsd", "GSD Core", DiagnosticSeverity.Error,
                    $"GSD Core není nainstalované pro {GsdCliService.RuntimeFlag(runtime)[2..]}.",
                    "Nainstaluj GSD Core v Nastavení → Nástroje.", "tools"));
        }

        if (request.RequiresProjectState)
        {
            // Either a .gsd or a .planning folder satisfies the check.
            var hasState = folderExists && (Directory.Exists(Path.Combine(dir, ".gsd")) || Directory.Exists(Path.Combine(dir, ".planning")));
            checks.Add(hasState
                ? new LaunchDiagnostic("state", "Stav projektu", DiagnosticSeverity.Passed, "Projekt má stav GSD.")
                : new LaunchDiagnostic("state", "Stav projektu", DiagnosticSeverity.Error, "Projekt nemá složku .gsd ani .planning.",
                    "Nejprve projekt naplánuj (režim Auto nebo Discuss)."));
        }
        ct.ThrowIfCancellationRequested();

        var worktree = "";
        var branch = "";
        if (folderExists)
        {
            // A nonzero exit or blank output is reported as a Warning that the folder is not a
            // repository, so it does not block the start.
            var top = ProcessLauncher.Run("git", "rev-parse --show-toplevel", dir, 10_000);
            ct.ThrowIfCancellationRequested();
            if (top.ExitCode == 0 && top.StdOut.Trim().Length > 0)
            {
                worktree = Path.GetFullPath(top.StdOut.Trim());
                // An empty result from branch --show-current is reported as a detached HEAD
                // Warning.
                branch = ProcessLauncher.Run("git", "branch --show-current", dir, 10_000).StdOut.Trim();
                checks.Add(branch.Length > 0
                    ? new LaunchDiagnostic("git", "Git", DiagnosticSeverity.Passed, $"Větev {branch} · worktree {worktree}")
                    : new LaunchDiagnostic("git", "Git", DiagnosticSeverity.Warning, $"Odpojený HEAD · worktree {worktree}",
                        "Přepni se na větev, ať jde práci navázat."));
            }
            else
            {
                checks.Add(new LaunchDiagnostic("git", "Git", DiagnosticSeverity.Warning, "Složka není git repozitář.",
                    "Inicializuj git (git init), ať jde sledovat větev a worktree."));
            }
        }
        return new LaunchDiagnosticsResult(checks, worktree, branch);
    }

    private static bool Writable(string dir)
    {
        // A random GUID name keeps the probe from touching an existing file; it is written empty
        // and removed at once, and IO or permission errors mean not writable.
        var probe = Path.Combine(dir, ".lorrino-write-" + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Looks for gsd-core/VERSION in the runtime's folder of the project, then of the user's home (the default
    /// locations GsdInstallation reads).
    /// </summary>
    private static string? GsdCoreVersion(string projectDir, int runtime)
    {
        // For a runtime name x, .x/gsd-core/VERSION is checked under the project first, then under
        // the home folder; the first non-empty trimmed text wins.
        var folder = "." + GsdCliService.RuntimeFlag(runtime)[2..];
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var root in new[] { projectDir, home })
        {
            var path = Path.Combine(root, folder, "gsd-core", "VERSION");
            try
            {
                // A read error on the project copy falls through to the home copy.
                if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } version) return version;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Null means neither location had a non-empty VERSION, which Check reports as an Error.
        return null;
    }
}
