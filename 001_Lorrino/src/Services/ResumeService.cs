using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Lorrino.Services
{
    /// <summary>
    /// Service pro detekci GSD kontextu a přípravu smart resume promptu.
    /// Logika: pokud existuje .planning/continue-here.md (čerstvý do 7 dní),
    /// použij /gsd-resume-work. Jinak builduj ručně prompt z PROJECT.md +
    /// ROADMAP.md + STATE.md — Claude si pak sám určí další akci.
    /// </summary>
    public sealed class ResumeService
    {
        /// <summary>
        /// Zjistí stav GSD projektu v daném adresáři.
        /// </summary>
        public ContextInfo? DetectContext(string projectRootPath)
        {
            if (string.IsNullOrEmpty(projectRootPath) || !Directory.Exists(projectRootPath))
                return null;

            var planningDir = Path.Combine(projectRootPath, ".planning");
            if (!Directory.Exists(planningDir))
                return null;

            var continueHerePath = Path.Combine(planningDir, "continue-here.md");
            var hasContinueHere = File.Exists(continueHerePath);
            DateTime? continueHereModified = null;
            if (hasContinueHere)
            {
                // A failed timestamp read leaves the date null, which IsContinueHereFresh treats
                // as not fresh.
                try { continueHereModified = File.GetLastWriteTimeUtc(continueHerePath); }
                catch { /* ignore */ }
            }

            var statePath = Path.Combine(planningDir, "STATE.md");
            var state = StateParser.Parse(statePath);

            // A missing or unreadable STATE.md leaves state null. The defaults below then make the
            // project count as interrupted, with 0% progress.
            var currentPhase = state?.CurrentPhase ?? "—";
            var currentStep = state?.ProgressStep ?? "—";
            var lastAction = state?.LastAction ?? "";
            var progressPercent = state?.ProgressPercent ?? 0;

            // Heuristika přerušení: pokud step není Done/Ship a progress < 100
            var isInterrupted = !string.Equals(currentStep, "Done", StringComparison.OrdinalIgnoreCase)
                             && !string.Equals(currentStep, "Ship", StringComparison.OrdinalIgnoreCase)
                             && progressPercent < 100;

            return new ContextInfo(
                HasContinueHere: hasContinueHere,
                ContinueHereModified: continueHereModified,
                CurrentPhase: currentPhase,
                CurrentStep: currentStep,
                LastAction: lastAction,
                ProgressPercent: progressPercent,
                IsInterrupted: isInterrupted
            );
        }

        /// <summary>
        /// Vrátí text, který bude vložen do ACP promptu jako "resume" instrukce.
        ///
        /// - Pokud continue-here.md existuje a je čerstvý → vrací "/gsd-resume-work"
        ///   (Claude použije slash command s plným kontextem).
        /// - Jinak ručně builduje kontext z PROJECT.md + ROADMAP.md + STATE.md
        ///   a dává Claudu instrukci "zjisti co dál a udělej to".
        /// </summary>
        public string BuildResumePrompt(string projectRootPath)
        {
            var ctx = DetectContext(projectRootPath);
            // Without a .planning directory there is no context to build from, so the plain slash
            // command is returned and the other side resolves it.
            if (ctx is null)
                return "/gsd-resume-work";

            // Fresh continue-here.md → standardní slash command
            if (ctx.HasContinueHere && IsContinueHereFresh(ctx.ContinueHereModified))
                return "/gsd-resume-work";

            // Smart fallback — ručně sbíráme kontext a dáváme Claudu instrukci
            return BuildFallbackPrompt(projectRootPath, ctx);
        }

        private static bool IsContinueHereFresh(DateTime? modified)
        {
            if (!modified.HasValue) return false;
            // Freshness uses UTC on both sides; a file modified exactly 7.0 days ago still counts
            // as fresh, so a value of 7.01 days falls through to the fallback prompt.
            return (DateTime.UtcNow - modified.Value).TotalDays <= 7;
        }

        private string BuildFallbackPrompt(string projectRootPath, ContextInfo ctx)
        {
            var planningDir = Path.Combine(projectRootPath, ".planning");
            var sb = new StringBuilder();

            sb.AppendLine("Naváži v práci na GSD projektu. Kontext z .planning/:");
            sb.AppendLine();
            sb.AppendLine("## Aktuální stav (STATE.md)");
            sb.AppendLine($"- Current phase: {ctx.CurrentPhase}");
            sb.AppendLine($"- Current step: {ctx.CurrentStep}");
            sb.AppendLine($"- Last action: {ctx.LastAction}");
            sb.AppendLine($"- Progress: {ctx.ProgressPercent}%");
            sb.AppendLine();

            // PROJECT.md
            var projectPath = Path.Combine(planningDir, "PROJECT.md");
            var projectContent = TryReadFile(projectPath);
            if (!string.IsNullOrEmpty(projectContent))
            {
                sb.AppendLine("## PROJECT.md (vize a kontext)");
                // The caps keep the prompt bounded. With 2000, a 5000-char PROJECT.md keeps its
                // first 2000 chars plus a truncation marker.
                sb.AppendLine(Truncate(projectContent, 2000));
                sb.AppendLine();
            }

            // ROADMAP.md — najdi a vypiš aktuální fázi
            var roadmapPath = Path.Combine(planningDir, "ROADMAP.md");
            var roadmapContent = TryReadFile(roadmapPath);
            if (!string.IsNullOrEmpty(roadmapContent))
            {
                var currentPhaseSection = ExtractCurrentPhaseSection(roadmapContent, ctx.CurrentPhase);
                if (!string.IsNullOrEmpty(currentPhaseSection))
                {
                    sb.AppendLine("## Aktuální fáze z ROADMAP.md");
                    sb.AppendLine(currentPhaseSection);
                    sb.AppendLine();
                }
            }

            // continue-here.md pokud existuje (i když byl starší — jako kontext)
            if (ctx.HasContinueHere)
            {
                var continueContent = TryReadFile(Path.Combine(planningDir, "continue-here.md"));
                if (!string.IsNullOrEmpty(continueContent))
                {
                    sb.AppendLine("## continue-here.md (poslední pause)");
                    sb.AppendLine(Truncate(continueContent, 3000));
                    sb.AppendLine();
                }
            }

            // Instrukce pro Claude
            sb.AppendLine("## Co dělat");
            sb.AppendLine("1. Přečti si výše uvedený kontext.");
            sb.AppendLine("2. Identifikuj na jaké fázi a kroku se přerušila práce.");
            sb.AppendLine("3. Pokračuj v další akci podle GSD workflow (Discuss → Plan → Execute → Verify → Ship).");
            sb.AppendLine("4. Pokud je aktuální fáze dokončená, přejdi na další fázi z ROADMAP.md.");
            sb.AppendLine("5. Po každé akci updatuj STATE.md (current_phase, current_step, last_action, timeline).");

            return sb.ToString();
        }

        /// <summary>
        /// Missing or unreadable files both give null, so callers skip that section rather than
        /// failing.
        /// </summary>
        private static string? TryReadFile(string path)
        {
            try
            {
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch
            {
                return null;
            }
        }

        private static string Truncate(string text, int maxChars)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxChars)
                return text;
            return text.Substring(0, maxChars) + "\n... (zkráceno)";
        }

        /// <summary>
        /// Vytáhne z ROADMAP.md sekci pro aktuální fázi.
        /// Hledá "## Phase {N}" nebo "### Phase {N}" odpovídající CurrentPhase.
        /// </summary>
        private static string? ExtractCurrentPhaseSection(string roadmap, string currentPhase)
        {
            // The em dash is the placeholder DetectContext puts in when STATE.md gives no phase.
            if (string.IsNullOrEmpty(currentPhase) || currentPhase == "—")
                return null;

            // Vytáhni "N" z "Phase N" nebo "Phase N.M"
            var match = Regex.Match(currentPhase, @"Phase\s*(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
            if (!match.Success)
                return null;

            var phaseNum = match.Groups[1].Value;

            // Hledej "## Phase {N}" nebo "### Phase {N}" následované celou sekcí až do dalšího "##"
            var pattern = $@"(##\s+Phase\s+{Regex.Escape(phaseNum)}[\s\S]*?)(?=\r?\n##\s+Phase|\z)";
            var sectionMatch = Regex.Match(roadmap, pattern, RegexOptions.IgnoreCase);
            if (!sectionMatch.Success)
                return null;

            return sectionMatch.Groups[1].Value.Trim();
        }

        public record ContextInfo(
            bool HasContinueHere,
            DateTime? ContinueHereModified,
            string CurrentPhase,
            string CurrentStep,
            string LastAction,
            int ProgressPercent,
            bool IsInterrupted
        );
    }
}
