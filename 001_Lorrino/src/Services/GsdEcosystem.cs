/*
 * Provides a fixed catalog of products and tool actions, builds install arguments for a released
 * product, and finds installed skills on disk. The catalogs are static lists built once and shared
 * by every caller. DiscoverSkills looks through up to four directories in a fixed order. It reads
 * a description from each skill's SKILL.md and returns the skills sorted by name.
 */
using System.Text.RegularExpressions;

namespace Lorrino.Services;

public static class GsdEcosystem
{
    /// <summary>
    /// The last three entries leave package, command and version empty and pass true as the final
    /// argument. InstallArguments refuses any product that has ComingSoon set or an empty Package.
    /// </summary>
    public static IReadOnlyList<GsdProduct> Products { get; } =
    [
        new("core","GSD Core","Workflow, plánování, realizace, review a obnova práce v existujícím agentovi.","@opengsd/gsd-core","gsd-core","1.14.0","https://github.com/open-gsd/gsd-core",false),
        new("pi","GSD Pi","Samostatný terminálový agent s milníky, worktrees a pamětí v .gsd/.","@opengsd/gsd-pi","gsd","1.20.1","https://github.com/open-gsd/gsd-pi",false),
        new("browser","GSD Browser","Ovládání prohlížeče, MCP, snímky a důkazy z ověřování webu.","@opengsd/gsd-browser","gsd-browser","0.2.2","https://opengsd.net/docs/v5/commands",false),
        new("graph","GSD Graph","Samostatný lokální znalostní graf a MCP; odlišný nástroj od Python Graphify.","@opengsd/gsd-graph","gsd-graph","0.4.0","https://github.com/open-gsd/gsd-graph",false),
        new("loop","GSD Loop","Discover, Spec, Build a Review nad GitHub frontou. Sloučení změn řídí člověk.","@opengsd/gsd-loop","gsd-loop","0.4.1","https://github.com/open-gsd/gsd-spec-build-loop",false),
        new("path","GSD Path","Připravovaný projektový pipeline; vydavatel zatím nenabízí vydaný instalační balíček.","","","","https://opengsd.net/path",true),
        new("workbench","GSD Workbench","Připravované samostatné prostředí OpenGSD pro desktop a mobil.","","","","https://opengsd.net/workbench",true),
        new("cloud","GSD Cloud","Připravovaná hostovaná služba OpenGSD pro sdílení stavu mezi zařízeními.","","","","https://opengsd.net/cloud",true)
    ];

    /// <summary>
    /// The first value of each action matches a key in Products, and the third is an argument
    /// string. The first entry has empty arguments.
    /// </summary>
    public static IReadOnlyList<GsdToolAction> Actions { get; } =
    [
        new("pi","Otevřít GSD Pi","","Spustí samostatného agenta v tomto projektu; používá vlastní přihlášení k modelům."),
        new("browser","Otevřít web v Browseru","navigate","Otevře zadanou URL v oddělené relaci tohoto projektu."),
        new("browser","Snapshot webu","snapshot","Načte prvky stránky a jejich reference pro další akce agenta."),
        new("browser","Živý náhled Browseru","view","Otevře lokální živý náhled s možností převzít ovládání prohlížeče."),
        new("browser","Uložit důkazy z webu","debug-bundle --name lorrino-check","Uloží snímek, konzoli a další diagnostiku. Cestu k balíčku ukáže ve výstupu."),
        new("browser","Nápověda Browser CLI","--help","Zobrazí příkazy dostupné v nainstalované verzi. MCP připojuje hostitelský agent."),
        new("graph","Zapnout graf a MCP","enable --mcp","Vytvoří graf projektu, pomocné hooky a připojení MCP podle instalátoru GSD Graph."),
        new("graph","Synchronizovat graf","sync","Aktualizuje graf z dokumentace aktuálního projektu."),
        new("graph","Stav grafu","status","Ukáže stav a aktuálnost .gsd-graph/ v tomto projektu."),
        new("graph","Exportovat graf","export --format html --open","Vytvoří a otevře HTML vizualizaci znalostního grafu."),
        new("loop","Instalovat Loop skilly","install","Nainstaluje oficiální skilly a adaptéry. Práce s GitHub frontou vyžaduje gh a přihlášení."),
        new("loop","Připravit GitHub workflow","init","Interaktivně připraví GitHub repozitář. Před změnami ukáže náhled; vyžaduje gh a přihlášení."),
        new("loop","Diagnostika Loopu","doctor --json","Ověří repozitář a připravenost fronty pro Discover, Spec, Build a Review."),
        new("loop","Nápověda Loop CLI","--help","Ukáže ovládání fronty. Příkazy pro zápis issues a PR se spouštějí výslovně.")
    ];

    internal static string InstallArguments(GsdProduct product)
    {
        if (product.ComingSoon || product.Package.Length == 0)
            throw new InvalidOperationException("Produkt zatím není vydaný.");
        return "install -g " + product.Package + "@latest";
    }

    public static IReadOnlyList<GsdSkill> DiscoverSkills(string root, int runtime, string? home = null)
    {
        // Callers can pass home to search a directory other than the user profile.
        home ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The order sets priority: the two configuration directories from GsdInstallation come
        // first, then the project's .agents, then the home .agents. When the same skill name
        // appears in more than one place, only its first copy is kept.
        string[] directories =
        [
            Path.Combine(GsdInstallation.ConfigDirectory(root, false, runtime, home, null), "skills"),
            Path.Combine(GsdInstallation.ConfigDirectory(root, true, runtime, home, null), "skills"),
            Path.Combine(root, ".agents", "skills"),
            Path.Combine(home, ".agents", "skills")
        ];
        // Keys compare case-insensitively, so two directories whose names differ only by letter
        // case count as one skill.
        var skills = new Dictionary<string, GsdSkill>(StringComparer.OrdinalIgnoreCase);
        // Distinct drops repeated paths, for example when root is the same as home, so no
        // directory is scanned twice.
        foreach (var directory in directories.Distinct())
        {
            if (!Directory.Exists(directory))
                continue;
            // An IO or access error stops the scan of the current directory only. Skills already
            // added are kept, and the loop moves on to the next directory.
            try
            {
                foreach (var skillDirectory in Directory.EnumerateDirectories(directory, "gsd-*"))
                {
                    var skillFile = Path.Combine(skillDirectory, "SKILL.md");
                    var name = Path.GetFileName(skillDirectory);
                    // Directories without SKILL.md are skipped. So are names containing anything
                    // other than lowercase letters, digits, underscores and hyphens after "gsd-".
                    if (!File.Exists(skillFile) || !Regex.IsMatch(name, "^gsd-[a-z0-9_-]+$"))
                        continue;
                    // Only the first 24 lines are searched, and the key must start at column zero.
                    var descriptionLine = File.ReadLines(skillFile).Take(24)
                        .FirstOrDefault(l => l.StartsWith("description:", StringComparison.Ordinal));
                    // For example, the line description: "Plans work" yields Plans work. With no
                    // such line, the skill's name is used as its description.
                    var description = descriptionLine?.Substring("description:".Length).Trim().Trim('"') ?? name;
                    skills.TryAdd(name, new GsdSkill(name, description));
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        return skills.Values.OrderBy(s => s.Name).ToArray();
    }
}
