/*
 * Flips one markdown checkbox in a roadmap file. It walks the lines while tracking the name of the
 * last phase heading, and in the phase named phaseName flips the first box whose text equals
 * planName. It rewrites the file through AtomicFile only if a box changed, and returns whether it
 * did.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Lorrino.Services
{
    public sealed class RoadmapWriterService
    {
        public bool TogglePlan(string roadmapPath, string phaseName, string planName)
        {
            if (!File.Exists(roadmapPath))
                return false;

            var lines = File.ReadAllLines(roadmapPath);
            var changed = false;
            // Holds the heading's name, not its number. It stays null until the first heading, so
            // boxes above any heading are never touched.
            string? inPhase = null;

            // Matches "### Phase 5: foundation" or "## 5 - foundation"
            var phaseRegex = new Regex(@"^#+\s*(?:Phase\s*)?([\d.]+)\s*[:\-—]\s*(.+)$", RegexOptions.IgnoreCase);
            // Matches "- [ ] PLAN.md" or "- [x] PLAN.md"
            var checkboxRegex = new Regex(@"^(\s*[-*]\s*\[)([ xX])(\]\s*)(.+)$");

            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];

                var phaseMatch = phaseRegex.Match(line);
                if (phaseMatch.Success)
                {
                    // Group 2 is the text after the separator, so "### Phase 5: foundation" gives
                    // "foundation". Headings without a separator don't match, so the previous
                    // phase stays active.
                    inPhase = phaseMatch.Groups[2].Value.Trim(); // Keep track of the current phase we are in
                    continue;
                }

                // The phase is matched by its whole name, ignoring case, as PlanningReaderService reads it.
                if (inPhase != null && inPhase.Equals(phaseName, StringComparison.OrdinalIgnoreCase))
                {
                    var checkboxMatch = checkboxRegex.Match(line);
                    if (checkboxMatch.Success)
                    {
                        var todoText = checkboxMatch.Groups[4].Value.Trim();
                        // The plan text must match exactly, including case.
                        if (todoText == planName)
                        {
                            var currentState = checkboxMatch.Groups[2].Value.Trim();
                            // Both "x" and "X" uncheck. A space becomes "x".
                            var newState = currentState.Equals("x", StringComparison.OrdinalIgnoreCase) ? " " : "x";
                            
                            // Groups 1, 3 and 4 are reused untrimmed, so the indent, bullet and
                            // text stay byte-identical.
                            lines[i] = checkboxMatch.Groups[1].Value + newState + checkboxMatch.Groups[3].Value + checkboxMatch.Groups[4].Value;
                            changed = true;
                            break; // Only toggle the first match in the phase
                        }
                    }
                }
            }

            if (changed)
            {
                AtomicFile.WriteAllLines(roadmapPath, lines);
            }

            return changed;
        }
    }
}
