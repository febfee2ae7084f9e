using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Lorrino.Services;
using Avalonia.Threading;

namespace Lorrino.ViewModels;

/// <summary>
/// ViewModel for the Post-Phase Ritual screen.
/// Shows the ritual progress and allows the user to launch it after a phase completes.
/// </summary>
public sealed class PostPhaseRitualViewModel : ObservableObject
{
    private readonly PostPhaseRitualService _service;
    private CancellationTokenSource? _cts;

    private bool _isRunning;
    private bool _isComplete;
    private bool _isBlocked;
    private int _currentStepIndex = -1;
    private string _outputLog = "";

    /// <summary>Phase number that just completed (set when the screen is opened).</summary>
    public int PhaseNumber { get; private set; }

    /// <summary>Phase label.</summary>
    public string PhaseLabel { get; private set; } = "";

    /// <summary>Phase name (human-readable).</summary>
    public string PhaseName { get; private set; } = "";

    /// <summary>Project root directory.</summary>
    public string ProjectRoot { get; private set; } = "";

    /// <summary>True while the ritual is actively running.</summary>
    public bool IsRunning
    {
        get => _isRunning;
        private set => Set(ref _isRunning, value);
    }

    /// <summary>True when the ritual has completed (successfully or with blockers).</summary>
    public bool IsComplete
    {
        get => _isComplete;
        private set { Set(ref _isComplete, value); Raise(nameof(IsCompleteAndNotBlocked)); }
    }

    /// <summary>True when the ritual was halted by a required step failure.</summary>
    public bool IsBlocked
    {
        get => _isBlocked;
        private set { Set(ref _isBlocked, value); Raise(nameof(IsCompleteAndNotBlocked)); }
    }

    /// <summary>Index of the step currently being executed (-1 = not started).</summary>
    public int CurrentStepIndex
    {
        get => _currentStepIndex;
        // ProgressText depends on the index, so it is raised together with it.
        private set { Set(ref _currentStepIndex, value); Raise(nameof(ProgressText)); }
    }

    /// <summary>Progress text like "3/8".</summary>
    public string ProgressText => Steps.Count > 0
        ? $"{Math.Max(0, CurrentStepIndex + 1)}/{Steps.Count}"
        : "—";

    /// <summary>True when there's a phase context to run the ritual on.</summary>
    public bool HasPhase => Steps.Count > 0;

    /// <summary>True when there's no phase context.</summary>
    public bool HasNoPhase => Steps.Count == 0;

    /// <summary>True when the ritual completed and was NOT blocked.</summary>
    public bool IsCompleteAndNotBlocked => IsComplete && !IsBlocked;

    /// <summary>Combined output log.</summary>
    public string OutputLog
    {
        get => _outputLog;
        private set => Set(ref _outputLog, value);
    }

    /// <summary>The steps of the ritual with live status.</summary>
    public ObservableCollection<RitualStepViewModel> Steps { get; } = new();

    /// <summary>Available AI agents for running ritual steps.</summary>
    public ObservableCollection<AgentOption> AvailableAgents { get; } = new();

    private AgentOption? _selectedAgent;
    /// <summary>Selected AI agent.</summary>
    public AgentOption? SelectedAgent
    {
        get => _selectedAgent;
        set => Set(ref _selectedAgent, value);
    }

    private bool _skipLearnings;
    /// <summary>Skip the learnings step.</summary>
    public bool SkipLearnings
    {
        get => _skipLearnings;
        set => Set(ref _skipLearnings, value);
    }

    private bool _skipMempalace;
    /// <summary>Skip the MemPalace step.</summary>
    public bool SkipMempalace
    {
        get => _skipMempalace;
        set => Set(ref _skipMempalace, value);
    }

    /// <summary>Command to start the ritual.</summary>
    public ICommand StartRitual { get; }

    /// <summary>Command to cancel a running ritual.</summary>
    public ICommand CancelRitual { get; }

    public PostPhaseRitualViewModel(PostPhaseRitualService service)
    {
        _service = service;
        _service.OutputReceived += OnOutput;
        _service.StateChanged += OnStateChanged;

        // CanExecute reads IsRunning and Steps, but nothing here re-raises it; the guard in
        // StartRitualAsync stops double starts regardless.
        StartRitual = new RelayCommand(async () => await StartRitualAsync(), () => !IsRunning && Steps.Count > 0);
        CancelRitual = new RelayCommand(Cancel, () => IsRunning);
    }

    /// <summary>Resets the state and loads the ritual steps for the given phase.</summary>
    public void PrepareForPhase(string projectRoot, int phaseNumber, string phaseLabel, string phaseName)
    {
        ProjectRoot = projectRoot;
        PhaseNumber = phaseNumber;
        PhaseLabel = phaseLabel;
        PhaseName = phaseName;
        IsComplete = false;
        IsBlocked = false;
        IsRunning = false;
        // Resetting also clears a previous phase's run so the screen starts fresh.
        CurrentStepIndex = -1;
        OutputLog = "";

        // Load ritual config
        Steps.Clear();
        var planningRoot = Path.Combine(projectRoot, ".planning");
        // Steps come from the config under .planning of the given project, one row per configured
        // step in config order.
        var config = _service.LoadConfig(planningRoot);
        foreach (var step in config.Steps)
        {
            Steps.Add(new RitualStepViewModel(step.Order, step.Name, step.Description, step.Skill, step.Required, step.SkipWhen));
        }

        // These computed properties depend on Steps and the flags and raise no notifications of
        // their own.
        Raise(nameof(PhaseLabel));
        Raise(nameof(ProgressText));
        Raise(nameof(HasPhase));
        Raise(nameof(HasNoPhase));
        Raise(nameof(IsCompleteAndNotBlocked));
    }

    /// <summary>Populates the available agents list and selects the default one.</summary>
    public void SetAgents(IEnumerable<AgentOption> agents, AgentOption? defaultAgent)
    {
        AvailableAgents.Clear();
        foreach (var a in agents) AvailableAgents.Add(a);
        // Falls back to the first listed agent when no default is given; stays null if the list is
        // empty.
        SelectedAgent = defaultAgent ?? (AvailableAgents.Count > 0 ? AvailableAgents[0] : null);
    }

    private async Task StartRitualAsync()
    {
        if (IsRunning) return;

        IsRunning = true;
        IsComplete = false;
        IsBlocked = false;
        OutputLog = "";

        // Reset all steps
        foreach (var s in Steps)
            s.Status = PostPhaseRitualService.StepStatus.Pending;

        // A new token source per run; it is disposed and cleared in finally so Cancel afterwards
        // does nothing.
        _cts = new CancellationTokenSource();
        var info = SelectedAgent?.ToLaunchInfo();
        try
        {
            var result = await _service.RunAsync(ProjectRoot, PhaseNumber, PhaseName, info, SkipLearnings, SkipMempalace, _cts.Token);
            IsComplete = result.IsComplete;
            IsBlocked = result.IsBlocked;
        }
        catch (OperationCanceledException)
        {
            AppendOutput("[ritual] Cancelled by user.");
        }
        catch (Exception ex)
        {
            AppendOutput("[ritual] ERROR: " + ex.Message);
            // Any unexpected exception is shown as blocked so it is not mistaken for success.
            IsBlocked = true;
        }
        finally
        {
            IsRunning = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    private void Cancel()
    {
        _cts?.Cancel();
        AppendOutput("[ritual] Cancelling...");
    }

    private void OnOutput(string line)
    {
        // Service events may arrive off the UI thread; Invoke marshals them and waits until the
        // update is applied.
        Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
        {
            AppendOutput(line);
        });
    }

    private void OnStateChanged(PostPhaseRitualService.RitualState state)
    {
        Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
        {
            CurrentStepIndex = state.CurrentStepIndex;

            // Update step statuses
            for (int i = 0; i < state.Results.Count && i < Steps.Count; i++)
            {
                Steps[i].Status = state.Results[i].Status;
                Steps[i].Output = state.Results[i].Output;
                Steps[i].Error = state.Results[i].Error;
                Steps[i].SkipReason = state.Results[i].SkipReason;
            }

            // Completion is set only when the service reports it; earlier states never clear
            // IsComplete.
            if (state.IsComplete)
            {
                IsComplete = true;
                IsBlocked = state.IsBlocked;
            }
        });
    }

    private void AppendOutput(string line)
    {
        // Rebuilds the whole string on each line, so the cost grows with log length.
        OutputLog = string.IsNullOrEmpty(OutputLog) ? line : OutputLog + "\n" + line;
    }
}
