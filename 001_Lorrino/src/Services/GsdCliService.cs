/*
 * Runs the gsd-core package installer through npx as a hidden child process, allowing one run at a
 * time per instance. RuntimeFlag maps a runtime number to a command-line flag, InstallArguments
 * builds the full npx argument string from it, and RunNewProjectAsync launches that command in the
 * target folder. Output and error lines stream out through OutputReceived while the process runs,
 * and Exited reports the exit code afterwards. Cancel signals the token stored for the active run,
 * which kills the process tree.
 */
using System.Diagnostics;
using System.Text;
using Lorrino.Services.Platform;

namespace Lorrino.Services;

/// <summary>
/// Hidden engine for OpenGSD product workers. No separate terminal window is shown;
/// output is reported through <see cref="OutputReceived"/>.
/// </summary>
public sealed class GsdCliService
{
    /// <summary>
    /// Holds 0 when idle and 1 while a run is active; it is changed only through Interlocked.
    /// </summary>
    private int _running;
    /// <summary>
    /// Set only during a run so Cancel can reach it; while it is null, Cancel does nothing.
    /// </summary>
    private CancellationTokenSource? _cancellation;

    public event Action<string>? OutputReceived;
    public event Action<int>? Exited;

    public bool IsRunning => Volatile.Read(ref _running) != 0;

    /// <summary>
    /// Numbers outside 1 to 19, such as 0 or 20, fall back to "--claude".
    /// </summary>
    public static string RuntimeFlag(int runtimeNumber) => runtimeNumber switch
    {
        1 => "--claude",
        2 => "--antigravity",
        3 => "--augment",
        4 => "--cline",
        5 => "--codebuddy",
        6 => "--codex",
        7 => "--copilot",
        8 => "--cursor",
        9 => "--hermes",
        10 => "--kimi",
        11 => "--kilo",
        12 => "--opencode",
        13 => "--pi",
        14 => "--qwen",
        15 => "--trae",
        16 => "--windsurf",
        17 => "--zcode",
        18 => "--all",
        19 => "--devin-desktop",
        _ => "--claude"
    };

    internal static string InstallArguments(bool globalInstall, int runtimeNumber) =>
        "--yes --prefer-online @opengsd/gsd-core@latest "
        + (globalInstall ? "--global" : "--local") + " " + RuntimeFlag(runtimeNumber);

    public async Task<int> RunNewProjectAsync(string targetPath, bool globalInstall, int runtimeNumber = 1, CancellationToken ct = default)
    {
        // Claims the flag atomically, so a concurrent second call throws instead of waiting; the
        // throw comes before try, so the active run keeps the flag.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            throw new InvalidOperationException("Jiný GSD process už běží.");

        // Stays -1 unless the process exits normally, so Exited reports -1 after cancellation or a
        // start failure.
        int exitCode = -1;
        // Linking lets either the caller's token or Cancel stop the run.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _cancellation = cancellation;
        try
        {
            cancellation.Token.ThrowIfCancellationRequested();
            // Creates the folder if needed so it can serve as the working directory.
            Directory.CreateDirectory(targetPath);

            var arguments = InstallArguments(globalInstall, runtimeNumber);

            var startInfo = ProcessLauncher.Create(
                "npx",
                arguments,
                targetPath);
            startInfo.StandardOutputEncoding = Encoding.UTF8;
            startInfo.StandardErrorEncoding = Encoding.UTF8;

            OutputReceived?.Invoke($"[gsd-core] npx {arguments}");

            using var process = new Process { StartInfo = startInfo };
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data != null) OutputReceived?.Invoke(e.Data);
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null) OutputReceived?.Invoke($"[stderr] {e.Data}");
            };

            process.Start();
            // Asynchronous reading can only begin after Start, and the handlers then fire on other
            // threads.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            try
            {
                await process.WaitForExitAsync(cancellation.Token);
                exitCode = process.ExitCode;
                return exitCode;
            }
            catch (OperationCanceledException)
            {
                try
                {
                    // Kills the whole tree so processes started by npx stop as well.
                    if (!process.HasExited) process.Kill(entireProcessTree: true);
                }
                catch (InvalidOperationException)
                {
                    // The process exited between the cancellation request and Kill.
                }
                // Waits without a token so the Process is not disposed while it is still shutting
                // down.
                await process.WaitForExitAsync();
                throw;
            }
        }
        finally
        {
            // Cleared before the flag is released, so a new run's token source cannot be wiped out
            // here.
            _cancellation = null;
            Interlocked.Exchange(ref _running, 0);
            // Raised after the flag is released, so a handler may start another run.
            Exited?.Invoke(exitCode);
        }
    }

    public void Cancel() => _cancellation?.Cancel();
}
