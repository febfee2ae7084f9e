/*
 * Holds the app's language code in memory and in a small per-user JSON file, and turns it into
 * agent instructions. Current is read once by Load. Set updates memory, tries to save and raises
 * Changed. WithInstruction adds InstructionFor's text to prompts, and ConfigureGsdProject writes
 * the matching English language name into .planning/config.json.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Lorrino.Services;

/// <summary>
/// Jediný zdroj pravdy pro jazyk rozhraní aplikace i dokumentaci, kterou agenti vytvářejí.
/// </summary>
public static class LanguageService
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorrino", "language.json");

    public static IReadOnlyList<string> Codes { get; } = new[] { "cs", "en", "sk", "de", "pl" };

    /// <summary>
    /// Raised only when Set accepts a new code, even if saving it failed.
    /// </summary>
    public static event System.Action? Changed;

    /// <summary>Aktuální kód jazyka: cs, en, sk, de nebo pl.</summary>
    public static string Current { get; private set; } = Load();

    public static string DisplayName => NameFor(Current);

    public static string AgentInstruction => InstructionFor(Current);

    /// <summary>
    /// Joins a reply-language sentence and a documentation-language sentence with one space; any
    /// code except en, sk, de or pl gets the Czech pair.
    /// </summary>
    public static string InstructionFor(string code) =>
        code switch
        {
            "en" => "Respond to the user in English, including progress updates, questions and summaries. Keep code identifiers, paths and commands unchanged.",
            "sk" => "Komunikuj s používateľom po slovensky, vrátane priebežných správ, otázok a záverov. Identifikátory v kóde, cesty a príkazy neprekladaj.",
            "de" => "Antworte dem Benutzer auf Deutsch, einschließlich Fortschrittsmeldungen, Fragen und Zusammenfassungen. Bezeichner im Code, Pfade und Befehle nicht übersetzen.",
            "pl" => "Odpowiadaj użytkownikowi po polsku, również w komunikatach o postępie, pytaniach i podsumowaniach. Nie tłumacz identyfikatorów w kodzie, ścieżek ani poleceń.",
            _ => "Komunikuj s uživatelem česky, včetně průběžných zpráv, otázek a závěrečných shrnutí. Identifikátory v kódu, cesty a příkazy nepřekládej."
        } + " " + code switch
        {
            "en" => "Write and update project documentation and planning artifacts (PROJECT.md, REQUIREMENTS.md, ROADMAP.md, STATE.md, plans, reports and checkpoints) in English; never switch them to another language by default.",
            "sk" => "Projektovú dokumentáciu a plánovacie súbory (PROJECT.md, REQUIREMENTS.md, ROADMAP.md, STATE.md, plány, reporty a checkpointy) píš a aktualizuj po slovensky; predvolene neprepínaj do angličtiny.",
            "de" => "Projektdokumentation und Planungsdateien (PROJECT.md, REQUIREMENTS.md, ROADMAP.md, STATE.md, Pläne, Berichte und Checkpoints) auf Deutsch schreiben und aktualisieren; nicht standardmäßig ins Englische wechseln.",
            "pl" => "Dokumentację projektu i pliki planowania (PROJECT.md, REQUIREMENTS.md, ROADMAP.md, STATE.md, plany, raporty i checkpointy) twórz i aktualizuj po polsku; domyślnie nie przełączaj się na angielski.",
            _ => "Dokumentaci projektu a plánovací soubory (PROJECT.md, REQUIREMENTS.md, ROADMAP.md, STATE.md, plány, reporty a checkpointy) piš a aktualizuj česky; nepřepínej je automaticky do angličtiny."
        };

    /// <summary>
    /// An ordinal Contains check makes this idempotent, so a prompt already holding the exact
    /// instruction comes back unchanged. Otherwise trailing whitespace is trimmed and one space is
    /// inserted before the instruction.
    /// </summary>
    public static string WithInstruction(string prompt, string? code = null)
    {
        var instruction = InstructionFor(code ?? Current);
        return prompt.Contains(instruction, StringComparison.Ordinal) ? prompt : prompt.TrimEnd() + " " + instruction;
    }

    public static void ConfigureGsdProject(string projectPath, string? code = null)
    {
        // Projects without a .planning directory are skipped; nothing is created.
        var planningDirectory = Path.Combine(projectPath, ".planning");
        if (!Directory.Exists(planningDirectory))
            return;

        var configPath = Path.Combine(planningDirectory, "config.json");
        JsonObject configuration;
        if (File.Exists(configPath))
        {
            var text = File.ReadAllText(configPath);
            // Comments and trailing commas are accepted on read, but a rewrite saves plain
            // indented JSON, so comments are lost.
            var parsed = JsonNode.Parse(text, documentOptions: new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            });
            // A root that is not an object, such as an array, raises an exception instead of being
            // overwritten.
            configuration = parsed as JsonObject
                ?? throw new JsonException("Konfigurace GSD musí obsahovat JSON objekt: " + configPath);
        }
        else
        {
            configuration = new JsonObject();
        }

        // Goes through NameFor, e.g. "de" → "Deutsch" → "German". NameFor maps unknown codes to
        // Čeština, so they become "Czech", and only "en" reaches the English arm.
        var language = NameFor(code ?? Current) switch
        {
            "Čeština" => "Czech",
            "Slovenčina" => "Slovak",
            "Deutsch" => "German",
            "Polski" => "Polish",
            _ => "English"
        };
        // A matching value leaves the file untouched, comments included.
        if (string.Equals(configuration["response_language"]?.ToString(), language,
            StringComparison.Ordinal))
        {
            return;
        }

        configuration["response_language"] = language;
        // A false result from AtomicFile.WriteAllText becomes an IOException, while Set ignores
        // write errors.
        if (!AtomicFile.WriteAllText(configPath,
            configuration.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n"))
        {
            throw new IOException("Nepodařilo se uložit jazyk agenta do " + configPath);
        }
    }

    public static string NameFor(string code) => code switch
    {
        "en" => "English",
        "sk" => "Slovenčina",
        "de" => "Deutsch",
        "pl" => "Polski",
        _ => "Čeština"
    };

    public static void Set(string code)
    {
        // Unknown or unchanged codes return early, with no write and no event.
        if (!Codes.Contains(code) || Current == code) return;
        // Memory changes before the save, so a failed write still switches the language for this
        // run.
        Current = code;
        try
        {
            var dir = Path.GetDirectoryName(SettingsPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The code comes from Codes, so it needs no escaping and matches Load's \w+ pattern.
            File.WriteAllText(SettingsPath, "{\"language\":\"" + code + "\"}");
        }
        catch { /* paměť stačí */ }
        Changed?.Invoke();
    }

    private static string Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                // A regex reads the value, and the result is not checked against Codes. An unknown
                // value still becomes Current and gets Czech text from the switches.
                var m = Regex.Match(File.ReadAllText(SettingsPath), "\"language\"\\s*:\\s*\"(\\w+)\"");
                if (m.Success) return m.Groups[1].Value;
            }
        }
        catch { /* výchozí čeština */ }
        // Czech is used when the file is missing, unreadable or has no language field.
        return "cs";
    }
}
