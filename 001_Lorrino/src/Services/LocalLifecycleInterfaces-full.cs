/*
 * Defines the stored record of a run that can be recovered later, plus a small verdict value for
 * agent launches; the computed display properties are marked JsonIgnore so only the plain fields
 * reach the JSON.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorrino.Services;

/// <summary>Persisted run that can be recovered later.</summary>
public sealed record RecoverableRun
{
    public int Schema { get; init; } = 1;

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    public string? ParentRunId { get; init; }

    public string Kind { get; init; } = "agent";

    public string Command { get; init; } = "";

    public string Arguments { get; init; } = "";

    public string Task { get; init; } = "";

    public string AgentKey { get; init; } = "";

    public string ResponseLanguage { get; init; } = "";

    public string Model { get; init; } = "";

    public string WorkingDirectory { get; init; } = "";

    public string Worktree { get; init; } = "";

    public string Branch { get; init; } = "";

    public string Phase { get; init; } = "";

    public string Step { get; init; } = "";

    public bool RequiresGsd { get; init; }

    public string RunnerMode { get; init; } = "";

    public string Milestone { get; init; } = "";

    public LocalRunStatus Status { get; init; }

    public int OwnerPid { get; init; }

    public DateTime OwnerStartedUtc { get; init; }

    public DateTime UpdatedUtc { get; init; } = DateTime.UtcNow;

    public int? ExitCode { get; init; }

    /// <summary>
    /// Trailing slashes are trimmed first, because GetFileName of "/a/b/" is empty; after trimming
    /// it yields "b".
    /// </summary>
    [JsonIgnore]
    public string DisplayTitle
        => (Kind == "runner" ? "Runner" : AgentKey) + " · " + Path.GetFileName(WorkingDirectory.TrimEnd('/', '\\'));

    /// <summary>
    /// Blank parts are skipped, so Branch "main", empty Phase and Step "2" give "main · 2" with no
    /// doubled separator.
    /// </summary>
    [JsonIgnore]
    public string Context
        => string.Join(" · ", new[] { Branch, Phase, Step }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Text longer than 240 characters is cut to 240 plus an ellipsis.
    /// </summary>
    [JsonIgnore]
    public string TaskPreview
        => Task.Length <= 240 ? Task : Task[..240] + "…";

    /// <summary>
    /// Only Failed and Stopped get their own text; every other status falls to the last arm.
    /// </summary>
    [JsonIgnore]
    public string StatusText => Status switch
    {
        LocalRunStatus.Failed => "Běh selhal",
        LocalRunStatus.Stopped => "Zastaveno",
        _ => "Přerušeno",
    };
}

public readonly record struct AgentLaunchVerdict(
    bool Allowed,
    bool BypassAllowed,
    string Reason);
