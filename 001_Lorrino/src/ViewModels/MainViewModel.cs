/*
 * Holds the main window's bindable state and keeps it in step with the account server. Screens are
 * locked by server-sent tier gates, and features are switched off by global flags in which any key
 * the server did not send counts as on. Each Refresh*Async method reads the session token, awaits
 * one auth-service call and posts the result to the UI thread. A posted update is dropped if the
 * app is shutting down or the token has changed meanwhile, so a late reply cannot overwrite a
 * newer session. Property setters raise change notices for every derived property, so bound views
 * re-read computed values such as WindowTitle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Lorrino.Models;
using Lorrino.Services;

namespace Lorrino.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private int _selectedSettingsTabIndex = 0;
    public int SelectedSettingsTabIndex { get => _selectedSettingsTabIndex; set => Set(ref _selectedSettingsTabIndex, value); }

    private readonly AuditLogService _audit;
    private LongHorizonBridgeService? _longHorizonBridge;
    private ViewKind _currentView;
    private bool _cliRunning;
    private GsdProject? _currentProject;
    private RunnerMode _selectedMode;
    private int _progressPercent;
    private Avalonia.Media.Imaging.Bitmap? _screenshotImage;

    public ViewKind CurrentView
    {
        get => _currentView;
        // Account itself is never redirected, so choosing it always works and the redirect cannot
        // loop. Any other locked screen is swapped for Account before Set runs, so _currentView
        // never holds a locked screen.
        set
        {
            // A user without the entitlement cannot open a paid screen; they
            // land on Account instead.
            var kind = value;
            if (kind != ViewKind.Account && IsScreenLocked(kind))
            {
                // Set before the view switch, so the Account screen can explain why the user
                // landed there.
                AccountStatusMessage = $"Obrazovka â€ž{kind}â€ś vyĹľaduje Premium. Vyber tier nĂ\u00ADĹľ pro odemÄŤenĂ\u00AD.";
                kind = ViewKind.Account;
            }

            Set(ref _currentView, kind);
            // These four are computed from CurrentView and have no backing field, so they must be
            // raised by hand whenever the view changes.
            Raise(nameof(WindowTitle));
            Raise(nameof(HelpTitle));
            Raise(nameof(HelpAnalogy));
            Raise(nameof(HelpSteps));
        }
    }

    /// <summary>
    /// Exposes the live dictionary. RefreshGlobalFeaturesAsync replaces the dictionary rather than
    /// mutating it, so bindings only see the change through the raised notice.
    /// </summary>
    public IReadOnlyDictionary<string, bool> GlobalFeatureFlags => _globalFeatureFlags;

    public bool AgentRunsEnabled => IsGlobalFeatureEnabled("agent_runs");
    public bool GsdOrchestrationEnabled => IsGlobalFeatureEnabled("gsd_orchestration");
    public bool TestsCiEnabled => IsGlobalFeatureEnabled("tests_ci");
    public bool CloudBackupEnabled => IsGlobalFeatureEnabled("cloud_backup");
    public bool BrowserEnabled => IsGlobalFeatureEnabled("browser");
    public bool AutomationEnabled => IsGlobalFeatureEnabled("automation");
    public bool GuidedWorkflowEnabled => IsGlobalFeatureEnabled("guided_workflow");
    public bool ShipEnabled => IsGlobalFeatureEnabled("ship");
    public bool WorktreesEnabled => IsGlobalFeatureEnabled("worktrees");
    public bool EvidenceEnabled => IsGlobalFeatureEnabled("evidence");
    public bool ResumeEnabled => IsGlobalFeatureEnabled("resume");
    public bool DocumentationEnabled => IsGlobalFeatureEnabled("documentation");
    public bool PlansEnabled => IsGlobalFeatureEnabled("plans");
    public bool PromptsEnabled => IsGlobalFeatureEnabled("prompts");
    public bool EvalsEnabled => IsGlobalFeatureEnabled("evals");
    public bool GovernanceEnabled => IsGlobalFeatureEnabled("governance");
    public bool McpEnabled => IsGlobalFeatureEnabled("mcp");
    public bool ApiConsoleEnabled => IsGlobalFeatureEnabled("api_console");
    public bool OnboardingEnabled => IsGlobalFeatureEnabled("onboarding");

    // NeznĂˇmĂ˝ kod = povoleno (kompatibilita se starĹˇĂ­m serverem).
    public bool IsGlobalFeatureEnabled(string key)
        => !_globalFeatureFlags.TryGetValue(key, out var enabled) || enabled;

    /// <summary>
    /// Unlike the global flags, a missing entitlement key means not licensed: no "hermes_remote"
    /// entry gives false.
    /// </summary>
    public bool HermesRemoteLicensed
        => _entitlements.TryGetValue("hermes_remote", out var ok) && ok;

    public string HermesLicenseDisplay
        => HermesRemoteLicensed ? "Aktivní pro tento účet" : "Vyžaduje Premium";

    /// <summary>
    /// Lists only entitlements set to true, leaves out "admin_panel", and shows the FeatureLabels
    /// text or the raw key when no label exists. A new list is built on each read.
    /// </summary>
    public IReadOnlyCollection<string> EntitledFeatureLabels =>
        _entitlements
            .Where(kv => kv.Value && kv.Key != "admin_panel")
            .Select(kv => FeatureLabels.GetValueOrDefault(kv.Key, kv.Key))
            .ToList();

    private async Task RefreshGlobalFeaturesAsync()
    {
        var token = License?.SessionToken;
        // With no token there is no session to query, so nothing is changed.
        if (token is null) return;
        var flags = await _authService.GetGlobalFeaturesAsync(token);
        // An empty reply keeps the previous flags rather than wiping them, so a failed or empty
        // fetch cannot turn every feature on or off.
        if (flags.Count == 0) return;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The token is compared with the one captured before the await. After a logout or an
            // account switch the stale flags are discarded.
            if (_shuttingDown || License?.SessionToken != token) return;
            _globalFeatureFlags = new Dictionary<string, bool>(flags);
            Raise(nameof(GlobalFeatureFlags));
            Raise(nameof(AgentRunsEnabled));
            Raise(nameof(GsdOrchestrationEnabled));
            Raise(nameof(TestsCiEnabled));
            Raise(nameof(CloudBackupEnabled));
            Raise(nameof(BrowserEnabled));
            Raise(nameof(AutomationEnabled));
            Raise(nameof(GuidedWorkflowEnabled));
            Raise(nameof(ShipEnabled));
            Raise(nameof(WorktreesEnabled));
            Raise(nameof(EvidenceEnabled));
            Raise(nameof(ResumeEnabled));
            Raise(nameof(DocumentationEnabled));
            Raise(nameof(PlansEnabled));
            Raise(nameof(PromptsEnabled));
            Raise(nameof(EvalsEnabled));
            Raise(nameof(GovernanceEnabled));
            Raise(nameof(McpEnabled));
            Raise(nameof(ApiConsoleEnabled));
            Raise(nameof(OnboardingEnabled));
            // Every Enabled property reads _globalFeatureFlags, so each one must be raised after
            // the dictionary is swapped, or its binding keeps the old value.
            Raise(nameof(IsGlobalFeatureEnabled));
        });
    }

    /// <summary>
    /// Orders tiers for comparison: "fulltime" is 2, "premium" is 1, and anything else, null
    /// included, is 0.
    /// </summary>
    private static int GateRank(string? level) => level switch
    {
        "fulltime" => 2,
        "premium" => 1,
        _ => 0
    };

    /// <summary>
    /// Gates are looked up by the enum's name. For example, a gate of "premium" (rank 1) on a user
    /// whose GateLevel is null (rank 0) gives 0 &lt; 1, so the screen is locked.
    /// </summary>
    public bool IsScreenLocked(ViewKind kind)
    {
        // A screen without a server gate is never locked; otherwise the user's
        // tier must reach the gate's tier.
        if (!_featureGates.TryGetValue(kind.ToString(), out var required)) return false;
        var current = GateRank(License?.GateLevel);
        return current < GateRank(required);
    }

    private async Task RefreshFeatureGatesAsync()
    {
        var token = License?.SessionToken;
        if (token is null) return;
        var gates = await _authService.GetFeatureGatesAsync(token);
        // Unlike the global flags, there is no empty check here. An empty reply clears every gate,
        // which unlocks all screens.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!_shuttingDown && License?.SessionToken == token)
            {
                // Filled in place: the other tabs share this dictionary (ShareAccountFrom) and read the new gates too.
                _featureGates.Clear();
                foreach (var (feature, level) in gates) _featureGates[feature] = level;
            }
        });
    }

    // Reloads the license, then feature gates, entitlements, plan limits, runners and update channel.
    public async Task RefreshAccountStateAsync()
    {
        // The token is captured once, so the posted License update and the later refreshes all
        // check against the same session.
        var token = License?.SessionToken;
        if (token is null) return;
        try
        {
            // The server reply lacks the token or may differ from it, so the `with` copy puts the
            // current token back. Without that, every later token check would fail.
            var fresh = await _authService.GetMeAsync(token);
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (_shuttingDown || License?.SessionToken != token) return;
                License = fresh with { SessionToken = token };
            });
        }
        catch { }
        // These refreshes run one after another. Each one reads License?.SessionToken again, and
        // that stays the same token because the posted License keeps it.
        await RefreshFeatureGatesAsync();
        await RefreshEntitlementsAsync();
        await RefreshPlanLimitsAsync();
        await RefreshMyRunnersAsync();
        await RefreshUpdateChannelAsync();
    }

    public IReadOnlyList<PlanRow> PlanComparison
    {
        get => _planComparison;
        private set => Set(ref _planComparison, value);
    }

    private AuthService.PlanLimits? _myLimits;
    /// <summary>
    /// Empty until RefreshPlanLimitsAsync has loaded limits. A Runners or HistoryDays value of zero
    /// or less gets a fixed label in place of a number.
    /// </summary>
    public string MyPlanSummary => _myLimits is null ? "" : string.Join(" Â· ",
        Plural(_myLimits.ConcurrentRuns, "soubÄ›ĹľnĂ˝ bÄ›h", "soubÄ›ĹľnĂ© bÄ›hy", "soubÄ›ĹľnĂ˝ch bÄ›hĹŻ"),
        _myLimits.Runners <= 0 ? "neomezenÄ› strojĹŻ" : Plural(_myLimits.Runners, "stroj", "stroje", "strojĹŻ"),
        $"{_myLimits.RoundsPerRun} kol na bÄ›h",
        _myLimits.HistoryDays <= 0 ? "historie neomezenÄ›" : $"historie {_myLimits.HistoryDays} dnĂ\u00AD");

    /// <summary>
    /// Follows the one / two-to-four / other plural pattern. For example, 1 gives the one form, 3
    /// gives the few form, and 0 or 5 give the many form.
    /// </summary>
    private static string Plural(int count, string one, string few, string many)
        => count == 1 ? $"{count} {one}" : (count >= 2 && count <= 4 ? $"{count} {few}" : $"{count} {many}");

    /// <summary>
    /// Any value of zero or less returns the fixed label, so 0 is read as no limit rather than as
    /// zero allowed.
    /// </summary>
    private static string Unlimited(int value, string suffix) => value > 0 ? $"{value}{suffix}" : "neomezenÄ›";

    /// <summary>
    /// Builds four rows, each with a free, premium and fulltime column. A tier missing from the
    /// server reply, or a null plans map, falls back to the hard-coded limits below.
    /// </summary>
    private static IReadOnlyList<PlanRow> BuildPlanComparison(IReadOnlyDictionary<string, AuthService.PlanLimits>? plans)
    {
        AuthService.PlanLimits Level(string key, AuthService.PlanLimits fallback)
            => plans is not null && plans.TryGetValue(key, out var value) ? value : fallback;
        var free = Level("free", new(1, 1, 25, 7));
        var premium = Level("premium", new(10, 3, 100, 90));
        // The fulltime fallback uses 0 in two places, which Unlimited renders with its fixed label
        // rather than as 0.
        var fulltime = Level("fulltime", new(20, 0, 1000, 0));
        return new[]
        {
            new PlanRow("SoubÄ›ĹľnĂ© bÄ›hy agenta", $"{free.ConcurrentRuns}", $"{premium.ConcurrentRuns}", $"{fulltime.ConcurrentRuns}"),
            new PlanRow("PĹ™ipojenĂ© stroje", Unlimited(free.Runners, ""), Unlimited(premium.Runners, ""), Unlimited(fulltime.Runners, "")),
            new PlanRow("Kol na jeden bÄ›h", $"{free.RoundsPerRun}", $"{premium.RoundsPerRun}", $"{fulltime.RoundsPerRun}"),
            new PlanRow("Historie bÄ›hĹŻ", Unlimited(free.HistoryDays, " dnĂ\u00AD"), Unlimited(premium.HistoryDays, " dnĂ\u00AD"), Unlimited(fulltime.HistoryDays, " dnĂ\u00AD")),
        };
    }

    private async Task RefreshPlanLimitsAsync()
    {
        var token = License?.SessionToken;
        if (token is null) return;
        var info = await _authService.GetLimitsAsync(token);
        // A null reply leaves the previous limits and comparison table in place.
        if (info is null) return;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _myLimits = info.Limits;
            // PlanComparison raises its own notice through Set, but MyPlanSummary is computed, so
            // it must be raised explicitly.
            PlanComparison = BuildPlanComparison(info.Plans);
            Raise(nameof(MyPlanSummary));
        });
    }

    private async Task RefreshEntitlementsAsync()
    {
        var token = License?.SessionToken;
        if (token is null) return;
        var ents = await _authService.GetEntitlementsAsync(token);
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The dictionary is replaced as a whole. Every property derived from entitlements,
            // including IsRemoteHermesMode, is raised so its bindings re-read.
            _entitlements = ents;
            Raise(nameof(EntitledFeatureLabels));
            Raise(nameof(HermesRemoteLicensed));
            Raise(nameof(HermesLicenseDisplay));
            Raise(nameof(IsRemoteHermesMode));
        });
    }

    public string WindowTitle
    {
        get
        {
            // Any ViewKind not listed falls back to its enum name, so a new screen still gets a
            // title.
            var view = CurrentView switch
            {
                ViewKind.Home => "Home",
                ViewKind.Wizard => "Wizard",
                ViewKind.Browser => "ProhlĂ\u00ADĹľeÄŤ",
                ViewKind.Runner => "Runner",
                ViewKind.Automation => "Automation",
                ViewKind.Setup => "NastavenĂ\u00AD",
                ViewKind.Plans => "PlĂˇny",
                ViewKind.Guided => "Guided",
                ViewKind.Ship => "Ship",
                ViewKind.Agent => "Agent",
                ViewKind.Runs => "BÄ›hy",
                ViewKind.Worktrees => "Worktrees",
                ViewKind.Evidence => "Evidence",
                ViewKind.Onboarding => "Onboarding",
                ViewKind.Resume => "PokraÄŤovat",
                ViewKind.PostPhaseRitual => "Post-Phase Ritual",
                ViewKind.Agenti => "Agenti & Orchestrace",
                ViewKind.Prompty => "Prompt knihovna",
                ViewKind.Evals => "Evals",
                ViewKind.Governance => "Governance",
                ViewKind.Mcp => "MCP & Tools",
                ViewKind.Apiconsole => "API Konzole",
                ViewKind.Tests => "Tests & CI",
                ViewKind.Docs => "Dokumentace",
                ViewKind.Cloud => "Cloud ĂşloĹľiĹˇtÄ›",
                ViewKind.Account => "ĂšÄŤet",
                _ => CurrentView.ToString(),
            };
            var name = CurrentProject?.Name;
            // The project name is added in brackets only when it is non-empty.
            return string.IsNullOrEmpty(name) ? $"Lorrino â€” {view}" : $"Lorrino â€” {view} [{name}]";
        }
    }

    public string SelectedRuntime
    {
        get => _selectedRuntime;
        set
        {
            // Set reports whether the value actually changed. The dependent notices and the model
            // and GSD refreshes run only on a real change, not when the same runtime is picked
            // again.
            if (Set(ref _selectedRuntime, value))
            {
                Raise(nameof(IsDevinRuntime));
                Raise(nameof(LaunchAgentName));
                Raise(nameof(ConvertAgentKey));
                Raise(nameof(ConvertAgentDisplayName));
                RefreshWizardModels();
                RefreshGsdStatus();
            }
        }
    }

    /// <summary>
    /// The number is the leading token of SelectedRuntime, so "19 …" selects this runtime whatever
    /// name follows it.
    /// </summary>
    public bool IsDevinRuntime => RuntimeNumber == 19;
    public string LaunchAgentName => ClaudeLauncherService.FindAgent(ConvertAgentKey)?.DisplayName ?? "Claude Code";

    /// <summary>
    /// Every runtime except Devin uses the "claude" wizard agent key.
    /// </summary>
    public string WizardAgentKey => IsDevinRuntime ? "devin" : "claude";

    /// <summary>
    /// Maps the leading number of SelectedRuntime ("N Name") to the agent key used by the CLI launcher.
    /// </summary>
    public static string RuntimeToAgentKey(int runtimeNumber) => runtimeNumber switch
    {
        1 => "claude",
        2 => "antigravity",
        3 => "augment",
        4 => "cline",
        5 => "codebuddy",
        6 => "codex",
        7 => "copilot",
        8 => "cursor",
        9 => "hermes",
        10 => "kimi",
        11 => "kilo",
        12 => "opencode",
        13 => "pi",
        14 => "qwen",
        15 => "trae",
        16 => "windsurf",
        17 => "zcode",
        18 => "claude",
        19 => "devin",
        20 => "lh-harness",
        _ => "claude",
    };

    /// <summary>Agent key of the selected runtime (see <see cref="RuntimeToAgentKey"/>).</summary>
    public string ConvertAgentKey => RuntimeToAgentKey(RuntimeNumber);

    /// <summary>
    /// Falls back to the raw SelectedRuntime text when the launcher knows no agent for the key.
    /// </summary>
    public string ConvertAgentDisplayName => ClaudeLauncherService.FindAgent(ConvertAgentKey)?.DisplayName ?? SelectedRuntime;

    private void RefreshWizardModels()
    {
        // Invoke runs the update synchronously on the UI thread, because WizardModelOptions is
        // bound there and SelectedRuntime may be set from elsewhere.
        Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
        {
            WizardModelOptions.Clear();
            foreach (var m in ClaudeLauncherService.GetModelsForAgent(ConvertAgentKey))
                WizardModelOptions.Add(m);
            // The first model is chosen by default. An agent with no models leaves the selection
            // null and WizardHasModels false.
            WizardSelectedModel = WizardModelOptions.Count > 0 ? WizardModelOptions[0] : null;
            Raise(nameof(WizardHasModels));
        });
    }

    /// <summary>
    /// Takes the first space-separated token, for example "12 OpenCode" gives 12. An empty string
    /// or a non-numeric first token makes int.Parse or the indexer throw, and so does every
    /// property built on it.
    /// </summary>
    private int RuntimeNumber => int.Parse(SelectedRuntime.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)[0]);

    public string CliOutput
    {
        get => _cliOutput;
        set => Set(ref _cliOutput, value);
    }

    public bool CliRunning
    {
        get => _cliRunning;
        set => Set(ref _cliRunning, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => Set(ref _statusMessage, value);
    }

    public string SelectedProjectPath
    {
        get => _selectedProjectPath;
        // Setting the path does not store it directly. LoadProject handles the value and is
        // responsible for updating the field and CurrentProject.
        set => LoadProject(value);
    }

    public GsdProject? CurrentProject
    {
        get => _currentProject;
        private set
        {
            // Many computed properties depend on the project, so each is raised here. A property
            // added later that reads CurrentProject must be added to this list too.
            Set(ref _currentProject, value);
            Raise(nameof(WindowTitle));
            Raise(nameof(CanResumeCurrent));
            Raise(nameof(IsCurrentProjectInterrupted));
            Raise(nameof(CanResumeAtTarget));
            Raise(nameof(IsNonGsdProject));
            Raise(nameof(IsCurrentProjectGsd));
            Raise(nameof(CurrentProjectHasGit));
            Raise(nameof(CurrentProjectMissingGit));
            Raise(nameof(HasCurrentProject));
            Raise(nameof(HasFilesToBackup));
            Raise(nameof(AgentTerminalTitle));
            Raise(nameof(SelectedDocMarkdown)); Raise(nameof(AutomationProjectInfo));
            // Each command is cast through object to RelayCommand, so a command that is null or of
            // another type is skipped silently rather than throwing.
            RefreshAgentContext();
            ((object?)ResumeProject as RelayCommand)?.RaiseCanExecuteChanged();
            ((object?)StartRunner as RelayCommand)?.RaiseCanExecuteChanged();
            ((object?)ShipExecute as RelayCommand)?.RaiseCanExecuteChanged();
            ((object?)BrowserSaveEvidence as RelayCommand)?.RaiseCanExecuteChanged();
            ((object?)EvidenceAdd as RelayCommand)?.RaiseCanExecuteChanged();
            ((object?)WorktreeRefresh as RelayCommand)?.RaiseCanExecuteChanged();
            ((object?)WorktreeAdd as RelayCommand)?.RaiseCanExecuteChanged();
            ((object?)ConvertToGsd as RelayCommand)?.RaiseCanExecuteChanged();
            ((object?)InitGit as RelayCommand)?.RaiseCanExecuteChanged();
            ((object?)RefreshProject as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// True when config.TargetPath points to a folder that already has a .planning directory.
    /// </summary>
    public bool CanResumeAtTarget =>
        !string.IsNullOrWhiteSpace(Config.TargetPath)
        && Directory.Exists(Path.Combine(Config.TargetPath, ".planning"));

    /// <summary>
    /// Changing the document also changes the shown text and the JSON flag, so both are raised with
    /// it.
    /// </summary>
    public string SelectedDocName
    {
        get => _selectedDocName;
        set
        {
            Set(ref _selectedDocName, value);
            Raise(nameof(SelectedDocMarkdown));
            Raise(nameof(IsCurrentDocJson));
        }
    }

    public DateTime? SelectedPlanDate
    {
        get => _selectedPlanDate;
        set => Set(ref _selectedPlanDate, value);
    }

    public DateTime DisplayedPlanDate
    {
        get => _displayedPlanDate;
        set => Set(ref _displayedPlanDate, value);
    }

    public bool IsRendered
    {
        get => _isRendered;
        set => Set(ref _isRendered, value);
    }

    public bool IsCurrentDocJson => SelectedDocName == "config.json";

    /// <summary>
    /// Names outside the five known files, and a null project, give an empty string rather than
    /// null.
    /// </summary>
    public string SelectedDocMarkdown => SelectedDocName switch
    {
        "PROJECT.md" => CurrentProject?.ProjectMd ?? "",
        "REQUIREMENTS.md" => CurrentProject?.RequirementsMd ?? "",
        "ROADMAP.md" => CurrentProject?.RoadmapMd ?? "",
        "STATE.md" => CurrentProject?.StateMd ?? "",
        "config.json" => CurrentProject?.ConfigJson ?? "",
        _ => "",
    };

    public RunnerMode SelectedMode
    {
        get => _selectedMode;
        set => Set(ref _selectedMode, value);
    }
    public string MilestoneNumber
    {
        get => _milestoneNumber;
        set => Set(ref _milestoneNumber, value);
    }
    public string RunnerStatus
    {
        get => _runnerStatus;
        set => Set(ref _runnerStatus, value);
    }
    public string RunnerElapsedText
    {
        get => _runnerElapsedText;
        set => Set(ref _runnerElapsedText, value);
    }
    public int ProgressPercent
    {
        get => _progressPercent;
        set => Set(ref _progressPercent, value);
    }
    public string ProgressStep
    {
        get => _progressStep;
        set => Set(ref _progressStep, value);
    }
    public string CurrentPhase
    {
        get => _currentPhase;
        set => Set(ref _currentPhase, value);
    }
    public string LastAction
    {
        get => _lastAction;
        set => Set(ref _lastAction, value);
    }
    public string StateLiveContent
    {
        get => _stateLiveContent;
        set => Set(ref _stateLiveContent, value);
    }

    public string BrowserUrl
    {
        get => _browserUrl;
        set => Set(ref _browserUrl, value);
    }

    public string BrowserCommand
    {
        get => _browserCommand;
        set => Set(ref _browserCommand, value);
    }

    public string BrowserTerminalOutput
    {
        get => _browserTerminalOutput;
        set => Set(ref _browserTerminalOutput, value);
    }

    public string BrowserSnapshotText
    {
        get => _browserSnapshotText;
        set => Set(ref _browserSnapshotText, value);
    }

    public Avalonia.Media.Imaging.Bitmap? ScreenshotImage
    {
        get => _screenshotImage;
        set => Set(ref _screenshotImage, value);
    }

    public string ViewerStatus
    {
        get => _viewerStatus;
        set => Set(ref _viewerStatus, value);
    }

    public string DaemonStatus
    {
        get => _daemonStatus;
        set => Set(ref _daemonStatus, value);
    }

    public string EvidenceName
    {
        get => _evidenceName;
        set => Set(ref _evidenceName, value);
    }

    public string EvidenceStatus
    {
        get => _evidenceStatus;
        set => Set(ref _evidenceStatus, value);
    }

    /// <summary>
    /// Security toggles, presumably backing settings switches. Their properties are not shown in
    /// this part of the class.
    /// </summary>
    private bool _twoFactorEnabled;
    private bool _lockOnInactivityEnabled;
    private bool _agentSandboxEnabled;
    private bool _destructiveConfirmEnabled;
    private bool _auditLogEnabled;
    private bool _maskSensitiveDataEnabled;
    private bool _autoLogoutTokensEnabled;
    /// <summary>
    /// Each *Missing flag marks a required tool that was found absent. _gsdInstalling tracks an
    /// install in progress.
    /// </summary>
    private bool _nodeMissing;
    private bool _npmMissing;
    private bool _gsdBrowserMissing;
    private bool _gsdCoreMissing;
    private bool _gsdInstalling;
    private bool _gsdPiMissing;
    private bool _graphifyMissing;

    private bool _smartVisible;
    private bool _devinMissing;
    private bool _lhHarnessMissing;

    // Guided Workflow + Ship
    private int _guidedProgressPercent;
    private bool _shipDraft;

    // 2FA enroll/disable dialog
    private string? _pendingTotpSecret;
    /// <summary>
    /// Completed by the two-factor dialog so an awaiting caller resumes with its boolean result.
    /// _pendingTotpSecret holds the secret between the enroll steps.
    /// </summary>
    private TaskCompletionSource<bool>? _twoFactorPrompt;

    // Licensing + billing
    private LicenseInfo? _license;
    private bool _billingBusy;

    private int _dashboardOpenState;

    // Theme + auto-update
    private ThemeKind _currentTheme;
    private bool _updateAvailable;
    private bool _updatePromptVisible;

    private bool _agentIsRunning;
    private bool _agentBypassMode;
    /// <summary>
    /// Starts at "default" rather than null, so the agent model selection has a value before any
    /// model list loads.
    /// </summary>
    private string? _agentSelectedModel = "default";
    private bool _conversionRunning;
    private bool _hasConversionOutput;
    private ResumeService.ContextInfo? _resumeContext;
    private AgentListItem? _resumeSelectedAgent;
    private string? _resumeSelectedModel;
    private string? _wizardSelectedModel;
    private bool _supportBusy;

    private bool _runsLoading;
    private bool _runsShowActiveOnly;
    private bool _runnerIsRunning;
    // Tests & CI
    private bool _testsRunning;
    private int _testsPassed;
    private int _testsFailed;

    private bool _apiRunning;

    // Keyboard shortcut overlay + help overlay
    private bool _overlayShortcuts;
    private bool _overlayHelp;

    /// <summary>
    /// Set when a stop is asked for, so that a later exit can be told apart from an unexpected one.
    /// </summary>
    private bool _agentStopWasRequested;

    private bool _gsdEcosystemBusy;


    /// <summary>
    /// Completed with an exit code so awaiting code resumes when the agent or runner process ends.
    /// Null means no such wait is pending.
    /// </summary>
    private TaskCompletionSource<int>? _agentExitCompletion;
    private TaskCompletionSource<int>? _runnerExitCompletion;

    private bool _runnerStopRequested;
}
