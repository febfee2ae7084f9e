using System;

namespace Lorrino.ViewModels;

/// <summary>Agent option for the ritual agent selector.</summary>
public sealed class AgentOption
{
    public string Key { get; }
    public string DisplayName { get; }
    public string Exe { get; }
    public string PromptStyle { get; }
    public string Model { get; }
    public bool Available { get; }

    public AgentOption(string key, string displayName, string exe, string promptStyle, string model, bool available)
    {
        Key = key;
        DisplayName = displayName;
        Exe = exe;
        PromptStyle = promptStyle;
        Model = model;
        Available = available;
    }

    /// <summary>Converts to AgentLaunchInfo for PostPhaseRitualService.</summary>
    public Services.PostPhaseRitualService.AgentLaunchInfo ToLaunchInfo()
        => new Services.PostPhaseRitualService.AgentLaunchInfo(Key, Exe, PromptStyle, Model);

    /// <summary>
    /// The mark shows whether the agent is available without a separate column.
    /// </summary>
    public override string ToString() => DisplayName + (Available ? " ✓" : " ✗");
}

/// <summary>
/// Display state of one supervised run — status, task, agent and timing as shown to the user.
/// </summary>
public sealed class RunViewModel
{
    private readonly Services.DispatchService.RunSummary _run;

    public RunViewModel(Services.DispatchService.RunSummary run, long? thisMachineId = null)
    {
        _run = run;
        // Without a known machine id no run counts as this machine's.
        IsThisMachine = thisMachineId.HasValue && run.RunnerId == thisMachineId;
    }

    /// <summary>Full run id.</summary>
    public string Id => _run.Id;
    public int Revision => _run.Revision;
    public bool IsActive => _run.Active;
    /// <summary>True when this record belongs to this machine.</summary>
    public bool IsThisMachine { get; }

    /// <summary>Short form of the id (first 8 characters).</summary>
    public string ShortId => _run.Id.Length <= 8 ? _run.Id : _run.Id[..8];

    /// <summary>Task on a single line, shortened to 120 characters.</summary>
    public string TaskLine
    {
        get
        {
            var t = (_run.Task ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim();
            if (string.IsNullOrEmpty(t)) return "(bez zadání)";
            // Keeps 117 characters plus an ellipsis so the line is at most 118 long, staying
            // within 120.
            return t.Length <= 120 ? t : t[..117] + "…";
        }
    }

    /// <summary>Agent name, plus the model when it is set and not "default".</summary>
    public string AgentLine
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_run.Model) && _run.Model != "default") return _run.Agent + " · " + _run.Model;
            return _run.Agent;
        }
    }

    public string RoundsText
    {
        get
        {
            // A nonpositive limit means none, so only the rounds run are shown.
            if (_run.MaxRounds <= 0) return _run.RoundsRun.ToString();
            return $"{_run.RoundsRun}/{_run.MaxRounds}";
        }
    }

    /// <summary>Czech label for the run status.</summary>
    public string StatusText => _run.Status switch
    {
        "starting" => "startuje",
        "running" => "běží",
        "waiting_approval" => "čeká na schválení",
        "stopping" => "zastavuje se",
        "completed" => "hotovo",
        "incomplete" => "nedokončeno",
        "blocked" => "zablokováno",
        "failed" => "selhalo",
        "cancelled" => "zrušeno",
        "orphaned" => "ztracen kontakt",
        _ => _run.Status,
    };

    /// <summary>True while the run is doing (or about to do) work.</summary>
    public bool IsLive => _run.Status is "running" or "starting";

    /// <summary>True when the run is waiting for approval or stopping.</summary>
    public bool NeedsAttention => _run.Status is "waiting_approval" or "stopping";

    /// <summary>True when the run completed.</summary>
    public bool EndedWell => _run.Status == "completed";

    /// <summary>True when the run ended without delivering.</summary>
    public bool EndedBadly => _run.Status is "failed" or "cancelled" or "orphaned" or "blocked";

    /// <summary>Where the run belongs — this machine or another one.</summary>
    public string WhereText => IsThisMachine ? "tento stroj" : "jiný stroj";

    /// <summary>Name of the machine running it, or where it belongs when the backend names none.</summary>
    public string MachineName => string.IsNullOrWhiteSpace(_run.RunnerName) ? WhereText : _run.RunnerName;

    /// <summary>Folder name of the run's working directory.</summary>
    public string RepoName => System.IO.Path.GetFileName((_run.WorkDir ?? "").TrimEnd('/', '\\'));

    /// <summary>Czech time line: how long it's been running, or how long it ran before ending.</summary>
    public string TimeText
    {
        get
        {
            // Falls back to creation time when the run never recorded a start.
            var started = _run.StartedAt ?? _run.CreatedAt;
            if (_run.EndedAt is { } ended)
            {
                // Ended runs show duration and local end time, for example "5 min · skončil 3.4.
                // 14:07".
                return $"{Humanize(ended - started)} · skončil {ended.ToLocalTime():d.M. HH:mm}";
            }
            // Measured against the current time, so the value only advances when the binding
            // re-reads it.
            return "běží " + Humanize(DateTimeOffset.UtcNow - started);
        }
    }

    /// <summary>Reason the run stopped early, or empty.</summary>
    public string AbortReason => _run.AbortReason ?? "";
    public bool HasAbortReason => !string.IsNullOrWhiteSpace(_run.AbortReason);

    private static string Humanize(TimeSpan span)
    {
        // Clamped so clock skew between machines never shows a negative duration.
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        if (span.TotalMinutes < 1) return $"{(int)span.TotalSeconds} s";
        if (span.TotalHours < 1) return $"{(int)span.TotalMinutes} min";
        // Example: 125 minutes gives "2 h 5 min"; 59 seconds gives "59 s".
        return $"{(int)span.TotalHours} h {span.Minutes} min";
    }
}
