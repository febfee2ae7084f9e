/*
 * Reads a project's state markdown into a StateInfo holding phase, current step, last action, a
 * dated timeline and a progress percentage with its stage label. Parse only checks that the file
 * exists and reads it. ParseContent pulls "## Header" sections and "Label: value" fields, falling
 * back from dedicated sections to fields inside the Current Position section, then derives
 * progress from keywords. A "Progress: … NN%" line replaces the derived percentage but keeps the
 * stage label.
 */
using System.Text.RegularExpressions;

namespace Lorrino.Services;

/// <summary>
/// Parses a project's .lorrino/state/state.md into a structured StateInfo.
/// State manifest lives at {project}/.lorrino/state/state.md.
/// </summary>
public static class StateParser
{
    public record StateInfo(
        string CurrentPhase,
        string CurrentStep,
        string LastAction,
        List<TimelineEvent> Timeline,
        int ProgressPercent,
        string ProgressStep);

    public record TimelineEvent(DateTime? Timestamp, string Text);

    public static StateInfo? Parse(string stateFilePath)
    {
        if (!File.Exists(stateFilePath))
            return null;

        var content = File.ReadAllText(stateFilePath);
        return ParseContent(content);
    }

    public static StateInfo ParseContent(string content)
    {
        var pos = ExtractSection(content, "Current Position") ?? "";
        var status = ExtractField(pos, "Status");
        var plan = ExtractField(pos, "Plan");
        // Current Position holds the phase; the step + last activity are plain sections.
        var phase = ExtractSection(content, "Current Phase")
                    ?? ExtractField(pos, "Phase") ?? "—";
        // With no Current Step section the step is built from the Position fields, e.g. Plan "02"
        // and Status "Executing" give "Plan: 02 · Executing"; with neither field it is an empty
        // string.
        var step = ExtractSection(content, "Current Step")
                   ?? string.Join(" · ", new[]
                       {
                           plan is null ? null : $"Plan: {plan}",
                           status
                       }.Where(v => !string.IsNullOrWhiteSpace(v)));
        var lastAction = ExtractSection(content, "Last Action")
                         ?? ExtractField(pos, "Last activity") ?? "";

        var timeline = ExtractTimeline(content);
        // Progress reads the Status field when there is one, so the step text only feeds progress
        // when Status is missing.
        var (progress, progressStep) = ComputeProgress(phase, status ?? step, lastAction);

        // state.md's "Progress:" bar, when present, overrides the computed percentage.
        var bar = System.Text.RegularExpressions.Regex.Match(content,
            @"(?im)^Progress:\s*[^\r\n]*?\b(\d{1,3})%\s*$");
        // The percentage must end a line that starts with "Progress:", e.g. "Progress: ███░░ 45%"
        // gives 45; up to three digits are read, so 250% is clamped to 100.
        if (bar.Success && int.TryParse(bar.Groups[1].Value, out var parsedPct))
            progress = Math.Clamp(parsedPct, 0, 100);

        return new StateInfo(phase, step, lastAction, timeline, progress, progressStep);
    }

    private static string? ExtractField(string section, string label)
    {
        // Matches a "Label: value" line, tolerating a **Bold:** label
        // (state.md writes `**Status:** …`, not a bare `Status:`).
        var match = System.Text.RegularExpressions.Regex.Match(section,
            $@"(?im)^\s*(?:\*\*)?{System.Text.RegularExpressions.Regex.Escape(label)}:(?:\*\*)?\s*(.+?)\s*$");
        // The first matching line wins, and the label match is case-insensitive, e.g. "**Status:**
        // Ready" yields "Ready".
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    /// <summary>
    /// The header match is case-sensitive and allows extra text after the name on the header line;
    /// Trim only strips the ends, so a multi-line value keeps its inner line breaks.
    /// </summary>
    private static string? ExtractSection(string content, string header)
    {
        // A value may span several consecutive lines (e.g. "Ready for\nexecution"),
        // so capture up to the blank line / next "##" header, collapsing newlines.
        var pattern = $@"##\s+{System.Text.RegularExpressions.Regex.Escape(header)}.*?\r?\n+(.+?)(?:\r?\n\r?\n|\r?\n##|\z)";
        var match = System.Text.RegularExpressions.Regex.Match(content, pattern,
            System.Text.RegularExpressions.RegexOptions.Singleline);

        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    private static List<TimelineEvent> ExtractTimeline(string content)
    {
        var events = new List<TimelineEvent>();
        var lines = content.Split('\n', '\r');

        // Neither pattern is anchored, so a date with an optional HH:mm time, followed by an em
        // dash, colon or hyphen anywhere in any line, becomes an event.
        var patterns = new[]
        {
            @"(?<date>\d{4}-\d{2}-\d{2}(?:\s+\d{2}:\d{2})?)\s*[—:\-]\s*(?<text>.+)",
            @"-\s*(?<date>\d{4}-\d{2}-\d{2}(?:\s+\d{2}:\d{2})?)\s*[—:\-]\s*(?<text>.+)",
        };

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (string.IsNullOrWhiteSpace(line)) continue;

            foreach (var pattern in patterns)
            {
                var match = System.Text.RegularExpressions.Regex.Match(line, pattern);
                if (!match.Success) continue;

                var dateStr = match.Groups["date"].Value;
                var text = match.Groups["text"].Value.Trim();
                // An unparsable date still yields an event with a null timestamp; the break means
                // each line gives at most one event, and events come out in file order.
                DateTime? ts = DateTime.TryParse(dateStr, out var d) ? d : null;
                events.Add(new TimelineEvent(ts, text));
                break;
            }
        }

        return events;
    }

    /// <summary>
    /// Stages are checked from latest to earliest and the first substring hit wins, so "plan done,
    /// executing" gives (60, "Execute"). The phase is consulted only when no keyword matches.
    /// </summary>
    private static (int percent, string step) ComputeProgress(string phase, string step, string lastAction)
    {
        var combined = $"{step} {lastAction}".ToLowerInvariant();

        // Phase order: Discuss → Plan → Execute → Verify → Ship
        if (combined.Contains("ship")) return (100, "Ship");
        if (combined.Contains("verif")) return (80, "Verify");
        if (combined.Contains("execut")) return (60, "Execute");
        if (combined.Contains("plan")) return (40, "Plan");
        if (combined.Contains("discuss")) return (20, "Discuss");
        if (phase.Contains("DONE", StringComparison.OrdinalIgnoreCase) || phase.Contains("complete", StringComparison.OrdinalIgnoreCase))
            return (100, "Done");

        return (0, "—");
    }
}
