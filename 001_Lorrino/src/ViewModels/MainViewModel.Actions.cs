using Lorrino.Dialogs;
using Lorrino.Services;
using Lorrino.Services.Platform;

namespace Lorrino.ViewModels;

/// <summary>The command handlers the other pieces declare commands for but do not hold.</summary>
public sealed partial class MainViewModel
{
    /// <summary>A screen that is locked lands on Account (CurrentView), which then loads as opening Účet does.</summary>
    private RelayCommand Go(ViewKind kind, Action? load = null) => new(() =>
    {
        CurrentView = kind;
        if (CurrentView == kind) load?.Invoke();
        else GoAccount.Execute(null);
    });

    private string? ProjectRoot() => CurrentProject?.RootPath ?? (string.IsNullOrWhiteSpace(SelectedProjectPath) ? null : SelectedProjectPath);

    private static string? RecentPath(object? p) => p is RecentProjectsService.RecentEntry entry ? entry.Path : p as string;

    private async Task LogoutAsync()
    {
        var email = License?.Email;
        // The work poll stops before its token is revoked, so it reports no refusal afterwards.
        _dispatch.Unregister();
        if (License?.SessionToken is { } token) await _authService.LogoutAsync(token);
        _accountTimer.Stop();
        License = null;
        UserName = UserOrganization = UserRole = "";
        _featureGates = new();
        _entitlements = new();
        _globalFeatureFlags = new();
        _myLimits = null;
        Raise(nameof(EntitledFeatureLabels));
        Raise(nameof(HermesRemoteLicensed));
        Raise(nameof(HermesLicenseDisplay));
        Raise(nameof(IsRemoteHermesMode));
        Raise(nameof(MyPlanSummary));
        MyDevices.Clear();
        MyRunners.Clear();
        SupportTickets.Clear();
        Interlocked.Exchange(ref _dashboardOpenState, 0);
        IsLocked = false;
        CurrentView = ViewKind.Home;
        _audit.Security("logout", "odhlášen (" + email + ")", "ok");
    }

    /// <summary>The tier is a licence code: premium_1m, premium_6m, premium_1y or fulltime.</summary>
    private async Task StartCheckoutAsync(string? tier)
    {
        if (License?.SessionToken is not { } token || string.IsNullOrWhiteSpace(tier) || BillingBusy) return;
        await OpenBillingPageAsync(() => _authService.StartCheckoutAsync(token, tier));
    }

    private async Task OpenBillingPortalAsync()
    {
        if (License?.SessionToken is not { } token || BillingBusy) return;
        await OpenBillingPageAsync(() => _authService.StartPortalAsync(token));
    }

    private async Task OpenBillingPageAsync(Func<Task<string?>> request)
    {
        BillingBusy = true;
        try
        {
            var url = await request();
            if (string.IsNullOrWhiteSpace(url)) { AccountStatusMessage = "Server nevrátil odkaz na platební stránku."; return; }
            ShellIntegration.OpenUrl(url);
            AccountStatusMessage = "Platební stránka je otevřená v prohlížeči.";
        }
        catch (Exception ex) { AccountStatusMessage = ex.Message; }
        finally { BillingBusy = false; }
    }

    private async Task SaveProfileAsync()
    {
        if (License?.SessionToken is not { } token) return;
        try
        {
            await _authService.UpdateProfileAsync(token, UserName, UserOrganization, UserRole);
            AccountStatusMessage = "Profil uložen.";
            await RefreshAccountStateAsync();
        }
        catch (Exception ex) { AccountStatusMessage = "Profil se nepodařilo uložit: " + ex.Message; }
    }

    private void SwitchTheme(ThemeKind kind)
    {
        _themeService.ApplyTheme(kind);
        CurrentTheme = kind;
    }

    /// <summary>Another tab switched the theme the tabs share.</summary>
    internal void SyncTheme(ThemeKind kind) => CurrentTheme = kind;

    /// <summary>A remote stop: the caller has set _agentStopWasRequested, so StopAgentWithPauseAsync would return at once.</summary>
    private void StopAgent()
    {
        if (_activeAgentRun is { } run) TryJournal(() => _recovery.Checkpoint(run.Id));
        AgentStatus = "Zastavuji…";
        AgentStopRequested?.Invoke();
    }

    /// <summary>RoadmapWriterService finds the phase by its name, which is safer than the number (1 also matches 10).</summary>
    private void TogglePlan(object? p)
    {
        if (p is not PlanViewModel plan || CurrentProject?.HasPlanning != true) return;
        if (!_roadmapWriter.TogglePlan(Path.Combine(CurrentProject.RootPath, ".planning", "ROADMAP.md"), plan.PhaseName, plan.Name)) return;
        plan.Done = !plan.Done;
        AllPhases.FirstOrDefault(phase => phase.Plans.Contains(plan))?.RefreshStatus();
        Raise(nameof(PlansOverallProgress));
        RefreshDashboardPhases();
    }

    private string? GuidedStatePath() =>
        CurrentProject?.HasPlanning == true ? Path.Combine(CurrentProject.RootPath, ".planning", "STATE.md") : null;

    private void StartGuidedStep(object? p)
    {
        if (p is GuidedStepViewModel step && GuidedStatePath() is { } state)
            WriteGuidedStep(state, step.Name, "Guided: začátek kroku " + step.Name);
    }

    /// <summary>Completing or skipping moves Current Step to the next step; after Ship it becomes "Done".</summary>
    private async Task FinishGuidedStepAsync(object? p, bool skip)
    {
        if (p is not GuidedStepViewModel step || GuidedStatePath() is not { } state) return;
        if (skip && await MessageBoxHelper.ShowAsync($"Opravdu přeskočit krok {step.Name}?", "Průvodce",
                MessageBoxHelper.MessageBoxButton.YesNo, MessageBoxHelper.MessageBoxImage.Question) != MessageBoxHelper.MessageBoxResult.Yes)
            return;
        var next = GuidedSteps.SkipWhile(s => s != step).Skip(1).FirstOrDefault()?.Name ?? "Done";
        WriteGuidedStep(state, next, $"Guided: krok {step.Name} {(skip ? "přeskočen" : "dokončen")}");
        if (next == "Done" && !skip && await MessageBoxHelper.ShowAsync("Fáze je odeslaná. Přejít na Post-Phase Ritual?", "Průvodce",
                MessageBoxHelper.MessageBoxButton.YesNo, MessageBoxHelper.MessageBoxImage.Question) == MessageBoxHelper.MessageBoxResult.Yes)
            GoPostPhaseRitual.Execute(null);
    }

    private void WriteGuidedStep(string statePath, string stepName, string timelineText)
    {
        var text = File.Exists(statePath) ? File.ReadAllText(statePath) : "";
        if (!_stateWriter.SetCurrentStep(statePath, stepName) && !text.Contains("## Current Step"))
            AtomicFile.WriteAllText(statePath, text.TrimEnd() + $"\n\n## Current Step\n{stepName}\n");
        _stateWriter.AddTimelineEvent(statePath, timelineText);
        RefreshGuided();
    }

    /// <summary>
    /// Filters are only added, never cleared: a cleared list would reset the bound selection, whose setter
    /// refreshes the evidence again.
    /// </summary>
    private void ShowEvidenceSummary(IEnumerable<EvidenceService.EvidenceItem> items)
    {
        var phases = (CurrentProject?.Phases.Select(p => "Phase " + p.NumberLabel) ?? []).Concat(items.Select(i => i.Phase));
        foreach (var phase in phases.Prepend("Všechny fáze").Where(p => p != "—").Distinct().Except(EvidencePhaseFilters).ToList())
            EvidencePhaseFilters.Add(phase);
        EvidenceScreenshotsText = EvidenceItems.Count(i => i.Kind == "Screenshot").ToString();
        EvidenceLogsText = EvidenceItems.Count(i => i.Kind == "Log").ToString();
        EvidenceDecisionsText = EvidenceItems.Count(i => i.Kind == "Rozhodnutí").ToString();
    }

    private async Task BrowserDaemonAsync(bool start)
    {
        DaemonStatus = start ? "Spouštím daemon..." : "Zastavuji daemon...";
        var ok = start ? await _browser.StartDaemonAsync() : await _browser.StopDaemonAsync();
        DaemonStatus = ok ? (start ? "Daemon běží." : "Daemon zastaven.") : "Selhalo — viz terminál.";
    }

    /// <summary>The security switches; each one saves all of them, so the other tabs reload them.</summary>
    internal static readonly string[] SecuritySettingNames =
    [
        nameof(TwoFactorEnabled), nameof(LockOnInactivityEnabled), nameof(AgentSandboxEnabled), nameof(DestructiveConfirmEnabled),
        nameof(AuditLogEnabled), nameof(MaskSensitiveDataEnabled), nameof(AutoLogoutTokensEnabled), nameof(HermesRemoteEnabled),
    ];

    /// <summary>Another tab saved the security settings: this tab applies the saved values and shows them.</summary>
    internal void ReloadSecuritySettings()
    {
        if (_settingsService.Load() == new SettingsService.SecuritySettings(_twoFactorEnabled, _lockOnInactivityEnabled,
                _agentSandboxEnabled, _destructiveConfirmEnabled, _auditLogEnabled, _maskSensitiveDataEnabled,
                _autoLogoutTokensEnabled, _hermesRemoteEnabled)) return;
        LoadSecuritySettings();
        foreach (var name in SecuritySettingNames) Raise(name);
        Raise(nameof(IsRemoteHermesMode));
    }
}
