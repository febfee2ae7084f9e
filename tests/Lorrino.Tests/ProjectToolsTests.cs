using System.Net;
using System.Text;
using System.Text.Json;
using Lorrino.Services;

namespace Lorrino.Tests;

/// <summary>Ship, tool detection and installs, Graphify and gsd-browser, with the stand-ins of stubs/bin on PATH.</summary>
[Collection("PATH")]
public class ProjectToolsTests
{
    [Fact]
    public async Task ShippingAPhasePushesTheBranchAndRecordsThePrUrlInState()
    {
        using var sample = new SampleProject();
        using var env = new StandInEnvironment(null, ("GH_STANDIN_DIR", Path.Combine(sample.Temp, "gh")));
        var origin = Path.Combine(sample.Temp, "origin.git");
        SampleProject.Git(sample.Temp, "init", "--bare", origin);
        SampleProject.Git(sample.Root, "init", "-b", "main");
        SampleProject.Git(sample.Root, "add", "-A");
        SampleProject.Git(sample.Root, "commit", "-m", "init");
        SampleProject.Git(sample.Root, "remote", "add", "origin", origin);
        SampleProject.Git(sample.Root, "push", "origin", "main");
        File.AppendAllText(Path.Combine(sample.Root, "app.py"), "print('login ui')\n");
        var ship = new ShipService();
        var output = new List<string>();
        ship.OutputReceived += line => { lock (output) output.Add(line); };

        var sections = ship.LoadPrBodySections(Path.Combine(sample.Planning, "config.json"));
        var body = ship.BuildPrBody(sample.Planning, 2, "2", "Auth", "main", sections);
        var result = await ship.ShipAsync(sample.Root, 2, "2", "Auth", "main", "Phase 2: Auth", body, false, CancellationToken.None);

        Assert.Equal(["Risks & Dependencies"], sections);
        Assert.Contains("**Goal:** users can sign in", body);
        Assert.Contains("- [ ] 02-02 Login UI", body);
        Assert.Contains("- REQ-001 Login", body);
        Assert.DoesNotContain("REQ-002", body);
        Assert.Contains("Login API answers 200", body);
        Assert.Contains("Sessions are kept in signed cookies.", body);
        Assert.Contains("## Risks & Dependencies", body);

        Assert.True(result.Success, result.Error);
        Assert.Equal("https://github.com/local/origin/pull/1", result.PrUrl);
        Assert.Contains("gsd/phase-2-auth", SampleProject.Git(origin, "branch", "--list"));
        Assert.Equal("Phase 2: Auth", SampleProject.Git(origin, "log", "-1", "--format=%s", "gsd/phase-2-auth").Trim());
        var pr = JsonDocument.Parse(File.ReadAllText(Path.Combine(sample.Temp, "gh", "local", "origin", "pulls", "1.json"))).RootElement;
        Assert.Equal((body, "main"), (pr.GetProperty("body").GetString(), pr.GetProperty("baseRefName").GetString()));
        var state = StateParser.Parse(Path.Combine(sample.Planning, "STATE.md"))!;
        Assert.Contains(state.Timeline, e => e.Text == "Phase 2 shipped: " + result.PrUrl);
        Assert.Contains(output, line => line.StartsWith("[gh] gh pr create"));
    }

    [Fact]
    public async Task ShippingOutsideAGitRepositoryFailsBeforeAnyBranch()
    {
        using var sample = new SampleProject();
        using var env = new StandInEnvironment(null, ("GIT_CEILING_DIRECTORIES", sample.Temp));

        var result = await new ShipService().ShipAsync(sample.Root, 2, "2", "Auth", "main", "Phase 2: Auth", "body", false, CancellationToken.None);

        Assert.False(result.Success);
        Assert.StartsWith("není git repozitář", result.Error);
    }

    [Fact]
    public async Task DetectionReportsVersionsOfInstalledToolsAndMissingOnes()
    {
        using var sample = new SampleProject();
        using var env = new StandInEnvironment(null, ("npm_config_offline", "true"));
        var installer = new CliInstallerService();
        var statuses = new Dictionary<CliInstallerService.CliKind, CliInstallerService.CliStatus>();
        installer.StatusDetected += (kind, status) => statuses[kind] = status;

        await installer.DetectAllAsync(sample.Root, false, 1);

        Assert.Equal(7, statuses.Count);
        Assert.Matches(@"^\d+\.\d+\.\d+$", statuses[CliInstallerService.CliKind.Node].Version);
        Assert.True(statuses[CliInstallerService.CliKind.Npm].Installed);
        var browser = statuses[CliInstallerService.CliKind.GsdBrowser];
        Assert.Equal(("0.2.2", Path.Combine(SampleProject.RepoRoot, "stubs", "bin", "gsd-browser")), (browser.Version, browser.Path));
        Assert.Equal(new CliInstallerService.CliStatus(false, "", "", ""), statuses[CliInstallerService.CliKind.Devin]);
        Assert.True(statuses[CliInstallerService.CliKind.Devin].IsMissing);
        var core = statuses[CliInstallerService.CliKind.GsdCore];
        Assert.Equal((true, "1.14.0", Path.Combine(sample.Root, ".claude", "gsd-core", "VERSION"), ""),
            (core.Installed, core.Version, core.Path, core.LatestVersion));
    }

    [Fact]
    public async Task GsdCoreInstallRunsNpxInTheTargetFolder()
    {
        using var sample = new SampleProject();
        var bin = Directory.CreateDirectory(Path.Combine(sample.Temp, "bin")).FullName;
        var npx = Path.Combine(bin, "npx");
        File.WriteAllText(npx, "#!/bin/sh\npwd > \"$0.cwd\"\nprintf '%s\\n' \"$@\" > \"$0.args\"\necho \"added 1 package\"\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(npx, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var env = new StandInEnvironment([bin]);
        var target = Path.Combine(sample.Temp, "new-project");
        var installer = new CliInstallerService();
        var output = new List<string>();
        installer.OutputReceived += line => { lock (output) output.Add(line); };

        Assert.True(await installer.InstallGsdCoreAsync(target, false, 6));

        Assert.Equal(target, File.ReadAllText(npx + ".cwd").Trim());
        Assert.Equal(["--yes", "--prefer-online", "@opengsd/gsd-core@latest", "--local", "--codex"],
            File.ReadAllLines(npx + ".args"));
        Assert.Contains("added 1 package", output);
    }

    [Fact]
    public async Task GraphifyBuildsTheGraphOfAProject()
    {
        using var sample = new SampleProject();
        using var env = new StandInEnvironment();
        var graphify = new GraphifyService();

        var status = await graphify.DetectAsync();
        Assert.False(GraphifyService.HasGraph(sample.Root));
        Assert.True(await graphify.BuildGraphAsync(sample.Root));

        Assert.Equal((true, "0.4.0"), (status.Installed, status.Version));
        Assert.True(GraphifyService.HasGraph(sample.Root));
        var graph = JsonDocument.Parse(File.ReadAllText(Path.Combine(sample.Root, "graphify-out", "graph.json"))).RootElement;
        Assert.Contains(graph.GetProperty("nodes").EnumerateArray(), n => n.GetProperty("id").GetString() == ".planning/ROADMAP.md");
        Assert.Contains(graph.GetProperty("links").EnumerateArray(), l =>
            l.GetProperty("source").GetString() == ".planning/PROJECT.md" && l.GetProperty("target").GetString() == ".planning/STATE.md");
    }

    [Fact]
    public async Task BrowserRunsCommandsInTheProjectSessionAndSavesAnEvidenceBundle()
    {
        using var sample = new SampleProject();
        using var env = new StandInEnvironment(null, ("GSD_BROWSER_HOME", Path.Combine(sample.Temp, "gsd-browser")));
        using var site = new Site("<html><head><title>Demo</title></head><body><h1>Přihlášení</h1><button>Přihlásit</button></body></html>");
        using var browser = new GsdBrowserService { ProjectRoot = sample.Root };
        var output = new List<string>();
        browser.OutputReceived += line => { lock (output) output.Add(line); };

        var (navigated, _) = await browser.RunCommandAsync(["navigate", site.Url]);
        var snapshot = await browser.RunCommandAsync(["snapshot"]);
        var (saved, saveOutput) = await browser.SaveEvidenceAsync(sample.Root, "login-check");
        var viewer = await browser.StartViewerAsync();
        await browser.StopViewerAsync();

        Assert.Equal((0, 0, 0), (navigated, snapshot.exitCode, saved));
        Assert.Contains("heading \"Přihlášení\"", snapshot.stdout);
        var bundle = Path.Combine(sample.Planning, "evidence", "login-check");
        Assert.Contains(bundle, saveOutput);
        Assert.True(File.Exists(Path.Combine(bundle, "screenshot.png")));
        Assert.Contains("Přihlásit", File.ReadAllText(Path.Combine(bundle, "snapshot.json")));
        Assert.Contains(output, line => line.Contains("--session " + GsdProjectIntegration.BrowserSession(sample.Root) + " snapshot"));
        Assert.StartsWith("http://127.0.0.1:", viewer);
    }

    /// <summary>One page served on a free loopback port.</summary>
    private sealed class Site : IDisposable
    {
        private readonly HttpListener _listener = new();

        public string Url { get; }

        public Site(string page)
        {
            Url = $"http://127.0.0.1:{Wait.FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    var bytes = Encoding.UTF8.GetBytes(page);
                    context.Response.ContentType = "text/html; charset=utf-8";
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
