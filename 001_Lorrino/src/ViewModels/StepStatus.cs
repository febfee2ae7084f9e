/*
 * The Status and Summary setters also announce Icon and HasDetail, which are computed from them
 * and would otherwise never notify bound views.
 */
namespace Lorrino.ViewModels;

public enum StepState { Pending, Running, Done }

/// <summary>One onboarding step card; status and summary change while the run goes on.</summary>
public sealed class StepStatus : ObservableObject
{
    private StepState _status;
    private string _summary = "";

    public int Index { get; init; }
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";

    public StepState Status
    {
        get => _status;
        set { if (Set(ref _status, value)) Raise(nameof(Icon)); }
    }

    public string Summary
    {
        get => _summary;
        set { if (Set(ref _summary, value)) Raise(nameof(HasDetail)); }
    }

    /// <summary>
    /// Pending, and any value outside the three named states, falls to the default hourglass.
    /// </summary>
    public string Icon => Status switch
    {
        StepState.Running => "🔄",
        StepState.Done => "✅",
        _ => "⏳",
    };

    /// <summary>
    /// A summary of only whitespace counts as no detail.
    /// </summary>
    public bool HasDetail => !string.IsNullOrWhiteSpace(Summary);
}
