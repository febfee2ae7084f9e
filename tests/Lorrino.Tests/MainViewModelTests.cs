/*
 * Drives MainViewModel tabs and their MainWindowViewModel host against a BackendServer whose URL
 * goes into LORRINO_BACKEND_URL. The tests cover signing up and out, the device and machine lists,
 * runs assigned to this machine, locking and unlocking, screens gated by the account, checkout,
 * extra workspaces and themes. Every tab is recorded in _tabs so Dispose can shut it down before
 * the server stops and the temporary folder is removed. Sign-in, licence refresh and account
 * loading finish in the background, so most checks poll with Wait.Until rather than asserting
 * right after a command.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Lorrino.Services;
using Lorrino.ViewModels;

namespace Lorrino.Tests;

/// <summary>The main view model (one workspace tab) and its tab host, signed in against the backend stand-in.</summary>
[Collection("backend")]
public sealed class MainViewModelTests : IDisposable
{
    /// <summary>
    /// Shared by sign-up and the unlock test, which has to type the same account password.
    /// </summary>
    private const string Password = "tajne-heslo-1";
    private readonly BackendServer _server = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("lorrino-mvm-").FullName;
    /// <summary>
    /// NewTab adds its tabs here; tabs the host creates through NewWorkspaceCommand are added by
    /// hand so Dispose shuts them down too.
    /// </summary>
    private readonly List<MainViewModel> _tabs = [];

    /// <summary>
    /// Set before any tab exists, so every AuthService built later talks to this test's server.
    /// </summary>
    public MainViewModelTests() => Environment.SetEnvironmentVariable("LORRINO_BACKEND_URL", _server.Url);

    public void Dispose()
    {
        // Tabs are shut down first, because they may still be polling the server that is disposed
        // next.
        foreach (var tab in _tabs) tab.Shutdown();
        _server.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>A tab that leaves the machine alone: no theme, tools, stored session or last project.</summary>
    private MainViewModel NewTab(bool restoreAccount = false)
    {
        // Audit and recovery files go into the temporary folder, and environment setup and project
        // restore are off.
        var tab = new MainViewModel(new MainViewModelOptions
        {
            InitializeEnvironment = false, RestoreAccount = restoreAccount, RestoreProject = false,
            AuditDirectory = Path.Combine(_dir, "audit"),
            Recovery = new RunRecoveryService(Path.Combine(_dir, "recovery")),
        });
        _tabs.Add(tab);
        return tab;
    }


    private static async Task<string> SignUpAsync(MainViewModel tab)
    {
        // A new Guid makes every address unique, so one tab can register a second account after
        // signing out, as a later test does.
        var email = $"jana{Guid.NewGuid():N}@firma.cz";
        // Register mode creates a new account on the server instead of signing in to an existing
        // one.
        tab.LoginVm.IsRegisterMode = true;
        tab.LoginVm.Email = email;
        tab.LoginVm.Password = Password;
        tab.LoginVm.SubmitCommand.Execute(null);
        // SubmitCommand returns before the request completes, so the helper waits for
        // IsAuthenticated.
        await Wait.Until(() => tab.IsAuthenticated);
        return email;
    }

    [AvaloniaFact]
    public async Task SigningInLoadsTheAccountAndSigningOutClearsIt()
    {
        var tab = NewTab();
        var email = await SignUpAsync(tab);

        Assert.Equal("Free", tab.LicenseTierDisplay);
        Assert.Equal("Aktivní", tab.LicenseStatusDisplay);
        Assert.Equal(email, tab.LockedAsText);
        // A new account is expected on the Free tier, with premium screens locked.
        Assert.True(tab.IsPremiumLocked);
        // Reporting the device and registering the machine run in the background after sign-in, so the
        // Account screen is opened again until both have reached the server.
        for (var tries = 0; tries < 60; tries++)
        {
            tab.GoAccount.Execute(null);
            await Task.Delay(500, TestContext.Current.CancellationToken);
            if (tab.MyDevices.Count == 1 && tab.MyRunners.Count == 1) break;
        }
        Assert.True(tab.MyDevices.Count == 1 && tab.MyRunners.Count == 1);
        Assert.Equal(Environment.MachineName, tab.MyDevices[0].Name);
        Assert.Equal(MainViewModel.ViewKind.Account, tab.CurrentView);

        // Signing out must empty the account lists and return to Home; a fresh AuthService then
        // finds no persisted token.
        tab.LogoutCommand.Execute(null);
        await Wait.Until(() => !tab.IsAuthenticated);
        Assert.Equal("—", tab.LicenseTierDisplay);
        Assert.Empty(tab.MyDevices);
        Assert.Empty(tab.MyRunners);
        Assert.Equal(MainViewModel.ViewKind.Home, tab.CurrentView);
        Assert.Null(new AuthService().LoadPersistedToken());
    }

    /// <summary>
    /// Each attempt reopens Account so the machine list is reloaded, and the short sleep lets that
    /// reload land before the count is read.
    /// </summary>
    private static Task MachineListedAsync(MainViewModel tab) =>
        Wait.Until(() => { tab.GoAccount.Execute(null); Thread.Sleep(100); return tab.MyRunners.Count == 1; });

    /// <summary>Assigns a run to the tab's machine (the stand-in's test-only call) and waits until the tab has failed it.</summary>
    private async Task AssignedRunIsFailedAsync(MainViewModel tab, string agent)
    {
        using var http = new HttpClient();
        // The tab's session token authorises the server's test-only endpoints.
        http.DefaultRequestHeaders.Authorization = new("Bearer", tab.License!.SessionToken);
        // Assigns a run to the first machine listed for this account and reads back the created
        // run, whose id is used to poll its status.
        var run = await (await http.PostAsJsonAsync(_server.Url + "/v1/test/assignment",
            new { runner_id = tab.MyRunners[0].Id, agent, task = "Úkol" }, TestContext.Current.CancellationToken))
            .Content.ReadFromJsonAsync<JsonElement>(TestContext.Current.CancellationToken);
        var url = _server.Url + "/v1/test/runs/" + run.GetProperty("id").GetString();
        // Polls the run's status until it reads failed, with a longer limit of 10_000 passed to
        // Wait.Until.
        await Wait.Until(() => http.GetFromJsonAsync<JsonElement>(url).Result.GetProperty("status").GetString() == "failed", 10_000);
    }

    [AvaloniaFact]
    public async Task AfterSignOutTheNextSignInPollsTheMachinesWorkWithItsOwnAccount()
    {
        var tab = NewTab();
        // Signs up, waits for the machine, signs out and signs up again with a new address on the
        // same tab, so the second account owns the machine being polled.
        await SignUpAsync(tab);
        await MachineListedAsync(tab);
        tab.LogoutCommand.Execute(null);
        await Wait.Until(() => !tab.IsAuthenticated);
        await SignUpAsync(tab);
        await MachineListedAsync(tab);

        // The old poll would wait out its long poll on the first account's machine before this one's work is fetched.
        // No project is open, so the tab takes the run and fails it.
        await AssignedRunIsFailedAsync(tab, "claude");
    }

    [AvaloniaFact]
    public async Task AnAssignedRunWhoseStartIsRefusedIsFailedAndTheTabIsFreeAgain()
    {
        var tab = NewTab();
        await SignUpAsync(tab);
        // Selecting the temporary folder as the project lets the tab accept the run, so the
        // failure comes from the refused harness start.
        tab.SelectedProjectPath = _dir;
        await MachineListedAsync(tab);

        // No agent screen is open, so the harness start is refused after it was taken.
        await AssignedRunIsFailedAsync(tab, "lh-harness");
        // After the failed start the tab must release the project again.
        Assert.False(tab.IsProjectLocked);
    }

    [AvaloniaFact]
    public async Task StoredSessionSignsInAtStart()
    {
        // The first tab's sign-up stores the session; the second tab, built with restoreAccount
        // true, must sign in from it without any input.
        var email = await SignUpAsync(NewTab());

        var restored = NewTab(restoreAccount: true);

        await Wait.Until(() => restored.IsAuthenticated);
        Assert.Equal(email, restored.License!.Email);
    }

    [AvaloniaFact]
    public async Task UnlockingNeedsTheAccountPassword()
    {
        var tab = NewTab();
        await SignUpAsync(tab);
        // ShareLock(true) locks the tab; unlocking then depends on the password being accepted by
        // the server.
        tab.ShareLock(true);

        tab.UnlockPassword = "spatne-heslo";
        tab.UnlockCommand.Execute(null);
        // A wrong password leaves the tab locked and still signed in, with an error text once the
        // request has finished.
        await Wait.Until(() => !tab.UnlockBusy && tab.UnlockError.Length > 0);
        Assert.True(tab.IsLocked);
        Assert.True(tab.IsAuthenticated);

        tab.UnlockPassword = Password;
        tab.UnlockCommand.Execute(null);
        await Wait.Until(() => !tab.IsLocked);
        // A successful unlock clears the error from the earlier failed attempt.
        Assert.Equal("", tab.UnlockError);
    }

    [AvaloniaFact]
    public async Task GatedScreenRedirectsToAccountWithTheReasonInEveryTab()
    {
        var tab = NewTab();
        // The host is built around the first tab; NewWorkspaceCommand adds a second tab and makes
        // it SelectedWorkspace.
        var host = new MainWindowViewModel(tab);
        var email = await SignUpAsync(tab);
        tab.NewWorkspaceCommand.Execute(null);
        var other = host.SelectedWorkspace;
        _tabs.Add(other);
        // The server marks the Runs screen as premium for this account, and refreshing the licence
        // in one tab must gate it in the other tab too.
        await _server.SetAccountAsync(new { email, gates = new Dictionary<string, string> { ["Runs"] = "premium" } });

        tab.RefreshLicenseCommand.Execute(null);
        await Wait.Until(() => tab.IsScreenLocked(MainViewModel.ViewKind.Runs));
        other.GoRuns.Execute(null);
        Assert.Equal(MainViewModel.ViewKind.Account, other.CurrentView);
        // Landing on Account loads its limits and prices, as opening Účet does.
        await Wait.Until(() => other.MyPlanSummary != "" && other.AccountPrices!.MonthlyText != "—");
        tab.GoRuns.Execute(null);

        Assert.Equal(MainViewModel.ViewKind.Account, tab.CurrentView);
        // The status message on Account names the screen that was refused.
        Assert.Contains("Runs", tab.AccountStatusMessage);
        // Cloud is not gated here, so navigating to it still works after the redirect.
        tab.GoCloud.Execute(null);
        Assert.Equal(MainViewModel.ViewKind.Cloud, tab.CurrentView);
    }

    [AvaloniaFact]
    public async Task CheckoutOnAFreeAccountShowsTheRefusal()
    {
        var tab = NewTab();
        await SignUpAsync(tab);

        // The server refuses payments for this account, and the refusal text is expected as the
        // status message with billing management still unavailable.
        tab.StartCheckoutCommand.Execute("premium_1m");
        await Wait.Until(() => !tab.BillingBusy && tab.HasAccountStatusMessage);

        Assert.Equal("Platby nejsou v testovacím prostředí dostupné.", tab.AccountStatusMessage);
        Assert.False(tab.CanManageBilling);
        Assert.False(tab.OpenBillingPortalCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task StopAndAStaleAbortOnTheRunsScreenShowTheirResultAfterTheListIsRefreshed()
    {
        var tab = NewTab();
        await SignUpAsync(tab);
        // A separate DispatchService registers another machine under the same session and starts
        // one run, so the Runs screen shows a single card.
        using var machine = new DispatchService();
        await machine.RegisterAsync(tab.License!.SessionToken, "dilna");
        await machine.StartRunAsync("Úkol", "claude", null, 0, _dir);
        tab.GoRuns.Execute(null);
        await Wait.Until(() => tab.Runs.Count == 1);

        var card = tab.Runs[0];
        tab.RunStop.Execute(card);
        // After Stop the list is reloaded, which gives a new card instance alongside the status
        // text.
        await Wait.Until(() => tab.Runs[0] != card && tab.RunsStatus == "Pokyn odeslán — stroj běh zastaví, jakmile si ho vyzvedne.");

        card = tab.Runs[0];
        // The run is reported completed before the abort, so the abort is stale and the screen
        // shows the changed-run message after reloading.
        await machine.ReportStatusAsync("completed");
        tab.RunAbort.Execute(card);
        await Wait.Until(() => tab.Runs[0] != card && tab.RunsStatus == "Běh se mezitím změnil. Obnov seznam a zkus to znovu.");
    }

    [AvaloniaFact]
    public async Task NewWorkspaceSharesTheAccountAndClosesAgain()
    {
        var first = NewTab();
        var host = new MainWindowViewModel(first);
        // Before anyone signs in, no new workspace can be opened.
        Assert.False(first.NewWorkspaceCommand.CanExecute(null));
        await SignUpAsync(first);
        var recent = new RecentProjectsService();
        var saved = recent.Load();
        recent.AddOrUpdate(saved, "projekt", _dir, "bez ROADMAP");

        first.NewWorkspaceCommand.Execute(null);
        var second = host.SelectedWorkspace;
        _tabs.Add(second);
        recent.Save(saved);
        // The new tab is expected to list the saved project first among its recent entries.
        Assert.Equal(_dir, second.RecentEntries[0].Path);
        Assert.Equal([first, second], host.Workspaces);
        // Both tabs hold the same License, and a theme switched in one is seen in the other.
        Assert.Equal(first.License, second.License);
        Assert.Equal("Free", second.LicenseTierDisplay);
        Assert.True(second.CloseWorkspaceCommand.CanExecute(null));

        first.SwitchThemeCommand.Execute("Dracula");
        Assert.Equal(ThemeKind.Dracula, second.CurrentTheme);

        // Closing the second tab selects the first again, and the last remaining tab cannot be
        // closed.
        second.CloseWorkspaceCommand.Execute(null);
        Assert.Equal([first], host.Workspaces);
        Assert.Same(first, host.SelectedWorkspace);
        Assert.False(first.CloseWorkspaceCommand.CanExecute(null));

        first.NewWorkspaceCommand.Execute(null);
        _tabs.Add(host.SelectedWorkspace);
        // Signing out in the first tab also signs out the newly selected tab and turns off
        // workspace management there.
        first.LogoutCommand.Execute(null);
        await Wait.Until(() => !first.IsAuthenticated);
        Assert.False(host.SelectedWorkspace.IsAuthenticated);
        Assert.False(host.SelectedWorkspace.CanManageWorkspaces);
    }

    [AvaloniaFact]
    public void SwitchThemeCommandChangesTheTheme()
    {
        var tab = NewTab();

        tab.SwitchThemeCommand.Execute("Light");

        Assert.Equal(ThemeKind.Light, tab.CurrentTheme);
        Assert.True(tab.IsLight);
        Assert.Equal([ThemeKind.Light], tab.AvailableThemes.Where(t => t.IsActive).Select(t => t.Kind));
        // The accent brush in the application resources must equal the Light palette's primary
        // colour, and a new ThemeService must load Light as the persisted choice.
        Assert.Equal(Color.Parse(ThemeOption.PaletteFor(ThemeKind.Light).Primary),
            ((ISolidColorBrush)Application.Current!.FindResource("AccentPrimaryBrush")!).Color);
        Assert.Equal(ThemeKind.Light, new ThemeService().LoadPersistedTheme());
    }
}
