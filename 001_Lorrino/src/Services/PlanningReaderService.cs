/*
 * Loads a project's planning folder into a GsdProject. Load names the project after the last path
 * segment, returns early when HasPlanning is false, then reads five planning files, where a
 * missing file becomes null. ParseRoadmap runs after RoadmapMd is set and turns headings into
 * phases and checkboxes into plans. Finally it records the newest write time of the markdown
 * files.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Lorrino.Models;

namespace Lorrino.Services;

/// <summary>
/// Reads .planning/ artifacts out of a project directory into a GsdProject.
/// </summary>
public sealed class PlanningReaderService
{
    public GsdProject Load(string rootPath)
    {
        // Trimming the trailing separator makes "/work/app/" give "app" rather than an empty name.
        var project = new GsdProject
        {
            Name = Path.GetFileName(rootPath.TrimEnd(Path.DirectorySeparatorChar)),
            RootPath = rootPath,
        };
        // Without planning, Phases stays empty and LastModified is left unset.
        if (!project.HasPlanning) return project;

        project.ProjectMd = ReadSafe(Path.Combine(project.PlanningPath, "PROJECT.md"));
        project.RequirementsMd = ReadSafe(Path.Combine(project.PlanningPath, "REQUIREMENTS.md"));
        project.RoadmapMd = ReadSafe(Path.Combine(project.PlanningPath, "ROADMAP.md"));
        project.StateMd = ReadSafe(Path.Combine(project.PlanningPath, "STATE.md"));
        project.ConfigJson = ReadSafe(Path.Combine(project.PlanningPath, "config.json"));

        ParseRoadmap(project);
        UpdateLastModified(project);
        return project;
    }

    /// <summary>
    /// A file that does not exist yields null instead of an exception.
    /// </summary>
    private static string? ReadSafe(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

    private static void UpdateLastModified(GsdProject project)
    {
        DateTimeOffset? latest = null;
        // config.json is not part of this scan, so its edits do not move LastModified; if none of
        // these files exist the result is null.
        foreach (var name in new[] { "PROJECT.md", "ROADMAP.md", "STATE.md", "REQUIREMENTS.md" })
        {
            var p = Path.Combine(project.PlanningPath, name);
            if (!File.Exists(p)) continue;
            var t = File.GetLastWriteTimeUtc(p);
            if (latest is null || t > latest) latest = t;
        }
        project.LastModified = latest;
    }

    private static void ParseRoadmap(GsdProject project)
    {
        if (string.IsNullOrWhiteSpace(project.RoadmapMd)) return;

        // Each piece may end with '\r' on CRLF files; the TrimEnd below strips it so the patterns'
        // $ anchors match.
        var lines = project.RoadmapMd.Split('\n');
        Phase? currentPhase = null;
        // "- [x] Write API" gives a done plan named "Write API"; "[ ]" gives one that is not done.
        var checkboxRe = new Regex(@"^\s*[-*]\s*\[(?<x>[ xX])\]\s*(?<name>.+)$");
        // "## Phase 2.1: Auth" gives label "2.1" and name "Auth"; "# 3 - Deploy" also matches.
        var phaseRe = new Regex(@"^#+\s*(?:Phase\s*)?([\d.]+)\s*[:\-—]\s*(.+)$", RegexOptions.IgnoreCase);

        foreach (var raw in lines)
        {
            var line = raw.TrimEnd();
            var m = phaseRe.Match(line);
            if (m.Success)
            {
                var num = m.Groups[1].Value;
                // Only the part before the first dot is parsed, so "2.1" becomes 2; if parsing
                // fails the number stays 0.
                int.TryParse(num.Split('.')[0], out var numInt);
                var ph = new Phase
                {
                    Number = numInt,
                    NumberLabel = num,
                    Name = m.Groups[2].Value.Trim(),
                };
                project.Phases.Add(ph);
                currentPhase = ph;
                continue;
            }

            // Checkboxes above the first phase heading are ignored.
            if (currentPhase is null) continue;
            var cm = checkboxRe.Match(line);
            if (cm.Success)
            {
                var done = cm.Groups["x"].Value.Trim().Equals("x", StringComparison.OrdinalIgnoreCase);
                currentPhase.Plans.Add(new Plan
                {
                    Name = cm.Groups["name"].Value.Trim(),
                    Done = done,
                });
            }
        }

        // Stamp derived status on each phase
        foreach (var ph in project.Phases)
        {
            // Phases with no plans keep their default status.
            if (ph.Plans.Count == 0) continue;
            var doneCount = ph.Plans.Count(p => p.Done);
            // For three plans, 0 done gives Planned, 3 done gives Complete, and 1 or 2 done gives
            // Active.
            ph.Status = doneCount == 0 ? PhaseStatus.Planned :
                        doneCount == ph.Plans.Count ? PhaseStatus.Complete :
                        PhaseStatus.Active;
        }
    }
}
