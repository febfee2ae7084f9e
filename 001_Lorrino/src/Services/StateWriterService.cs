using System.IO;
using System.Text.RegularExpressions;

namespace Lorrino.Services;

/// <summary>
/// Lets the user manually correct a project's state when the agent hasn't
/// written it yet (e.g. a fresh project with no framework artifacts).
/// </summary>
public sealed class StateWriterService
{
    /// <summary>
    /// Sets the "Current Step" line in state.md; returns false if the section is missing.
    /// </summary>
    public bool SetCurrentStep(string statePath, string stepName)
    {
        if (!File.Exists(statePath)) return false;

        var content = File.ReadAllText(statePath);
        // Replace whatever is now under "## Current Step" with the new step: the value runs, as
        // StateParser reads it, up to a blank line, the next "##" header or the end of the file.
        var pattern = @"(##\s+Current Step\s*\r?\n+)(.+?)(\r?\n\r?\n|\r?\n##|\r?\n?\z)";
        if (!Regex.IsMatch(content, pattern, RegexOptions.Singleline)) return false; // section not found
        // Every "## Current Step" header in the file is rewritten, not only the first.
        var replaced = Regex.Replace(content, pattern,
            m => m.Groups[1].Value + stepName + m.Groups[3].Value,
            RegexOptions.Singleline);

        AtomicFile.WriteAllText(statePath, replaced);
        return true;
    }

    /// <summary>
    /// Sets the "Current Phase" line in state.md.
    /// </summary>
    public bool SetCurrentPhase(string statePath, string phaseName)
    {
        if (!File.Exists(statePath)) return false;

        var content = File.ReadAllText(statePath);
        var pattern = @"(##\s+Current Phase\s*\r?\n+)(.+?)(\r?\n)";
        var replaced = Regex.Replace(content, pattern,
            m => m.Groups[1].Value + phaseName + m.Groups[3].Value,
            RegexOptions.Singleline);

        if (replaced == content) return false;

        AtomicFile.WriteAllText(statePath, replaced);
        return true;
    }

    /// <summary>
    /// Adds a timeline event to state.md.
    /// </summary>
    public bool AddTimelineEvent(string statePath, string eventText)
    {
        if (!File.Exists(statePath)) return false;

        var content = File.ReadAllText(statePath);
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        // The entry always ends in "\n" and uses local time in the format ExtractTimeline reads
        // back.
        var newEntry = $"- {timestamp} — {eventText}\n";

        // Find the timeline/event-log section and add the entry at the top
        var sectionPattern = @"(##\s+(?:Timeline|Recent Decisions|Event Log)\s*\r?\n+)";
        var match = Regex.Match(content, sectionPattern, RegexOptions.IgnoreCase);

        if (match.Success)
        {
            var insertPos = match.Index + match.Length;
            var updated = content.Insert(insertPos, newEntry);
            AtomicFile.WriteAllText(statePath, updated);
            return true;
        }

        // If no timeline section, append one at the end
        var appended = content + "\n## Timeline\n" + newEntry;
        AtomicFile.WriteAllText(statePath, appended);
        return true;
    }
}
