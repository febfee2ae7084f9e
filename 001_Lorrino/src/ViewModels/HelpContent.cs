/*
 * Supplies the help panel text for each screen of the main window, keyed by
 * MainViewModel.ViewKind. A static dictionary holds one HelpEntry per mapped screen, each built
 * from a title, a one-sentence child-friendly comparison and three short steps. For looks up the
 * requested kind and builds a generic entry when the kind has no mapping, so callers always get a
 * non-null HelpEntry and need no fallback of their own. After initialization nothing in the class
 * changes the map; it is only read.
 */
namespace Lorrino.ViewModels;

/// <summary>Nápověda pro aktuální obrazovku. Texty jako pohádka pro 8letého.</summary>
public static class HelpContent
{
    /// <summary>
    /// Uses TryGetValue, so an unmapped kind costs no exception. For example, ViewKind.Home yields
    /// the "Domů" entry, while a kind absent from Map falls through to a generic entry titled
    /// "Nápověda" with two steps. That fallback is constructed anew on every call rather than
    /// cached, so two lookups of the same unmapped kind return separate instances with identical
    /// text, and a caller comparing by reference would see them as different. Adding a new screen
    /// only needs a line in Map; without one, the screen silently shows the generic text.
    /// </summary>
    public static HelpEntry For(MainViewModel.ViewKind kind) =>
        Map.TryGetValue(kind, out var h) ? h :
        new HelpEntry("Nápověda", "Podívej se na obsah obrazovky a vyzkoušej tlačítka.", new[] { "Prohlédni si, co obrazovka nabízí.", "Vyzkoušej ovládací prvky." });

    /// <summary>
    /// The static field is initialized before For first reads it. Index initializers are used, so
    /// each [key] = value assignment goes through the indexer, and a repeated key would quietly
    /// overwrite the earlier entry instead of throwing as Add would. All 24 entries shown carry
    /// exactly three steps, while the fallback in For has two. The readonly modifier fixes the
    /// reference, not the dictionary contents. Keys use the enum's default equality, so an integer
    /// cast to ViewKind that matches no named member is simply not found and gets the fallback.
    /// </summary>
    private static readonly Dictionary<MainViewModel.ViewKind, HelpEntry> Map = new()
    {
        [MainViewModel.ViewKind.Home] = new("Domů", "Je to jako nástěnka v kuchyni — jeden pohled a víš, co se děje.", new[] { "Podívej se na kartu Postup projektu — kolik je hotovo.", "Klikni na rychlou akci, když chceš hned něco spustit.", "Sleduj, ve které fázi zrovna jsi." }),
        [MainViewModel.ViewKind.Wizard] = new("Nový projekt", "Je to jako založit novou složku v šuplíku a nalepit na ni štítek.", new[] { "Zadej název a vyber cílovou složku.", "Zvol, jak podrobně plánovat (granularita).", "Klikni na Vytvořit — spustí se instalace a Claude Code." }),
        [MainViewModel.ViewKind.Resume] = new("Pokračovat v projektu", "Vrací tě přesně tam, kde jsi minule přestal. Nic nemusíš hledat.", new[] { "Vyber složku projektu s .planning/.", "Přečti si, co je aktuální krok a poslední akce.", "Klikni na velké tlačítko Pokračovat." }),
        [MainViewModel.ViewKind.Onboarding] = new("Onboarding cizího projektu", "Je to jako průvodce v muzeu — provede tě a řekne, co je co.", new[] { "Zadej cestu k projektu.", "Počkej, až projede 4 kroky analýzy.", "Přečti si shrnutí, co program dělá." }),
        [MainViewModel.ViewKind.Browser] = new("Prohlížeč", "Je to jako listování ve složce s papíry.", new[] { "Vlevo klikni na dokument.", "Vpravo si ho přečteš.", "Můžeš ho otevřít i v počítači." }),
        [MainViewModel.ViewKind.Plans] = new("Plány", "Je to jako nákupní seznam — co máš, to odškrtneš.", new[] { "Projdi seznam úkolů po fázích.", "Odškrtni hotové úkoly.", "Přepni na Kalendář a rozvrhni si je do dnů." }),
        [MainViewModel.ViewKind.Evidence] = new("Evidence", "Je to jako šanon s účtenkami — všechno pěkně pohromadě.", new[] { "Prohlédni si rozhodnutí (ADR) a důkazy.", "Přidej nový důkaz tlačítkem plus.", "Ulož snímek stránky nebo log jako důkaz." }),
        [MainViewModel.ViewKind.Guided] = new("Guided Mode", "Je to jako recept — krok po kroku až k výsledku.", new[] { "Projdi kroky shora dolů (Discuss, Plan, Execute, Verify, Ship).", "Klikni Start a udělej krok.", "Potvrď Hotovo a jdi dál." }),
        [MainViewModel.ViewKind.Agent] = new("Agent Control", "Je to jako psát zprávu šikovnému kolegovi.", new[] { "Dole napiš pokyn běžnou řečí.", "Stiskni Enter nebo Odeslat.", "Čti, co ti odpověděl." }),
        [MainViewModel.ViewKind.Runner] = new("Project Runner", "Je to jako sledovat pračku přes okénko — jede sama.", new[] { "Klikni na zelené tlačítko Spustit.", "Sleduj, jak se plní úkoly.", "Kdykoli můžeš zastavit tlačítkem." }),
        [MainViewModel.ViewKind.Ship] = new("Ship", "Je to jako hodit hotový dopis do schránky.", new[] { "Vyber fázi k odeslání.", "Zkontroluj název PR a popis.", "Klikni Ship a je odesláno." }),
        [MainViewModel.ViewKind.PostPhaseRitual] = new("Post-Phase Ritual", "Je to jako umýt nádobí po vaření — než začneš znovu.", new[] { "Vyber fázi k ritualizaci.", "Vyber agenta pro learnings a mempalace.", "Klikni Spustit rituál." }),
        [MainViewModel.ViewKind.Worktrees] = new("Worktrees", "Je to jako mít víc pracovních stolů vedle sebe.", new[] { "Podívej se na seznam větví.", "Přidej nový worktree tlačítkem.", "Přepínej mezi nimi bez ztráty práce." }),
        [MainViewModel.ViewKind.Automation] = new("Web Automation", "Je to jako robot, co za tebe klikne na webu.", new[] { "Zadej adresu a klikni Navigovat.", "Udělej snímek stránky.", "Ulož ho jako důkaz." }),
        [MainViewModel.ViewKind.Agenti] = new("Agenti & Orchestrace", "Je to jako tým v kanceláři — šéf rozdělí práci, každý dělá své.", new[] { "V grafu vidíš, kdo komu předává úlohy.", "V záložce Agenti vidíš detaily a úspěšnost.", "V Šablonách přidáš nového pomocníka." }),
        [MainViewModel.ViewKind.Prompty] = new("Prompt knihovna", "Je to jako sešit s recepty pro kuchaře.", new[] { "Vyber prompt ze seznamu.", "Uprav text v editoru.", "Ulož novou verzi." }),
        [MainViewModel.ViewKind.Evals] = new("Evals Dashboard", "Je to jako vysvědčení ve škole — hned vidíš, jak si kdo vede.", new[] { "Přečti si hlavní známky nahoře.", "Podívej se na vývoj v grafu.", "Klikni na test pro detail." }),
        [MainViewModel.ViewKind.Governance] = new("Governance & Guardrails", "Je to jako plavčík u bazénu — hlídá, aby se nic nestalo.", new[] { "Zapni nebo vypni pravidlo (guardrail).", "V audit logu vidíš, co se dělo.", "Spravuj bezpečnostní politiky." }),
        [MainViewModel.ViewKind.Mcp] = new("MCP & Tools", "Je to jako bedna s nářadím — pomocník si vezme, co potřebuje.", new[] { "Projdi seznam nástrojů.", "Otestuj nástroj tlačítkem.", "Zapni nebo vypni jednotlivé nástroje." }),
        [MainViewModel.ViewKind.Apiconsole] = new("API Konzole", "Je to jako telefonní ústředna — spojuje programy dohromady.", new[] { "Sestav požadavek.", "Odešli a podívej se na odpověď.", "Spravuj endpointy a klíče." }),
        [MainViewModel.ViewKind.Tests] = new("Tests & CI", "Je to jako kontrola kvality na výrobní lince.", new[] { "Podívej se, kolik testů prošlo.", "Sleduj pokrytí kódu.", "Spusť test suity tlačítkem." }),
        [MainViewModel.ViewKind.Docs] = new("Dokumentace", "Je to jako návod k pračce — když chceš vědět, jak to funguje.", new[] { "Vlevo vyber sekci.", "Vpravo si přečteš vysvětlení.", "Diagramy generuje agent automaticky." }),
        [MainViewModel.ViewKind.Cloud] = new("Cloud úložiště", "Je to jako externí disk — zálohuje projekt na různé cloudové služby.", new[] { "Vyber poskytovatele cloudového úložiště.", "Vlož access token nebo S3 klíče.", "Otestuj připojení tlačítkem Test." }),
        [MainViewModel.ViewKind.Setup] = new("Nastavení", "Je to jako ovládací panel v autě — všechny knoflíky pohromadě.", new[] { "Nahoře vyber sekci nastavení.", "Uprav, co potřebuješ.", "Změny platí hned." }),
    };
}
