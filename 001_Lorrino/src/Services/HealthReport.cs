/*
 * Groups health issues into four severity lists and exposes them as one combined list.
 */
using System.Collections.Generic;
using System.Linq;

namespace Lorrino.Services;

public sealed class HealthReport
{
    public List<HealthIssue> Critical { get; set; } = new();
    public List<HealthIssue> High { get; set; } = new();
    public List<HealthIssue> Medium { get; set; } = new();
    public List<HealthIssue> Low { get; set; } = new();

    /// <summary>
    /// Builds a new list on every read, ordered Critical, High, Medium, then Low; TotalIssues is
    /// set separately, not computed from these lists.
    /// </summary>
    public List<HealthIssue> Solutions => Critical.Concat(High).Concat(Medium).Concat(Low).ToList();

    public int TotalIssues { get; set; }
}
