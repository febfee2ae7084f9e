using System.Security.Cryptography;
using Lorrino.Services;
using Lorrino.ViewModels;
using Velopack.Locators;

namespace Lorrino.Tests;

public class PlatformTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lorrino-platform-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void AuditLogMasksSecretsRecordsBlockedWhenOffAndReadsNewestFirst()
    {
        var audit = new AuditLogService(_dir) { Enabled = true, MaskSensitive = true };
        audit.Git("push", "git push https://jan:ghp_abcdefghijklmnopqrstuvwxyz0123@example.test/app.git");
        audit.Enabled = false;
        audit.Agent("start", "claude v /src/app");
        audit.Blocked("agent.start", "api_key=tajne123 mimo projekt");

        var entries = new AuditLogService(_dir).ReadRecent();

        Assert.Equal(2, entries.Count);
        Assert.Equal(("security", "agent.start", "blocked"), (entries[0].Category, entries[0].Verb, entries[0].Outcome));
        Assert.DoesNotContain("tajne123", entries[0].Text);
        Assert.Equal(("git", "push", "ok"), (entries[1].Category, entries[1].Verb, entries[1].Outcome));
        Assert.DoesNotContain("ghp_", entries[1].Text);
    }

    [Fact]
    public void SecuritySettingsDefaultOnFirstStartAndLoadBackAfterSave()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorrino", "settings.json");
        if (File.Exists(path)) File.Delete(path);
        var settings = new SettingsService();
        Assert.Equal(new SettingsService.SecuritySettings(false, false, true, true, true, true, true, false), settings.Load());

        var changed = new SettingsService.SecuritySettings(true, true, false, false, false, false, false, true);
        settings.Save(changed);

        Assert.True(File.Exists(path));
        Assert.Equal(changed, new SettingsService().Load());
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void SecuritySwitchInOneTabReachesTheOtherTabs()
    {
        var first = new MainViewModel(new MainViewModelOptions
        {
            InitializeEnvironment = false, RestoreAccount = false, RestoreProject = false, AuditDirectory = _dir,
            Recovery = new RunRecoveryService(Path.Combine(_dir, "recovery")),
        });
        var host = new MainWindowViewModel(first);
        host.AddWorkspace();
        var second = host.SelectedWorkspace;

        first.AgentSandboxEnabled = !first.AgentSandboxEnabled;

        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        Assert.Equal(first.AgentSandboxEnabled, second.AgentSandboxEnabled);
        host.Shutdown();
    }

    [Theory]
    [InlineData("git worktree remove --force /src/app-ui", true)]
    [InlineData("git reset --hard HEAD~1", true)]
    [InlineData("git branch -D gsd/ui", true)]
    [InlineData("rm -rf build", true)]
    [InlineData("git status", false)]
    [InlineData("git branch -d gsd/ui", false)]
    [InlineData("git worktree remove /src/app-ui", false)]
    public void DestructiveCommandsNeedConfirmationWhileTheCheckIsOn(string command, bool destructive)
    {
        var policy = new SecurityPolicyService();
        Assert.Equal(destructive, policy.NeedsConfirmation(command));
        policy.DestructiveConfirmEnabled = false;
        Assert.False(policy.NeedsConfirmation(command));
    }

    [Fact]
    public void SandboxRefusesAgentStartOutsideTheOpenProject()
    {
        var root = Path.Combine(_dir, "app");
        var policy = new SecurityPolicyService { SandboxEnabled = true };

        Assert.False(policy.CheckAgentLaunch(Path.Combine(_dir, "other"), root, false).Allowed);
        Assert.False(policy.CheckAgentLaunch(root + "-copy", root, false).Allowed);
        Assert.False(policy.CheckAgentLaunch(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), null, false).Allowed);
        var inside = policy.CheckAgentLaunch(Path.Combine(root, "src"), root, bypassRequested: true);
        Assert.True(inside.Allowed);
        Assert.False(inside.BypassAllowed);
        Assert.NotEmpty(inside.Reason);

        policy.SandboxEnabled = false;
        var open = policy.CheckAgentLaunch(Path.Combine(_dir, "other"), root, bypassRequested: true);
        Assert.True(open.Allowed && open.BypassAllowed);
    }

    [Fact]
    public async Task UpdatePanelWithoutFeedReportsNotConfigured()
    {
        var vm = new UpdateViewModel(new UpdateService(feed: null));

        Assert.False(vm.IsUpdateSourceConfigured);
        Assert.False(vm.CanCheck);
        await vm.CheckForUpdatesAsync();
        Assert.False(vm.HasUpdate);
        Assert.False(vm.HasError);
    }

    [Fact]
    public async Task UpdatePanelFindsAndDownloadsAnUpdateFromALocalFeed()
    {
        var feed = Directory.CreateDirectory(Path.Combine(_dir, "feed")).FullName;
        var package = Path.Combine(feed, "Lorrino-2.0.0-full.nupkg");
        File.WriteAllBytes(package, "balíček"u8.ToArray());
        var bytes = File.ReadAllBytes(package);
        File.WriteAllText(Path.Combine(feed, "releases.release.json"), $$"""
            {"Assets":[{"PackageId":"Lorrino","Version":"2.0.0","Type":"Full","FileName":"Lorrino-2.0.0-full.nupkg",
              "SHA1":"{{Convert.ToHexString(SHA1.HashData(bytes))}}","SHA256":"{{Convert.ToHexString(SHA256.HashData(bytes))}}",
              "Size":{{bytes.Length}},"NotesMarkdown":"Opravy chyb"}]}
            """);
        var packages = Directory.CreateDirectory(Path.Combine(_dir, "packages")).FullName;
        var vm = new UpdateViewModel(new UpdateService(feed, new TestVelopackLocator("Lorrino", "1.0.0", packages)));

        await vm.CheckForUpdatesAsync();
        Assert.True(vm.HasUpdate, vm.ErrorText);
        Assert.Equal("Nová verze: 2.0.0", vm.UpdateVersionText);
        Assert.Equal("Opravy chyb", vm.ReleaseNotes);

        await vm.DownloadAndInstallAsync();
        Assert.True(vm.CanRestart, vm.ErrorText);
        Assert.True(File.Exists(Path.Combine(packages, "Lorrino-2.0.0-full.nupkg")));
    }
}
