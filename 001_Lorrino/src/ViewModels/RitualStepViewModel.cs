/*
 * Holds one ritual step's fixed definition alongside its changing run state (status, output,
 * error, skip reason) and turns the status into an icon, a Czech label and a brush for binding.
 * Each setter stores through Set and then raises the computed properties that read that field, so
 * bound views refresh them together.
 */
using Avalonia.Media;
using Lorrino.Services;

namespace Lorrino.ViewModels;

/// <summary>
/// Observable view-model for a single step in the temporal ritual panel.
/// </summary>
public sealed class RitualStepViewModel(int order, string name, string description, string skill, bool required, string skipWhen) : ObservableObject
{
    public int Order { get; } = order;
    public string Name { get; } = name;
    public string Description { get; } = description;
    public string Skill { get; } = skill;
    public bool Required { get; } = required;
    public string SkipWhen { get; } = skipWhen;

    private PostPhaseRitualService.StepStatus _status = PostPhaseRitualService.StepStatus.Pending;
    public PostPhaseRitualService.StepStatus Status
    {
        get => _status;
        // StatusIcon, StatusText, StatusColor and IsCurrent are all computed from Status, so each
        // is raised after the field changes.
        set { Set(ref _status, value); Raise(nameof(StatusIcon)); Raise(nameof(StatusText)); Raise(nameof(StatusColor)); Raise(nameof(IsCurrent)); }
    }

    private string? _output;
    public string? Output
    {
        get => _output;
        set { Set(ref _output, value); Raise(nameof(HasOutput)); }
    }

    private string? _error;
    public string? Error
    {
        get => _error;
        set { Set(ref _error, value); Raise(nameof(HasError)); }
    }

    private string? _skipReason;
    public string? SkipReason
    {
        get => _skipReason;
        set => Set(ref _skipReason, value);
    }

    /// <summary>
    /// Whitespace-only text counts as absent, so an output of only spaces or newlines stays hidden.
    /// </summary>
    public bool HasOutput => !string.IsNullOrWhiteSpace(Output);
    public bool HasError => !string.IsNullOrWhiteSpace(Error);

    /// <summary>
    /// Pending, and any status not listed, falls through to the hourglass default.
    /// </summary>
    public string StatusIcon => Status switch
    {
        PostPhaseRitualService.StepStatus.Success => "✅",
        PostPhaseRitualService.StepStatus.Skipped => "⏭\uFE0F",
        PostPhaseRitualService.StepStatus.Failed => "❌",
        PostPhaseRitualService.StepStatus.Running => "🔄",
        _ => "⏳",
    };

    /// <summary>
    /// The skip reason is appended in parentheses: Skipped with reason "no changes" reads
    /// "Přeskočeno (no changes)", and with a null reason reads just "Přeskočeno".
    /// </summary>
    public string StatusText => Status switch
    {
        PostPhaseRitualService.StepStatus.Pending => "Čeká",
        PostPhaseRitualService.StepStatus.Running => "Běží...",
        PostPhaseRitualService.StepStatus.Success => "Hotovo",
        PostPhaseRitualService.StepStatus.Skipped => "Přeskočeno" + (SkipReason != null ? $" ({SkipReason})" : ""),
        PostPhaseRitualService.StepStatus.Failed => "Selhalo",
        _ => "?",
    };

    /// <summary>
    /// A new brush is parsed and allocated on every read.
    /// </summary>
    public IBrush StatusColor => Status switch
    {
        PostPhaseRitualService.StepStatus.Success => new SolidColorBrush(Color.Parse("#a6e3a1")), // green
        PostPhaseRitualService.StepStatus.Skipped => new SolidColorBrush(Color.Parse("#f9e2af")), // yellow
        PostPhaseRitualService.StepStatus.Failed => new SolidColorBrush(Color.Parse("#f38ba8")),  // red
        PostPhaseRitualService.StepStatus.Running => new SolidColorBrush(Color.Parse("#89b4fa")), // blue
        _ => new SolidColorBrush(Color.Parse("#6c7086")),            // overlay1/subtext0
    };

    /// <summary>
    /// True only while the step is Running.
    /// </summary>
    public bool IsCurrent => Status == PostPhaseRitualService.StepStatus.Running;
}
