/*
 * Part of the main view model that declares its commands, the state for the docs, tests and API
 * console panes, and two help overlay flags. Editable pane state is kept in backing fields and
 * written through Set, so views bound to these properties can update. Help text is looked up from
 * CurrentView on every read and is not stored. A get-only command can only be assigned while the
 * object is being constructed, which makes the constructor chain at the end the path by which they
 * get set.
 */
using System.Windows.Input;

namespace Lorrino.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    public ICommand GuidedCompleteStep { get; }
    public ICommand GuidedSkipStep { get; }
    public ICommand GoShip { get; }

    public ICommand ShipGenerateBody { get; }
    public ICommand ShipExecute { get; }
    public ICommand ShipOpenPrUrl { get; }

    public ICommand GoPostPhaseRitual { get; }
    public ICommand StartPostPhaseRitual { get; }
    public ICommand GoAgent { get; }

    public ICommand AgentStart { get; }
    public ICommand AgentStop { get; }
    /// <summary>
    /// Like the other commands declared with a private setter and null!, this holds null until it
    /// is assigned; null! only hides the nullable warning, so reading it too early gives null.
    /// </summary>
    public ICommand RemoteHermesSend { get; private set; } = null!;

    public ICommand SupportSubmit { get; }
    public ICommand SupportRefresh { get; }
    public ICommand GoRuns { get; }
    public ICommand RunsRefresh { get; }
    public ICommand OpenDashboard { get; }
    public ICommand RunStop { get; }
    public ICommand RunAbort { get; }
    public ICommand GoWorktrees { get; }
    public ICommand WorktreeRefresh { get; }
    public ICommand WorktreeAdd { get; }
    public ICommand WorktreeOpen { get; }
    public ICommand WorktreeRemove { get; }
    public ICommand GoEvidence { get; }
    public ICommand EvidenceRefresh { get; }
    public ICommand EvidenceAdd { get; }
    public ICommand EvidenceOpen { get; }
    public ICommand EvidenceRemove { get; }
    public ICommand ShowAbout { get; }
    public ICommand ShowCommandPalette { get; }
    public ICommand ResumeProject { get; }
    public ICommand ShowUpdateWindow { get; }
    public ICommand AcceptUpdateCommand { get; }
    public ICommand DismissUpdateCommand { get; }
    public ICommand ResumeProjectAtTarget { get; }
    public ICommand GoResume { get; }
    public ICommand BrowseResumePath { get; }
    public ICommand LaunchResume { get; }
    public ICommand ResumeRunGsdCore { get; }
    public ICommand GoOnboarding { get; }
    public ICommand GoAgenti { get; }
    public ICommand GoPrompty { get; }
    public ICommand GoEvals { get; }
    public ICommand GoGovernance { get; }
    public ICommand GoMcp { get; }
    public ICommand GoApiconsole { get; }
    public ICommand GoTests { get; }
    public ICommand GoDocs { get; }
    public ICommand GoCloud { get; }
    public ICommand GoAccount { get; }
    public ICommand ShowShortcuts { get; }
    public ICommand ShowHelp { get; }
    public ICommand CloseOverlay { get; }

    public AgentsViewModel AgentsVm { get; }
    public GovernanceViewModel GovernanceVm { get; }

    /// <summary>
    /// Each read-write property here passes its own backing field to Set, so a new pane property
    /// needs both a field and this pattern to take part in change notification.
    /// </summary>
    public string DocsContent { get => _docsContent; set => Set(ref _docsContent, value); }
    public string DocsSelectedTitle { get => _docsSelectedTitle; set => Set(ref _docsSelectedTitle, value); }
    public ICommand DocsOpenCommand { get; private set; } = null!;

    public string TestsCommand { get => _testsCommand; set => Set(ref _testsCommand, value); }
    public string TestsOutput { get => _testsOutput; set => Set(ref _testsOutput, value); }
    public bool TestsRunning { get => _testsRunning; set => Set(ref _testsRunning, value); }
    public int TestsPassed { get => _testsPassed; set => Set(ref _testsPassed, value); }
    public int TestsFailed { get => _testsFailed; set => Set(ref _testsFailed, value); }
    public string TestsDuration { get => _testsDuration; set => Set(ref _testsDuration, value); }
    public ICommand RunTestsCommand { get; private set; } = null!;
    public ICommand RefreshCiCommand { get; private set; } = null!;
    public ICommand McpRefreshCommand { get; private set; } = null!;
    public ICommand ToggleMcpServerCommand { get; private set; } = null!;

    public string ApiMethod { get => _apiMethod; set => Set(ref _apiMethod, value); }
    public string ApiUrl { get => _apiUrl; set => Set(ref _apiUrl, value); }
    public string ApiBody { get => _apiBody; set => Set(ref _apiBody, value); }
    public string ApiResponseText { get => _apiResponse; set => Set(ref _apiResponse, value); }
    public string ApiStatus { get => _apiStatus; set => Set(ref _apiStatus, value); }
    public bool ApiRunning { get => _apiRunning; set => Set(ref _apiRunning, value); }
    public ICommand ApiSendCommand { get; private set; } = null!;

    public bool OverlayShortcuts
    {
        get => _overlayShortcuts;
        // AnyOverlay has no setter or field, so without this Raise, bindings to it would not see
        // the change. With OverlayHelp false, setting this to true makes AnyOverlay true, and
        // setting it back to false makes it false again.
        set { Set(ref _overlayShortcuts, value); Raise(nameof(AnyOverlay)); }
    }
    public bool OverlayHelp
    {
        get => _overlayHelp;
        // Same reason as for OverlayShortcuts: both flags feed AnyOverlay, so each setter must
        // raise it.
        set { Set(ref _overlayHelp, value); Raise(nameof(AnyOverlay)); }
    }
    public bool AnyOverlay => OverlayShortcuts || OverlayHelp;
    /// <summary>
    /// Each of these three calls HelpContent.For(CurrentView) on every read, with no caching.
    /// Title, analogy and steps therefore always match the same current view.
    /// </summary>
    public string HelpTitle => HelpContent.For(CurrentView).Title;
    public string HelpAnalogy => HelpContent.For(CurrentView).Analogy;
    public IReadOnlyList<string> HelpSteps => HelpContent.For(CurrentView).Steps;

    public ICommand ConvertToGsd { get; }
    public ICommand InitGit { get; }
    public ICommand RefreshProject { get; }

    /// <summary>
    /// Delegates to the options constructor with a default options object, so creating this with no
    /// arguments runs the same setup as passing options.
    /// </summary>
    public MainViewModel() : this(new MainViewModelOptions()) { }
}
