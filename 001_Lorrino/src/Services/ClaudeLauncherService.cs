using System;
using System.Collections.Generic;
using System.IO;
using Lorrino.Services.Platform;

namespace Lorrino.Services;

/// <summary>
/// This class maps each supported terminal agent to the command line that starts it with a prompt
/// and an optional model, and prepares the harness files for supervised runs.
/// </summary>
public sealed class ClaudeLauncherService
{
    /// <summary>How an agent CLI accepts an initial prompt on the command line.</summary>
    public enum PromptStyle
    {
        QuotedArg,      // prompt verbatim as an argument
        DashDashArg,    // -- <prompt>
        PromptFlag,     // --prompt <prompt>
        ShortPromptFlag,// -p <prompt>
        ManualOnly,     // no CLI affordance — deep-link only
        // Not a raw CLI: launches the LongHorizon harness (`harness run --task --agent`) and
        // monitors it via its event log (no terminal parsing). Backend in HarnessBackend.
        Harness,
    }

    /// <summary>How an agent CLI accepts a model selection on the command line.</summary>
    public enum ModelFlagStyle
    {
        None,
        LongModel,  // --model <m>
        ShortModel, // -m <m>
    }

    /// <summary>A terminal coding agent that can be launched with a starter prompt.</summary>
    public record AgentInfo(
        string Key,          // "claude" | "devin" | "cursor"
        string DisplayName,
        string Executable,
        PromptStyle Style,
        ModelFlagStyle ModelFlag,
        IReadOnlyList<string> Models,
        // For PromptStyle.Harness agents: the harness backend name (agent_factory BACKENDS).
        string? HarnessBackend = null);

    /// <summary>
    /// Terminal coding agents we support launching. Prompt = first positional argument,
    /// token-quoted via <see cref="CommandLine.QuoteArgument"/>. Model = optional flag.
    /// </summary>
    public static readonly IReadOnlyList<AgentInfo> Agents = new[]
    {
        new AgentInfo("claude", "Claude Code", "claude", PromptStyle.QuotedArg, ModelFlagStyle.LongModel,
            new[] { "default", "sonnet", "opus", "haiku", "fable" }),
        new AgentInfo("devin", "Devin CLI", "devin", PromptStyle.DashDashArg, ModelFlagStyle.None,
            new[] { "default" }),
        // Supervised multi-agent run. The `.lh-harness` dir and `.planning/` trace live in
        // the bootstrapped folder (the planning directory parent), handed to us as targetPath.
        new AgentInfo("lh-harness", "LongHorizon Harness", "lh-harness", PromptStyle.Harness, ModelFlagStyle.LongModel,
            new[] { "default", "sonnet", "opus", "haiku", "fable" },
            HarnessBackend: "claude_code"),

        // ---- Known CLIs with long-form --model ----
        new AgentInfo("antigravity", "Antigravity", "antigravity", PromptStyle.PromptFlag, ModelFlagStyle.LongModel,
            new[] { "default", "sonnet", "opus", "haiku" }),
        new AgentInfo("augment", "Augment", "augment", PromptStyle.PromptFlag, ModelFlagStyle.LongModel,
            new[] { "default", "sonnet", "opus" }),
        new AgentInfo("cline", "Cline", "cline", PromptStyle.QuotedArg, ModelFlagStyle.LongModel,
            new[] { "default", "sonnet", "opus", "haiku", "gpt-5", "gpt-5-mini", "gemini-2.5-pro" }),
        new AgentInfo("codebuddy", "CodeBuddy", "codebuddy", PromptStyle.PromptFlag, ModelFlagStyle.LongModel,
            new[] { "default", "sonnet", "opus" }),

        // ---- Remaining known CLIs (codex uses short-form -m) ----
        new AgentInfo("codex", "Codex", "codex", PromptStyle.QuotedArg, ModelFlagStyle.ShortModel,
            new[] { "default", "gpt-5", "gpt-5-mini", "o3" }),
        new AgentInfo("copilot", "Copilot", "copilot", PromptStyle.PromptFlag, ModelFlagStyle.LongModel,
            new[] { "default", "gpt-5", "gpt-5-mini", "claude-sonnet" }),
        new AgentInfo("cursor", "Cursor", "cursor-agent", PromptStyle.PromptFlag, ModelFlagStyle.LongModel,
            new[] { "default", "gpt-5", "gpt-5-mini", "claude-sonnet-4", "gemini-2.5-pro" }),
        new AgentInfo("hermes", "Hermes Agent", "hermes", PromptStyle.QuotedArg, ModelFlagStyle.LongModel,
            new[] { "default", "sonnet", "opus" }),
        new AgentInfo("kimi", "Kimi", "kimi", PromptStyle.PromptFlag, ModelFlagStyle.LongModel,
            new[] { "default", "kimi-k2", "kimi-thinking" }),
        new AgentInfo("kilo", "Kilo", "kilo", PromptStyle.PromptFlag, ModelFlagStyle.LongModel,
            new[] { "default", "sonnet", "opus" }),
        new AgentInfo("opencode", "OpenCode", "opencode", PromptStyle.QuotedArg, ModelFlagStyle.LongModel,
            new[] { "default", "sonnet", "opus", "haiku", "gpt-5", "gemini-2.5-pro" }),
        new AgentInfo("pi", "pi (gsd-pi)", "gsd", PromptStyle.QuotedArg, ModelFlagStyle.LongModel,
            new[] { "default", "sonnet", "opus", "haiku", "fable" }),
        new AgentInfo("qwen", "Qwen Code", "qwen", PromptStyle.PromptFlag, ModelFlagStyle.LongModel,
            new[] { "default", "qwen-3-coder", "qwen-3-max" }),
        new AgentInfo("trae", "Trae", "trae", PromptStyle.PromptFlag, ModelFlagStyle.LongModel,
            new[] { "default", "sonnet", "opus" }),
        new AgentInfo("windsurf", "Windsurf", "windsurf", PromptStyle.PromptFlag, ModelFlagStyle.LongModel,
            new[] { "default", "sonnet", "opus", "gpt-5" }),
        new AgentInfo("zcode", "ZCode", "zcode", PromptStyle.PromptFlag, ModelFlagStyle.LongModel,
            new[] { "default", "sonnet", "opus" }),
    };

    /// <summary>
    /// An unknown key yields an empty list rather than null.
    /// </summary>
    public static IReadOnlyList<string> GetModelsForAgent(string agentKey)
        => FindAgent(agentKey)?.Models ?? Array.Empty<string>();

    public static AgentInfo? FindAgent(string key)
    {
        // The match ignores case and the first entry wins, so keys should stay unique in Agents.
        for (int i = 0; i < Agents.Count; i++)
            if (Agents[i].Key.Equals(key, StringComparison.OrdinalIgnoreCase)) return Agents[i];
        return null;
    }

    public bool IsAgentAvailable(string agentKey)
    {
        var agent = FindAgent(agentKey);
        if (agent == null) return false;
        // On Windows, npm-style CLIs are often only .cmd or .bat shims, so those names are also
        // probed.
        if (ProcessLauncher.FindOnPath(agent.Executable) != null) return true;
        return OperatingSystem.IsWindows() &&
               (ProcessLauncher.FindOnPath(agent.Executable + ".cmd") != null ||
                ProcessLauncher.FindOnPath(agent.Executable + ".bat") != null);
    }

    /// <summary>Launch an agent in terminal with prompt. Model is optional;
    /// "default"/null means the agent uses its configured default model.</summary>
    public bool Launch(string targetPath, string prompt, string agentKey = "claude", string? model = null)
    {
        // The folder must exist before the resume file is written and before the terminal opens in
        // it.
        if (!Directory.Exists(targetPath)) Directory.CreateDirectory(targetPath);

        // An unknown agent key falls back to Claude; the null-forgiving operator holds because
        // "claude" is always in Agents.
        var agent = FindAgent(agentKey) ?? FindAgent("claude")!;
        var exe = agent.Executable;
        // A multiline (or very long) seed prompt can hang or break tokenisation, so instead
        // of a raw blob we persist it and hand the plugin a slash-command that reads it. The
        // file is the durable record of the resume — /gsd-resume-work consumes it and does
        // the actual work. Files are mandatory; this prefill is just the pointer to one.
        if (agent.Style != PromptStyle.Harness
            && (prompt.Contains('\n') || prompt.Contains('\r') || prompt.Length > 200))
        {
            try
            {
                // The path is fixed, so each long prompt overwrites the previous resume file in
                // this folder.
                var resumePath = Path.Combine(targetPath, ".planning", ".resume-prompt.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(resumePath)!);
                File.WriteAllText(resumePath, prompt);
                // Replaced only once the file is written. Codex receives it as $gsd-resume-work
                // through AdaptPrompt.
                prompt = "/gsd-resume-work";
            }
            catch { /* best effort — still forward the prompt below */ }
        }

        // Launch straight into the coding agent with its prompt — no shell wrapper or
        // prompt-presence heuristics needed now that we know the exact prompt style.
        var exePath = ProcessLauncher.ResolveExecutable(exe);
        var agentArgs = BuildAgentArgs(agent, targetPath, prompt, model);
        // The resolved path may contain spaces, so it is quoted as one token. The agent args
        // already begin with a space.
        var quotedExe = CommandLine.QuoteArgument(exePath);
        return TerminalLauncher.Open(targetPath, quotedExe + agentArgs);
    }

    // ── Harness plumbing ───────────────────────────────────────────────────
    // `harness run` takes ONE single-line task, and `--run-id` ties the run to a
    // precomputed id so our event-log monitor can find it.

    /// <summary>The single-line task a `harness run` hands to its backend. Read from the
    /// task file referenced by `--task @<rel path>` when present, otherwise the
    /// whole arg string.</summary>
    public static string TaskFromArgs(string workDir, string args)
    {
        const string flag = "--task @";
        var i = args.IndexOf(flag, StringComparison.Ordinal);
        if (i >= 0)
        {
            // The task path ends at the first space or tab, and surrounding quotes are stripped.
            // For example, "--task @.lh-harness/task.md --agent x" gives ".lh-harness/task.md".
            var rel = args.Substring(i + flag.Length).Split(' ', '\t')[0].Trim('"');
            try
            {
                // Forward slashes are converted so the relative path written by BuildAgentArgs
                // also resolves on Windows.
                var full = Path.Combine(workDir, rel.Replace('/', Path.DirectorySeparatorChar));
                // A missing or unreadable file falls through to returning the whole trimmed arg
                // string.
                if (File.Exists(full)) return File.ReadAllText(full).Trim();
            }
            catch { }
        }
        return args.Trim();
    }

    /// <summary>The `--max-rounds N` from harness args, or 0 when unset or invalid.</summary>
    public static int MaxRoundsFromArgs(string args)
    {
        const string flag = "--max-rounds ";
        var i = args.IndexOf(flag, StringComparison.Ordinal);
        if (i < 0) return 0;
        // The value is the token right after the flag. "--max-rounds 40 --no-dashboard" gives 40,
        // and "--max-rounds x" gives 0.
        var v = args.Substring(i + flag.Length).Split(' ', '\t')[0];
        return int.TryParse(v, out var n) ? n : 0;
    }

    /// <summary>
    /// Appends a precomputed harness run id as `--run-id` so our
    /// `.lh-harness/runs/<run_id>/events.jsonl` monitor can find the run.
    /// Returns the args unchanged when no run id is given.
    /// </summary>
    public static string WithHarnessRunId(string args, string? runId)
    {
        // A null, empty or whitespace run id leaves the args untouched.
        if (string.IsNullOrWhiteSpace(runId)) return args;
        // Caller is the single source of the run_id — don't append a
        // second --run-id if one is already present.
        if (args.Contains("--run-id ", StringComparison.Ordinal)) return args;
        // The args are trimmed before appending, so "run --task x " with id "abc" becomes "run
        // --task x --run-id abc".
        return $"{args.Trim()} --run-id {runId}";
    }

    /// <summary>
    /// Build the model/prompt portion of the agent's CLI invocation (leading space
    /// included, so callers can append it directly). Harness agents launch the LongHorizon
    /// harness running the (already context-enriched) task as a supervised multi-agent run.
    /// </summary>
    public static string BuildAgentArgs(AgentInfo agent, string targetPath, string prompt, string? model, int maxRounds = 25, string? languageCode = null)
    {
        if (agent.Style == PromptStyle.Harness)
        {
            // Hand the whole (potentially large, multi-line) task to the harness via a file,
            // because `harness run` consumes exactly one single-line task argument — a raw
            // embedded task arg breaks. The harness writes its artifacts under the target
            // folder, i.e. the planning directory's parent.
            try
            {
                var harnessDir = Path.Combine(targetPath, ".lh-harness");
                Directory.CreateDirectory(harnessDir);
                // The language instruction is baked into the task file, because the harness gets
                // no separate system-prompt argument.
                File.WriteAllText(Path.Combine(harnessDir, "task.md"), LanguageService.WithInstruction(prompt, languageCode));
            }
            catch { /* best effort — still launch */ }

            var backend = agent.HarnessBackend ?? "claude_code";
            // Only --max-rounds, clamped to a sane range. --no-dashboard because the app
            // drives the console (events + per-subagent input), not harness's TUI.
            maxRounds = Math.Clamp(maxRounds, 1, 1000);
            // This relative task path must match the file written at 218 and the "--task @" form
            // that TaskFromArgs parses.
            var hArgs = $"run --task @.lh-harness/task.md --agent {backend} --max-rounds {maxRounds} --no-dashboard";
            // "default" in any letter case, like null or empty, adds no --model, so the backend
            // keeps its own default.
            if (!string.IsNullOrEmpty(model) && !string.Equals(model, "default", StringComparison.OrdinalIgnoreCase))
                hArgs += $" --model {model}";
            // A leading space is included so callers can append the result directly after the
            // quoted executable.
            return " " + hArgs;
        }

        var args = new List<string>();

        // Append LanguageService instruction as a system prompt. Claude honours
        // --append-system-prompt; other agents may not, but at least the seed
        // prompt itself is now in the configured language (the main driver).
        if (agent.Key == "claude")
        {
            // For Claude the language instruction goes in twice: once here as a system prompt and
            // once inside the prompt (includeLanguage is true below).
            args.Add("--append-system-prompt " + CommandLine.QuoteArgument(
                LanguageService.InstructionFor(languageCode ?? LanguageService.Current)));
        }

        // Agents with ModelFlagStyle.None drop the model silently, because the switch yields null
        // for them.
        if (!string.IsNullOrEmpty(model) && !string.Equals(model, "default", StringComparison.OrdinalIgnoreCase))
        {
            var modelArg = agent.ModelFlag switch
            {
                ModelFlagStyle.LongModel => $"--model {model}",
                ModelFlagStyle.ShortModel => $"-m {model}",
                _ => null
            };
            if (modelArg != null) args.Add(modelArg);
        }

        var promptOpt = PrefixPromptForAgent(agent, prompt, includeLanguage: true, languageCode);
        if (promptOpt.Length > 0) args.Add(promptOpt);

        // With no model and no prompt the result is empty, not a lone space.
        return args.Count > 0 ? " " + string.Join(" ", args) : "";
    }

    /// <summary>
    /// Prefix (normalizing syntax per agent style) a prompt for terminal launch.
    /// When includeLanguage is true, adds the language instruction for the given language code.
    /// Returns an empty string when the agent can't take a seed prompt (deep-link only).
    /// </summary>
    public static string PrefixPromptForAgent(AgentInfo agent, string prompt, bool includeLanguage = false, string? languageCode = null)
    {
        // A blank prompt adds no token at all, not even "--" or "--prompt", so the agent starts
        // without a seed.
        if (string.IsNullOrWhiteSpace(prompt)) return "";
        // Adapting runs before the language wrapping, so the "/gsd-" check sees the prompt's real
        // start.
        var adapted = AdaptPrompt(agent, prompt);
        var quoted = CommandLine.QuoteArgument(includeLanguage
            ? LanguageService.WithInstruction(adapted, languageCode)
            : adapted);
        // The bare-token default also covers Harness, although BuildAgentArgs returns earlier for
        // that style.
        return agent.Style switch
        {
            PromptStyle.DashDashArg => "-- " + quoted,
            PromptStyle.PromptFlag => "--prompt " + quoted,
            PromptStyle.ShortPromptFlag => "-p " + quoted,
            PromptStyle.ManualOnly => "",  // no prompt arg; deep-link launch handles it
            _ => quoted,                   // QuotedArg: the bare quoted token
        };
    }

    // Most agents are driven with a native /gsd- slash command.
    // Codex runs skills as $gsd- prefixed instead. Producers stay agent-agnostic:
    // one canonical prompt in; the dispatch layer adapts — /gsd-* → $gsd-* for codex,
    // everything else as-is.
    private static string AdaptPrompt(AgentInfo agent, string prompt)
        => agent.Key == "codex" && prompt.StartsWith("/gsd-", StringComparison.Ordinal)
            ? "$" + prompt.Substring(1)
            : prompt;
}
