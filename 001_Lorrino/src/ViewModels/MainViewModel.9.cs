/*
 * Controls when the agent and Runner may launch and when the project may change. It runs launch
 * diagnostics and records each run with RunRecoveryService so interrupted work can be resumed, and
 * it spins off workspace view models that share services and account state. BeginLocalRun opens a
 * journal record and starts the checkpoint timer, and each tick checkpoints the active runs.
 * FinishLocalRun closes a record, and Shutdown marks active runs as interrupted. Every journal
 * write goes through TryJournal, which turns file and JSON failures into RecoveryStatus text
 * instead of exceptions.
 */
using System.Windows.Input;
using Avalonia.Threading;
using Lorrino.Models;
using Lorrino.Services;
using Lorrino.Views;
using System.IO;
using System.Text.Json;

namespace Lorrino.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly DispatchService _dispatch;
    /// <summary>
    /// While set, this assignment keeps the project locked and blocks every launch path, just as a
    /// running agent does.
    /// </summary>
    private DispatchService.Assignment? _pendingAssignment;
    /// <summary>
    /// Takes precedence over the current project in AgentWorkingDirectory and CanChangeProject, so
    /// a pending assignment pins the folder.
    /// </summary>
    private string? _pendingAssignmentWorkDir;
    private bool _agentStartQueued;
    private bool _agentAdvancedExpanded;
    private readonly MainViewModelOptions _runtimeOptions;
    private readonly ILaunchDiagnostics _launchDiagnostics;
    private readonly RunRecoveryService _recovery;
    /// <summary>
    /// Journal records of the runs in progress; FinishLocalRun clears them, and while either is
    /// non-null the checkpoint timer keeps ticking.
    /// </summary>
    private RecoverableRun? _activeAgentRun;
    private RecoverableRun? _activeRunnerRun;
    /// <summary>
    /// A recovery chosen by the user and waiting to be continued; BeginLocalRun consumes it only
    /// when kind and folder match.
    /// </summary>
    private RecoverableRun? _preparedRecovery;
    /// <summary>
    /// Set once by Shutdown; from then on launches are refused, and finishing runs are journaled as
    /// interrupted rather than finished.
    /// </summary>
    private bool _shuttingDown;
    private bool _agentIsChecking;
    private bool _runnerIsChecking;

    private readonly ProjectRunnerService _runner;
    private readonly DispatcherTimer _runnerTimer;
    private readonly ClaudeSessionStatsService _claudeStats;
    private readonly IdleLockService _idleLock;

    /// <summary>
    /// ShareAccountFrom replaces these by reference, so workspaces end up holding the same
    /// dictionary instances as their source.
    /// </summary>
    private Dictionary<string,string> _featureGates = new();
    private Dictionary<string,bool> _entitlements = new();
    private readonly DispatcherTimer _accountTimer;
    private string _agentLanguageCode;
    /// <summary>
    /// Cancelled by Shutdown, which aborts any diagnostics still awaiting CheckAsync.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly DispatcherTimer _checkpointTimer;
    private string _recoveryStatus = "";

    public sealed record PlanRow(string Feature, string Free, string Premium, string Fulltime);
    public sealed record AccountPricesInfo(string MonthlyText, string SixMonthlyText, string YearlyText, string FulltimeText);

    /// <summary>
    /// The bound value is a display name, and the setter maps it back to a code by searching
    /// LanguageService.Codes. Unknown names, the current language and any change while the project
    /// is locked are ignored.
    /// </summary>
    public string SelectedAgentLanguage
    {
        get => LanguageService.NameFor(_agentLanguageCode);
        set
        {
            if (IsProjectLocked) return;
            var code = LanguageService.Codes.FirstOrDefault(c => LanguageService.NameFor(c) == value);
            if (code is null || code == _agentLanguageCode) return;
            _agentLanguageCode = code;
            // Only a view model with InitializeEnvironment changes the process-wide language; the
            // others keep the code locally.
            if (_runtimeOptions.InitializeEnvironment) LanguageService.Set(code);
            Raise(nameof(SelectedAgentLanguage));
            Raise(nameof(WorkspaceSummary));
        }
    }

    public bool AgentAdvancedExpanded
    {
        get => _agentAdvancedExpanded;
        set => Set(ref _agentAdvancedExpanded, value);
    }
    public bool CanEditAgentSettings => CanLaunchAgentWorkflow;
    /// <summary>
    /// True while anything is running, being checked, queued or assigned; it drives the header text
    /// and disables agent settings.
    /// </summary>
    public bool IsProjectLocked => AgentIsRunning || RunnerIsRunning || AgentIsChecking || RunnerIsChecking
        || _agentStartQueued || _pendingAssignment != null;
    /// <summary>
    /// For example, a running agent with an idle Runner gives "Běží agent", and a queued start with
    /// nothing running gives the preparation text.
    /// </summary>
    public string ProjectActivityText => AgentIsRunning && RunnerIsRunning ? "Běží agent a Runner"
        : AgentIsRunning ? "Běží agent"
        : RunnerIsRunning ? "Běží Runner"
        : IsProjectLocked ? "Kontrola a příprava spuštění" : "Připraveno";

    public ICommand GoActiveRun { get; private set; }

    private void NotifyProjectActivityChanged()
    {
        Raise(nameof(IsProjectLocked));
        Raise(nameof(ProjectActivityText));
        Raise(nameof(CanEditAgentSettings));
        (StartRunner as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Same conditions as IsProjectLocked, plus a refusal once shutdown has begun.
    /// </summary>
    private bool CanLaunchAgentWorkflow => !_shuttingDown && !AgentIsRunning && !AgentIsChecking
        && !RunnerIsRunning && !RunnerIsChecking && !_agentStartQueued && _pendingAssignment == null;

    /// <summary>
    /// Both paths are normalized first; on Windows the comparison also ignores case, so differently
    /// cased spellings of one folder count as equal.
    /// </summary>
    private static bool SameProjectPath(string? left, string? right) =>
        string.Equals(RecentProjectsService.NormalizePath(left), RecentProjectsService.NormalizePath(right),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// Picks the folder in use from the first non-null of active agent, active Runner, pending
    /// assignment, current project and selected path. Reselecting that folder is always allowed,
    /// and any other folder only when nothing is active.
    /// </summary>
    private bool CanChangeProject(string path)
    {
        var current = _activeAgentRun?.WorkingDirectory ?? _activeRunnerRun?.WorkingDirectory
            ?? _pendingAssignmentWorkDir ?? CurrentProject?.RootPath ?? SelectedProjectPath;
        if (SameProjectPath(current, path)) return true;
        if (!AgentIsRunning && !RunnerIsRunning && !AgentIsChecking && !RunnerIsChecking && !_agentStartQueued && _pendingAssignment == null)
            return true;

        StatusMessage = $"Projekt nelze přepnout: v {current} běží agent, Runner nebo kontrola spuštění. Nejprve běh zastav nebo počkej na dokončení kontroly, potom vyber jiný projekt.";
        return false;
    }

    private void RefreshAgentContext()
    {
        Raise(nameof(AgentContextPath));
        Raise(nameof(AgentContextText));
        Raise(nameof(AgentTerminalTitle));
    }

    private void NotifyAgentLaunchStateChanged()
    {
        NotifyProjectActivityChanged();
        Raise(nameof(ResumeCanLaunch));
        (CheckAgentLaunch as RelayCommand)?.RaiseCanExecuteChanged();
        (AgentStart as RelayCommand)?.RaiseCanExecuteChanged();
        (LaunchResume as RelayCommand)?.RaiseCanExecuteChanged();
        (ResumeProject as RelayCommand)?.RaiseCanExecuteChanged();
        (ResumeProjectAtTarget as RelayCommand)?.RaiseCanExecuteChanged();
        (LaunchClaudeNewProject as RelayCommand)?.RaiseCanExecuteChanged();
    }

    public bool AgentIsChecking
    {
        get => _agentIsChecking;
        // Notifies the launch commands after every assignment, even when the value did not change.
        private set
        {
            Set(ref _agentIsChecking, value);
            NotifyAgentLaunchStateChanged();
        }
    }
    public bool RunnerIsChecking
    {
        get => _runnerIsChecking;
        private set { Set(ref _runnerIsChecking, value); RaiseRunnerCommandStates(); NotifyProjectActivityChanged(); }
    }
    public LaunchDiagnosticsViewModel AgentDiagnostics { get; }
    public LaunchDiagnosticsViewModel RunnerDiagnostics { get; }
    public ICommand CheckAgentLaunch { get; private set; }
    public ICommand CheckRunnerLaunch { get; private set; }
    public ICommand RefreshRecovery { get; private set; }
    public ICommand PrepareRecovery { get; private set; }
    public ICommand DismissRecovery { get; private set; }
    public bool HasRecoverableRuns => RecoverableRuns.Count > 0;
    public string RecoveryStatus
    {
        get => _recoveryStatus;
        set { Set(ref _recoveryStatus, value); Raise(nameof(HasRecoveryNotice)); }
    }
    public bool HasRecoveryNotice => !string.IsNullOrWhiteSpace(RecoveryStatus);

    internal ITerminalPane CreateTerminal() => _runtimeOptions.TerminalFactory();

    /// <summary>
    /// Creates the reliability commands, hooks up the checkpoint tick and collection change
    /// handlers, and loads the recoverable runs; each call adds another pair of handlers.
    /// </summary>
    private void InitializeReliability()
    {
        InitializeGsdEcosystem();
        // An agent that is running, checking or queued wins; otherwise the Runner view opens.
        GoActiveRun = new RelayCommand(() => CurrentView = AgentIsRunning || AgentIsChecking || _agentStartQueued
            ? ViewKind.Agent : ViewKind.Runner);
        CheckAgentLaunch = new RelayCommand(async () => await CheckOnlyAsync(false), () => !AgentIsChecking && !AgentIsRunning);
        CheckRunnerLaunch = new RelayCommand(async () => await CheckOnlyAsync(true), () => !RunnerIsChecking && !RunnerIsRunning);
        RefreshRecovery = new RelayCommand(RefreshRecoverableRuns);
        // Recovery can be prepared only for a RecoverableRun argument and while neither side is
        // running or being checked.
        PrepareRecovery = new RelayCommand(p => PrepareRecoveredRun(p as RecoverableRun),
            p => p is RecoverableRun && !AgentIsRunning && !RunnerIsRunning && !AgentIsChecking && !RunnerIsChecking);
        DismissRecovery = new RelayCommand(p => { if (p is RecoverableRun run) { TryJournal(() => _recovery.Dismiss(run.Id)); RefreshRecoverableRuns(); } });
        RecoverableRuns.CollectionChanged += (_, _) => Raise(nameof(HasRecoverableRuns));
        // Each tick checkpoints the agent and Runner records independently, so a failed write for
        // one does not skip the other.
        _checkpointTimer.Tick += (_, _) =>
        {
            if (_activeAgentRun is { } agent) TryJournal(() => _recovery.Checkpoint(agent.Id));
            if (_activeRunnerRun is { } runner) TryJournal(() => _recovery.Checkpoint(runner.Id));
        };
        RefreshRecoverableRuns();
    }

    /// <summary>
    /// "tools" opens Setup on settings tab 1, "account" opens the Account view, and any other
    /// action falls back to Setup.
    /// </summary>
    private void NavigateDiagnostic(string action)
    {
        if (action == "tools") { SelectedSettingsTabIndex = 1; CurrentView = ViewKind.Setup; return; }
        CurrentView = action == "account" ? ViewKind.Account : ViewKind.Setup;
    }

    /// <summary>
    /// Falls back from override to pending assignment, project root and selected path, and ends in
    /// an empty string when all are missing.
    /// </summary>
    private string AgentWorkingDirectory(string? overridePath = null)
        => overridePath ?? _pendingAssignmentWorkDir ?? CurrentProject?.RootPath ?? SelectedProjectPath ?? "";

    /// <summary>
    /// Matches a /gsd- or $gsd- command at the start or after whitespace or a quote, followed by a
    /// lowercase letter. "/gsd-plan" matches; "/gsd-loop-x", "/gsd-graph" and a bare "/gsd-browser"
    /// do not, but "/gsd-browsers" does.
    /// </summary>
    private static bool UsesGsd(string args)
        => System.Text.RegularExpressions.Regex.IsMatch(args,
            @"(?:^|[\s""'])[/\$]gsd-(?!loop-|browser(?:[\s""']|$)|graph(?:[\s""']|$))[a-z]");

    /// <summary>
    /// Marks the panel busy, then shows the result. Any failure other than lifetime cancellation
    /// becomes a single masked Error diagnostic, so callers always get a result; lifetime
    /// cancellation clears busy and is rethrown.
    /// </summary>
    private async Task<LaunchDiagnosticsResult> DiagnoseAsync(LaunchRequest request, LaunchDiagnosticsViewModel panel)
    {
        panel.Begin();
        try
        {
            var result = await _launchDiagnostics.CheckAsync(request, _lifetime.Token);
            panel.Show(result);
            return result;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            panel.IsBusy = false;
            throw;
        }
        catch (Exception ex)
        {
            var result = new LaunchDiagnosticsResult([new LaunchDiagnostic(
                "diagnostics", "Kontrola", DiagnosticSeverity.Error, SensitiveDataMasker.Mask(ex.Message),
                "Ověř cestu a oprávnění, potom kontrolu zopakuj.", "")], "", "");
            panel.Show(result);
            return result;
        }
    }

    /// <summary>
    /// Runs diagnostics without launching anything. The busy flag is set before the request is
    /// built and reset in finally, and cancellation is swallowed only during shutdown.
    /// </summary>
    private async Task CheckOnlyAsync(bool runner)
    {
        if (_shuttingDown || (runner ? RunnerIsChecking || RunnerIsRunning : AgentIsChecking || AgentIsRunning)) return;
        if (runner) RunnerIsChecking = true; else AgentIsChecking = true;
        try
        {
            // The Runner check uses a fixed request for the project root whose last flag is true
            // in Auto or Discuss mode. The agent check uses the current agent settings plus the
            // UsesGsd result.
            var request = runner
                ? new LaunchRequest("gsd", "", CurrentProject?.RootPath ?? SelectedProjectPath ?? "", "pi",
                    IsAuthenticated, false, SelectedMode is RunnerMode.Auto or RunnerMode.Discuss)
                : new LaunchRequest(AgentCommand, AgentArgs, AgentWorkingDirectory(), AgentKeyFromPreset, IsAuthenticated, UsesGsd(AgentArgs), false);
            await DiagnoseAsync(request, runner ? RunnerDiagnostics : AgentDiagnostics);
        }
        catch (OperationCanceledException) when (_shuttingDown) { }
        finally
        {
            if (runner) RunnerIsChecking = false; else AgentIsChecking = false;
        }
    }

    /// <summary>
    /// Continues the prepared recovery only if kind and folder agree (case-insensitively on
    /// Windows). For example, a prepared "runner" record in the same folder is passed as the
    /// continued id to Begin; otherwise a new record starts.
    /// </summary>
    private RecoverableRun BeginLocalRun(RecoverableRun draft)
    {
        var prepared = _preparedRecovery;
        var continuing = prepared != null && prepared.Kind == draft.Kind
            && string.Equals(prepared.WorkingDirectory, draft.WorkingDirectory, OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) ? prepared : null;
        var record = _recovery.Begin(draft, continuing?.Id);
        // Cleared only after a continuation, so the next launch cannot resume the same record
        // again.
        if (continuing != null) _preparedRecovery = null;
        _checkpointTimer.Start();
        RefreshRecoverableRuns();
        return record;
    }
    /// <summary>
    /// Clears the slot before journaling, so a failed write cannot leave a stale active run. During
    /// shutdown the record is marked interrupted, not finished, so it stays resumable.
    /// </summary>
    private void FinishLocalRun(bool runner, int code, bool stopped)
    {
        var record = runner ? _activeRunnerRun : _activeAgentRun;
        if (runner) _activeRunnerRun = null; else _activeAgentRun = null;
        if (record != null) TryJournal(() => { if (_shuttingDown) _recovery.Interrupt(record.Id); else _recovery.Finish(record.Id, code, stopped); });
        // The timer stops only when both the agent and the Runner have finished.
        if (_activeRunnerRun == null && _activeAgentRun == null) _checkpointTimer.Stop();
        RefreshRecoverableRuns();
    }
    /// <summary>
    /// Only I/O, access, argument and JSON errors are caught and shown as masked status text; any
    /// other exception propagates to the caller.
    /// </summary>
    private void TryJournal(Action write)
    {
        try { write(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or JsonException) { RecoveryStatus = SensitiveDataMasker.Mask(ex.Message); }
    }
    /// <summary>
    /// Rebuilds the list from the journal each time; a non-empty service warning replaces the
    /// status, and otherwise the existing status is kept.
    /// </summary>
    private void RefreshRecoverableRuns()
    {
        RecoverableRuns.Clear();
        foreach (var run in _recovery.ListRecoverable()) RecoverableRuns.Add(run);
        if (_recovery.Warning.Length > 0) RecoveryStatus = _recovery.Warning;
    }
    /// <summary>
    /// Loads a saved run into the launch settings without starting it; the user still presses
    /// Start, and BeginLocalRun then continues the same record.
    /// </summary>
    private void PrepareRecoveredRun(RecoverableRun? run)
    {
        if (run == null || !CanLaunchAgentWorkflow) return;
        // A missing folder only sets a status; nothing else changes, so no half-prepared state is
        // left.
        if (!Directory.Exists(run.WorkingDirectory))
        {
            RecoveryStatus = "Pracovní složka nebo worktree už neexistuje. Obnov původní cestu nebo otevři projekt na nové cestě.";
            return;
        }
        SelectedProjectPath = run.WorkingDirectory;
        // An unknown stored language leaves the current language in place.
        if (LanguageService.Codes.Contains(run.ResponseLanguage)) SelectedAgentLanguage = LanguageService.NameFor(run.ResponseLanguage);
        _preparedRecovery = run;
        if (run.Kind == "runner")
        {
            // If the stored mode no longer parses, the current mode stays.
            if (Enum.TryParse<RunnerMode>(run.RunnerMode, out var mode)) SelectedMode = mode;
            MilestoneNumber = run.Milestone;
            CurrentView = ViewKind.Runner;
            RunnerStatus = "Připraveno pokračování. Zkontroluj fázi a stiskni Start.";
        }
        else
        {
            // Maps each preset display name to its agent key and picks the one whose key matches
            // the run; without a match the preset becomes "custom".
            var preset = AgentPresets.FirstOrDefault(p => ClaudeLauncherService.Agents.FirstOrDefault(a => a.DisplayName == p)?.Key == run.AgentKey);
            AgentSelectedPreset = preset ?? "custom";
            AgentCommand = run.Command;
            AgentSelectedModel = string.IsNullOrEmpty(run.Model) ? "default" : run.Model;
            // Permission bypass is always off for a resumed run, whatever the original run used.
            AgentBypassMode = false;
            var agentInfo = ClaudeLauncherService.FindAgent(run.AgentKey);
            // GSD runs with a known agent get a fresh resume prompt. Other runs reuse their
            // arguments minus the run id and bypass flags, so "--run-id abc -p x --yolo" becomes
            // "-p x".
            AgentArgs = run.RequiresGsd && agentInfo != null
                ? ClaudeLauncherService.PrefixPromptForAgent(agentInfo, "/gsd-resume-work", true, _agentLanguageCode)
                : System.Text.RegularExpressions.Regex.Replace(run.Arguments,
                    @"(?:^|\s)--run-id(?:=|\s+)\S+|(?:^|\s)--dangerously-skip-permissions|(?:^|\s)--yolo", "").Trim();
            CurrentView = ViewKind.Agent;
            AgentStatus = "Připraveno pokračování. Zkontroluj zadání a stiskni Start.";
        }
        RecoveryStatus = $"Obnovená práce: {run.Context}. Tajné údaje mohly být v uloženém zadání skryty.";
    }
    /// <summary>
    /// Runs only once. It cancels pending work and stops the timer, then checkpoints and interrupts
    /// each active record before asking the sessions to stop and disposing the services.
    /// </summary>
    public void Shutdown()
    {
        if (_shuttingDown) return;
        _shuttingDown = true;
        _lifetime.Cancel();
        _checkpointTimer.Stop();
        if (_activeAgentRun is { } agent) { TryJournal(() => _recovery.Checkpoint(agent.Id)); TryJournal(() => _recovery.Interrupt(agent.Id)); }
        if (_activeRunnerRun is { } runner) { TryJournal(() => _recovery.Checkpoint(runner.Id)); TryJournal(() => _recovery.Interrupt(runner.Id)); }
        
        AgentStopRequested?.Invoke(); // zastav agent
        RunnerStopRequested?.Invoke(); // zastav runner

        _runnerTimer.Stop();
        _accountTimer.Stop();
        _runner.Dispose();
        _claudeStats.Stop();
        _idleLock.Dispose();
        _dispatch.Dispose();
    }
    public string WorkspaceTitle => CurrentProject?.Name ?? "Nový projekt";
    public string WorkspaceSummary => $"{AgentSelectedPreset} · {SelectedAgentLanguage} · {ProjectActivityText}";
    public bool CanManageWorkspaces => IsAuthenticated && !IsLocked && !TwoFactorDialogVisible;
    public ICommand NewWorkspaceCommand { get; internal set; }
    public ICommand CloseWorkspaceCommand { get; internal set; }
    internal Func<string, bool>? WorkspaceCanStart { get; set; }

    /// <summary>
    /// Launch is blocked only when the delegate explicitly returns false; a missing delegate allows
    /// it. On refusal the message goes to all three status fields.
    /// </summary>
    private bool CheckWorkspaceLaunch(string path)
    {
        if (WorkspaceCanStart?.Invoke(path) != false) return true;
        RunnerStatus = AgentStatus = StatusMessage = "V této složce už pracuje jiná záložka. Vyber jiný projekt nebo samostatný worktree.";
        return false;
    }
    /// <summary>
    /// The new workspace shares diagnostics, the recovery journal, the audit folder, the terminal
    /// factory and the license, but restores no account or project. It gets its own dispatch
    /// session.
    /// </summary>
    internal MainViewModel CreateWorkspace() => new(new MainViewModelOptions
    {
        InitializeEnvironment = _runtimeOptions.InitializeEnvironment,
        RestoreAccount = false, RestoreProject = false, InitialLicense = License,
        Diagnostics = _launchDiagnostics, Recovery = _recovery,
        AuditDirectory = _runtimeOptions.AuditDirectory, TerminalFactory = _runtimeOptions.TerminalFactory,
        Dispatch = _dispatch.CreateSession() });
    /// <summary>
    /// The account timer runs only with a license and in an environment-initializing instance.
    /// </summary>
    internal void ShareAccountFrom(MainViewModel source)
    {
        License = source.License; UserName = source.UserName; UserOrganization = source.UserOrganization;
        UserRole = source.UserRole; _featureGates = source._featureGates; _entitlements = source._entitlements;
        Raise(nameof(EntitledFeatureLabels));
        if (License == null) _accountTimer.Stop(); else if (_runtimeOptions.InitializeEnvironment) _accountTimer.Start();
    }
    /// <summary>
    /// The typed password is cleared on every change, and the idle lock is told only about
    /// unlocking.
    /// </summary>
    internal void ShareLock(bool locked) { IsLocked = locked; UnlockPassword = ""; if (!locked) _idleLock.Unlocked(); }
    internal void RefreshWorkspaceHeader()
    {
        Raise(nameof(WorkspaceTitle)); Raise(nameof(WorkspaceSummary)); Raise(nameof(CanManageWorkspaces));
        (CloseWorkspaceCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private static readonly Dictionary<string, string> FeatureLabels = new(){ ["hermes_remote"] = "Hermes Remote" };
    /// <summary>
    /// A null price is shown as "—"; otherwise the value is formatted as a catalogue price in
    /// cents.
    /// </summary>
    internal static string FormatOptionalPrice(long? cents) => cents is long value ? FormatCataloguePrice(value) : "—";

    public partial record AgentListItem(string Key, string DisplayName, string Label, bool Available);
}
