using System.Diagnostics;
using System.IO;
using System.Text;
using Lorrino.Services.Platform;

namespace Lorrino.Services;

/// <summary>
/// Backs up existing project metadata files and optionally initializes a git
/// repository with an initial commit in the target project.
/// </summary>
public sealed class ConversionService
{
    /// <summary>
    /// Existing PROJECT metadata files that we'll preserve as
    /// `.bak[.timestamp]` before the installer writes replacements.
    /// </summary>
    private static readonly string[] FilesToBackup =
        { "PROJECT.md", "REQUIREMENTS.md", "ROADMAP.md", "STATE.md" };

    public event Action<string>? OutputReceived;

    /// <summary>
    /// Returns names of the PROJECT metadata files that already exist at
    /// <paramref name="projectPath"/> root.
    /// </summary>
    public List<string> DetectExistingFiles(string projectPath)
    {
        var found = new List<string>();
        // Null, empty or missing paths yield an empty list, so backup then creates nothing.
        if (string.IsNullOrEmpty(projectPath) || !Directory.Exists(projectPath))
            return found;

        foreach (var name in FilesToBackup)
        {
            var full = Path.Combine(projectPath, name);
            if (File.Exists(full))
                found.Add(name);
        }
        return found;
    }

    /// <summary>
    /// Copies existing PROJECT metadata files aside as `name.bak` (or
    /// `name.bak.{timestamp}` if a previous backup already exists). Returns the
    /// list of backup file paths created.
    /// </summary>
    public List<string> BackupExistingFiles(string projectPath)
    {
        var created = new List<string>();
        foreach (var name in DetectExistingFiles(projectPath))
        {
            var src = Path.Combine(projectPath, name);
            var bak = src + ".bak";
            try
            {
                // An existing plain .bak is never overwritten; e.g. a second run at 14:05:09 on 2
                // Mar 2025 writes PROJECT.md.bak.20250302-140509, then -1, -2 within the same
                // second.
                if (File.Exists(bak))
                {
                    var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    bak = src + ".bak." + stamp;
                    int n = 1;
                    while (File.Exists(bak))
                        bak = src + ".bak." + stamp + "-" + (n++).ToString();
                }
                // File.Copy without overwrite throws if the name appeared after the probe; the
                // catch logs it and moves to the next file.
                File.Copy(src, bak);
                created.Add(bak);
                OutputReceived?.Invoke($"[backup] {name} → {Path.GetFileName(bak)}");
            }
            catch (Exception ex)
            {
                OutputReceived?.Invoke($"[backup] SELHALO {name}: {ex.Message}");
            }
        }
        return created;
    }

    /// <summary>
    /// Runs <c>git init</c> + <c>git add -A</c>
    /// + <c>git commit -m "Initial commit (pre-GSD conversion)"</c> in
    /// <paramref name="targetPath"/>. Returns true when init and add succeed;
    /// false on the first failure of either.
    /// </summary>
    public async Task<bool> InitGitAsync(string targetPath)
    {
        if (string.IsNullOrEmpty(targetPath) || !Directory.Exists(targetPath))
            return false;

        // Any failure of init, including git not being found, ends here with false before anything
        // is staged.
        if (!await RunGitAsync(targetPath, "init"))
        {
            OutputReceived?.Invoke("[git] git init SELHALO — je git v PATH?");
            return false;
        }
        OutputReceived?.Invoke("[git] git init OK.");

        if (!await RunGitAsync(targetPath, "add -A"))
        {
            OutputReceived?.Invoke("[git] git add -A selhalo.");
            return false;
        }

        // Commit may legitimately fail when nothing is staged or git user not configured;
        // log that as a soft-failure but keep returning success on init+add.
        if (await RunGitAsync(targetPath, "commit -m \"Initial commit (pre-GSD conversion)\""))
            OutputReceived?.Invoke("[git] Počáteční commit vytvořen.");
        else
            OutputReceived?.Invoke("[git] commit selhal (možná git user.name/email není nastaven).");

        // True means only init and add succeeded; a failed commit is reported through the event
        // but not in the result.
        return true;
    }

    private async Task<bool> RunGitAsync(string workDir, string args)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                CreateNoWindow = true,
            };
            // Command and arguments are set through the platform helper rather than directly on
            // the start info.
            ProcessLauncher.SetCommand(psi, "git", args);

            using var proc = new Process { StartInfo = psi };
            proc.Start();
            // Both streams are read concurrently before waiting for exit, so a full stderr or
            // stdout pipe cannot block git while the other is drained.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync();
            var stderrTask = proc.StandardError.ReadToEndAsync();
            string stdout = await stdoutTask;
            string stderr = await stderrTask;
            await proc.WaitForExitAsync();

            if (!string.IsNullOrEmpty(stdout))
                OutputReceived?.Invoke("[git] " + stdout.Trim());
            if (!string.IsNullOrEmpty(stderr))
                OutputReceived?.Invoke("[git stderr] " + stderr.Trim());

            // Success is judged by exit code only; output on stderr alone does not count as
            // failure.
            return proc.ExitCode == 0;
        }
        catch (Exception ex)
        {
            // Start failures, such as git missing from PATH, surface here as an exception and
            // become false.
            OutputReceived?.Invoke("[git] " + ex.Message);
            return false;
        }
    }
}
