/*
 * Holds the fixed number, name, description and percent of one guided-workflow step, plus a
 * mutable state. From that state it derives display text, icon, colours and which actions are
 * allowed. Setting State notifies every derived property so that bound views refresh together.
 */
using Avalonia.Media;

namespace Lorrino.ViewModels;

/// <summary>
/// Represents a single step in a guided workflow.
/// </summary>
public sealed class GuidedStepViewModel : ObservableObject
{
    public enum StepState
    {
        Pending,
        Current,
        Done
    }

    public int Number { get; }

    public string Name { get; }

    public string Description { get; }

    public int Percent { get; }

    private StepState _state = StepState.Pending;

    public string PercentText => $"{Percent}%";

    public StepState State
    {
        get => _state;
        set
        {
            Set(ref _state, value, nameof(State));
            // Every property computed from State is raised here; a new derived property must be
            // added to this list, or bindings to it will not update.
            Raise(nameof(StatusText));
            Raise(nameof(CanStart));
            Raise(nameof(CanComplete));
            Raise(nameof(CanSkip));
            Raise(nameof(BgColor));
            Raise(nameof(FgColor));
            Raise(nameof(Icon));
            Raise(nameof(Label));
        }
    }

    /// <summary>
    /// Pending steps show their number; for example, step 3 shows "3".
    /// </summary>
    public string Icon => State switch
    {
        StepState.Done => "✓",
        StepState.Current => "▶",
        _ => Number.ToString()
    };

    public string Phase => $"Krok {Number}";

    public string Label => StatusText;

    public string StatusText => State switch
    {
        StepState.Pending => "⏳ Čeká",
        StepState.Current => "🔄 Aktuální",
        StepState.Done => "✓ Hotovo",
        _ => "?"
    };

    public bool CanStart => State == StepState.Pending;

    public bool CanComplete => State == StepState.Current;

    /// <summary>
    /// Skipping is allowed before and during a step, but not once it is Done.
    /// </summary>
    public bool CanSkip => State == StepState.Current || State == StepState.Pending;

    /// <summary>
    /// Each read builds a new brush from a parsed hex colour.
    /// </summary>
    public IBrush BgColor => State switch
    {
        StepState.Current => new SolidColorBrush(Color.Parse("#313244")),
        StepState.Done => new SolidColorBrush(Color.Parse("#1e2d1e")),
        _ => new SolidColorBrush(Color.Parse("#181825"))
    };

    public IBrush FgColor => State switch
    {
        StepState.Current => new SolidColorBrush(Color.Parse("#f9e2af")),
        StepState.Done => new SolidColorBrush(Color.Parse("#a6e3a1")),
        _ => new SolidColorBrush(Color.Parse("#cdd6f4"))
    };

    public GuidedStepViewModel(int number, string name, string description, int percent)
    {
        Number = number;
        Name = name;
        Description = description;
        Percent = percent;
    }
}
