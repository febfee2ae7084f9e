using Lorrino.Services.Platform;

namespace Lorrino.Services;

/// <summary>
/// The Python tool Graphify (PyPI package <c>graphifyy</c>, command <c>graphify</c>): a knowledge graph of a
/// project in <c>graphify-out/</c>. A different tool from GSD Graph (<c>gsd-graph</c>).
/// </summary>
public sealed class GraphifyService
{
    private const string Package = "graphifyy";

    private static readonly string LastGraphFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lorrino", "graphify-last.txt");

    private readonly CliInstallerService _detector = new();

    public event Action<string>? OutputReceived;

    /// <summary>The project whose graph was opened last, kept across restarts.</summary>
    public string? LastGraphProjectPath { get; private set; } = File.Exists(LastGraphFile) ? File.ReadAllText(LastGraphFile).Trim() : null;

    public Task<CliInstallerService.CliStatus> DetectAsync() => _detector.DetectAsync("graphify", "--version");

    /// <summary>Tries uv, then pipx, then pip --user; true once one of them succeeds.</summary>
    public async Task<bool> InstallAsync()
    {
        var python = CliInstallerService.FindPython();
        (string Tool, string Args)[] attempts =
        [
            ("uv", "tool install " + Package),
            ("pipx", "install " + Package),
            (python ?? "python3", "-m pip install --user " + Package)
        ];
        foreach (var (tool, args) in attempts)
        {
            if (ProcessLauncher.FindOnPath(tool) is null) continue;
            OutputReceived?.Invoke($"[graphify] {tool} {args}");
            var (exit, _, _) = await CliProcess.RunAsync(tool, args, null, line => OutputReceived?.Invoke(line));
            if (exit != 0) continue;
            ProcessLauncher.RefreshSearchDirs();
            return true;
        }
        OutputReceived?.Invoke("[graphify] Instalace selhala (uv, pipx ani pip).");
        return false;
    }

    /// <summary>Builds (or refreshes) <c>graphify-out/</c> of the project.</summary>
    public async Task<bool> BuildGraphAsync(string projectPath)
    {
        OutputReceived?.Invoke($"[graphify] graphify update {projectPath}");
        var (exit, _, _) = await CliProcess.RunAsync("graphify", CliProcess.Join(["update", projectPath]), projectPath,
            line => OutputReceived?.Invoke(line));
        return exit == 0 && File.Exists(Path.Combine(projectPath, "graphify-out", "graph.json"));
    }

    public static bool HasGraph(string projectPath) =>
        File.Exists(Path.Combine(projectPath, "graphify-out", "graph.html"))
        || File.Exists(Path.Combine(projectPath, "graphify-out", "graph.json"));

    /// <summary>Opens graph.html, or the report when the installed Graphify wrote no HTML.</summary>
    public void OpenGraph(string projectPath)
    {
        var target = new[] { "graph.html", "GRAPH_REPORT.md" }
            .Select(name => Path.Combine(projectPath, "graphify-out", name)).FirstOrDefault(File.Exists);
        if (target is null)
        {
            OutputReceived?.Invoke($"[graphify] {projectPath} nemá postavený graf.");
            return;
        }
        LastGraphProjectPath = projectPath;
        AtomicFile.WriteAllText(LastGraphFile, projectPath);
        ShellIntegration.OpenUrl(target);
    }
}
