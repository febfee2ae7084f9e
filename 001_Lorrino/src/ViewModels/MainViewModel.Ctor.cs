using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Input;
using Avalonia.Threading;
using Lorrino.Dialogs;
using Lorrino.Models;
using Lorrino.Services;
using Lorrino.Services.Platform;
using Lorrino.Services.Wizard;

namespace Lorrino.ViewModels;

public sealed partial class MainViewModel
{
    internal MainViewModel(MainViewModelOptions options)
    {
        _runtimeOptions = options;
        _audit = new AuditLogService(options.AuditDirectory);
        _dispatch = options.Dispatch ?? new DispatchService();
        _launchDiagnostics = options.Diagnostics ?? new LaunchDiagnosticsService();
        _recovery = options.Recovery ?? new RunRecoveryService();
        _runner = new ProjectRunnerService();
        _claudeStats = new ClaudeSessionStatsService();
        _idleLock = new IdleLockService();
        _agentService = new EmbeddedAgentSession(this);
        UpdateVm = new UpdateViewModel(_updateService);

        LoginVm = new LoginViewModel(_authService);
        AgentsVm = new AgentsViewModel(options.InitializeEnvironment);
        GovernanceVm = new GovernanceViewModel(_audit);
        CloudStorageVm = new CloudStorageViewModel();
        PostPhaseRitualVm = new PostPhaseRitualViewModel(new PostPhaseRitualService());
        OnboardingVm = new OnboardingViewModel();
        AgentDiagnostics = new LaunchDiagnosticsViewModel(NavigateDiagnostic);
        RunnerDiagnostics = new LaunchDiagnosticsViewModel(NavigateDiagnostic);

        _accountTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        _accountTimer.Tick += (_, _) => { _ = RefreshAccountStateAsync(); _ = RefreshGlobalFeaturesAsync(); };
        _checkpointTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _runnerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _runnerTimer.Tick += (_, _) => UpdateRunnerMetrics();

        _agentLanguageCode = LanguageService.Current;
        // Sets the token lifetime, so it runs before the session is restored.
        LoadSecuritySettings();

        LoginVm.Authenticated += OnAuthenticated;
        // Locked fires on a timer thread.
        _idleLock.Locked += () => Dispatcher.UIThread.Post(LockNow);
        UpdateVm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(UpdateViewModel.HasUpdate)) return;
            var appeared = UpdateVm.HasUpdate && !UpdateAvailable;
            UpdateAvailable = UpdateVm.HasUpdate;
            UpdateBadgeText = UpdateVm.HasUpdate ? UpdateVm.UpdateVersionText : "";
            if (appeared) UpdatePromptVisible = true;
        };
        _dispatch.AssignmentHandler = HandleAssignmentAsync;
        _dispatch.Diagnostic += OnDispatchDiagnostic;
        _claudeStats.StatsChanged += OnClaudeStats;
        _runner.StateChanged += () => Dispatcher.UIThread.Post(RefreshStateLive);
        _cli.OutputReceived += line => Dispatcher.UIThread.Post(() => CliOutput += line + Environment.NewLine);
        _cli.Exited += code => Dispatcher.UIThread.Post(() =>
        {
            CliRunning = false;
            StatusMessage = code == 0 ? "GSD Core nainstalováno." : $"npx skončil s kódem {code}";
            RefreshGsdStatus();
        });
        _conversionService.OutputReceived += line => Dispatcher.UIThread.Post(() => ConversionOutput += line + Environment.NewLine);
        _installer.StatusDetected += (kind, status) => Dispatcher.UIThread.Post(() => { ApplyCliStatus(kind, status); UpdateSetupOverallStatus(); });
        _installer.OutputReceived += line => Dispatcher.UIThread.Post(() => SetupTerminalOutput += line + Environment.NewLine);
        _graphify.OutputReceived += line => Dispatcher.UIThread.Post(() => SetupTerminalOutput += line + Environment.NewLine);
        _browser.OutputReceived += line => Dispatcher.UIThread.Post(() => BrowserTerminalOutput += line + Environment.NewLine);
        Runs.CollectionChanged += (_, _) => { Raise(nameof(RunCount)); Raise(nameof(HasRuns)); Raise(nameof(RunCountText)); };
        SupportTickets.CollectionChanged += (_, _) => Raise(nameof(HasSupportTickets));
        Worktrees.CollectionChanged += (_, _) => Raise(nameof(WorktreeCount));
        Config.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is not (nameof(WizardOptions.TargetPath) or nameof(WizardOptions.GlobalInstall))) return;
            Raise(nameof(CanResumeAtTarget));
            (ResumeProjectAtTarget as RelayCommand)?.RaiseCanExecuteChanged();
            RefreshGsdStatus();
        };
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(CurrentProject)) return;
            _browser.ProjectRoot = CurrentProject?.RootPath;
            Raise(nameof(AutomationProjectInfo));
        };

        AvailableThemes = Enum.GetValues<ThemeKind>()
            .Select(k => new ThemeOption(k, ThemeNames[k].Name, ThemeNames[k].Description, ThemeOption.PaletteFor(k),
                () => CurrentTheme == k, SwitchTheme))
            .ToList();
        var theme = _themeService.LoadPersistedTheme();
        if (options.InitializeEnvironment) _themeService.ApplyTheme(theme);
        CurrentTheme = theme;

        // Shell and account
        UnlockCommand = new RelayCommand(async () => await UnlockAsync(), () => !UnlockBusy);
        TwoFactorConfirmCommand = new RelayCommand(ConfirmTwoFactor);
        TwoFactorCancelCommand = new RelayCommand(() => CloseTwoFactor(false));
        LogoutCommand = new RelayCommand(async () => await LogoutAsync());
        StartCheckoutCommand = new RelayCommand(async p => await StartCheckoutAsync(p as string), _ => !BillingBusy);
        OpenBillingPortalCommand = new RelayCommand(async () => await OpenBillingPortalAsync(), () => CanManageBilling && !BillingBusy);
        RefreshLicenseCommand = new RelayCommand(async () =>
        {
            await RefreshAccountStateAsync();
            await RefreshAccountPricesAsync();
            await RefreshGlobalFeaturesAsync();
        });
        SaveProfileCommand = new RelayCommand(async () => await SaveProfileAsync());
        RefreshMyDevicesCommand = new RelayCommand(async () => await RefreshMyDevicesAsync());
        DeleteMyDeviceCommand = new RelayCommand(async p => await DeleteMyDeviceAsync(p));
        RefreshMyRunnersCommand = new RelayCommand(async () => await RefreshMyRunnersAsync());
        DeleteMyRunnerCommand = new RelayCommand(async p => await DeleteMyRunnerAsync(p));
        SwitchThemeCommand = new RelayCommand(p => { if (Enum.TryParse<ThemeKind>(p?.ToString(), out var kind)) SwitchTheme(kind); });
        SupportSubmit = new RelayCommand(async () => await SubmitSupportTicketAsync(), () => !SupportBusy);
        SupportRefresh = new RelayCommand(async () => await RefreshSupportTicketsAsync());
        OpenDashboard = new RelayCommand(async () => await OpenDashboardOnRequestAsync());
        ShowAbout = new RelayCommand(AboutDialog.Show);
        ShowCommandPalette = new RelayCommand(OpenCommandPalette);
        ShowShortcuts = new RelayCommand(() => OverlayShortcuts = true);
        ShowHelp = new RelayCommand(() => OverlayHelp = true);
        CloseOverlay = new RelayCommand(() => { OverlayShortcuts = false; OverlayHelp = false; });
        ShowUpdateWindow = new RelayCommand(() =>
        {
            if (UpdateVm.HasUpdate) { UpdatePromptVisible = true; return; }
            SelectedSettingsTabIndex = UpdatesSettingsTab;
            CurrentView = ViewKind.Setup;
        });
        AcceptUpdateCommand = new RelayCommand(async () => await AcceptUpdateAsync());
        DismissUpdateCommand = new RelayCommand(() => UpdatePromptVisible = false);

        // Navigation; a screen's data is loaded only when the screen is not locked.
        GoHome = Go(ViewKind.Home);
        GoWizard = Go(ViewKind.Wizard, RefreshWizardModels);
        GoBrowser = Go(ViewKind.Browser);
        GoRunner = Go(ViewKind.Runner);
        GoAutomation = Go(ViewKind.Automation);
        GoSetup = Go(ViewKind.Setup, () => _ = SetupRefreshAsync());
        GoPlans = Go(ViewKind.Plans, RefreshPlans);
        GoGuided = Go(ViewKind.Guided, RefreshGuided);
        GoShip = Go(ViewKind.Ship, RefreshShip);
        GoPostPhaseRitual = Go(ViewKind.PostPhaseRitual, RefreshPostPhaseRitual);
        GoAgent = Go(ViewKind.Agent);
        GoRuns = Go(ViewKind.Runs, () => _ = RefreshRunsAsync());
        GoWorktrees = Go(ViewKind.Worktrees, () => _ = RefreshWorktreesAsync());
        GoEvidence = Go(ViewKind.Evidence, () => _ = RefreshEvidenceAsync());
        GoAgenti = Go(ViewKind.Agenti);
        GoPrompty = Go(ViewKind.Prompty, () => { if (ProjectRoot() is { } root) PromptsVm.LoadPrompts(root); });
        GoEvals = Go(ViewKind.Evals, () => { if (ProjectRoot() is { } root) EvalsVm.LoadEvals(root); });
        GoGovernance = Go(ViewKind.Governance, () => GovernanceVm.RefreshCommand.Execute(null));
        GoMcp = Go(ViewKind.Mcp, RefreshMcpServers);
        GoApiconsole = Go(ViewKind.Apiconsole);
        GoTests = Go(ViewKind.Tests, RefreshTestsView);
        GoDocs = Go(ViewKind.Docs, RefreshDocs);
        GoCloud = Go(ViewKind.Cloud);
        GoAccount = Go(ViewKind.Account, () =>
        {
            _ = RefreshAccountStateAsync();
            _ = RefreshAccountPricesAsync();
            _ = RefreshSupportTicketsAsync();
            _ = RefreshMyDevicesAsync();
        });
        GoOnboarding = new RelayCommand(() => OpenOnboardingFor(SelectedProjectPath));
        GoResume = new RelayCommand(() =>
        {
            ResumeTargetPath = CurrentProject?.RootPath ?? ResumeTargetPath;
            RefreshResumeAgentOptions();
            CurrentView = ViewKind.Resume;
        });

        // Projects, wizard and resume
        BrowseTargetPath = new RelayCommand(async () =>
        {
            if (await FolderPickerService.PickFolderAsync("Vyber cílovou složku projektu") is { } path) Config.TargetPath = path;
        });
        RunNewProject = new RelayCommand(async () => await RunNewProjectAsync(), () => !CliRunning && !_cli.IsRunning);
        // Step 2 starts where step 1 (RunNewProject) installed GSD Core.
        LaunchClaudeNewProject = new RelayCommand(() => StartAgentAt(Config.TargetPath, ConvertAgentKey, WizardSelectedModel, "/gsd-new-project"),
            () => CanLaunchAgentWorkflow);
        BrowseProjectPath = new RelayCommand(async () =>
        {
            if (await FolderPickerService.PickFolderAsync("Vyber složku projektu") is not { } path) return;
            SelectedProjectPath = path;
            CurrentView = ViewKind.Browser;
        });
        OpenInExplorer = new RelayCommand(() =>
        {
            if (ProjectRoot() is { } root) ShellIntegration.OpenFolder(root);
        });
        SmartOpen = new RelayCommand(async () =>
        {
            if (await FolderPickerService.PickFolderAsync("Vyber složku projektu") is { } path) RunSmartDetection(path);
        });
        SmartPrimaryAction = new RelayCommand(ExecuteSmartAction);
        OpenRecentProject = new RelayCommand(p =>
        {
            if (RecentPath(p) is { } path && LoadProject(path)) CurrentView = ViewKind.Browser;
        });
        RemoveRecentProject = new RelayCommand(p =>
        {
            if (RecentPath(p) is { } path) RefreshRecentEntries(_recent.Remove(_recent.Load(), path));
        });
        ClearRecentProjects = new RelayCommand(() => { _recent.Save([]); RefreshRecentEntries([]); });
        RefreshProject = new RelayCommand(() =>
        {
            LoadProject(CurrentProject?.RootPath ?? SelectedProjectPath);
            if (CurrentView == ViewKind.Plans) RefreshPlans();
            if (CurrentView == ViewKind.Ship) RefreshShip();
        }, () => HasCurrentProject);
        ConvertToGsd = new RelayCommand(async () => await ConvertToGsdAsync(), () => HasCurrentProject && !ConversionRunning);
        InitGit = new RelayCommand(async () => await InitGitAsync(), () => HasCurrentProject && CurrentProjectMissingGit && !ConversionRunning);
        ResumeProject = new RelayCommand(ResumeCurrentProject, () => CanResumeCurrent && CanLaunchAgentWorkflow);
        ResumeProjectAtTarget = new RelayCommand(() => ResumeAtPath(Config.TargetPath), () => CanResumeAtTarget && CanLaunchAgentWorkflow);
        BrowseResumePath = new RelayCommand(async () =>
        {
            if (await FolderPickerService.PickFolderAsync("Vyber projekt k pokračování") is { } path) ResumeTargetPath = path;
        });
        LaunchResume = new RelayCommand(LaunchResumeExec, () => ResumeCanLaunch);
        ResumeRunGsdCore = new RelayCommand(async () => await ResumeRunGsdCoreAsync(), () => !CliRunning);
        RefreshResumeCommand = new RelayCommand(() => { RefreshResumeContext(); RefreshResumeAgentOptions(); });

        // Plans, dashboard, guided workflow, ship and the post-phase ritual
        PlansRefresh = new RelayCommand(RefreshPlans);
        TogglePlanCommand = new RelayCommand(TogglePlan, _ => CurrentProject?.HasPlanning == true);
        DashboardSelectPhase = new RelayCommand(DashboardSelectPhaseExec);
        GuidedStartStep = new RelayCommand(StartGuidedStep);
        GuidedCompleteStep = new RelayCommand(async p => await FinishGuidedStepAsync(p, skip: false));
        GuidedSkipStep = new RelayCommand(async p => await FinishGuidedStepAsync(p, skip: true));
        ResetGuidedCommand = new RelayCommand(RefreshGuided);
        ShipGenerateBody = new RelayCommand(GenerateShipBody);
        ShipExecute = new RelayCommand(async () => await ExecuteShipAsync(), () => CurrentProject?.HasPlanning == true);
        ShipOpenPrUrl = new RelayCommand(() => ShellIntegration.OpenUrl(ShipPrUrl), () => HasShipPrUrl);
        StartPostPhaseRitual = new RelayCommand(() =>
        {
            GoPostPhaseRitual.Execute(null);
            if (CurrentView == ViewKind.PostPhaseRitual) PostPhaseRitualVm.StartRitual.Execute(null);
        });
        ResetPostPhaseCommand = new RelayCommand(() =>
        {
            PostPhaseRitualVm.SkipLearnings = false;
            PostPhaseRitualVm.SkipMempalace = false;
            RefreshPostPhaseRitual();
        });

        // Agent, runner and runs
        AgentStart = new RelayCommand(() => StartAgent(null), () => CanLaunchAgentWorkflow && IsAuthenticated);
        AgentStop = new RelayCommand(async () => await StopAgentWithPauseAsync(), () => AgentIsRunning);
        RemoteHermesSend = new RelayCommand(async () => await SendRemoteHermesAsync(),
            () => IsRemoteHermesMode && !AgentIsRunning && !string.IsNullOrWhiteSpace(RemoteHermesPrompt));
        StartRunner = new RelayCommand(StartRunnerExec,
            () => !IsProjectLocked && !string.IsNullOrWhiteSpace(CurrentProject?.RootPath ?? SelectedProjectPath));
        StopRunner = new RelayCommand(async () => await StopRunnerWithPauseAsync(), () => RunnerIsRunning);
        RestartRunner = new RelayCommand(async () => await RestartRunnerWithPauseAsync(), () => RunnerIsRunning);
        ResetRunnerDefaultsCommand = new RelayCommand(() =>
        {
            SelectedMode = RunnerMode.Auto;
            MilestoneNumber = "";
            RunnerStatus = "Not started";
        }, () => !RunnerIsRunning);
        RunsRefresh = new RelayCommand(async () => await RefreshRunsAsync());
        RunStop = new RelayCommand(async p => await SendRunCommandAsync((RunViewModel)p!, "stop"), p => p is RunViewModel { IsActive: true });
        RunAbort = new RelayCommand(async p => await SendRunCommandAsync((RunViewModel)p!, "abort"), p => p is RunViewModel { IsActive: true });

        // Setup
        SetupRefresh = new RelayCommand(async () => await SetupRefreshAsync());
        SetupInstallGsdBrowser = new RelayCommand(async () => await SetupInstallGsdBrowserAsync());
        SetupInstallGsdCore = new RelayCommand(async () => await SetupInstallGsdCoreAsync(), () => GsdCanInstall);
        SetupInstallGsdPi = new RelayCommand(async () => await SetupInstallGsdPiAsync());
        SetupInstallLhHarness = new RelayCommand(async () => await SetupInstallLhHarnessAsync());
        GraphifyInstall = new RelayCommand(async () => await GraphifyInstallAsync());
        GraphifyBuildGraph = new RelayCommand(async () => await GraphifyBuildGraphAsync());
        GraphifyOpenGraph = new RelayCommand(async () => await GraphifyOpenGraphAsync());
        SetupOpenNodePage = new RelayCommand(() => ShellIntegration.OpenUrl("https://nodejs.org/en/download/"));

        // Browser automation
        BrowserNavigate = new RelayCommand(async () => await BrowserNavigateAsync());
        BrowserSnapshot = new RelayCommand(async () => await BrowserSnapshotAsync());
        BrowserScreenshot = new RelayCommand(async () => await BrowserScreenshotAsync());
        BrowserRunCommand = new RelayCommand(async () => await BrowserRunCommandAsync(BrowserCommand));
        BrowserQuickCommand = new RelayCommand(async p => await BrowserRunCommandAsync(p as string ?? ""));
        BrowserStartViewer = new RelayCommand(async () => await BrowserStartViewerAsync());
        BrowserStopViewer = new RelayCommand(async () => { await _browser.StopViewerAsync(); ViewerStatus = "Zastaveno."; });
        BrowserStartDaemon = new RelayCommand(async () => await BrowserDaemonAsync(start: true));
        BrowserStopDaemon = new RelayCommand(async () => await BrowserDaemonAsync(start: false));
        BrowserSaveEvidence = new RelayCommand(async () => await BrowserSaveEvidenceAsync(), () => CurrentProject != null);

        // Tools
        WorktreeRefresh = new RelayCommand(async () => await RefreshWorktreesAsync(), () => CurrentProject?.HasGit == true);
        WorktreeAdd = new RelayCommand(async () => await AddWorktreeAsync(), () => CurrentProject?.HasGit == true);
        WorktreeOpen = new RelayCommand(p => OpenWorktree(p as string ?? ""));
        WorktreeRemove = new RelayCommand(async p => await RemoveWorktreeAsync(p as string ?? ""));
        EvidenceRefresh = new RelayCommand(async () => await RefreshEvidenceAsync());
        EvidenceAdd = new RelayCommand(async () => await AddEvidenceAsync(), () => CurrentProject?.HasPlanning == true);
        EvidenceOpen = new RelayCommand(p => OpenEvidence(p as string ?? ""));
        EvidenceRemove = new RelayCommand(async p => await RemoveEvidenceAsync(p as string ?? ""));
        DocsOpenCommand = new RelayCommand(p =>
        {
            if (p is not DocsService.DocEntry entry) return;
            DocsContent = _docsService.LoadContent(entry.Path);
            DocsSelectedTitle = entry.Title;
        });
        RunTestsCommand = new RelayCommand(async () => await RunTestsAsync(), () => !TestsRunning);
        RefreshCiCommand = new RelayCommand(async () => await RefreshCiAsync());
        McpRefreshCommand = new RelayCommand(RefreshMcpServers);
        ToggleMcpServerCommand = new RelayCommand(p =>
        {
            if (p is not Models.McpServer server) return;
            try { _mcpService.SetEnabled(server, !server.IsEnabled); }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
            {
                StatusMessage = "MCP nebylo změněno: " + ex.Message;
            }
            RefreshMcpServers();
        });
        ApiSendCommand = new RelayCommand(async () => await SendApiRequestAsync(), () => !ApiRunning);

        InitializeReliability();
        RefreshWizardModels();
        RefreshResumeAgentOptions();
        if (options.InitialLicense is { } license) License = license;
        if (options.RestoreAccount) _ = RestoreSessionAsync();
        if (options.RestoreProject) RestoreLastProject();
        else RefreshRecentEntries(_recent.Load());
        if (options.InitializeEnvironment) _ = SetupRefreshAsync();
    }

    /// <summary>The Setup screen's tab with the update settings (tab 1 holds the tools, NavigateDiagnostic).</summary>
    private const int UpdatesSettingsTab = 3;

    private static readonly Dictionary<ThemeKind, (string Name, string Description)> ThemeNames = new()
    {
        [ThemeKind.Catppuccin] = ("Catppuccin", "Tmavé pastelové barvy (výchozí)"),
        [ThemeKind.Fluent] = ("Fluent", "Tmavé téma ve stylu Windows"),
        [ThemeKind.Dracula] = ("Dracula", "Tmavé s fialovými akcenty"),
        [ThemeKind.Nord] = ("Nord", "Chladné severské odstíny"),
        [ThemeKind.Gruvbox] = ("Gruvbox", "Teplé retro barvy"),
        [ThemeKind.TokyoNight] = ("Tokyo Night", "Tmavě modrá noc"),
        [ThemeKind.Light] = ("Světlé", "Světlé téma pro denní práci"),
    };

    public ICommand ResetGuidedCommand { get; }
    public ICommand ResetPostPhaseCommand { get; }
    public ICommand ResetRunnerDefaultsCommand { get; }
    public ICommand RefreshResumeCommand { get; }
}
