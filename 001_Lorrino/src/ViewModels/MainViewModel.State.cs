/*
 * Holds the state the other MainViewModel pieces share: one instance of each service, the backing
 * fields their properties pass to Set, and the collections and option lists the screens bind.
 * Field defaults are display placeholders such as "—", "Ready" or empty text, so bound views show
 * something before any data is loaded. Several defaults must equal an item of a matching option
 * list, such as the first runtime, the first planning document or the "Všechny fáze" filter. The
 * nested EmbeddedAgentSession lets the exit path see and stop the agent only through the owner's
 * AgentIsRunning flag and AgentStopRequested event.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Media;
using Lorrino.Models;
using Lorrino.Services;
using Lorrino.Services.Wizard;
using Lorrino.Services.Work;

namespace Lorrino.ViewModels;

/// <summary>The services, backing fields and collections the other pieces read and write.</summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// These field initializers run for each MainViewModel, so each workspace tab gets service
    /// objects of its own rather than shared ones.
    /// </summary>
    private readonly AuthService _authService = new();
    private readonly SupportService _support = new();
    private readonly TwoFactorService _twoFactor = new();
    private readonly SettingsService _settingsService = new();
    private readonly SecurityPolicyService _security = new();
    private readonly UpdateService _updateService = new();
    private readonly ThemeService _themeService = new();
    private readonly HermesRemoteClient _hermesRemote = new();
    private readonly ClaudeLauncherService _claudeLauncher = new();
    private readonly PlanningReaderService _reader = new();
    private readonly RecentProjectsService _recent = new();
    private readonly ResumeService _resumeService = new();
    private readonly ConversionService _conversionService = new();
    private readonly GsdCliService _cli = new();
    private readonly CliInstallerService _installer = new();
    private readonly ShipService _shipService = new();
    private readonly GraphifyService _graphify = new();
    private readonly GsdBrowserService _browser = new();
    private readonly DocsService _docsService = new();
    private readonly TestsService _testsService = new();
    private readonly WorktreeService _worktreeService = new();
    private readonly EvidenceService _evidenceService = new();
    private readonly McpService _mcpService = new();
    private readonly ApiConsoleService _apiConsoleService = new();
    private readonly RoadmapWriterService _roadmapWriter = new();
    private readonly StateWriterService _stateWriter = new();
    private readonly EmbeddedAgentSession _agentService;
    private readonly Stopwatch _runnerStopwatch = new();
    private readonly object _dispatchLifecycleSync = new();
    /// <summary>
    /// Starts as an already completed task, so code that awaits or chains on the lifecycle needs no
    /// null check before anything has been dispatched.
    /// </summary>
    private Task _dispatchLifecycle = Task.CompletedTask;

    // Account
    private Dictionary<string, bool> _globalFeatureFlags = new();
    /// <summary>
    /// Field initializers cannot reach instance members, so BuildPlanComparison has to be static;
    /// the null argument builds the comparison table before any account data exists.
    /// </summary>
    private IReadOnlyList<PlanRow> _planComparison = BuildPlanComparison(null);
    private bool _hermesRemoteEnabled;
    /// <summary>
    /// Four "—" values keep the price fields non-null and readable before any prices are loaded.
    /// </summary>
    private AccountPricesInfo? _accountPrices = new("—", "—", "—", "—");
    private string? _accountStatusMessage;
    private string _userName = "";
    private string _userOrganization = "";
    private string _userRole = "";
    private string _updateBadgeText = "";
    /// <summary>
    /// The support form starts on the first kind's label, so SupportService.Kinds needs at least
    /// one entry or constructing the view model throws.
    /// </summary>
    private string _supportSelectedKind = SupportService.Kinds[0].Label;
    private string _supportDescription = "";
    private string _supportStatus = "";

    // Project, runner and state
    private string _statusMessage = "Ready";
    private string _selectedProjectPath = "";
    /// <summary>
    /// Equals the first RuntimeOptions item, so the runtime picker opens on a choice the list
    /// offers.
    /// </summary>
    private string _selectedRuntime = "1 Claude Code";
    private string _cliOutput = "";
    /// <summary>
    /// Equals the first PlanningDocNames entry, so the Browser view opens on a document the list
    /// offers.
    /// </summary>
    private string _selectedDocName = "PROJECT.md";
    private DateTime? _selectedPlanDate;
    /// <summary>
    /// DateTime.Today is read once at construction, so a view model left open past midnight still
    /// shows the day it was created until this field is set again.
    /// </summary>
    private DateTime _displayedPlanDate = DateTime.Today;
    private bool _isRendered = true;
    private string _milestoneNumber = "";
    private string _runnerStatus = "Not started";
    private string _runnerElapsedText = "0:00";
    private string _progressStep = "—";
    private string _currentPhase = "—";
    private string _lastAction = "";
    private string _stateLiveContent = "";
    private string _smartIcon = "";
    private string _smartName = "";
    private string _smartHeadline = "";
    private string _smartSubText = "";
    private string _smartPrimaryLabel = "";
    private string? _smartPath;
    private string _smartActionKind = "";
    private string _plansSelectedFilter = "Všechny fáze";
    private string _guidedProgressText = "—";
    private string _guidedCurrentPhase = "";
    private string _shipSelectedPhase = "";
    private string _shipPrTitle = "";
    private string _shipBaseBranch = "main";
    private string _shipPrBody = "";
    private string _shipOutput = "";
    private string _shipPrUrl = "";
    private string _conversionOutput = "";
    private string _conversionStatus = "";
    private string _resumeTargetPath = "";

    // Agent
    private string _agentSelectedPreset = "";
    private string _agentCommand = "";
    private string _agentArgs = "";
    private string _agentOutput = "";
    private string _agentStatus = "Ready";
    private string _agentMessageCountText = "—";
    private string _agentTokenCountText = "—";
    private string _agentToolsText = "—";
    private string _remoteHermesPrompt = "";
    private string _remoteHermesOutput = "";
    private string _runsStatus = "";

    // Setup
    private string _setupTerminalOutput = "";
    private string _setupOverallStatus = "";
    private string _nodeStatusText = "";
    private string _nodePathText = "";
    private string _npmStatusText = "";
    private string _npmPathText = "";
    private string _gsdBrowserStatusText = "";
    private string _gsdBrowserPathText = "";
    private string _gsdCoreStatusText = "";
    private string _gsdCorePathText = "";
    private string _gsdPiStatusText = "";
    private string _gsdPiPathText = "";
    private string _graphifyStatusText = "";
    private string _graphifyPathText = "";
    private string _devinStatusText = "";
    private string _devinPathText = "";
    private string _lhHarnessStatusText = "";
    private string _lhHarnessPathText = "";
    private string _gsdLatestVersion = "";

    // GSD ecosystem
    private string _gsdSelectedAgent = "Claude Code";
    private string _gsdSkillSearch = "";
    private string _gsdEcosystemStatus = "";
    private string _gsdBrowserUrl = "";
    private IReadOnlyList<GsdSkill> _allGsdSkills = [];

    // Browser automation
    private string _browserUrl = "";
    private string _browserCommand = "";
    private string _browserTerminalOutput = "";
    private string _browserSnapshotText = "";
    private string _viewerStatus = "";
    private string _daemonStatus = "";
    private string _evidenceName = "";
    private string _evidenceStatus = "";

    // Tools
    private string _worktreeDialogName = "";
    private string _worktreeDialogBranch = "";
    private string _worktreeDialogPath = "";
    private string _worktreeDialogBase = "";
    /// <summary>
    /// Matches the item EvidencePhaseFilters starts with, so the evidence phase picker opens on an
    /// existing option; changing one text without the other leaves a default no list offers.
    /// </summary>
    private string _evidenceSelectedPhase = "Všechny fáze";
    private string _evidenceScreenshotsText = "";
    private string _evidenceLogsText = "";
    private string _evidenceDecisionsText = "";
    private string _docsContent = "";
    private string _docsSelectedTitle = "";
    private string _testsCommand = "";
    private string _testsOutput = "";
    private string _testsDuration = "";
    /// <summary>
    /// Equals the first ApiMethods entry.
    /// </summary>
    private string _apiMethod = "GET";
    private string _apiUrl = "";
    private string _apiBody = "";
    private string _apiResponse = "";
    private string _apiStatus = "";

    /// <summary>
    /// Config, EvalsVm and PromptsVm are created with the view model and, being get-only, keep the
    /// same instance for its whole life.
    /// </summary>
    public WizardOptions Config { get; } = new();
    /// <summary>
    /// Has no initializer, and a get-only auto property can only be assigned in a constructor, so
    /// OnboardingVm stays null unless the constructor sets it; the same holds for AvailableThemes.
    /// </summary>
    public OnboardingViewModel OnboardingVm { get; }
    public EvalsViewModel EvalsVm { get; } = new();
    public PromptsViewModel PromptsVm { get; } = new();

    /// <summary>
    /// Get-only, so each collection instance lives as long as the view model; screens learn of
    /// changes through the collection's own change events, so contents must be replaced with Clear
    /// and Add rather than by assigning a new collection.
    /// </summary>
    public ObservableCollection<DeviceInfo> MyDevices { get; } = new();
    public ObservableCollection<RunnerInfo> MyRunners { get; } = new();
    public ObservableCollection<SupportTicketViewModel> SupportTickets { get; } = new();
    public IReadOnlyList<ThemeOption> AvailableThemes { get; }
    public ObservableCollection<RecentProjectsService.RecentEntry> RecentEntries { get; } = new();
    public ObservableCollection<RecoverableRun> RecoverableRuns { get; } = new();
    public ObservableCollection<RunViewModel> Runs { get; } = new();
    public ObservableCollection<string> AgentModelOptions { get; } = new();
    public ObservableCollection<string> WizardModelOptions { get; } = new();
    public ObservableCollection<PhaseViewModel> DashboardPhases { get; } = new();
    public ObservableCollection<PhaseViewModel> AllPhases { get; } = new();
    public ObservableCollection<PhaseViewModel> VisiblePhases { get; } = new();
    public ObservableCollection<string> PlansFilterOptions { get; } = new();
    public ObservableCollection<string> ShipPhaseOptions { get; } = new();
    public ObservableCollection<string> FilesToBackup { get; } = new();
    public ObservableCollection<string> BrowserFileTree { get; } = new();
    public ObservableCollection<AgentListItem> ResumeAgentOptions { get; } = new();
    public ObservableCollection<string> ResumeModelOptions { get; } = new();
    public ObservableCollection<GsdProductRow> GsdProducts { get; } = new();
    public ObservableCollection<GsdActionRow> GsdToolActions { get; } = new();
    public ObservableCollection<GsdActionRow> GsdSkills { get; } = new();
    public ObservableCollection<GuidedStepViewModel> GuidedSteps { get; } = new();
    public ObservableCollection<StateParser.TimelineEvent> TimelineEvents { get; } = new();
    public ObservableCollection<WorktreeViewModel> Worktrees { get; } = new();
    public ObservableCollection<EvidenceItemViewModel> EvidenceItems { get; } = new();
    /// <summary>
    /// Seeded with the all-phases entry, so the evidence filter list starts non-empty.
    /// </summary>
    public ObservableCollection<string> EvidencePhaseFilters { get; } = new() { "Všechny fáze" };
    public ObservableCollection<DocsService.DocEntry> DocsEntries { get; } = new();
    public ObservableCollection<TestsService.CiRun> CiRuns { get; } = new();
    public ObservableCollection<McpServer> McpServers { get; } = new();

    /// <summary>The launcher's agents, then the two presets ApplyAgentPreset handles itself.</summary>
    public IReadOnlyList<string> AgentPresets { get; } =
        ClaudeLauncherService.Agents.Select(a => a.DisplayName).Concat(["npm test", "custom"]).ToList();
    /// <summary>
    /// The same display names as AgentPresets, in launcher order, without the "npm test" and
    /// "custom" entries.
    /// </summary>
    public IReadOnlyList<string> GsdAgentOptions { get; } = ClaudeLauncherService.Agents.Select(a => a.DisplayName).ToList();
    /// <summary>
    /// Names follow the order of LanguageService.Codes, so an index into this list matches the same
    /// index in Codes.
    /// </summary>
    public IReadOnlyList<string> AgentLanguages { get; } = LanguageService.Codes.Select(LanguageService.NameFor).ToList();
    public IReadOnlyList<string> SupportKindLabels { get; } = SupportService.Kinds.Select(k => k.Label).ToList();
    /// <summary>
    /// Enum.GetValues returns an array in ascending order of the underlying values, and an array
    /// already implements IReadOnlyList.
    /// </summary>
    public IReadOnlyList<RunnerMode> RunnerModes { get; } = Enum.GetValues<RunnerMode>();
    public IReadOnlyList<string> ApiMethods { get; } = ["GET", "POST", "PUT", "PATCH", "DELETE"];
    public IReadOnlyList<string> WizardGranularityOptions { get; } = ["Coarse", "Medium", "Fine"];
    /// <summary>
    /// "Balanced" is also ResumeSelectedModelProfile's starting value, so the resume picker opens
    /// on the first entry of this list.
    /// </summary>
    public IReadOnlyList<string> WizardModelProfileOptions { get; } = ["Balanced", "Quality", "Budget"];
    /// <summary>"N Name" items: RuntimeNumber parses the leading number (RuntimeToAgentKey).</summary>
    public IReadOnlyList<string> RuntimeOptions { get; } =
    [
        "1 Claude Code", "2 Antigravity", "3 Augment", "4 Cline", "5 CodeBuddy", "6 Codex", "7 Copilot", "8 Cursor",
        "9 Hermes", "10 Kimi", "11 Kilo", "12 OpenCode", "13 Pi", "14 Qwen", "15 Trae", "16 Windsurf", "17 ZCode",
        "18 All", "19 Devin", "20 LongHorizon Harness",
    ];

    /// <summary>
    /// Set compares first, so assigning the same URL again raises no PropertyChanged.
    /// </summary>
    public string GsdBrowserUrl { get => _gsdBrowserUrl; set => Set(ref _gsdBrowserUrl, value); }

    /// <summary>
    /// These private setters raise no change notification, so code that assigns the Resume values
    /// must call Raise for bound views to refresh.
    /// </summary>
    public string ResumeProjectName { get; private set; } = "—";
    public string ResumeCurrentPhase { get; private set; } = "—";
    public string ResumeCurrentStep { get; private set; } = "—";
    public string ResumeLastAction { get; private set; } = "";
    public string ResumeContinueHereStatus { get; private set; } = "—";
    /// <summary>
    /// A fixed RGB colour shown until a resume status assigns a different brush.
    /// </summary>
    public IBrush ResumeContinueHereColor { get; private set; } = new SolidColorBrush(Color.FromRgb(108, 112, 134));
    public string ResumePromptPreview { get; private set; } = "";

    /// <summary>
    /// The agent process as the exit path sees it. The embedded terminal takes no typed input, so stopping
    /// cannot send /gsd-pause-work first: it ends the process the same way the Stop button does.
    /// </summary>
    private sealed class EmbeddedAgentSession(MainViewModel owner)
    {
        /// <summary>
        /// Read live from the owner, so the session keeps no running state of its own.
        /// </summary>
        public bool IsRunning => owner.AgentIsRunning;

        /// <summary>
        /// The event runs synchronously and the returned task is already complete, so awaiting
        /// callers continue at once; with no subscriber nothing is stopped.
        /// </summary>
        public Task StopWithPauseAsync(bool hasPlanning)
        {
            owner.AgentStopRequested?.Invoke();
            return Task.CompletedTask;
        }
    }
}
