/*
 * Drives a four-step project onboarding run from the UI. The user picks an existing folder, and
 * StartExecute resets the step list and log before awaiting OnboardingService.RunAllAsync for that
 * path. The service's OutputReceived, StepCompleted and AllCompleted events are passed onto the
 * Avalonia UI thread. There they append log lines, mark steps done, advance CurrentStep and
 * finally store the report. CurrentStep goes from 0 to 4, where 4 means completed. Most properties
 * are computed from CurrentStep, Running or the report, so those setters raise notifications for
 * each dependent property.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Lorrino.Services;
using Lorrino.Services.Platform;

namespace Lorrino.ViewModels;

public sealed class OnboardingViewModel : ObservableObject
{
    /// <summary>
    /// Created once and subscribed in the constructor, so every run of this view model goes through
    /// the same service instance and handlers.
    /// </summary>
    private readonly OnboardingService _service = new();
    private int _currentStep;
    private string _projectPath = "";
    private string _projectName = "";
    private bool _running;
    private OnboardingReport? _report;

    public ObservableCollection<string> LogLines { get; } = new();
    /// <summary>
    /// The position of each entry equals its Index, which is what lets OnStepCompleted address a
    /// step directly as Steps[stepIndex].
    /// </summary>
    public ObservableCollection<StepStatus> Steps { get; } = new()
    {
        new() { Index = 0, Title = "Map codebase", Description = "Detekce jazyka, frameworku, architektury, modulů" },
        new() { Index = 1, Title = "Onboard projekt", Description = "Vytvoření .planning/ struktury (PROJECT.md, ROADMAP.md, STATE.md)" },
        new() { Index = 2, Title = "Ingest dokumentace", Description = "Načtení README, ADRs, SPECs, docs/" },
        new() { Index = 3, Title = "Health check", Description = "Diagnostika problémů a návrh řešení" },
    };

    /// <summary>
    /// Each property computed from the step is re-raised here; a new step-based property must be
    /// added to this list or its binding will show a stale value.
    /// </summary>
    public int CurrentStep { get => _currentStep; private set { if (Set(ref _currentStep, value)) { Raise(nameof(IsStep1)); Raise(nameof(IsStep2)); Raise(nameof(IsStep3)); Raise(nameof(IsStep4)); Raise(nameof(IsCompleted)); Raise(nameof(IsRunning)); Raise(nameof(CanStart)); Raise(nameof(CanReset)); Raise(nameof(ProgressPercent)); } } }
    public bool IsStep1 => CurrentStep == 0;
    public bool IsStep2 => CurrentStep == 1;
    public bool IsStep3 => CurrentStep == 2;
    public bool IsStep4 => CurrentStep == 3;
    public bool IsCompleted => CurrentStep == 4;
    /// <summary>
    /// Requires Running as well, so reaching step 2 after a failure or reset does not count as
    /// running.
    /// </summary>
    public bool IsRunning => CurrentStep >= 0 && CurrentStep < 4 && _running;
    /// <summary>
    /// Directory.Exists hits the disk on every evaluation, so the answer can change between reads
    /// for the same path.
    /// </summary>
    public bool CanStart => !_running && !string.IsNullOrWhiteSpace(ProjectPath) && Directory.Exists(ProjectPath);
    public bool CanReset => !_running && CurrentStep >= 0;
    /// <summary>
    /// Each finished step adds 25: after StepCompleted for index 1, CurrentStep is 2 and this
    /// yields 50; 4 yields 100.
    /// </summary>
    public int ProgressPercent => CurrentStep >= 4 ? 100 : CurrentStep < 0 ? 0 : CurrentStep * 25;

    public string ProjectPath
    {
        get => _projectPath;
        // For an existing directory, ProjectName becomes its last segment, with trailing slashes
        // trimmed first so "/src/app/" yields "app". Any exception from GetFileName is swallowed
        // and the old name kept. Start's CanExecute is refreshed because CanStart depends on the
        // path.
        set { if (Set(ref _projectPath, value)) { Raise(nameof(CanStart)); Raise(nameof(PathExists)); Raise(nameof(PathInvalid)); (StartCommand as RelayCommand)?.RaiseCanExecuteChanged(); if (Directory.Exists(value)) { try { ProjectName = System.IO.Path.GetFileName(value.TrimEnd('\\', '/')); } catch { } } } }
    }
    public bool PathExists => !string.IsNullOrWhiteSpace(ProjectPath) && Directory.Exists(ProjectPath);
    public bool PathInvalid => !string.IsNullOrWhiteSpace(ProjectPath) && !Directory.Exists(ProjectPath);
    public string ProjectName { get => _projectName; set => Set(ref _projectName, value); }
    /// <summary>
    /// All three commands' can-execute checks read Running, so each is told to re-query.
    /// </summary>
    public bool Running { get => _running; private set { if (Set(ref _running, value)) { Raise(nameof(IsRunning)); Raise(nameof(CanStart)); Raise(nameof(CanReset)); (StartCommand as RelayCommand)?.RaiseCanExecuteChanged(); (ResetCommand as RelayCommand)?.RaiseCanExecuteChanged(); (BrowseCommand as RelayCommand)?.RaiseCanExecuteChanged(); } } }
    public OnboardingReport? Report { get => _report; private set { if (Set(ref _report, value)) { Raise(nameof(HasReport)); Raise(nameof(ReportSummary)); Raise(nameof(ReportLanguages)); Raise(nameof(ReportFrameworks)); Raise(nameof(ReportModules)); Raise(nameof(ReportIntegrations)); Raise(nameof(ReportCriticalCount)); Raise(nameof(ReportHighCount)); Raise(nameof(ReportMediumCount)); Raise(nameof(ReportLowCount)); Raise(nameof(ReportTotalIssues)); Raise(nameof(ReportHasIssues)); } } }
    public bool HasReport => _report is not null;
    public string ReportSummary => _report is null ? "" : $"{_report.Map.ProjectName} — {_report.Map.TotalFiles} souborů, {_report.Map.Languages.Count} jazyků, {_report.Map.Modules.Count} modulů";
    /// <summary>
    /// A null report and an empty list both show a dash.
    /// </summary>
    public string ReportLanguages => _report?.Map.Languages.Count > 0 ? string.Join(", ", _report.Map.Languages) : "—";
    public string ReportFrameworks => _report?.Map.Frameworks.Count > 0 ? string.Join(", ", _report.Map.Frameworks) : "—";
    /// <summary>
    /// At most the first 15 module names are shown.
    /// </summary>
    public string ReportModules => _report?.Map.Modules.Count > 0 ? string.Join(", ", _report.Map.Modules.Select(m => m.Name).Take(15)) : "—";
    public string ReportIntegrations => _report?.Map.Integrations.Count > 0 ? string.Join(", ", _report.Map.Integrations) : "—";
    public int ReportCriticalCount => _report?.Health.Critical.Count ?? 0;
    public int ReportHighCount => _report?.Health.High.Count ?? 0;
    public int ReportMediumCount => _report?.Health.Medium.Count ?? 0;
    public int ReportLowCount => _report?.Health.Low.Count ?? 0;
    public int ReportTotalIssues => _report?.Health.TotalIssues ?? 0;
    public bool ReportHasIssues => ReportTotalIssues > 0;

    public ICommand StartCommand { get; }
    public ICommand ResetCommand { get; }
    public ICommand BrowseCommand { get; }

    public OnboardingViewModel()
    {
        StartCommand = new RelayCommand(StartExecute, () => CanStart);
        ResetCommand = new RelayCommand(ResetExecute, () => CanReset);
        BrowseCommand = new RelayCommand(BrowseExecute, () => !Running);

        _service.OutputReceived += OnOutput;
        _service.StepCompleted += OnStepCompleted;
        _service.AllCompleted += OnAllCompleted;
    }

    private void OnOutput(string line)
    {
        // Invoke runs synchronously, so the service's thread waits until the line has been added
        // on the UI thread.
        Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
        {
            LogLines.Add(line);
        });
    }

    private void OnStepCompleted(int stepIndex, string summary)
    {
        Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
        {
            // An out-of-range index skips the step update but still moves CurrentStep to stepIndex
            // + 1.
            if (stepIndex >= 0 && stepIndex < Steps.Count)
            {
                Steps[stepIndex].Status = StepState.Done;
                Steps[stepIndex].Summary = summary;
            }
            CurrentStep = stepIndex + 1;
        });
    }

    private void OnAllCompleted(OnboardingReport report)
    {
        Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
        {
            Report = report;
            // Forces the completed state even if some StepCompleted events never arrived.
            CurrentStep = 4;
            Running = false;
        });
    }

    private async void StartExecute()
    {
        // Rechecks CanStart because the folder is read from disk and may have disappeared since
        // the command was enabled.
        if (!CanStart) return;

        LogLines.Clear();
        foreach (var step in Steps)
        {
            step.Status = StepState.Pending;
            step.Summary = "";
        }
        Report = null;
        CurrentStep = 0;
        // Set last, after the step, log and report reset, so the commands are disabled only once
        // the run's starting state is in place.
        Running = true;

        try
        {
            // A successful run is finished by OnAllCompleted rather than here, so Running stays
            // true until the service raises AllCompleted.
            await _service.RunAllAsync(ProjectPath);
        }
        catch (Exception ex)
        {
            // On failure the message goes into the log and the steps keep whatever status they had
            // reached.
            Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
            {
                LogLines.Add("CHYBA: " + ex.Message);
                Running = false;
                CurrentStep = 4; // show completion state so UI is not stuck in running mode
            });
        }
    }

    /// <summary>
    /// Clears the same state as StartExecute but leaves Running false; CanReset keeps this
    /// unavailable while a run is in progress.
    /// </summary>
    private void ResetExecute()
    {
        LogLines.Clear();
        foreach (var step in Steps)
        {
            step.Status = StepState.Pending;
            step.Summary = "";
        }
        Report = null;
        CurrentStep = 0;
        Running = false;
    }

    private async void BrowseExecute()
    {
        var path = await FolderPickerService.PickFolderAsync("Vyber složku projektu pro onboarding");
        // A null result leaves the current path and name unchanged.
        if (path is not null) ProjectPath = path;
    }
}
