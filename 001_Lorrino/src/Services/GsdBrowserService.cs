using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Lorrino.Services.Platform;

namespace Lorrino.Services;

/// <summary>
/// Browser automation through the <c>gsd-browser</c> CLI, in the browser session of the open project
/// (<see cref="ProjectRoot"/>). Every output line goes to <see cref="OutputReceived"/>.
/// </summary>
public sealed class GsdBrowserService : IDisposable
{
    // The CLI's words differ between its versions (its help names "viewer"); these are the ones used here.
    private const string Executable = "gsd-browser";
    private const string ViewerCommand = "view";
    private const int ViewerStartTimeoutMs = 15_000;

    private Process? _viewer;

    public event Action<string>? OutputReceived;

    /// <summary>The open project; its folder names the browser session. Without it the CLI's default session is used.</summary>
    public string? ProjectRoot { get; set; }

    public async Task<(int exitCode, string stdout)> RunCommandAsync(string[] args)
    {
        var (exit, stdout, _) = await RunAsync(SessionArgs(ProjectRoot).Concat(args), ProjectRoot, null);
        return (exit, stdout);
    }

    /// <summary>Saves screenshot, snapshot and logs of the session as a bundle in <c>.planning/evidence/&lt;name&gt;</c>.</summary>
    public async Task<(int exitCode, string output)> SaveEvidenceAsync(string projectRoot, string name)
    {
        var evidence = Path.Combine(projectRoot, ".planning", "evidence");
        Directory.CreateDirectory(evidence);
        var (exit, stdout, stderr) = await RunAsync(
            SessionArgs(projectRoot).Concat(["evidence", "save", "--path", evidence, "--name", name]), projectRoot,
            new Dictionary<string, string> { ["GSD_BROWSER_ARTIFACTS_DIR"] = evidence });
        return (exit, stdout + stderr);
    }

    /// <summary>Starts the live viewer and returns its address, or null when it printed none in time.</summary>
    public async Task<string?> StartViewerAsync()
    {
        await StopViewerAsync();
        var args = CliProcess.Join(SessionArgs(ProjectRoot).Append(ViewerCommand));
        OutputReceived?.Invoke($"$ {Executable} {args}");
        var url = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var process = new Process { StartInfo = ProcessLauncher.Create(Executable, args, ProjectRoot) };
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) { url.TrySetResult(null); return; }
            OutputReceived?.Invoke(e.Data);
            var match = Regex.Match(e.Data, @"https?://\S+");
            if (match.Success) url.TrySetResult(match.Value);
        };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) OutputReceived?.Invoke(e.Data); };
        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            OutputReceived?.Invoke($"{Executable}: {ex.Message}");
            process.Dispose();
            return null;
        }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _viewer = process;
        var first = await Task.WhenAny(url.Task, Task.Delay(ViewerStartTimeoutMs));
        var address = first == url.Task ? url.Task.Result : null;
        if (address is null) await StopViewerAsync();
        return address;
    }

    public Task StopViewerAsync()
    {
        var viewer = Interlocked.Exchange(ref _viewer, null);
        if (viewer is null) return Task.CompletedTask;
        try
        {
            if (!viewer.HasExited) viewer.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException) { }
        viewer.Dispose();
        return Task.CompletedTask;
    }

    public async Task<bool> StartDaemonAsync() => (await RunCommandAsync(["daemon", "start"])).exitCode == 0;

    public async Task<bool> StopDaemonAsync() => (await RunCommandAsync(["daemon", "stop"])).exitCode == 0;

    public void Dispose() => StopViewerAsync();

    private static IEnumerable<string> SessionArgs(string? root) =>
        string.IsNullOrWhiteSpace(root) ? [] : ["--session", GsdProjectIntegration.BrowserSession(root)];

    private Task<(int ExitCode, string StdOut, string StdErr)> RunAsync(IEnumerable<string> args, string? workDir,
        IDictionary<string, string>? env)
    {
        var joined = CliProcess.Join(args);
        OutputReceived?.Invoke($"$ {Executable} {joined}");
        return CliProcess.RunAsync(Executable, joined,
            string.IsNullOrWhiteSpace(workDir) || !Directory.Exists(workDir) ? null : workDir,
            line => OutputReceived?.Invoke(line), env: env);
    }
}
