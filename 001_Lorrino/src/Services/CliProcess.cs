/*
 * Runs an external program and waits for it, decoding its standard output and error as UTF-8 and
 * passing each line to an optional callback while also collecting both streams. The wait ends when
 * the program exits, when the caller cancels or when the optional timeout fires, and in the last
 * two cases the whole process tree is killed.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using Lorrino.Services.Platform;

namespace Lorrino.Services;

/// <summary>Runs a command-line program to its end, handing on every output line as it comes.</summary>
internal static class CliProcess
{
    /// <summary>Quotes each argument the way ProcessStartInfo.Arguments splits them again (on every OS).</summary>
    internal static string Join(IEnumerable<string> args) => string.Join(" ", args.Select(a => CommandLine.QuoteWindows(a)));

    /// <summary>
    /// Returns exit code -1 in two cases. If the program cannot start, StdErr holds the exception
    /// message. If the timeout fires, StdErr is "timeout" and StdOut holds what had arrived. Caller
    /// cancellation throws instead.
    /// </summary>
    internal static async Task<(int ExitCode, string StdOut, string StdErr)> RunAsync(string file, string args, string? workDir,
        Action<string>? onLine, CancellationToken ct = default, int timeoutMs = Timeout.Infinite,
        IDictionary<string, string>? env = null)
    {
        var psi = ProcessLauncher.Create(file, args, workDir);
        psi.StandardOutputEncoding = Encoding.UTF8;
        psi.StandardErrorEncoding = Encoding.UTF8;
        if (env != null)
            foreach (var (key, value) in env) psi.Environment[key] = value;
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        using var process = new Process { StartInfo = psi };
        process.OutputDataReceived += (_, e) =>
        {
            // Null Data marks the end of the stream, not an empty line.
            if (e.Data is null) return;
            // The handlers run on other threads, so each builder is locked while a line is
            // appended to it.
            lock (stdout) stdout.AppendLine(e.Data);
            onLine?.Invoke(e.Data);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (stderr) stderr.AppendLine(e.Data);
            onLine?.Invoke(e.Data);
        };
        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            onLine?.Invoke($"{file}: {ex.Message}");
            return (-1, "", ex.Message);
        }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // With the default Timeout.Infinite this source never cancels by itself, so only the
        // caller's token can end the wait early.
        using var timeout = new CancellationTokenSource(timeoutMs);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        try
        {
            await process.WaitForExitAsync(linked.Token);
        }
        catch (OperationCanceledException)
        {
            // Kill throws InvalidOperationException when the process has already exited, and that
            // exception is ignored.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            // Caller cancellation rethrows here, so reaching the return below means the timeout
            // fired.
            ct.ThrowIfCancellationRequested();
            return (-1, stdout.ToString(), "timeout");
        }
        return (process.ExitCode, stdout.ToString(), stderr.ToString());
    }
}
