using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lorrino.Services.Platform;

namespace Lorrino.Services;

/// <summary>
/// The required ritual after a phase: verify the phase SUMMARY and STATE.md, commit and push, extract the learnings
/// and capture the SUMMARY into MemPalace through the chosen agent's CLI, then a timeline line in STATE.md.
/// Steps and exceptions come from .planning/config.json ("post_phase_ritual", "mempalace.enabled").
/// </summary>
public sealed partial class PostPhaseRitualService
{
    /// <summary>The agent a ritual step runs: key, executable, prompt style name and model (null = the agent's default).</summary>
    public sealed record AgentLaunchInfo(string Key, string Exe, string PromptStyle, string? Model);

    public enum StepStatus { Pending, Running, Success, Skipped, Failed }

    /// <summary>One configured step; SkipWhen lists its exceptions, comma-separated.</summary>
    public sealed record RitualStepConfig(int Order, string Name, string Description, string Skill, bool Required, string SkipWhen);

    public sealed class RitualConfig
    {
        public IReadOnlyList<RitualStepConfig> Steps { get; init; } = [];
        public bool OrderStrict { get; init; } = true;
        public bool MempalaceEnabled { get; init; }
    }

    public sealed class StepResult
    {
        public StepStatus Status { get; set; }
        public string? Output { get; set; }
        public string? Error { get; set; }
        public string? SkipReason { get; set; }
    }

    public sealed class RitualState
    {
        public int CurrentStepIndex { get; set; } = -1;
        public IReadOnlyList<StepResult> Results { get; init; } = [];
        public bool IsComplete { get; set; }
        public bool IsBlocked { get; set; }
    }

    public const string OfflineBranch = "offline_branch";
    public const string UserDisallows = "user_disallows";
    public const string MempalaceUnavailable = "mempalace_unavailable";

    private static readonly RitualStepConfig[] DefaultSteps =
    [
        new(1, "Verify SUMMARY + STATE", "Ověří, že existuje PHASE-XX-SUMMARY.md a .planning/STATE.md.", "verify", true, ""),
        new(2, "Git commit + push", "git add -A && git commit && git push (bez remote jen commit).", "git", true, OfflineBranch),
        new(3, "Extract learnings", "/gsd-extract-learnings <fáze> přes AI agenta → LEARNINGS.md.", "gsd-extract-learnings", true, UserDisallows),
        new(4, "MemPalace capture", "/gsd-mempalace-capture <SUMMARY> přes AI agenta.", "gsd-mempalace-capture", true, MempalaceUnavailable + "," + UserDisallows),
    ];

    public event Action<string>? OutputReceived;
    public event Action<RitualState>? StateChanged;

    private void Log(string line) => OutputReceived?.Invoke(line);

    /// <summary>The ritual of a project's .planning folder; no steps when the folder does not exist.</summary>
    public RitualConfig LoadConfig(string planningRoot)
    {
        if (!Directory.Exists(planningRoot)) return new RitualConfig();

        var configPath = Path.Combine(planningRoot, "config.json");
        JsonElement root = default;
        try
        {
            if (File.Exists(configPath))
                root = JsonDocument.Parse(File.ReadAllText(configPath),
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }).RootElement;
        }
        catch (Exception ex) when (ex is JsonException or IOException) { }
        if (root.ValueKind != JsonValueKind.Object)
            return new RitualConfig { Steps = DefaultSteps };

        var mempalace = root.TryGetProperty("mempalace", out var m) && m.ValueKind == JsonValueKind.Object
                        && m.TryGetProperty("enabled", out var e) && e.ValueKind == JsonValueKind.True;
        var steps = DefaultSteps.ToList();
        var strict = true;
        if (root.TryGetProperty("post_phase_ritual", out var ritual) && ritual.ValueKind == JsonValueKind.Object)
        {
            if (ritual.TryGetProperty("order_strict", out var s) && s.ValueKind is JsonValueKind.True or JsonValueKind.False)
                strict = s.GetBoolean();
            if (ritual.TryGetProperty("steps", out var list) && list.ValueKind == JsonValueKind.Array)
                steps = list.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object)
                    .Select((x, i) => new RitualStepConfig(
                        x.TryGetProperty("order", out var o) && o.TryGetInt32(out var n) ? n : i + 1,
                        Text(x, "name"), Text(x, "description"), Text(x, "skill"),
                        !x.TryGetProperty("required", out var r) || r.ValueKind != JsonValueKind.False,
                        x.TryGetProperty("skip_when", out var w) && w.ValueKind == JsonValueKind.Array
                            ? string.Join(",", w.EnumerateArray().Select(v => v.ToString()))
                            : Text(x, "skip_when")))
                    .OrderBy(x => x.Order).ToList();
        }
        return new RitualConfig { Steps = steps, OrderStrict = strict, MempalaceEnabled = mempalace };

        static string Text(JsonElement x, string name) =>
            x.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    }

    public async Task<RitualState> RunAsync(string projectRoot, int phaseNumber, string phaseName, AgentLaunchInfo? agent,
        bool skipLearnings, bool skipMempalace, CancellationToken ct)
    {
        var planning = Path.Combine(projectRoot, ".planning");
        var config = LoadConfig(planning);
        var state = new RitualState { Results = config.Steps.Select(_ => new StepResult()).ToList() };
        var nn = phaseNumber.ToString("00");
        StateChanged?.Invoke(state);
        Log($"[ritual] Phase {nn}: {phaseName} — {config.Steps.Count} kroků");

        for (int i = 0; i < config.Steps.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var step = config.Steps[i];
            var result = state.Results[i];
            state.CurrentStepIndex = i;
            result.Status = StepStatus.Running;
            StateChanged?.Invoke(state);
            Log($"[ritual] {step.Order}. {step.Name}");

            var skip = SkipReason(step, config, skipLearnings, skipMempalace);
            if (skip != null)
            {
                result.SkipReason = skip;
                result.Status = StepStatus.Skipped;
            }
            else
            {
                try
                {
                    await RunStepAsync(step, result, projectRoot, phaseNumber, phaseName, agent, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    result.Error = ex.Message;
                    result.Status = StepStatus.Failed;
                }
            }
            Log($"[ritual] {step.Order}. {step.Name}: {result.Status}"
                + (result.SkipReason != null ? $" ({result.SkipReason})" : "")
                + (result.Error != null ? " — " + result.Error : ""));

            if (result.Status == StepStatus.Failed && step.Required)
                state.IsBlocked = true;
            StateChanged?.Invoke(state);
            if (state.IsBlocked && config.OrderStrict)
            {
                Log("[ritual] BLOCKED: povinný krok selhal, zbylé kroky se nespustí.");
                break;
            }
        }

        state.IsComplete = true;
        StateChanged?.Invoke(state);
        if (config.Steps.Count > 0)
            new StateWriterService().AddTimelineEvent(Path.Combine(planning, "STATE.md"),
                $"Post-phase ritual — Phase {nn}: {(state.IsBlocked ? "BLOCKED" : "hotovo")}");
        Log(state.IsBlocked ? "[ritual] Rituál zablokován." : "[ritual] Rituál dokončen.");
        return state;
    }

    private static bool IsLearnings(RitualStepConfig step) => step.Skill.Contains("learnings", StringComparison.OrdinalIgnoreCase);
    private static bool IsMempalace(RitualStepConfig step) => step.Skill.Contains("mempalace", StringComparison.OrdinalIgnoreCase);

    /// <summary>The exception that applies before the step runs; offline_branch is known only after the commit.</summary>
    private static string? SkipReason(RitualStepConfig step, RitualConfig config, bool skipLearnings, bool skipMempalace)
    {
        foreach (var when in step.SkipWhen.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (when == UserDisallows && ((skipLearnings && IsLearnings(step)) || (skipMempalace && IsMempalace(step))))
                return UserDisallows;
            if (when == MempalaceUnavailable && !config.MempalaceEnabled)
                return MempalaceUnavailable;
        }
        return null;
    }

    private Task RunStepAsync(RitualStepConfig step, StepResult result, string root, int phaseNumber, string phaseName,
        AgentLaunchInfo? agent, CancellationToken ct) => step.Skill switch
    {
        "verify" => Task.Run(() => Verify(result, root, phaseNumber), ct),
        "git" => CommitAndPushAsync(step, result, root, phaseNumber, phaseName, ct),
        _ => RunSkillAsync(step, result, root, phaseNumber, agent, ct),
    };

    /// <summary>The phase summary: PHASE-NN-SUMMARY.md or GSD's NN-*-SUMMARY.md anywhere under .planning.</summary>
    public static string? FindPhaseSummary(string projectRoot, int phaseNumber)
    {
        var planning = Path.Combine(projectRoot, ".planning");
        if (phaseNumber <= 0 || !Directory.Exists(planning)) return null;
        var pattern = new Regex($@"^(PHASE-)?0*{phaseNumber}(-.*)?-SUMMARY\.md$", RegexOptions.IgnoreCase);
        return Directory.EnumerateFiles(planning, "*.md", SearchOption.AllDirectories)
            .Where(f => pattern.IsMatch(Path.GetFileName(f)))
            .OrderBy(f => f, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    private static void Verify(StepResult result, string root, int phaseNumber)
    {
        var summary = FindPhaseSummary(root, phaseNumber);
        var statePath = Path.Combine(root, ".planning", "STATE.md");
        var missing = new List<string>();
        if (summary == null) missing.Add($"Chybí PHASE-{phaseNumber:00}-SUMMARY.md");
        if (!File.Exists(statePath)) missing.Add("Chybí .planning/STATE.md");
        if (missing.Count > 0)
        {
            result.Error = string.Join("; ", missing);
            result.Status = StepStatus.Failed;
            return;
        }
        result.Output = "SUMMARY: " + Path.GetRelativePath(root, summary!) + "\nSTATE: .planning/STATE.md";
        result.Status = StepStatus.Success;
    }

    private async Task CommitAndPushAsync(RitualStepConfig step, StepResult result, string root, int phaseNumber,
        string phaseName, CancellationToken ct)
    {
        var output = new StringBuilder();
        async Task<(int ExitCode, string Output)> Git(string args)
        {
            var run = await RunProcessAsync("git", args, root, ct);
            if (run.Output.Length > 0) output.AppendLine(run.Output);
            return run;
        }

        var add = await Git("add -A");
        if (add.ExitCode != 0)
        {
            result.Output = output.ToString().TrimEnd();
            result.Error = "git add selhal: " + add.Output;
            result.Status = StepStatus.Failed;
            return;
        }
        // diff --cached --quiet exits 1 when something is staged; with nothing to commit the push still runs.
        if ((await Git("diff --cached --quiet")).ExitCode == 1)
        {
            var message = $"docs(phase-{phaseNumber:00}): post-phase ritual — {phaseName}";
            var commit = await Git("commit -m " + CommandLine.QuoteWindows(message));
            if (commit.ExitCode != 0)
            {
                result.Output = output.ToString().TrimEnd();
                result.Error = "git commit selhal: " + commit.Output;
                result.Status = StepStatus.Failed;
                return;
            }
        }

        var remotes = (await RunProcessAsync("git", "remote", root, ct)).Output
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var offline = step.SkipWhen.Contains(OfflineBranch, StringComparison.Ordinal);
        if (remotes.Length == 0)
        {
            Log("[ritual] Žádný git remote — commit bez push.");
            result.Output = output.ToString().TrimEnd();
            if (offline) { result.SkipReason = OfflineBranch; result.Status = StepStatus.Skipped; }
            else { result.Error = "Žádný git remote"; result.Status = StepStatus.Failed; }
            return;
        }

        var remote = remotes.Contains("origin") ? "origin" : remotes[0];
        var push = await Git($"push -u {remote} HEAD");
        result.Output = output.ToString().TrimEnd();
        if (push.ExitCode == 0) { result.Status = StepStatus.Success; return; }
        Log("[ritual] Push selhal — commit zůstává lokálně.");
        if (offline) { result.SkipReason = OfflineBranch; result.Status = StepStatus.Skipped; }
        else { result.Error = "git push selhal"; result.Status = StepStatus.Failed; }
    }

    private async Task RunSkillAsync(RitualStepConfig step, StepResult result, string root, int phaseNumber,
        AgentLaunchInfo? agent, CancellationToken ct)
    {
        if (agent == null)
        {
            result.Error = "Není vybrán AI agent";
            result.Status = StepStatus.Failed;
            return;
        }
        var info = ClaudeLauncherService.FindAgent(agent.Key) is { } known
            ? known with { Executable = agent.Exe }
            : new ClaudeLauncherService.AgentInfo(agent.Key, agent.Key, agent.Exe,
                Enum.TryParse<ClaudeLauncherService.PromptStyle>(agent.PromptStyle, out var style) ? style : ClaudeLauncherService.PromptStyle.QuotedArg,
                ClaudeLauncherService.ModelFlagStyle.None, ["default"]);
        if (info.Style == ClaudeLauncherService.PromptStyle.ManualOnly)
        {
            result.Error = $"Agent {info.DisplayName} nepřijímá příkaz z příkazové řádky";
            result.Status = StepStatus.Failed;
            return;
        }

        var argument = phaseNumber.ToString();
        if (IsMempalace(step))
        {
            var summary = FindPhaseSummary(root, phaseNumber);
            argument = summary != null ? Path.GetRelativePath(root, summary) : $"PHASE-{phaseNumber:00}-SUMMARY.md";
        }
        var prompt = $"/{step.Skill} {argument}";
        var args = ClaudeLauncherService.BuildAgentArgs(info, root, prompt, agent.Model);
        // Claude Code without -p opens its interactive screen and never ends; -p answers the one prompt and exits.
        if (info.Key == "claude") args = " -p" + args;
        Log($"[ritual] {info.Executable} {prompt}");

        // BuildAgentArgs quotes for a shell (single quotes outside Windows), so there the line runs through sh,
        // with an empty input so that the agent does not wait for more.
        var (exit, output) = OperatingSystem.IsWindows()
            ? await RunProcessAsync(info.Executable, args.TrimStart(), root, ct)
            : await RunProcessAsync("/bin/sh", CliProcess.Join(["-c",
                CommandLine.QuotePosix(ProcessLauncher.ResolveExecutable(info.Executable)) + args + " </dev/null"]), root, ct);
        result.Output = output;
        if (exit == 0) { result.Status = StepStatus.Success; return; }
        result.Error = $"Agent skončil s kódem {exit}";
        result.Status = StepStatus.Failed;
    }

    /// <summary>Runs a program to its end, streaming its output lines; a cancellation kills its tree.</summary>
    private async Task<(int ExitCode, string Output)> RunProcessAsync(string file, string args, string workDir, CancellationToken ct)
    {
        var lines = new List<string>();
        var (exit, _, _) = await CliProcess.RunAsync(file, args, workDir, line => { lock (lines) lines.Add(line); Log(line); }, ct,
            env: new Dictionary<string, string> { ["GIT_TERMINAL_PROMPT"] = "0" });
        lock (lines) return (exit, string.Join("\n", lines));
    }
}
