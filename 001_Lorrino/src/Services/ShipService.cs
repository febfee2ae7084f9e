/*
 * Turns a finished phase into a pull request in two steps. BuildPrBody assembles a markdown body
 * from the ROADMAP section, STATE.md, REQUIREMENTS.md and verification files, and a missing source
 * leaves a dash under its heading. ShipAsync takes such a body, switches to or creates the phase
 * branch, commits all changes, pushes, and calls gh. Every command runs in the project root
 * through Run, which echoes the command and each output line to OutputReceived. The first failing
 * step ends the sequence.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lorrino.Services;

public sealed record ShipResult(bool Success, string? PrUrl, string? Error);

/// <summary>
/// Ships a finished GSD phase as a pull request: builds the PR body from the .planning files, then
/// branch, commit, push to origin and <c>gh pr create</c>; the PR URL is written to STATE.md's timeline.
/// </summary>
public sealed class ShipService
{
    /// <summary>
    /// Matches headings such as "## Phase 2.1: Auth" or "### 3 - Setup" and captures the number and
    /// the title. PhaseSection compares the number to the label as text, so "02" does not match
    /// label "2".
    /// </summary>
    private static readonly Regex PhaseHeading = new(@"^#+\s*(?:Phase\s*)?([\d.]+)\s*[:\-—]\s*(.+)$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Captures the box mark and the item text of a task line such as "- [x] Plan 1".
    /// </summary>
    private static readonly Regex Checkbox = new(@"^\s*[-*]\s*\[([ xX])\]\s*(.+)$");

    public event Action<string>? OutputReceived;

    /// <summary>The custom section titles of <c>ship.pr_body_sections</c> in config.json; none when missing.</summary>
    public IReadOnlyList<string> LoadPrBodySections(string configPath)
    {
        try
        {
            if (!File.Exists(configPath)) return [];
            using var doc = JsonDocument.Parse(File.ReadAllText(configPath),
                new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("ship", out var ship) && ship.ValueKind == JsonValueKind.Object
                && ship.TryGetProperty("pr_body_sections", out var sections) && sections.ValueKind == JsonValueKind.Array)
                return sections.EnumerateArray().Where(s => s.ValueKind == JsonValueKind.String)
                    .Select(s => s.GetString()!).Where(s => s.Length > 0).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        // A missing file, malformed JSON, or a missing or non-array key all give an empty list.
        // Non-string and empty entries are dropped.
        return [];
    }

    public string BuildPrBody(string planningDir, int number, string label, string name,
        string baseBranch, IReadOnlyList<string> sections)
    {
        var phaseLines = PhaseSection(Read(Path.Combine(planningDir, "ROADMAP.md")), label);
        var stateText = Read(Path.Combine(planningDir, "STATE.md"));
        var state = stateText.Length > 0 ? StateParser.ParseContent(stateText) : null;
        var sb = new StringBuilder();

        sb.AppendLine("## Summary").AppendLine();
        sb.AppendLine($"Phase {label}: {name} → `{baseBranch}`").AppendLine();
        // Takes the first Goal line of the phase. The optional colons accept both "**Goal:**" and
        // "**Goal**:".
        var goal = phaseLines.Select(l => Regex.Match(l, @"^\s*\*\*Goal:?\*\*:?\s*(.+)$")).FirstOrDefault(m => m.Success);
        if (goal != null) sb.AppendLine($"**Goal:** {goal.Groups[1].Value.Trim()}");
        if (state != null) sb.AppendLine($"**Status:** {state.CurrentStep}");
        sb.AppendLine();

        sb.AppendLine("## Changes").AppendLine();
        var plans = phaseLines.Select(l => Checkbox.Match(l)).Where(m => m.Success).ToList();
        foreach (var plan in plans)
            sb.AppendLine($"- [{(plan.Groups[1].Value == " " ? " " : "x")}] {plan.Groups[2].Value.Trim()}");
        if (plans.Count == 0) sb.AppendLine("—");
        sb.AppendLine();

        sb.AppendLine("## Requirements Addressed").AppendLine();
        var requirements = Read(Path.Combine(planningDir, "REQUIREMENTS.md")).Split('\n');
        // Requirement ids look like AUTH-01 or R2-3: an upper-case letter, then letters or digits,
        // a dash and digits. Each id is listed once, in first-seen order.
        var ids = phaseLines.SelectMany(l => Regex.Matches(l, @"\b[A-Z][A-Z0-9]*-\d+\b").Select(m => m.Value)).Distinct().ToList();
        foreach (var id in ids)
        {
            var line = requirements.FirstOrDefault(r => Regex.IsMatch(r, $@"\b{Regex.Escape(id)}\b"));
            // The first REQUIREMENTS.md line that names the id replaces it, stripped of its
            // bullet. An id not found there is listed bare.
            sb.AppendLine("- " + (line is null ? id : line.Trim().TrimStart('-', '*', ' ')));
        }
        if (ids.Count == 0) sb.AppendLine("—");
        sb.AppendLine();

        sb.AppendLine("## Verification").AppendLine();
        var verification = VerificationFiles(planningDir, label).ToList();
        foreach (var file in verification)
            sb.AppendLine($"### {Path.GetFileName(file)}").AppendLine().AppendLine(Read(file).Trim()).AppendLine();
        if (verification.Count == 0) sb.AppendLine("—").AppendLine();

        sb.AppendLine("## Key Decisions").AppendLine();
        // Takes the body under the first Decisions, Recent Decisions or Key Decisions heading, up
        // to the next "## " heading or the end of the text. Deeper "###" headings stay inside.
        var decisions = Regex.Match(stateText, @"^##\s+(?:Recent |Key )?Decisions[^\n]*\n([\s\S]*?)(?=^##\s|\z)", RegexOptions.Multiline);
        sb.AppendLine(decisions.Success && decisions.Groups[1].Value.Trim().Length > 0 ? decisions.Groups[1].Value.Trim() : "—");

        foreach (var section in sections)
            sb.AppendLine().AppendLine($"## {section}").AppendLine().AppendLine("_Doplň._");
        return sb.ToString();
    }

    public async Task<ShipResult> ShipAsync(string root, int number, string label, string name, string baseBranch,
        string title, string body, bool draft, CancellationToken ct)
    {
        if ((await Git(root, ct, "rev-parse", "--is-inside-work-tree")).ExitCode != 0)
            return new ShipResult(false, null, "není git repozitář: " + root);

        var branch = $"gsd/phase-{label}-{Slug(name)}";
        // Only the local branch is checked. An existing branch is checked out and reused, so
        // shipping the same phase again commits onto it.
        var exists = (await Git(root, ct, "rev-parse", "--verify", "--quiet", "refs/heads/" + branch)).ExitCode == 0;
        var step = exists ? await Git(root, ct, "checkout", branch) : await Git(root, ct, "checkout", "-b", branch);
        if (step.ExitCode != 0) return Failed(step);

        step = await Git(root, ct, "add", "-A");
        if (step.ExitCode != 0) return Failed(step);
        step = await Git(root, ct, "commit", "-m", title);
        // A commit with nothing staged reports "nothing to commit", and that case carries on, so a
        // re-run whose changes are already committed still pushes and opens the PR.
        if (step.ExitCode != 0 && !(step.StdOut + step.StdErr).Contains("nothing to commit")) return Failed(step);
        step = await Git(root, ct, "push", "--set-upstream", "origin", branch);
        if (step.ExitCode != 0) return Failed(step);

        // The body goes through a uniquely named temp file passed with --body-file. The finally
        // block deletes it whether or not gh succeeds.
        var bodyFile = Path.Combine(Path.GetTempPath(), $"lorrino-pr-{Guid.NewGuid():N}.md");
        try
        {
            await File.WriteAllTextAsync(bodyFile, body, ct);
            var args = new List<string> { "pr", "create", "--title", title, "--body-file", bodyFile, "--base", baseBranch, "--head", branch };
            if (draft) args.Add("--draft");
            step = await Run("gh", root, ct, args);
        }
        finally
        {
            File.Delete(bodyFile);
        }
        if (step.ExitCode != 0) return Failed(step);
        // The PR URL is taken from gh's stdout by pattern, and a zero exit without one is still
        // reported as a failure.
        var url = Regex.Match(step.StdOut, @"https?://\S+/pull/\d+");
        if (!url.Success) return new ShipResult(false, null, "gh nevrátil URL pull requestu: " + step.StdOut.Trim());

        // Its result only decides whether a note goes to OutputReceived; the ship succeeds either
        // way.
        if (new StateWriterService().AddTimelineEvent(Path.Combine(root, ".planning", "STATE.md"), $"Phase {label} shipped: {url.Value}"))
            OutputReceived?.Invoke("[ship] PR URL zapsána do STATE.md");
        return new ShipResult(true, url.Value, null);
    }

    private static ShipResult Failed((int ExitCode, string StdOut, string StdErr) step) =>
        new(false, null, step.StdErr.Trim().Length > 0 ? step.StdErr.Trim() : step.StdOut.Trim());

    private Task<(int ExitCode, string StdOut, string StdErr)> Git(string root, CancellationToken ct, params string[] args) =>
        Run("git", root, ct, args);

    private Task<(int ExitCode, string StdOut, string StdErr)> Run(string file, string root, CancellationToken ct, IEnumerable<string> args)
    {
        var joined = CliProcess.Join(args);
        OutputReceived?.Invoke($"[{file}] {file} {joined}");
        return CliProcess.RunAsync(file, joined, root, line => OutputReceived?.Invoke($"[{file}] {line}"), ct);
    }

    /// <summary>The lines under the ROADMAP heading of phase <paramref name="label"/>, up to the next phase heading.</summary>
    private static List<string> PhaseSection(string roadmap, string label)
    {
        var result = new List<string>();
        var inside = false;
        foreach (var raw in roadmap.Split('\n'))
        {
            var line = raw.TrimEnd();
            var heading = PhaseHeading.Match(line);
            if (heading.Success)
            {
                // Any phase heading after the wanted section ends the scan. Headings before it
                // only decide whether the lines after them are collected.
                if (inside) break;
                inside = heading.Groups[1].Value == label;
                continue;
            }
            if (inside) result.Add(line);
        }
        return result;
    }

    /// <summary>GSD Core keeps a phase in <c>phases/NN-slug/</c>, NN the label padded to two digits ("02", "02.1").</summary>
    private static IEnumerable<string> VerificationFiles(string planningDir, string label)
    {
        var phases = Path.Combine(planningDir, "phases");
        if (!Directory.Exists(phases)) return [];
        var parts = label.Split('.');
        // Only the first part is padded: label 2.1 becomes 02.1 and 12 stays 12, matching folders
        // such as 02.1-auth.
        var padded = parts[0].PadLeft(2, '0') + string.Concat(parts.Skip(1).Select(p => "." + p));
        return Directory.EnumerateDirectories(phases, padded + "-*")
            .SelectMany(d => Directory.EnumerateFiles(d, "*VERIFICATION.md")).Order();
    }

    private static string Slug(string name) =>
        Regex.Replace(Regex.Replace(name.Normalize(NormalizationForm.FormD), @"\p{Mn}", "").ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-') is { Length: > 0 } slug ? slug : "phase";

    private static string Read(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : ""; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
    }
}
