/*
 * Groups the plans of one roadmap phase and turns them into display values: done and total counts,
 * a percentage, a PhaseStatus, and the matching text, icon and bar brush. Each value is recomputed
 * from Plans on every read, and nothing is cached. RefreshStatus only raises the notifications
 * that make bindings read them again.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Lorrino.Models;
using Avalonia.Media;

namespace Lorrino.ViewModels;

public sealed class PhaseViewModel : ObservableObject
{
    public int Number { get; }
    public string NumberLabel { get; }
    public string Name { get; }
    public ObservableCollection<PlanViewModel> Plans { get; } = new();

    public int DoneCount => Plans.Count(p => p.Done);
    public int TotalCount => Plans.Count;
    /// <summary>
    /// An empty phase gives 0 rather than dividing by zero; 3 of 4 done gives 75.
    /// </summary>
    public double ProgressPercent => TotalCount == 0 ? 0 : (DoneCount / (double)TotalCount) * 100.0;
    /// <summary>
    /// Zero done is tested first, so an empty phase (0 of 0) is Pending, not Done.
    /// </summary>
    public PhaseStatus Status => DoneCount switch
    {
        0 => PhaseStatus.Pending,
        var done when done == TotalCount => PhaseStatus.Done,
        _ => PhaseStatus.InProgress
    };

    public string StatusText => Status switch
    {
        PhaseStatus.Pending => "⏳ Pending",
        PhaseStatus.InProgress => "🔄 In Progress",
        PhaseStatus.Done => "✓ Done",
        _ => "?"
    };

    public string StatusIcon => Status switch
    {
        PhaseStatus.InProgress => "●",
        PhaseStatus.Done => "✓",
        _ => "○"
    };

    /// <summary>
    /// The hex values equal PlatformBrush's Subtle, Yellow and Green, and each read creates a new
    /// brush.
    /// </summary>
    public IBrush ProgressBarColor => Status switch
    {
        PhaseStatus.Pending => new SolidColorBrush(Color.Parse("#6c7086")),
        PhaseStatus.InProgress => new SolidColorBrush(Color.Parse("#f9e2af")),
        PhaseStatus.Done => new SolidColorBrush(Color.Parse("#a6e3a1")),
        _ => new SolidColorBrush(Color.Parse("#6c7086"))
    };

    public PhaseViewModel(int number, string name, string numberLabel)
    {
        Number = number;
        NumberLabel = numberLabel;
        Name = name;
    }

    /// <summary>
    /// Plans do not notify their phase on their own, so callers must invoke this after changing a
    /// plan's Done state or the collection.
    /// </summary>
    public void RefreshStatus()
    {
        Raise(nameof(DoneCount));
        Raise(nameof(TotalCount));
        Raise(nameof(ProgressPercent));
        Raise(nameof(Status));
        Raise(nameof(StatusText));
        Raise(nameof(StatusIcon));
        Raise(nameof(ProgressBarColor));
    }
}
