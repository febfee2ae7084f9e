/*
 * Holds one plan entry with fixed phase number, label, phase name and plan name, plus a Done flag
 * whose setter notifies bindings.
 */
namespace Lorrino.ViewModels;

public sealed class PlanViewModel : ObservableObject
{
    private bool _done;

    public int PhaseNumber { get; }
    public string PhaseLabel { get; }
    public string PhaseName { get; }
    public string Name { get; }

    public bool Done
    {
        get => _done;
        set => Set(ref _done, value);
    }

    public PlanViewModel(int phaseNumber, string phaseLabel, string phaseName, string name, bool done)
    {
        PhaseNumber = phaseNumber;
        PhaseLabel = phaseLabel;
        PhaseName = phaseName;
        Name = name;
        // Assigns the field directly, so the initial state raises no change notification.
        _done = done;
    }
}
