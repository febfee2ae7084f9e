using System.Text.RegularExpressions;
using Lorrino.Services.Platform;

namespace Lorrino.Services;

/// <summary>
/// Finds the command-line tools the app works with (and their versions) and installs the GSD ones.
/// Every line an install prints goes to <see cref="OutputReceived"/>.
/// </summary>
public sealed class CliInstallerService
{
    public enum CliKind { Node, Npm, GsdBrowser, GsdCore, GsdPi, Devin, LhHarness }

    public sealed record CliStatus(bool Installed, string Version, string Path, string LatestVersion = "")
    {
        public bool IsMissing => !Installed;
    }

    public event Action<CliKind, CliStatus>? StatusDetected;
    public event Action<string>? OutputReceived;

    public async Task DetectAllAsync(string targetPath, bool globalInstall, int runtimeNumber)
    {
        Report(CliKind.Node, "node", await DetectAsync("node", "--version"));
        Report(CliKind.Npm, "npm", await DetectAsync("npm", "--version"));
        Report(CliKind.GsdBrowser, "gsd-browser", await DetectAsync("gsd-browser", "--version"));
        Report(CliKind.GsdPi, "gsd", await DetectAsync("gsd", "--version"));
        Report(CliKind.Devin, "devin", await DetectAsync("devin", "--version"));
        var harness = await DetectAsync("lh-harness", "--version");
        Report(CliKind.LhHarness, "lh-harness", harness.Installed ? harness : await DetectHarnessModuleAsync());
        var latest = await Task.Run(LatestGsdCoreVersion);
        Report(CliKind.GsdCore, "gsd-core", GsdInstallation.Read(targetPath, globalInstall, runtimeNumber, latest));
    }

    public Task<CliStatus> DetectAsync(string executable, string versionArgs) => Task.Run(() =>
    {
        var path = ProcessLauncher.FindOnPath(executable);
        if (path is null) return new CliStatus(false, "", "", "");
        var (stdout, stderr, exit) = ProcessLauncher.Run(path, versionArgs, null, 10_000);
        var version = ParseVersion(stdout + "\n" + stderr);
        return new CliStatus(exit == 0 && version.Length > 0, version, path, "");
    });

    public Task<bool> InstallGsdBrowserAsync() =>
        InstallAsync("npm", GsdEcosystem.InstallArguments(GsdEcosystem.Products.Single(p => p.Key == "browser")), null);

    public Task<bool> InstallGsdPiAsync() =>
        InstallAsync("npm", GsdEcosystem.InstallArguments(GsdEcosystem.Products.Single(p => p.Key == "pi")), null);

    public Task<bool> InstallGsdCoreAsync(string toolPath, bool global, int runtimeNumber)
    {
        Directory.CreateDirectory(toolPath);
        return InstallAsync("npx", GsdCliService.InstallArguments(global, runtimeNumber), toolPath);
    }

    public Task<bool> InstallLhHarnessAsync() =>
        InstallAsync(FindPython() ?? "python3", "-m pip install --user --upgrade lh-harness", null);

    internal static string ParseVersion(string text) => Regex.Match(text, @"\d+(\.\d+)+").Value;

    internal static string? FindPython()
    {
        var configured = Environment.GetEnvironmentVariable("LORRINO_PYTHON");
        if (!string.IsNullOrWhiteSpace(configured)) return configured;
        return (OperatingSystem.IsWindows() ? new[] { "python", "py" } : ["python3", "python"])
            .Select(ProcessLauncher.FindOnPath).FirstOrDefault(p => p != null);
    }

    private void Report(CliKind kind, string name, CliStatus status)
    {
        OutputReceived?.Invoke(status.Installed
            ? $"[detect] {name}: {status.Version} ({status.Path})"
            : $"[detect] {name}: nenalezeno");
        StatusDetected?.Invoke(kind, status);
    }

    /// <summary>The harness installed by pip as a module only (no script on PATH).</summary>
    private static Task<CliStatus> DetectHarnessModuleAsync() => Task.Run(() =>
    {
        var python = FindPython();
        if (python is null) return new CliStatus(false, "", "", "");
        var (stdout, _, exit) = ProcessLauncher.Run(python,
            "-c \"import lh_harness; print(getattr(lh_harness, '__version__', '0.0'))\"", null, 10_000);
        var version = ParseVersion(stdout);
        return new CliStatus(exit == 0 && version.Length > 0, version, exit == 0 ? python : "", "");
    });

    private static string LatestGsdCoreVersion()
    {
        var (stdout, _, exit) = ProcessLauncher.Run("npm", "view @opengsd/gsd-core version", null, 8_000);
        return exit == 0 ? ParseVersion(stdout) : "";
    }

    private async Task<bool> InstallAsync(string file, string args, string? workDir)
    {
        OutputReceived?.Invoke($"[setup] {file} {args}" + (workDir is null ? "" : $"  (v {workDir})"));
        var (exit, _, _) = await CliProcess.RunAsync(file, args, workDir, line => OutputReceived?.Invoke(line));
        ProcessLauncher.RefreshSearchDirs();
        OutputReceived?.Invoke($"[setup] {file} skončil s kódem {exit}");
        return exit == 0;
    }
}
