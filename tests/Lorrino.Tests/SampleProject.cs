using System.Diagnostics;
using Lorrino.Services.Platform;

namespace Lorrino.Tests;

/// <summary>Tests that change PATH or other process-wide variables for the programs they start run here, one at a time.</summary>
[CollectionDefinition("PATH", DisableParallelization = true)]
public sealed class ProcessPathCollection;

/// <summary>A copy of tests/SampleProject (a GSD project, notes/3-project.md §3) in a temporary folder.</summary>
internal sealed class SampleProject : IDisposable
{
    public static readonly string RepoRoot = FindRepoRoot();
    private static readonly Lock GitConfigLock = new();

    public string Temp { get; } = Directory.CreateTempSubdirectory("lorrino-sample-").FullName;
    public string Root { get; }
    public string Planning => Path.Combine(Root, ".planning");

    public SampleProject()
    {
        Root = Path.Combine(Temp, "sample");
        Copy(Path.Combine(RepoRoot, "tests", "SampleProject"), Root);
    }

    public void Dispose() => Directory.Delete(Temp, recursive: true);

    /// <summary>Runs git in <paramref name="dir"/> and returns its output; a failure fails the test.</summary>
    public static string Git(string dir, params string[] args)
    {
        EnsureGitIdentity();
        var psi = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var git = Process.Start(psi)!;
        var stdout = git.StandardOutput.ReadToEndAsync();
        var stderr = git.StandardError.ReadToEnd();
        git.WaitForExit();
        Assert.True(git.ExitCode == 0, $"git {string.Join(' ', args)}: {stderr}");
        return stdout.Result;
    }

    /// <summary>HOME is this test run's own folder (TestApp), so commits need a name there.</summary>
    public static void EnsureGitIdentity()
    {
        var config = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".gitconfig");
        lock (GitConfigLock)
            if (!File.Exists(config))
                File.WriteAllText(config, "[user]\n\tname = Lorrino Tests\n\temail = tests@example.invalid\n[init]\n\tdefaultBranch = main\n");
    }

    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (var dir in Directory.EnumerateDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Lorrino.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }
}

/// <summary>Puts stubs/bin (and further folders) first on PATH and sets variables; Dispose restores them.</summary>
internal sealed class StandInEnvironment : IDisposable
{
    private readonly Dictionary<string, string?> _saved = new();

    public StandInEnvironment(IEnumerable<string>? extraBinDirs = null, params (string Name, string Value)[] variables)
    {
        var dirs = (extraBinDirs ?? []).Append(Path.Combine(SampleProject.RepoRoot, "stubs", "bin"));
        Set("PATH", string.Join(Path.PathSeparator, dirs.Append(Environment.GetEnvironmentVariable("PATH"))));
        foreach (var (name, value) in variables) Set(name, value);
        ProcessLauncher.RefreshSearchDirs();
    }

    private void Set(string name, string value)
    {
        _saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        ProcessLauncher.RefreshSearchDirs();
    }
}
