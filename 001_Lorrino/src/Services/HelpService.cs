/*
 * Maps dotted UI keys to Czech help text, each held as a short one-line summary plus a longer
 * multi-line explanation. A single private dictionary, filled once by the static initializer, is
 * the only state, and it is only read afterwards. Get resolves a key against that table and, on a
 * miss, builds a placeholder entry that names the key, so a caller always receives a usable
 * HelpText. AllKeys exposes the same key set so other code can enumerate or check which keys have
 * text. No call order is required, because the runtime builds the table before the first member is
 * used.
 */
using System;
using System.Collections.Generic;

namespace Lorrino.Services;

/// <summary>
/// Static, so every caller reads the same table with no instance to create. New help entries go in
/// the initializer below, under the section comment for their screen.
/// </summary>
public static class HelpService
{
    /// <summary>
    /// Keys are flat strings grouped by a prefix per screen or area, such as "wizard.", "nav.",
    /// "runner." or "ship.". Dots inside a key are not parsed, so "browser.docTab.PROJECT.md" is
    /// one whole key. Lookup uses the default string comparer, which is ordinal and case-sensitive.
    /// The [key] = value initializer assigns through the indexer, so if a key were repeated, the
    /// later entry would replace the earlier one without an exception. Detail strings put line
    /// breaks in as "\n", and joined segments end with "\n\n" to leave blank lines between
    /// paragraphs.
    /// </summary>
    private static readonly Dictionary<string, HelpService.HelpText> _texts = new()
    {
        // WIZARD
        ["wizard.projectName"] = new HelpText(
            "Název nového GSD projektu.",
            "Název projektu se použije v PROJECT.md a jako název složky .planning/.\n\n" +
            "Příklad:\n" +
            "  MyAuthService\n" +
            "  EshopRedesign\n\n" +
            "Název by měl být stručný, ale výstižný — agenti ho budou číst v každé fázi."),

        ["wizard.targetPath"] = new HelpText(
            "Složka, kde se vytvoří .planning/ struktura.",
            "Zadej cestu ke složce, kde chceš inicializovat GSD projekt.\n\n" +
            "Příkaz spustí: npx @opengsd/gsd-core@latest\n" +
            "v této složce → vytvoří .planning/ s PROJECT.md, REQUIREMENTS.md, ROADMAP.md, STATE.md, config.json.\n\n" +
            "Příklad:\n" +
            "  C:\\Users\\evmerix\\projects\\MyApp\n\n" +
            "Pozn: složka by měla existovat (nebo se vytvoří). Pokud už .planning/ existuje, příkaz selže."),

        ["wizard.granularity"] = new HelpText(
            "Jak detailní mají být fáze v ROADMAP.md.",
            "Granularita určuje, jak velké budou fáze:\n\n" +
            "• Coarse — méně, větší fáze (rychlejší roadmap, ale každá fáze = hodně práce)\n" +
            "• Medium — vyvážené (doporučeno pro většinu projektů)\n" +
            "• Fine — více, menší fáze (lepší tracking, ale více overhead)\n\n" +
            "Příklad (pro auth modul):\n" +
            "  Coarse: 1 fáze 'Authentication'\n" +
            "  Medium: 2 fáze 'Login' + 'Registration'\n" +
            "  Fine:   4 fáze 'Login UI' + 'Login API' + 'Registration UI' + 'Registration API'"),

        ["wizard.modelProfile"] = new HelpText(
            "Které AI modely se použijí pro kterou roli.",
            "Model profile určuje přiřazení modelů k agent rolím:\n\n" +
            "• Balanced (doporučeno)\n" +
            "  - Planner: Opus (architektura)\n" +
            "  - Researchers/Executors: Sonnet (rychlé, levné)\n\n" +
            "• Quality\n" +
            "  - Vše Opus (nejlepší, ale drahé)\n" +
            "  - Pro kritické projekty (auth, platby)\n\n" +
            "• Budget\n" +
            "  - Haiku + Sonnet (nejlevnější)\n" +
            "  - Pro experimenty, MVP"),

        ["wizard.parallelization"] = new HelpText(
            "Spouštět agenty paralelně (rychlejší, dražší).",
            "Pokud zapnuto, GSD spouští researchery a executory paralelně (4× 200K context).\n\n" +
            "Výhoda: ~3-4x rychlejší dokončení fáze.\n" +
            "Nevýhoda: vyšší cost (více paralelních agentů).\n\n" +
            "Doporučeno: zapnuto pro větší fáze, vypnuto pro triviální."),

        ["wizard.commitDocs"] = new HelpText(
            "Commitovat .planning/ do gitu.",
            "Pokud zapnuto, .planning/ artefakty se commitují do gitu.\n\n" +
            "Výhoda: tým vidí progress, audit trail, lze revertovat špatnou fázi.\n" +
            "Nevýhoda: více commitů, .planning/ v git historii.\n\n" +
            "Doporučeno: zapnuto (pro týmové projekty)."),

        ["wizard.workflowResearch"] = new HelpText(
            "Spawnovat research agenty před plánováním.",
            "Pokud zapnuto, před každou fází se spawnují 4 research agenti (stack, features, architecture, pitfalls) → RESEARCH.md.\n\n" +
            "Výhoda: plány jsou lépe podložené aktuálními best practices.\n" +
            "Nevýhoda: +5-10 min na fázi, vyšší cost.\n\n" +
            "Doporučeno: zapnuto pro nové technologie, vypnuto pro známé stacky."),

        ["wizard.workflowPlanCheck"] = new HelpText(
            "Verifikovat plány před execution (8 dimensions).",
            "Pokud zapnuto, po plannerovi se spawnuje gsd-plan-checker, což verifikuje plány přes 8 dimensions (requirement coverage, task completeness, dependency, key links, scope sanity, verification derivation, context compliance, Nyquist).\n\n" +
            "Výhoda: chytá špatné plány dřív, než se kódují.\n" +
            "Nevýhoda: +1 iterace (max 3x), vyšší cost.\n\n" +
            "Doporučeno: zapnuto (výrazně zvyšuje kvalitu)."),

        ["wizard.workflowVerifier"] = new HelpText(
            "Verifikovat code po execution (goal-backward).",
            "Pokud zapnuto, po všech executors se spawnuje gsd-verifier, což verifikuje goal-backward: truths → artifacts → key links.\n\n" +
            "Výhoda: chytá 'task done, goal not achieved' situace.\n" +
            "Nevýhoda: +1 agent, vyšší cost.\n\n" +
            "Doporučeno: zapnuto (kritické pro kvalitu)."),

        ["wizard.workflowDriftGuard"] = new HelpText(
            "Source grounding — agent musí číst soubory před editací.",
            "Pokud zapnuto, gsd-read-guard hook blokuje editaci souborů, co jsi v session nečetl.\n\n" +
            "Výhoda: brání 'blind edits', co rozbijí věci, co agent neviděl.\n" +
            "Nevýhoda: někdy frustrující pro triviální editace.\n\n" +
            "Doporučeno: zapnuto (hlavní safety guard)."),

        ["wizard.globalInstall"] = new HelpText(
            "Instalovat GSD Core globálně (jinak jen do aktuálního projektu).",
            "Pokud zapnuto, npx @opengsd/gsd-core@latest se instaluje globálně (~/.claude/).\n" +
            "Pokud vypnuto, instaluje se s --flag do aktuálního projektu.\n\n" +
            "Globální: všude dostupné, ale sdílené napříč projekty.\n" +
            "Lokální: izolované per projekt, ale musí se instalovat pro každý."),

        ["wizard.runNewProject"] = new HelpText(
            "Spustí npx @opengsd/gsd-core@latest ve vybrané složce.",
            "Tlačítko spustí:\n" +
            "  npx @opengsd/gsd-core@latest\n" +
            "ve vybrané cílové složce.\n\n" +
            "Výstup (stdout/stderr) se zobrazí v pravém panelu real-time.\n\n" +
            "Po úspěchu:\n" +
            "  - .planning/ složka s PROJECT.md, REQUIREMENTS.md, ROADMAP.md, STATE.md, config.json\n" +
            "  - Můžeš přepnout do Prohlížeče a otevřít projekt\n\n" +
            "Pozn: příkaz může trvat 5-30 min (interactive Q&A s AI)."),

        // BROWSER
        ["browser.projectPath"] = new HelpText(
            "Cesta ke složce s .planning/.",
            "Zadej cestu ke složce GSD projektu (musí obsahovat .planning/).\n\n" +
            "Po zadání se načte:\n" +
            "  - PROJECT.md → název, status\n" +
            "  - ROADMAP.md → fáze a plány\n" +
            "  - STATE.md → aktuální stav\n" +
            "  - config.json → workflow config\n\n" +
            "Příklad:\n" +
            "  C:\\Users\\evmerix\\projects\\MyApp"),

        ["browser.browsePath"] = new HelpText(
            "Otevře dialog pro výběr složky.",
            "Otevře Windows FolderBrowserDialog pro interaktivní výběr složky s .planning/."),

        ["browser.openInExplorer"] = new HelpText(
            "Otevře vybranou složku ve Windows Exploreru.",
            "Spustí 'explorer.exe /select,\"<path>\"' — otevře Windows Explorer s vybranou složkou.\n\n" +
            "Užitečné pro ruční inspekci .planning/ souborů nebo otevření v editoru."),

        ["browser.docTab.PROJECT.md"] = new HelpText(
            "PROJECT.md — vize, architektura, non-negotiable decisions.",
            "PROJECT.md je single source of truth pro projekt:\n\n" +
            "• Vize a core value\n" +
            "• Architektonické constraints\n" +
            "• Non-negotiable decisions\n" +
            "• Evolution rules\n" +
            "• Volitelná Business Context sekce\n\n" +
            "Každý agent čte PROJECT.md první, před jakoukoliv fází."),

        ["browser.docTab.REQUIREMENTS.md"] = new HelpText(
            "REQUIREMENTS.md — numbered requirements ve 3 tierech.",
            "REQUIREMENTS.md obsahuje scoped, numbered requirements:\n\n" +
            "• v1 — must ship v aktuálním milestone (REQ-001, REQ-002, ...)\n" +
            "• v2 — planned pro future milestone\n" +
            "• Out of scope — explicitně excluded\n\n" +
            "Roadmapper mapuje každý v1 req na phase → traceability chain."),

        ["browser.docTab.ROADMAP.md"] = new HelpText(
            "ROADMAP.md — milestone a phase plán.",
            "ROADMAP.md je milestone a phase plán:\n\n" +
            "• List of phases v pořadí\n" +
            "• Status každé fáze (planned/in_progress/complete)\n" +
            "• Mapping na REQ IDs z REQUIREMENTS.md\n\n" +
            "Roadmapper píše initial ROADMAP.md v /gsd-new-project. Schvaluješ ho před prací."),

        ["browser.docTab.STATE.md"] = new HelpText(
            "STATE.md — living memory projektu.",
            "STATE.md je living memory — aktualizováno po každé akci:\n\n" +
            "• Current position (která fáze, který krok)\n" +
            "• Active decisions a blockers\n" +
            "• Metrics (phases completed, requirements covered)\n" +
            "• Last known good state pro recovery\n\n" +
            "Nikdy ho neupdatuj ručně — GSD Core ho drží aktuální."),

        ["browser.docTab.config.json"] = new HelpText(
            "config.json — workflow configuration.",
            "config.json řídí workflow:\n\n" +
            "• model_profile (balanced/quality/budget)\n" +
            "• parallelization.enabled\n" +
            "• workflow.discuss_mode, nyquist_validation, ui_phase, context_coverage_gate\n" +
            "• ship.pr_body_sections (custom PR body sekce)\n\n" +
            "Edituj přes /gsd-settings nebo ručně."),

        // HOME
        ["home.newProject"] = new HelpText(
            "Otevře Wizard pro vytvoření nového GSD projektu.",
            "Přepne do Wizard view, kde vyplníš formulář a spustíš npx @opengsd/gsd-core@latest pro inicializaci nového projektu."),

        ["home.browseExisting"] = new HelpText(
            "Otevře Prohlížeč pro existující GSD projekty.",
            "Přepne do Browser view, kde vybereš složku s .planning/ a prozkoumáš PROJECT.md, REQUIREMENTS.md, ROADMAP.md, STATE.md, config.json."),

        // NAV
        ["nav.home"] = new HelpText(
            "Domů — úvodní obrazovka.",
            "Přepne na úvodní obrazovku s dvěma tlačítky: Nový projekt (Wizard) a Prohlédnout existující (Browser)."),

        ["nav.wizard"] = new HelpText(
            "Nový projekt — Wizard pro inicializaci.",
            "Přepne do Wizard view: formulář pro vytvoření nového GSD projektu přes npx @opengsd/gsd-core@latest."),

        ["nav.onboarding"] = new HelpText(
            "Onboarding cizího projektu — 4-krokový wizard.",
            "Přepne do Onboarding view: zadej cestu k cizímu projektu a aplikace sama:\n\n" +
            "  1. Zmapuje codebase (jazyk, framework, architektura, moduly)\n" +
            "  2. Vytvoří .planning/ strukturu (PROJECT.md, ROADMAP.md, STATE.md)\n" +
            "  3. Načte existující dokumentaci (README, ADRs, SPECs)\n" +
            "  4. Diagnostikuje problémy a navrhne řešení\n\n" +
            "Vše detekuje automaticky — uživatel zadá jen cestu.\n\n" +
            "Výstup: .planning/codebase/MAP.md, .planning/onboarding/HEALTH.md, SUMMARY.md"),

        ["nav.browser"] = new HelpText(
            "Prohlížeč — prozkoumej existující GSD projekty.",
            "Přepne do Browser view: vyber složku s .planning/ a prozkoumej fáze, plány a artefakty."),

        ["nav.runner"] = new HelpText(
            "Runner — spusť GSD CLI a sleduj vývoj.",
            "Přepne do Project Runner view: spustí GSD CLI (gsd auto nebo gsd) v aktuálně otevřeném projektu a sleduj vývoj real-time.\n\n" +
            "• Embednutý terminál (live output)\n" +
            "• Progress bar (Discuss → Plan → Execute → Verify → Ship)\n" +
            "• Timeline událostí\n" +
            "• STATE.md live (FileSystemWatcher)\n\n" +
            "Pozn: nejdřív v Prohlížeči otevři projekt s .planning/, pak přepni do Runner."),

        ["nav.recentProjects"] = new HelpText(
            "Nedávné projekty — rychlý přístup.",
            "Seznam projektů, které jsi nedávno otevíral v Prohlížeči. Klik na projekt → otevře se v Browser view.\n\n" +
            "Pozn: v v0.1.0 se seznam neukládá na disk (po restartu zmizí). Plán: Phase 1 Recent Projects Persistence."),

        // RUNNER
        ["runner.mode"] = new HelpText(
            "Režim spuštění GSD CLI.",
            "Vyber režim:\n\n" +
            "• Autonomní — spustí `gsd auto milestone-N`\n" +
            "  Agent běží sám, neinteraktivně.\n" +
            "  Vhodné pro: dlouhé běhy, milestone dokončení.\n" +
            "  Vyžaduje: gsd-core nainstalované (npx @opengsd/gsd-core@latest).\n\n" +
            "• Guided — spustí `gsd` (interaktivní)\n" +
            "  Ty píšeš příkazy: /gsd-discuss-phase, /gsd-plan-phase, /gsd-execute-phase, /gsd-verify-work, /gsd-ship.\n" +
            "  Vhodné pro: kontrola nad každým krokem, učení se workflow.\n" +
            "  Vyžaduje: gsd-core nainstalované (npx @opengsd/gsd-core@latest)."),

        ["runner.milestone"] = new HelpText(
            "Číslo milestone pro autonomní režim.",
            "Pro autonomní režim: zadej číslo milestone, co chceš spustit.\n\n" +
            "Příklad: 07 → spustí `gsd auto milestone-07`\n\n" +
            "Pro guided režim: nevyplňuj (ignoruje se)."),

        ["runner.start"] = new HelpText(
            "Spustí GSD CLI v projektové složce.",
            "Tlačítko spustí vybraný režim GSD CLI v projektové složce.\n\n" +
            "Output (stdout/stderr) se zobrazí v terminálu real-time.\n" +
            "STATE.md se automaticky refreshuje při změně (FileSystemWatcher).\n" +
            "ROADMAP.md se refreshuje při změně fáze.\n\n" +
            "Pozn: pokud CLI chybí, uvidíš error v terminálu. Nainstaluj:\n" +
            "  gsd-core: npx @opengsd/gsd-core@latest"),

        ["runner.stop"] = new HelpText(
            "Zastaví běžící CLI proces.",
            "Zabije CLI proces (a jeho child procesy). Použij pokud se agent zasekl nebo chceš přerušit.\n\n" +
            "Pozn: nevratné — rozpracovaná fáze zůstane v aktuálním stavu (STATE.md zachová)."),

        ["runner.restart"] = new HelpText(
            "Restartuje CLI proces.",
            "Zastaví a znovu spustí CLI se stejnými parametry. Použij po crashi nebo po úpravě config.json."),

        ["runner.terminal"] = new HelpText(
            "Embednutý terminál — live output CLI.",
            "Zde vidíš stdout/stderr z GSD CLI v real-time.\n\n" +
            "Pro Guided režim: napiš příkaz do vstupního pole pod terminálem a Enter (např. /gsd-discuss-phase 1).\n\n" +
            "Pro Autonomní režim: jen sleduj output, nepiš nic (agent je neinteraktivní)."),

        ["runner.terminalInput"] = new HelpText(
            "Vstup do CLI (Guided režim).",
            "Napiš příkaz a Enter — pošle se do stdin CLI.\n\n" +
            "Příklady:\n" +
            "  /gsd-discuss-phase 1\n" +
            "  /gsd-plan-phase 1\n" +
            "  /gsd-execute-phase 1\n" +
            "  /gsd-verify-work 1\n" +
            "  /gsd-ship 1\n" +
            "  /gsd-progress\n" +
            "  /gsd-next\n\n" +
            "Pro Autonomní režim: vstup se ignoruje (agent běží sám)."),

        ["runner.progress"] = new HelpText(
            "Progress bar — aktuální krok GSD workflow.",
            "Progress bar ukazuje, kde se projekt nachází v GSD workflow:\n\n" +
            "  Discuss  20% ████████░░░░░░░░░░░░\n" +
            "  Plan     40% ████████████░░░░░░░░\n" +
            "  Execute  60% ████████████████░░░░\n" +
            "  Verify   80% ████████████████████\n" +
            "  Ship    100% ████████████████████\n\n" +
            "Odvozeno z STATE.md (current step / last action)."),

        ["runner.timeline"] = new HelpText(
            "Timeline událostí — co se stalo a kdy.",
            "Seznam událostí s timestampy, parsovaný z STATE.md:\n\n" +
            "  2026-07-20 20:37 — Phase 1 started\n" +
            "  2026-07-20 20:42 — Plan 01-01 done\n" +
            "  2026-07-20 20:55 — Verifier PASS\n\n" +
            "Aktualizuje se automaticky při změně STATE.md."),

        ["runner.stateLive"] = new HelpText(
            "STATE.md live — aktuální stav projektu.",
            "Zde vidíš aktuální obsah STATE.md (refresh při každé změně přes FileSystemWatcher):\n\n" +
            "• Current Phase — která fáze běží\n" +
            "• Current Step — který krok (discuss/plan/execute/verify/ship)\n" +
            "• Last Action — co se naposled stalo\n" +
            "• Recent Decisions — nedávná rozhodnutí\n\n" +
            "GSD Core updatuje STATE.md automaticky po každé akci."),

        // BROWSER AUTOMATION
        ["nav.automation"] = new HelpText(
            "Browser — browser automation přes gsd-browser CLI.",
            "Přepne do Browser Automation view: ovládej Chrome přes gsd-browser CLI (native Rust, přes CDP).\n\n" +
            "• Navigate + Snapshot (accessibility tree)\n" +
            "• Screenshot (PNG)\n" +
            "• Live viewer (otevře se v default browseru)\n" +
            "• Commands (click, fill, extract, assert)\n" +
            "• Evidence bundles (uloží do .planning/evidence/)\n\n" +
            "Instalace: npm i -g @opengsd/gsd-browser@latest"),

        ["automation.url"] = new HelpText(
            "URL kam navigovat.",
            "Zadej URL kam chceš navigovat. Příklad:\n" +
            "  https://example.com\n" +
            "  http://localhost:3000 (pro lokální dev)\n\n" +
            "Po Enter nebo klik na Navigate se spustí:\n" +
            "  gsd-browser navigate <url>"),

        ["automation.navigate"] = new HelpText(
            "Spustí gsd-browser navigate <url>.",
            "Příkaz:\n" +
            "  gsd-browser navigate <url>\n\n" +
            "Otevře Chrome (pokud neběží), naviguje na URL, vrátí snapshot.\n\n" +
            "Pozn: první spuštění může trvat déle (daemon auto-start)."),

        ["automation.snapshot"] = new HelpText(
            "Pořídí snapshot aktuální stránky.",
            "Příkaz:\n" +
            "  gsd-browser snapshot\n\n" +
            "Vrátí accessibility tree aktuální stránky s versioned element refs (např. 'ref:clickable-5').\n\n" +
            "Tyto refs pak použiješ v click/fill příkazech."),

        ["automation.screenshot"] = new HelpText(
            "Pořídí screenshot aktuální stránky (PNG).",
            "Příkaz:\n" +
            "  gsd-browser screenshot --path <file.png>\n\n" +
            "Uloží PNG do dočasného souboru a zobrazí v panelu.\n\n" +
            "Pro trvalé uložení do evidence použij 'Save evidence'."),

        ["automation.viewer"] = new HelpText(
            "Otevře gsd-browser live viewer v default browseru.",
            "Spustí:\n" +
            "  gsd-browser viewer (persistent daemon)\n\n" +
            "a otevře viewer URL v default browseru.\n\n" +
            "Viewer umožňuje:\n" +
            "• Live sledovat co agent dělá v Chrome\n" +
            "• Takeover (převzít kontrolu)\n" +
            "• Annotations (anotovat stránku)\n" +
            "• Goal banners, step/abort/pause/resume\n" +
            "• Sensitive mode (skryje hesla)\n\n" +
            "Pozn: viewer se otevírá v samostatném okně (default browser), ne v appce."),

        ["automation.stopViewer"] = new HelpText(
            "Zastaví gsd-browser viewer daemon.",
            "Zabije persistent viewer daemon. Zavři viewer okno v browseru ručně pokud chceš.\n\n" +
            "Pozn: nevratné — otevřené session zůstávají v daemonu."),

        ["automation.daemon"] = new HelpText(
            "Spustí/zastaví gsd-browser daemon.",
            "Daemon je persistentní background proces, který drží Chrome naživu mezi příkazy.\n\n" +
            "• Start: gsd-browser daemon start\n" +
            "• Stop: gsd-browser daemon stop\n\n" +
            "Bez daemonu se Chrome spouští při každém příkazu (pomalejší).\n" +
            "S daemonem rychlejší (Chrome drží na pozadí)."),

        ["automation.command"] = new HelpText(
            "Volný příkaz gsd-browser CLI.",
            "Zadej libovolný gsd-browser příkaz (bez 'gsd-browser' prefixu) a Enter.\n\n" +
            "Příklady:\n" +
            "  click ref:clickable-5\n" +
            "  fill ref:text-input-2 'Hello world'\n" +
            "  extract 'h1' as title\n" +
            "  assert text 'Welcome' visible\n" +
            "  scroll down 500\n" +
            "  back\n" +
            "  forward\n" +
            "  reload\n" +
            "  tabs list\n" +
            "  network block '*.ads.*'\n\n" +
            "Full reference: gsd-browser --help nebo docs.opengsd.net/gsd-browser"),

        ["automation.runCommand"] = new HelpText(
            "Spustí zadaný příkaz.",
            "Spustí: gsd-browser <zadaný příkaz>\n\n" +
            "Output se zobrazí v terminálu dole. Příkazy běží asynchronně — můžeš zadat další."),

        ["automation.evidence"] = new HelpText(
            "Uloží evidence bundle do .planning/evidence/.",
            "Spustí:\n" +
            "  gsd-browser evidence save --path <project>/.planning/evidence --name <name>\n\n" +
            "Uloží:\n" +
            "• Screenshot aktuální stránky\n" +
            "• Snapshot (accessibility tree)\n" +
            "• Network log (HAR)\n" +
            "• Console log\n" +
            "• Timeline události\n\n" +
            "Evidence se používá pro ship PR body (důkaz že feature funguje).\n\n" +
            "Pozn: vyžaduje otevřený projekt v Prohlížeči (jinak neví kam uložit)."),

        ["automation.terminal"] = new HelpText(
            "Terminál — live output z gsd-browser CLI.",
            "Zde vidíš stdout/stderr z gsd-browser příkazů v real-time.\n\n" +
            "Příkazy spouštěné z panelů nahoře (Navigate, Snapshot, Screenshot, atd.) se zobrazí zde."),

        ["automation.screenshotPanel"] = new HelpText(
            "Screenshot panel — zobrazí poslední screenshot.",
            "Zde se zobrazí PNG screenshot po kliknutí na tlačítko Screenshot.\n\n" +
            "Obrázek se načte z dočasného souboru a zobrazí v panelu.\n\n" +
            "Pro trvalé uložení použij 'Save evidence'."),

        // SETUP / INSTALLATION
        ["nav.setup"] = new HelpText(
            "Setup — instalace a kontrola GSD CLI nástrojů.",
            "Přepne do Setup view: zkontroluj a nainstaluj GSD CLI nástroje přímo z appky.\n\n" +
            "• Node.js + npm (potřeba pro instalaci)\n" +
            "• gsd-browser (pro Browser Automation)\n" +
            "• gsd-core (pro Wizard + Project Runner)\n" +
            "• gsd-pi (pro agenta „pi“ v Agent view)\n\n" +
            "Appka detekuje co chybí a nabídne instalaci jedním kliknutím."),

        ["setup.refresh"] = new HelpText(
            "Znovu zkontrolovat status všech CLI.",
            "Spustí detekci všech CLI (node, npm, gsd-browser, gsd-core, gsd-pi) a updatuje status.\n\n" +
            "Použij po instalaci pro ověření, nebo po ruční instalaci z terminálu."),

        ["setup.install"] = new HelpText(
            "Nainstalovat CLI (npm install -g).",
            "Spustí:\n" +
            "  npm install -g @opengsd/gsd-browser@latest\n" +
            "nebo\n" +
            "  npm install -g @opengsd/gsd-pi@latest\n\n" +
            "Pro gsd-core: ověří dostupnost přes npx (gsd-core se spouští přes npx, nepotřebuje globální instalaci).\n\n" +
            "Output se zobrazí v terminálu dole."),

        ["setup.openNodePage"] = new HelpText(
            "Otevře stránku pro stažení Node.js.",
            "Otevře https://nodejs.org/en/download/ v default browseru.\n\n" +
            "Stáhni LTS verzi pro Windows, nainstaluj, restartuj appku.\n\n" +
            "Po instalaci Node.js klikni na Refresh pro ověření."),

        ["setup.terminal"] = new HelpText(
            "Terminál — live output z instalace.",
            "Zde vidíš stdout/stderr z npm install v real-time.\n\n" +
            "Instalace může trvat 1-5 minut (stahování balíčků). Počkej na 'added N packages' nebo podobnou zprávu."),

        // RECENT PROJECTS
        ["nav.recent"] = new HelpText(
            "Nedávné projekty — persistováno mezi restarty.",
            "Klikni na projekt v sidebaru pro rychlé otevření.\n\n" +
            "Ukládá se do %AppData%\\Lorrino\\recent.json (max 10 projektů).\n\n" +
            "Po restartu appky vidíš všechny projekty co jsi naposled otevřel."),

        ["recent.open"] = new HelpText(
            "Otevřít tento projekt v Prohlížeči.",
            "Klikni pro načtení projektu. Otevře se Browser view s PROJECT/ROADMAP/STATE/REQUIREMENTS.\n\n" +
            "Last opened se updatuje a projekt se posune na začátek seznamu."),

        ["recent.remove"] = new HelpText(
            "Odebrat projekt ze seznamu nedávných.",
            "Odebere projekt ze seznamu (smaže z recent.json).\n\n" +
            "Projekt na disku zůstává — jen ho už nevidíš v sidebaru.\n\n" +
            "Použij pokud jsi projekt smazal nebo už ho nepotřebuješ."),

        ["recent.clear"] = new HelpText(
            "Vyčistit seznam nedávných projektů.",
            "Smaže všechny nedávné projekty ze seznamu (vymaže recent.json).\n\n" +
            "Projekty na disku zůstávají — jen je znovu otevřeš přes Prohlížeč."),

        // PLANS VIEW
        ["nav.plans"] = new HelpText(
            "Plány — interaktivní TODO list z ROADMAP.md.",
            "Přepne do Plans view: zobrazí všechny plány z ROADMAP.md s checkboxy.\n\n" +
            "• Klik na checkbox → přepíše - [ ] na - [x] v souboru\n" +
            "• Filtrování podle fáze (dropdown)\n" +
            "• Barevné statusy (pending/in-progress/done)\n" +
            "• Progress bar kažé fáze\n\n" +
            "Vyžaduje otevřený projekt v Prohlížeči."),

        ["plans.checkbox"] = new HelpText(
            "Klikni pro přepnutí statusu plánu.",
            "Klik na checkbox:\n" +
            "• Prázdný → vyplní se (plán hotový)\n" +
            "• Vyplněný → vyprázdní se (plán nedokončený)\n\n" +
            "Appka přepíše `- [ ]` na `- [x]` (nebo zpět) v ROADMAP.md na disku.\n\n" +
            "Status fáze se automaticky přepočítá:\n" +
            "• 0 hotových → Pending\n" +
            "• 1..N-1 hotových → In Progress\n" +
            "• Vše hotové → Done"),

        ["plans.filter"] = new HelpText(
            "Filtr podle fáze.",
            "Vyber fázi ze seznamu:\n" +
            "• Všechny fáze (default)\n" +
            "• Konkrétní fáze (např. Phase 1.5)\n\n" +
            "Použij pro soustředění na jednu fázi."),

        ["plans.refresh"] = new HelpText(
            "Znovu načíst plány z ROADMAP.md.",
            "Přečte ROADMAP.md znovu z disku a updatuje UI.\n\n" +
            "Použij pokud se ROADMAP.md změnil external (např. agent ho upravil)."),

        ["plans.progress"] = new HelpText(
            "Progress fáze — kolik plánů je hotových.",
            "Progress bar kažé fáze:\n" +
            "  0%   ████████░░░░░░░░░░░░  žádné hotové\n" +
            "  50%  ████████████░░░░░░░░  polovica hotová\n" +
            "  100% ████████████████████  vše hotové\n\n" +
            "Status:\n" +
            "• Pending (šedá) — 0 hotových\n" +
            "• In Progress (žlutá) — některé hotové\n" +
            "• Done (zelená) — vše hotové"),

        // GUIDED MODE
        ["nav.guided"] = new HelpText(
            "Guided Mode — provede tě celou fází krok za krokem.",
            "Přepne do Guided view: 5 kroků GSD workflow (Discuss → Plan → Execute → Verify → Ship).\n\n" +
            "• Progress bar nahoře ukazuje aktuální krok\n" +
            "• Každý krok má popis + tlačítka Začít/Dokončeno\n" +
            "• Aktuální krok se čte z STATE.md (current_step)\n" +
            "• Po dokončení kroku → nabídka přejít na další\n" +
            "• Lze přeskočit krok (s potvrzením)\n\n" +
            "Vyžaduje otevřený projekt s .planning/STATE.md."),

        ["guided.step"] = new HelpText(
            "Krok GSD workflow.",
            "5 kroků:\n\n" +
            "1. Discuss (20%) — definovat co a proč\n" +
            "2. Plan (40%) — rozdělit na plány\n" +
            "3. Execute (60%) — implementovat\n" +
            "4. Verify (80%) — ověřit že funguje\n" +
            "5. Ship (100%) — vytvořit PR\n\n" +
            "Aktuální krok se čte z STATE.md (current_step). Po dokončení klikni 'Dokončeno' pro přechod na další."),

        ["guided.start"] = new HelpText(
            "Označit krok jako aktuální (začínám pracovat).",
            "Označí krok jako aktuální v STATE.md (current_step = tento krok).\n\n" +
            "Použij když začínáš pracovat na kroku."),

        ["guided.complete"] = new HelpText(
            "Označit krok jako dokončený (přejít na další).",
            "Označí krok jako dokončený a nabídne přechod na další krok.\n\n" +
            "Po dokončení Ship kroku → fáze je hotová, nabídka přejít na další fázi."),

        ["guided.skip"] = new HelpText(
            "Přeskočit krok (s potvrzením).",
            "Přeskočí aktuální krok bez dokončení.\n\n" +
            "Zobrazí potvrzovací dialog:\n" +
            "'Opravdu přeskočit krok X?'\n\n" +
            "Použij opatrně — může způsobit nekonzistenci v STATE.md."),

        ["guided.progress"] = new HelpText(
            "Progress přes celou fázi.",
            "Progress bar nahoře:\n" +
            "  Discuss  20% ████████░░░░░░░░░░░░\n" +
            "  Plan     40% ████████████░░░░░░░░\n" +
            "  Execute  60% ████████████████░░░░\n" +
            "  Verify   80% ████████████████████\n" +
            "  Ship    100% ████████████████████\n\n" +
            "Aktualizuje se z STATE.md (current_step)."),

        // WIZARD RUNTIME
        ["wizard.runtime"] = new HelpText(
            "Runtime — pro který AI agent instalovat gsd-core.",
            "gsd-core se instaluje do konfigurace konkrétního AI agenta (runtime).\n\n" +
            "Vyber který používáš:\n" +
            "• Claude Code (~/.claude) — Anthropic CLI\n" +
            "• Cursor (~/.cursor)\n" +
            "• Windsurf (~/.codeium/windsurf)\n" +
            "• Codex (~/.codex)\n" +
            "• Copilot (~/.copilot)\n" +
            "• Cline (.clinerules)\n" +
            "• a další...\n\n" +
            "Appka přidá CLI flag (--claude/--cursor/...) takže instalace proběhne non-interaktivně bez promptu.\n\n" +
            "Pokud vybereš 'All', nainstaluje se do všech runtime (pomalejší)."),

        ["wizard.launchClaude"] = new HelpText(
            "Otevře Claude Code v podsložce a spustí /gsd-new-project.",
            "Vytvoří podsložku `<Cílová složka>/<Název projektu>` (pokud neexistuje) a otevře v ní Claude Code s předvyplněným promptem `/gsd-new-project`.\n\n" +
            "Pokud nevyplníš Název projektu, otevře se přímo v Cílové složce.\n\n" +
            "Claude Code se tě zeptá na otázky (co buildíš, pro koho, constraints...) a vytvoří `.planning/` soubory:\n" +
            "• PROJECT.md — kontext projektu\n" +
            "• REQUIREMENTS.md — scoped requirements\n" +
            "• ROADMAP.md — fáze s checkboxy\n" +
            "• STATE.md — project memory\n" +
            "• config.json — workflow preferences\n" +
            "• research/ — domain research (volitelné)\n\n" +
            "Po dokončení se vrať do appky a klikni 'Prohlížeč' pro otevření projektu.\n\n" +
            "Vyžaduje:\n" +
            "• Claude Code CLI nainstalovaný (claude.exe v PATH)\n" +
            "• gsd-core už nainstalovaný (klikni 'Spustit npx' nejdřív pokud ne)"),

        ["wizard.installGsd"] = new HelpText(
            "Instaluje gsd-core do vybraného runtime (jednorázové).",
            "Spustí `npx --yes @opengsd/gsd-core@latest --global --claude` (nebo --cursor/--windsurf/... podle dropdownu).\n\n" +
            "Toto je JEDNORÁZOVÁ instalace GSD skills/hooks/agents do tvého AI agenta (~/.claude, ~/.cursor, ...).\n\n" +
            "Nevytváří projekt — jen instaluje GSD do runtime. Po instalaci:\n" +
            "• Klikni '🚀 Launch Claude Code' pro vytvoření projektu\n" +
            "• Nebo v Claude Code ručně napiš /gsd-new-project\n\n" +
            "Pokud už máš gsd-core nainstalovaný (skills v ~/.claude/skills/), přeskoč tento krok."),

        // BROWSER TOGGLE
        ["browser.renderToggle"] = new HelpText(
            "Přepínač Rendered/Raw — jak zobrazit markdown.",
            "Přepne mezi dvěma zobrazeními:\n\n" +
            "• **Rendered** (default) — markdown se renderuje jako formátovaný text (nadpisy, seznamy, code bloky s monospace pozadím, tabulky, odkazy)\n" +
            "• **Raw** — plain text s původním markdown syntaxem\n\n" +
            "Pro config.json je vždy Raw (JSON se nerenderuje jako markdown).\n\n" +
            "Použij Raw když chceš vidět přesný markdown zdroj (např. když edituješ nebo hledáš syntax error)."),

        // BROWSER CONVERTBROWNFIELD
        ["browser.convertToGsd"] = new HelpText(
            "Převede existující (non-GSD) projekt na GSD projekt.",
            "Otevře AI agenta (Claude Code / Devin CLI / ...) v novém terminálovém okně ve vybrané složce a spustí `/gsd-new-project`.\n\n" +
            "Agent spustí gsd-new-project skill, který:\n" +
            "  • Analyzuje existující kód\n" +
            "  • Vytvoří `.planning/` s PROJECT.md, REQUIREMENTS.md, ROADMAP.md, STATE.md, config.json\n\n" +
            "**Záloha:** Pokud v rootu existují soubory PROJECT.md, REQUIREMENTS.md, ROADMAP.md, STATE.md, budou zálohovány jako `*.bak` před konverzí.\n\n" +
            "**Po dokončení:** Až agent skončí v terminálu, klikni v aplikaci na '🔄 Refresh' pro znovu-načtení projektu. Banner zmizí a GSD funkce se odemknou.\n\n" +
            "**Vyžaduje:** AI agenta nainstalovaného na PATH (Claude Code, Devin CLI, ...). Pokud není, otevře se Setup view."),

        // SHIP VIEW
        ["nav.ship"] = new HelpText(
            "Ship — vytvoří PR pro dokončenou fázi.",
            "Přepne do Ship view: vytvoří pull request pro dokončenou fázi podle GSD spec.\n\n" +
            "Workflow:\n" +
            "1. Vyber fázi z ROADMAP.md\n" +
            "2. Nastav PR title + base branch\n" +
            "3. Vygeneruj PR body (z PROJECT/REQUIREMENTS/STATE/VERIFICATION + custom sekce z config.json)\n" +
            "4. Klikni '🚀 Ship'\n" +
            "5. Appka vytvoří branch `gsd/phase-{N}-{slug}`, commit, push, gh pr create\n" +
            "6. PR URL se uloží do STATE.md\n\n" +
            "Vyžaduje:\n" +
            "• Otevřený projekt s .planning/\n" +
            "• git nainstalovaný\n" +
            "• gh CLI nainstalovaný + authenticated (`gh auth login`)"),

        ["ship.phase"] = new HelpText(
            "Fáze k odeslání.",
            "Vyber fázi z ROADMAP.md kterou chceš odeslat.\n\n" +
            "Appka použije:\n" +
            "• Číslo fáze → branch `gsd/phase-{N}-{slug}`\n" +
            "• Název fáze → slug pro branch + PR title\n\n" +
            "Použij jen pro dokončené fáze (všechny plány odškrtnuté)."),

        ["ship.config"] = new HelpText(
            "PR konfigurace — title, base branch, draft.",
            "Nastavení PR:\n\n" +
            "• **Název PR** — default `Phase {N}: {Name}`, můžeš upravit\n" +
            "• **Base branch** — default `main`, můžeš změnit na `master` nebo jinou\n" +
            "• **Draft PR** — pokud zaškrtnuto, vytvoří draft PR (nelze merge, good pro review)"),

        ["ship.draft"] = new HelpText(
            "Draft PR — nelze merge, good pro review.",
            "Pokud zaškrtnuto, `gh pr create --draft` vytvoří draft PR.\n\n" +
            "Draft PR:\n" +
            "• Nelze mergeovat\n" +
            "• Je viditelné pro reviewery\n" +
            "• Lze převést na ready PR později\n\n" +
            "Použij když chceš feedback před finálním odesláním."),

        ["ship.body"] = new HelpText(
            "PR body preview — markdown body PR.",
            "Preview markdown body PR.\n\n" +
            "Body se skládá z:\n" +
            "• **Summary** — goal + status z ROADMAP.md/STATE.md\n" +
            "• **Changes** — z STATE.md\n" +
            "• **Requirements Addressed** — z REQUIREMENTS.md\n" +
            "• **Verification** — z VERIFICATION.md\n" +
            "• **Key Decisions** — z STATE.md\n" +
            "• **Custom sekce** — z `ship.pr_body_sections` v config.json (např. User Stories, Risks, Success Metrics)\n\n" +
            "Můžeš editovat body před odesláním."),

        ["ship.generate"] = new HelpText(
            "Vygeneruje PR body z planning artifacts.",
            "Přečte planning artifacts (ROADMAP.md, STATE.md, REQUIREMENTS.md, VERIFICATION.md) a sestaví PR body podle GSD spec.\n\n" +
            "Core sekce (vždy):\n" +
            "1. Summary\n" +
            "2. Changes\n" +
            "3. Requirements Addressed\n" +
            "4. Verification\n" +
            "5. Key Decisions\n\n" +
            "Custom sekce (z config.json `ship.pr_body_sections`):\n" +
            "• User Stories & Acceptance Criteria\n" +
            "• Risks & Dependencies\n" +
            "• Success Metrics & Release Criteria\n" +
            "• Stakeholder Review & Approval\n\n" +
            "Po vygenerování můžeš body upravit v textovém poli."),

        ["ship.execute"] = new HelpText(
            "Spustí ship — vytvoří branch, commit, push, gh pr create.",
            "Provede celý ship workflow:\n\n" +
            "1. `git checkout -b gsd/phase-{N}-{slug}`\n" +
            "2. `git add -A`\n" +
            "3. `git commit -m \"Phase {N}: {Name}\"`\n" +
            "4. `git push --set-upstream origin gsd/phase-{N}-{slug}`\n" +
            "5. `gh pr create --title \"...\" --body-file --base main`\n" +
            "6. PR URL se uloží do STATE.md\n\n" +
            "Vyžaduje:\n" +
            "• git nainstalovaný\n" +
            "• gh CLI nainstalovaný + authenticated\n" +
            "• remote origin nastavený\n\n" +
            "Po úspěchu se zobrazí PR URL s tlačítkem 'Otevřít v prohlížeči'."),

        // AGENT VIEW
        ["nav.agent"] = new HelpText(
            "Agent Control — spusť CLI agenta s live output.",
            "Přepne do Agent view: spustí CLI agenta (gsd-pi, Claude Code, custom command) s live output a možností posílat příkazy do stdin.\n\n" +
            "Features:\n" +
            "• Preset dropdown (gsd-pi, Claude Code, custom)\n" +
            "• Command + Arguments pole (editovatelné)\n" +
            "• Start/Stop tlačítka\n" +
            "• Live output (stdout + stderr)\n" +
            "• Input pole — pošle text do stdin běžícího procesu\n" +
            "• Status indikátor (running/stopped + exit code)\n\n" +
            "WorkDir = otevřený projekt (nebo cwd pokud žádný)."),

        ["agent.preset"] = new HelpText(
            "Preset — přednastavené commandy.",
            "Vyber preset:\n\n" +
            "• **gsd-pi** — `gsd-pi` (GSD CLI, interaktivní)\n" +
            "• **Claude Code** — `claude \"prompt\"` (Claude Code v print módu — vyžaduje prompt v args!)\n" +
            "• **npm test** — `npm test` (spustí testy)\n" +
            "• **custom** — prázdný, vyplň si sám\n\n" +
            "Po výběru se command+args automaticky vyplní. Můžeš je pak upravit.\n\n" +
            "⚠️ **Claude Code**: bez TTY (v appce) se `claude` chová jako `--print` a **vyžaduje prompt** v args nebo stdin. Default preset má `\"Ahoj, co umíš?\"` — změň si na svůj prompt."),

        ["agent.command"] = new HelpText(
            "Command — CLI executable.",
            "CLI command který se spustí.\n\n" +
            "Příklady:\n" +
            "• `claude` — Claude Code CLI\n" +
            "• `gsd-pi` — GSD CLI\n" +
            "• `npm` — Node.js package manager\n" +
            "• `dotnet` — .NET CLI\n" +
            "• `git` — Git\n\n" +
            "Na Windows se command spouští přes `cmd.exe /c {command} {args}` takže fungují i `.cmd` soubory (claude, gsd-pi).\n\n" +
            "⚠️ **Claude Code**: `claude` bez TTY (v appce) běží v print módu a vyžaduje prompt. Zadej ho v Arguments, např. `\"Napiš test pro třídu Foo\"`. Pro interaktivní Claude Code použij Wizard (otevře skutečný terminál)."),

        ["agent.args"] = new HelpText(
            "Arguments — argumenty pro command.",
            "Argumenty pro command.\n\n" +
            "Příklady:\n" +
            "• pro `claude`: `\"tvůj prompt zde\"` (prompt v uvozovkách — vyžadováno v print módu)\n" +
            "• pro `gsd-pi`: `--version` nebo `status`\n" +
            "• pro `npm`: `test` nebo `run dev`\n" +
            "• pro `dotnet`: `build` nebo `test`\n" +
            "• pro `git`: `status` nebo `log --oneline`\n\n" +
            "⚠️ **Claude Code bez TTY**: `claude` s prázdnými args selže s chybou `Input must be provided either through stdin or as a prompt argument`. Vždy zadej prompt v args.\n\n" +
            "Tip: Pokud chceš interaktivní Claude Code (s TTY), použij **Wizard** v sidebar — ten otevře skutečný terminál."),

        ["agent.start"] = new HelpText(
            "Start — spustí command.",
            "Spustí command v workDir (otevřený projekt nebo cwd).\n\n" +
            "Proces běží asynchronně:\n" +
            "• stdout + stderr se streamují do výstupního pole\n" +
            "• Můžeš posílat příkazy do stdin (Input pole)\n" +
            "• Můžeš zastavit tlačítkem Stop\n" +
            "• Po ukončení se zobrazí exit code ve statusu\n\n" +
            "Pokud proces už běží, Start je deaktivován."),

        ["agent.stop"] = new HelpText(
            "Stop — zastaví běžící proces.",
            "Zastaví běžící proces.\n\n" +
            "Na Windows používá `taskkill /T /PID` (zabije celý proces strom).\n\n" +
            "Pozor: toto je agresivní zastavení (ekvivalent kill, ne Ctrl+C). Pokud agent má vlastní quit příkaz, použij ten (pošli do Input pole)."),

        ["agent.output"] = new HelpText(
            "Výstup — stdout + stderr z procesu.",
            "Live output z běžícího procesu.\n\n" +
            "• stdout — normální text (světlý)\n" +
            "• stderr — chybový text (světlý)\n" +
            "• Status vpravo nahoře: running/stopped + exit code\n\n" +
            "Output se čistí při každém novém startu."),

        ["agent.input"] = new HelpText(
            "Input — pošle text do stdin.",
            "Napiš příkaz a:\n" +
            "• **Enter** — odešle (a vymaže input)\n" +
            "• **Shift+Enter** — nový řádek (pro multi-line input)\n" +
            "• **Send tlačítko** — odešle\n\n" +
            "Text se pošle do stdin běžícího procesu + přidá newline.\n\n" +
            "Použij pro:\n" +
            "• Odpovědi na prompty agenta\n" +
            "• Posílání příkazů do interaktivního REPL\n" +
            "• Quit příkazy (např. `exit`, `/quit`)"),

        // WORKTREES
        ["nav.worktrees"] = new HelpText(
            "Worktrees — git worktree správa.",
            "Přepne do Worktrees view: spravuje git worktrees (paralelní adresáře s vlastní branch).\n\n" +
            "Worktree = samostatný adresář který:\n" +
            "• Sdílí .git s hlavním repem\n" +
            "• Má vlastní checkout (vlastní branch)\n" +
            "• Neovlivňuje hlavní working directory\n\n" +
            "Výhody:\n" +
            "• Paralelní práce na více fázích bez stash/switch\n" +
            "• Každá fáze může mít vlastní branch + vlastní agent\n" +
            "• Rychlé přepínání (jen klik, ne git checkout)\n\n" +
            "Vyžaduje:\n" +
            "• Otevřený projekt s git repem\n" +
            "• git nainstalovaný"),

        ["worktree.refresh"] = new HelpText(
            "Refresh — načte znovu seznam worktrees.",
            "Spustí `git worktree list --porcelain` a pro každý worktree `git status --porcelain`.\n\n" +
            "Zaktualizuje:\n" +
            "• Seznam worktrees\n" +
            "• Dirty status (zda jsou ne-commitnuté změny)\n" +
            "• Branch + head commit\n\n" +
            "Použij po vytvoření/smazání worktree mimo appku (např. v terminálu)."),

        ["worktree.add"] = new HelpText(
            "Nový worktree — vytvoří nový adresář s vlastní branch.",
            "Otevře dialog pro vytvoření nového worktree:\n\n" +
            "• **Název** — zobrazovaný název (slug pro branch)\n" +
            "• **Branch** — název nové branch (default `gsd/worktree-{slug}`)\n" +
            "• **Cesta** — kde vytvořit (default `{repoRoot}/../{slug}`)\n" +
            "• **Base branch** — ze které branch vytvořit (default aktuální)\n\n" +
            "Spustí `git worktree add -b {branch} {path} {base}`.\n\n" +
            "Po vytvoření můžeš kliknout '📂 Otevřít' pro otevření v Prohlížeči."),

        ["worktree.open"] = new HelpText(
            "Otevřít — otevře worktree v Prohlížeči.",
            "Otevře vybraný worktree v Prohlížeči (načte .planning/ z té cesty).\n\n" +
            "Po otevření můžeš:\n" +
            "• Prohlížet PROJECT/REQUIREMENTS/ROADMAP/STATE\n" +
            "• Spouštět Guided Mode\n" +
            "• Shipovat fáze\n" +
            "• Spouštět agenta (workDir = tento worktree)"),

        ["worktree.remove"] = new HelpText(
            "Smazat — odstraní worktree.",
            "Smaže vybraný worktree.\n\n" +
            "Před smazáním se zeptá na potvrzení.\n\n" +
            "Spustí `git worktree remove {path}`.\n\n" +
            "Pokud worktree má ne-commitnuté změny:\n" +
            "• Default: git odmítne smazat\n" +
            "• Můžeš zaškrtnout 'Force' pro `--force`\n\n" +
            "Hlavní worktree nelze smazat (tlačítko skryto)."),

        // EVIDENCE MANAGER
        ["nav.evidence"] = new HelpText(
            "Evidence — verification soubory přiřazené k fázím.",
            "Přepne do Evidence view: spravuje verification evidence soubory (screenshots, logy, výstupy).\n\n" +
            "Evidence se ukládá do `.planning/evidence/{phase}/` — to je oficiální GSD spec lokace.\n\n" +
            "Features:\n" +
            "• Filtrování podle fáze (dropdown)\n" +
            "• Přidat evidence (file dialog → zkopíruje se)\n" +
            "• Seznam s ikonou (🖼️ obrázek, 📄 log, 📋 json, atd.)\n" +
            "• Otevřít v defaultní aplikaci (dvojklik nebo tlačítko)\n" +
            "• Smazat (s potvrzením)\n" +
            "• Refresh\n\n" +
            "Vyžaduje:\n" +
            "• Otevřený projekt s .planning/"),

        ["evidence.phase"] = new HelpText(
            "Fáze — filtr evidence podle fáze.",
            "Vyber fázi pro filtrování evidence seznamu.\n\n" +
            "• 'Všechny fáze' — zobrazí evidence ze všech fází\n" +
            "• 'Phase N' — zobrazí jen evidence pro danou fázi\n\n" +
            "Evidence se ukládá do `.planning/evidence/phase-{N}/`."),

        ["evidence.refresh"] = new HelpText(
            "Refresh — načte znovu seznam evidence.",
            "Přečte `.planning/evidence/` adresář a zobrazí všechny soubory.\n\n" +
            "Použij po:\n" +
            "• Přidání/smazání evidence mimo appku\n" +
            "• Změnách v souborovém systému"),

        ["evidence.add"] = new HelpText(
            "Přidat evidence — zkopíruje soubor do .planning/evidence/{phase}/.",
            "Otevře file dialog pro výběr souboru (screenshot, log, výstup, PDF, ...).\n\n" +
            "Vybraný soubor se zkopíruje do `.planning/evidence/phase-{N}/`.\n\n" +
            "• Pokud soubor se stejným názvem už existuje, přidá se číslo: `file.png` → `file (1).png`\n" +
            "• Původní soubor zůstává na svém místě (kopíruje se, nepřesouvá)\n" +
            "• Fáze se určuje podle vybrané fáze v dropdownu (nebo aktuální fáze)\n\n" +
            "Po přidání se seznam automaticky refreshne."),

        ["evidence.open"] = new HelpText(
            "Otevřít — otevře evidence soubor v defaultní aplikaci.",
            "Otevře vybraný evidence soubor v defaultní aplikaci pro daný typ:\n\n" +
            "• 🖼️ obrázek → Photos/prohlížeč obrázků\n" +
            "• 📄 log/txt → Notepad\n" +
            "• 📋 json → Notepad/VS Code\n" +
            "• 📝 md → Notepad/VS Code\n" +
            "• 📕 pdf → PDF reader\n" +
            "• 🎬 video → video player\n" +
            "• 🗜️ archive → File Explorer\n\n" +
            "Používá `Process.Start(UseShellExecute=true)` takže respektuje systémové asociace."),

        ["evidence.remove"] = new HelpText(
            "Smazat — odstraní evidence soubor.",
            "Smaže vybraný evidence soubor z `.planning/evidence/`.\n\n" +
            "Před smazáním se zeptá na potvrzení.\n\n" +
            "Pozor: toto maže jen evidence kopii, ne originál (který zůstává na svém místě)."),

        // DASHBOARD
        ["dash.project"] = new HelpText(
            "Aktuální projekt — info o otevřeném projektu.",
            "Zobrazí název, cestu a zda má .planning/ složku.\n\n" +
            "Rychlé akce:\n" +
            "• 📂 Otevřít v Prohlížeči — zobrazí PROJECT/REQUIREMENTS/ROADMAP/STATE\n" +
            "• ✨ Nový projekt — otevře Wizard pro vytvoření nového GSD projektu"),

        ["dash.status"] = new HelpText(
            "Status — aktuální stav appky.",
            "Zobrazí:\n" +
            "• Aktuální fáze (Guided nebo Ship)\n" +
            "• Vybraný dokument\n" +
            "• Status agenta (running/stopped)\n\n" +
            "Klávesy:\n" +
            "• F1 — About dialog\n" +
            "• Ctrl+K — Command palette (rychlá navigace)"),

        ["dash.actions"] = new HelpText(
            "Rychlé akce — nejčastější operace.",
            "4 hlavní akce:\n\n" +
            "• 🎯 Pokračovat v Guided — otevře Guided Mode pro aktuální fázi\n" +
            "• 🚀 Shipovat fázi — vytvoří PR pro aktuální fázi\n" +
            "• 🤖 Spustit agenta — otevře Agent Control\n" +
            "• 🌿 Worktrees — správa git worktrees\n\n" +
            "Všechny jsou dostupné i ze sidebar nebo klávesových zkratek."),

        ["dash.workflow"] = new HelpText(
            "Jak začít — workflow guide.",
            "Doporučený postup pro nový projekt:\n\n" +
            "1. **Nový projekt** (nebo Prohlížeč pro existující)\n" +
            "   → Otevře projekt s .planning/ složkou\n\n" +
            "2. **Plány** — projdi ROADMAP.md, zaškrtni co je hotové\n" +
            "   → Checkboxy se persistují do souboru\n\n" +
            "3. **Guided** — 5 kroků (Discuss → Plan → Execute → Verify → Ship)\n" +
            "   → Hlavní workflow pro každou fázi\n\n" +
            "4. **Agent** — spusť CLI agenta (gsd-pi / Claude Code)\n" +
            "   → Live output, stdin pro interakci\n\n" +
            "5. **Ship** — vytvoř PR s rich body z planning artifacts\n" +
            "   → git branch + commit + push + gh pr create\n\n" +
            "6. **Evidence** — přidej screenshots/logy jako verification\n" +
            "   → Uloží se do .planning/evidence/{phase}/"),

        // DASHBOARD PHASE TIMELINE
        ["dash.phases"] = new HelpText(
            "Posuvník fází — vizualizace ROADMAP.md.",
            "Zobrazí všechny fáze z ROADMAP.md jako horizontální segmenty.\n\n" +
            "Barvy:\n" +
            "• ⬜ Šedá (#6c7086) — Pending (žádné plány odškrtnuty)\n" +
            "• 🟨 Žlutá (#f9e2af) — In Progress (některé plány odškrtnuty)\n" +
            "• 🟩 Zelená (#a6e3a1) — Done (všechny plány odškrtnuty)\n\n" +
            "Ikony:\n" +
            "• ○ — Pending\n" +
            "• ● — In Progress\n" +
            "• ✓ — Done\n\n" +
            "Klik na fázi → otevře Plans view filtrované na danou fázi.\n\n" +
            "Pod posuvníkem:\n" +
            "• Progress text (např. \"3/12 dokončeno · 1 in-progress\")\n" +
            "• Progress bar (zelený, 0–100%)\n\n" +
            "Fáze se načítají z CurrentProject.Phases (parsuje se ROADMAP.md při otevření projektu)."),

        // POST-PHASE RITUAL
        ["nav.post_phase_ritual"] = new HelpText(
            "Post-Phase Ritual — povinný rituál po dokončení fáze.",
            "Spustí 4-krokový rituál po dokončení fáze:\n\n" +
            "1. ✅ Verify SUMMARY + STATE — ověří PHASE-XX-SUMMARY.md\n" +
            "2. ✅ Git commit + push — commitne phase artefakty a pushne\n" +
            "3. ✅ /gsd-extract-learnings — vytvoří LEARNINGS.md\n" +
            "4. ✅ /gsd-mempalace-capture — uloží artefakt do MemPalace\n\n" +
            "Kroky 3 a 4 spouští vybraný AI agent (claude, devin, cursor, ...).\n\n" +
            "Výjimky:\n" +
            "• offline_branch (no remote) → skip push\n" +
            "• mempalace_unavailable → skip krok 4\n" +
            "• user_disallows → skip kroky 3 a 4 (checkboxy v UI)\n\n" +
            "Po dokončení se zapíše timeline entry do STATE.md.\n\n" +
            "Trigger: po vytvoření PR v Ship view se rituál nabídne automaticky.\n" +
            "Klávesová zkratka: Ctrl+Shift+R"),

        ["ritual.steps"] = new HelpText(
            "Kroky rituálu — 4 povinné kroky v závazném pořadí.",
            "Pořadí je striktní (order_strict: true):\n\n" +
            "1. **Verify SUMMARY + STATE** — ověří že PHASE-XX-SUMMARY.md existuje a STATE.md je aktuální. Required, nelze přeskočit.\n\n" +
            "2. **Git commit + push** — `git add -A && git commit && git push`. Výjimka: offline_branch (no remote) → commit bez push.\n\n" +
            "3. **/gsd-extract-learnings <phase>** — spustí GSD skill přes AI agenta. Výjimka: user_disallows (checkbox v UI).\n\n" +
            "4. **/gsd-mempalace-capture SUMMARY.md** — spustí GSD skill přes AI agenta. Výjimky: mempalace_unavailable, user_disallows.\n\n" +
            "Selhání required kroku → BLOCKED (fáze se nepovažuje za complete)."),

        ["ritual.agent"] = new HelpText(
            "AI agent — kdo spustí kroky 3 a 4.",
            "Vyber agenta ze seznamu (18+ agentů):\n" +
            "• Claude Code — `claude \"/gsd-extract-learnings <phase>\"`\n" +
            "• Devin CLI — `devin -- \"/gsd-extract-learnings <phase>\"`\n" +
            "• Cursor — `cursor-agent --prompt \"/gsd-extract-learnings <phase>\"`\n" +
            "• Codex — `codex -p \"/gsd-extract-learnings <phase>\"`\n" +
            "• a další (Antigravity, Augment, Cline, CodeBuddy, Copilot, Hermes, Kimi, Kilo, OpenCode, pi, Qwen, Trae, Windsurf, ZCode)\n\n" +
            "✓ = agent nalezen na PATH\n" +
            "✗ = agent nenalezen (spuštění může selhat)\n\n" +
            "Default = první dostupný agent (preferuje Claude Code)."),

        ["ritual.exceptions"] = new HelpText(
            "Výjimky z rituálu — kdy se kroky přeskočí.",
            "Výjimky (zapsané v config.json):\n\n" +
            "1. **offline_branch** — repo nemá git remote nebo push selže. Commit se udělá, push se přeskočí. Status kroku 2: ⏭️ (skipped).\n\n" +
            "2. **mempalace_unavailable** — `config.mempalace.enabled != true` v config.json. Krok 4 se přeskočí. Status: ⏭️.\n\n" +
            "3. **user_disallows** — uživatel zaškrtne checkbox \"Přeskočit learnings\" nebo \"Přeskočit mempalace\" v UI. Příslušný krok se přeskočí. Status: ⏭️.\n\n" +
            "Výjimky NEblokují phase completion — fáze se označí jako complete i s přeskočenými kroky.\n\n" +
            "Pouze selhání required kroku (❌) bez výjimky blokuje completion."),

        // RESUME WORK (continue existing project)
        ["resume.button"] = new HelpText(
            "Pokračovat v projektu — navázat v přerušené práci.",
            "Otevře dialog pro navázání práce v existujícím GSD projektu.\n\n" +
            "Jak to funguje:\n" +
            "1. Appka detekuje kontext v .planning/ (STATE.md, continue-here.md)\n" +
            "2. Zobrazí aktuální fázi, krok, last action, progress\n" +
            "3. Vybereš AI agenta (claude, devin, cursor, codex, ... — 18+ agentů)\n" +
            "4. Default = poslední agent kterým jsi projekt otevíral (z recent.json)\n" +
            "5. Klikneš '🚀 Pokračovat' → otevře se nové terminálové okno s agentem\n\n" +
            "Prompt pro agenta (hybrid):\n" +
            "• Pokud existuje čerstvý continue-here.md (do 7 dnů) → '/gsd-resume-work'\n" +
            "  (GSD Core si načte continue-here.md + STATE.md sám)\n" +
            "• Jinak → fallback prompt sestavený z STATE.md + ROADMAP.md + PROJECT.md\n" +
            "  (funguje i pro agenty bez GSD skills)\n\n" +
            "Kde najdeš tlačítko:\n" +
            "• Dashboard — velké zelené tlačítko nahoře (když máš otevřený projekt)\n" +
            "• Browser view — vedle 'Otevřít v Exploreru'\n" +
            "• Wizard — Krok 3 (když Cílová složka už obsahuje .planning/)\n" +
            "• Sidebar — '▶ Pokračovat v projektu' (samostatná obrazovka)"),

        ["resume.view"] = new HelpText(
            "Pokračovat v projektu — samostatná obrazovka.",
            "Obrazovka pro navázání práce v existujícím GSD projektu. Podobná Wizardu, ale místo /gsd-new-project spouští /gsd-resume-work.\n\n" +
            "Postup:\n" +
            "1. Vyber složku projektu (musí obsahovat .planning/)\n" +
            "2. Appka detekuje a zobrazí kontext: název, fáze, krok, last action, progress, continue-here.md\n" +
            "3. Vyber Model profile (Balanced/Quality/Budget) — pro GSD Core sub-agenty\n" +
            "4. Vyber Runtime (AI agent) — 18+ agentů s ✓/✗ indikací dostupnosti\n" +
            "5. Vyber Model (CLI flag) — sonnet/opus/haiku pro claude, gpt-5 pro codex, atd.\n" +
            "6. Klikni '🚀 Launch {agent} s /gsd-resume-work'\n\n" +
            "Krok 1 (instalace GSD) je volitelný — přeskoč pokud už máš GSD nainstalované.\n\n" +
            "Appka si pamatuje agenta kterým jsi projekt naposled otevíral (v recent.json) a příště ho nabídne jako default."),

        ["resume.targetPath"] = new HelpText(
            "Složka projektu — musí obsahovat .planning/.",
            "Vyber složku existujícího GSD projektu. Appka ověří že složka obsahuje .planning/ podadresář.\n\n" +
            "• Pokud složka .planning/ neobsahuje → zobrazí se červené upozornění\n" +
            "• Pokud ano → načte a zobrazí kontext (název, fáze, krok, last action, progress, continue-here.md)\n\n" +
            "Můžeš zadat cestu ručně nebo kliknout 'Procházet...'"),

        ["resume.agent"] = new HelpText(
            "Runtime (AI agent) — ktera CLI se spustí.",
            "Vyber AI agenta, který pokračuje v práci. 18+ agentů podle gsd-core runtimes.\n\n" +
            "✓ = agent nalezen na PATH (spuštění projde)\n" +
            "✗ = agent nenalezen (spuštění může selhat — nainstaluj ho nebo zvol jiný)\n\n" +
            "Default = poslední agent kterým jsi projekt otevíral (pamatuje si appka v recent.json).\n\n" +
            "Každý agent má vlastní prompt syntax:\n" +
            "• Claude Code — claude \"/gsd-resume-work\"\n" +
            "• Devin CLI — devin -- \"/gsd-resume-work\"\n" +
            "• Cursor — cursor-agent --prompt \"/gsd-resume-work\"\n" +
            "• Codex — codex -p \"/gsd-resume-work\"\n" +
            "• a další..."),

        ["resume.model"] = new HelpText(
            "Model (CLI flag) — jaký model agent použije.",
            "Vyber model pro agenta. Každý agent podporuje jiné modely:\n\n" +
            "• Claude Code: default / sonnet / opus / haiku / sonnet-4 / opus-4 / haiku-4\n" +
            "• Codex: default / gpt-5 / gpt-5-mini / o3\n" +
            "• Cursor: default / gpt-5 / gpt-5-mini / claude-sonnet-4 / gemini-2.5-pro\n" +
            "• Cline: default / sonnet / opus / haiku / gpt-5 / gpt-5-mini / gemini-2.5-pro\n" +
            "• Devin CLI, gsd-pi: nemají --model flag (použijí svůj default)\n\n" +
            "'default' = bez --model flagu, agent použije svůj default.\n\n" +
            "Appka předá flag agentovi:\n" +
            "• claude --model opus \"/gsd-resume-work\"\n" +
            "• codex -m gpt-5 -p \"/gsd-resume-work\"\n" +
            "• atd.\n\n" +
            "Pozn: Model profile (Balanced/Quality/Budget) je jiná věc — ten řídí GSD Core sub-agenty (Planner=Opus, Researchers=Sonnet) a zapisuje se do config.json. Model (CLI flag) řídí hlavní agenta kterého spouštíš."),

        ["resume.launch"] = new HelpText(
            "Launch — spustí agenta s /gsd-resume-work.",
            "Klikni pro spuštění vybraného agenta v novém terminálovém okně.\n\n" +
            "Co se stane:\n" +
            "1. Appka sestaví prompt (hybrid: /gsd-resume-work nebo fallback ze STATE.md)\n" +
            "2. Přidá --model flag pokud jsi vybral konkrétní model\n" +
            "3. Otevře Windows Terminal (nebo cmd) ve vybrané složce\n" +
            "4. Spustí agenta s promptem\n\n" +
            "Příklad:\n" +
            "  wt -d \"C:\\projekt\" claude --model opus \"/gsd-resume-work\"\n\n" +
            "Po spuštění:\n" +
            "• Appka si zapamatuje agenta + model do recent.json\n" +
            "• Příště tě nabídne jako default\n" +
            "• Můžeš dál pracovat v appce (agent běží v samostatném okně)"),

        ["nav.resume"] = new HelpText(
            "Pokračovat v projektu — samostatná obrazovka.",
            "Otevře obrazovku 'Pokračovat v GSD projektu' — pro navázání práce v existujícím projektu.\n\n" +
            "Podobné Wizardu, ale:\n" +
            "• Vybereš existující složku s .planning/ (místo vytváření nové)\n" +
            "• Spustí /gsd-resume-work místo /gsd-new-project\n" +
            "• Zobrazí detekovaný kontext (fáze, krok, last action, progress)\n\n" +
            "Vizualně stejný styl jako Wizard — krok 1 (instalace, volitelný), krok 2 (launch)."),

        ["resume.dialog.agent"] = new HelpText(
            "AI agent — se kterým agentem navázat.",
            "Vyber AI agenta, který pokračuje v práci:\n\n" +
            "• Claude Code — `claude \"/gsd-resume-work\"`\n" +
            "• Devin CLI — `devin -- \"/gsd-resume-work\"` (Devin interpretuje /xxx jako flag, proto --)\n" +
            "• Cursor — `cursor-agent --prompt \"/gsd-resume-work\"`\n" +
            "• Codex — `codex -p \"/gsd-resume-work\"`\n" +
            "• a další (Antigravity, Augment, Cline, CodeBuddy, Copilot, Hermes, Kimi, Kilo, OpenCode, pi, Qwen, Trae, Windsurf, ZCode)\n\n" +
            "✓ = agent nalezen na PATH (spuštění projde)\n" +
            "✗ = agent nenalezen (spuštění může selhat — nainstaluj ho nebo zvol jiný)\n\n" +
            "Default = poslední agent kterým jsi projekt otevíral (pamatuje si appka v recent.json)."),

        ["resume.context.detected"] = new HelpText(
            "Detekovaný kontext — co appka našla v .planning/.",
            "Appka načetla následující z .planning/:\n\n" +
            "• Aktuální fáze — z STATE.md (## Current Phase)\n" +
            "• Aktuální krok — z STATE.md (odvozeno z last action: Discuss/Plan/Execute/Verify/Ship)\n" +
            "• Poslední akce — z STATE.md (## Last Action)\n" +
            "• Progress — % (20/40/60/80/100 podle kroku)\n" +
            "• continue-here.md:\n" +
            "  ✓ nalezen (čerstvý = do 7 dnů) → použije se /gsd-resume-work\n" +
            "  ✓ nalezen (starší) → použije se fallback prompt (continue-here.md se taky přiloží)\n" +
            "  ✗ nenalezen → použije se fallback prompt ze STATE.md + ROADMAP.md\n\n" +
            "⚠ Práce byla přerušena — current_step není Done/Ship, progress < 100%."),

        ["pause.auto"] = new HelpText(
            "Automatický pause — uložení kontextu před zastavením.",
            "Při zastavení embedded agenta nebo Runnera (nebo při zavření appky) appka automaticky:\n\n" +
            "1. Pošle `/gsd-pause-work` do stdin běžícího procesu\n" +
            "2. Počká max 5 sekund na dokončení\n" +
            "3. Pak teprve zabije proces\n\n" +
            "GSD Core při /gsd-pause-work vytvoří `.planning/continue-here.md` se strukturovaným summary aktuální session:\n" +
            "• Goal — co jsme dělali\n" +
            "• Context — co už je hotové\n" +
            "• References — odkazy na relevantní soubory\n" +
            "• Next Steps — co zbývá\n\n" +
            "Při dalším Resume se continue-here.md načte a agent pokračuje přesně tam, kde skončil.\n\n" +
            "Pozn:\n" +
            "• Pause se aplikuje jen když máš otevřený GSD projekt (jinak /gsd-pause-work nemá kam uložit)\n" +
            "• Pro Runner v Autonomous módu se pause nepoužije (agent je neinteraktivní, slash-command by nepřijal)\n" +
            "• Pro externí terminálové okno (Wizard launch) pause nefunguje — musíš napsat /gsd-pause-work ručně před zavřením okna"),
    };

    /// <summary>
    /// Returns the stored entry when the key matches exactly. Otherwise it creates a new HelpText
    /// with a placeholder summary and a detail line that quotes the key, so a missing or misspelled
    /// key shows up on screen instead of giving null. For example, Get("runner.start") returns its
    /// entry, but Get("runner.Start") misses because the comparison is case-sensitive. That call
    /// yields the fallback text containing 'runner.Start'. A null key makes TryGetValue throw
    /// ArgumentNullException instead of falling back.
    /// </summary>
    public static HelpService.HelpText Get(string key)
        => _texts.TryGetValue(key, out var text) ? text : new HelpText("(bez popisu)", $"Klíč '{key}' nemá definovaný help text.");

    /// <summary>
    /// Exposes the dictionary's live Keys view, not a copy, and no filtering is applied. Dictionary
    /// does not promise any enumeration order, so callers that need a stable order should sort the
    /// keys themselves.
    /// </summary>
    public static IEnumerable<string> AllKeys => _texts.Keys;

    /// <summary>
    /// A positional record, so Short and Detail are init-only properties set through the
    /// constructor. Equality compares the two strings by value, so two fallback results for the
    /// same missing key are equal even though Get builds a new instance each time. Short is a
    /// single line, while Detail can span several lines separated by "\n".
    /// </summary>
    public record HelpText(string Short, string Detail);
}
