using Lorrino.Models;

namespace Lorrino.Services;

/// <summary>
/// Klasifikace vybrané složky pro wizard „Nový projekt" — určuje stav a texty pro UI.
/// </summary>
public static class ProjectStateDetector
{
    /// <summary>
    /// Declaration order is not the check order; Detect tests Invalid, then EnvNotReady, then GSD
    /// state, then emptiness, so a missing toolchain hides even a finished project.
    /// </summary>
    public enum Kind { Invalid, EnvNotReady, Empty, ExistingCode, Resumable, Complete }

    /// <summary>
    /// Outcome klasifikace pro UI state strip na StartScreenu.
    /// </summary>
    public sealed record Detection(
        Kind State,
        string Icon,
        string Name,
        string Headline,
        string SubText,
        string PrimaryLabel,
        string PrimaryActionKind); // "wizard" | "resume" | "dashboard" | "onboarding" | "setup"

    /// <summary>
    /// Empty Name, labels and action kind come back only for Invalid; every other state fills all
    /// fields.
    /// </summary>
    public static Detection Detect(string path, GsdProject? proj, bool envReady)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return new Detection(Kind.Invalid, "❓", "", "Neplatná složka", "Vyber existující složku projektu.", "", "");

        var name = new DirectoryInfo(path).Name;

        // Priorita 1: env not ready (hard-block akce na StartScreenu).
        if (!envReady)
        {
            return new Detection(Kind.EnvNotReady, "🧩", name,
                "Prostředí není připravené",
                "Chybí nástroje (Node/npm/GSD) — nejdřív je nainstalujeme.",
                "Nainstalovat nástroje",
                "setup");
        }

        // Priorita 2: GSD projekt (planning existuje).
        if (proj is { HasPlanning: true })
        {
            int total = proj.Phases.Count;
            int done = proj.Phases.Count(p => p.Status == PhaseStatus.Done);
            // Zero phases never counts as complete, so a planning folder with no phases is treated
            // as resumable.
            if (total > 0 && done >= total)
            {
                return new Detection(Kind.Complete, "✅", name,
                    $"GSD projekt · {done}/{total} fází hotovo",
                    "Všechny fáze dokončené — můžeš shipnout nebo přidat další.",
                    "Otevřít dashboard",
                    "dashboard");
            }

            // Najdi další fázi k dokončení.
            var next = proj.Phases.FirstOrDefault(p => p.Status == PhaseStatus.InProgress)
                       ?? proj.Phases.FirstOrDefault(p => p.Status != PhaseStatus.Done);
            // The shown number is done + 1, e.g. 2 of 5 done gives "fáze 3/5", even when an
            // in-progress phase sits elsewhere in the list.
            string progress = total > 0 ? $"GSD projekt · fáze {done + 1}/{total}" : "GSD projekt";
            string sub = next is not null ? $"▶ {next.Name}" : "připraveno pokračovat";
            return new Detection(Kind.Resumable, "▶", name, progress, sub,
                "Pokračovat", "resume");
        }

        // Priorita 3: prázdná složka.
        if (IsEffectivelyEmpty(path))
        {
            return new Detection(Kind.Empty, "✨", name,
                "Prázdná složka",
                "Založíme nový projekt od nuly (GSD workflow).",
                "Nový projekt",
                "wizard");
        }

        // Priorita 4: existující kód bez GSD.
        return new Detection(Kind.ExistingCode, "📦", name,
            "Existující kód bez GSD",
            "Onboarding zmapuje kód a vytvoří GSD plán (PROJECT/ROADMAP/STATE.md).",
            "Onboardovat projekt",
            "onboarding");
    }

    // Prázdná = žádné položky kromě skrytých (začínajících tečkou) a README.md.
    private static bool IsEffectivelyEmpty(string path)
    {
        // Any read error counts as not empty, so an unreadable folder falls through to onboarding
        // rather than the new-project wizard.
        try
        {
            // Only top-level entries are checked; a folder holding just .git and README.md is
            // still empty.
            var entries = Directory.EnumerateFileSystemEntries(path)
                .Select(Path.GetFileName)
                .Where(n => !string.IsNullOrEmpty(n)
                            && !n!.StartsWith('.') // .git, .gitignore, .vs, …
                            && !n.Equals("README.md", StringComparison.OrdinalIgnoreCase));
            return !entries.Any();
        }
        catch
        {
            return false; // pokud nejde číst, raději považuj za existing code
        }
    }
}
