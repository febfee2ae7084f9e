/*
 * Holds the state of the launch-check panel. Begin resets the panel to a busy "checking" state.
 * Show then fills Checks with one DiagnosticRow per LaunchDiagnostic and sets a summary chosen by
 * CanStart. Each row carries a repair command that passes the check's Action string to the
 * navigate callback supplied at construction.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Lorrino.Services;

namespace Lorrino.ViewModels;

public sealed class DiagnosticRow
{
    public LaunchDiagnostic Check { get; }
    public ICommand Repair { get; }
    /// <summary>
    /// A Repair command is built for every row regardless of its Action. This flag is the only
    /// thing telling a view whether the row actually has an Action to navigate to.
    /// </summary>
    public bool HasRepair => !string.IsNullOrEmpty(Check.Action);

    public DiagnosticRow(LaunchDiagnostic check, Action<string> navigate)
    {
        Check = check;
        Repair = new RelayCommand(() => navigate(check.Action!));
    }
}

public sealed class LaunchDiagnosticsViewModel : ObservableObject
{
    private readonly Action<string> _navigate;

    public ObservableCollection<DiagnosticRow> Checks { get; } = new();

    private bool _isBusy;
    private bool _isCollapsed;

    public LaunchDiagnosticsViewModel(Action<string> navigate)
    {
        _navigate = navigate;
        ToggleCollapsedCommand = new RelayCommand(() => IsCollapsed = !IsCollapsed);
    }

    public bool IsBusy
    {
        get => _isBusy;
        set { if (Set(ref _isBusy, value)) Raise(nameof(IsVisible)); }
    }

    public bool IsVisible => IsBusy || Checks.Count > 0;

    public bool IsCollapsed
    {
        get => _isCollapsed;
        private set => Set(ref _isCollapsed, value);
    }

    public ICommand ToggleCollapsedCommand { get; }

    private string _summary = "";
    public string Summary
    {
        get => _summary;
        set => Set(ref _summary, value);
    }

    public void Begin()
    {
        IsCollapsed = false;
        Checks.Clear();
        Summary = "Ověřuji podmínky pro spuštění…";
        IsBusy = true;
    }

    public void Show(LaunchDiagnosticsResult result)
    {
        Checks.Clear();
        foreach (var check in result.Checks)
        {
            Checks.Add(new DiagnosticRow(check, _navigate));
        }

        IsBusy = false;
        Summary = result.CanStart
            ? "Kontrola dokončena — spuštění je možné."
            : "Spuštění je blokované. Vyřeš uvedené chyby.";
        // IsVisible depends on Checks.Count, but adding to or clearing the collection raises no
        // notification for that property, so it is raised here. When there are no checks and
        // IsBusy is false, it becomes false.
        Raise(nameof(IsVisible));
    }
}
