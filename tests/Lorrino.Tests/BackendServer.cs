using System.Diagnostics;
using System.Net.Http.Json;

namespace Lorrino.Tests;

/// <summary>Tests that start the backend stand-in or set LORRINO_BACKEND_URL (process-wide) run in this collection, one at a time.</summary>
[CollectionDefinition("backend", DisableParallelization = true)]
public sealed class BackendCollection;

/// <summary>Runs stubs/backend/server.py on a free loopback port; Dispose stops it.</summary>
public sealed class BackendServer : IDisposable
{
    private readonly Process _process;

    public string Url { get; }

    public BackendServer()
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(SampleProject.RepoRoot, "stubs", "backend", "server.py"));
        start.ArgumentList.Add("0");
        _process = Process.Start(start)!;
        var port = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("server.py did not start");
        Url = "http://127.0.0.1:" + port.Trim();
    }

    /// <summary>The stand-in's test-only call: sets an account's tier, status, expires_at, gates or entitlements.</summary>
    public async Task SetAccountAsync(object change)
    {
        using var http = new HttpClient();
        (await http.PostAsJsonAsync(Url + "/v1/test/account", change)).EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}
