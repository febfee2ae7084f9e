/*
 * Drives the project tabs that sit beside the agent terminal. It lists phases for shipping, builds
 * and submits a pull request with streamed output, and prepares the Post-Phase Ritual for a phase.
 * It also converts a folder to GSD, initialises git, and refreshes the docs, tests, CI, MCP and
 * API console views. Finally it wires the GSD ecosystem commands for skills, product detection,
 * installs and tool runs. Phases travel as "Phase {label}: {name}" strings that ParseSelectedPhase
 * decodes back. ConversionRunning keeps conversion and git init from overlapping. Every tool
 * launch ends in StartGsdTerminal, which hands a custom command to the agent view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using Lorrino.Dialogs;
using Lorrino.Models;
using Lorrino.Services;
using Lorrino.Services.Platform;

namespace Lorrino.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilds the ship tab from scratch, so a project without planning leaves every ship field
    /// empty and no phase selected. Each option follows the format that ParseSelectedPhase's regex
    /// expects: label "2.1" and name "Auth" become "Phase 2.1: Auth".
    /// </summary>
    void RefreshShip()
    {
        ShipPhaseOptions.Clear();
        ShipPrUrl = "";
        ShipOutput = "";
        ShipPrBody = "";
        if (CurrentProject?.HasPlanning != true) return;

        foreach (var phase in CurrentProject.Phases)
            ShipPhaseOptions.Add("Phase " + phase.NumberLabel + ": " + phase.Name);

        if (ShipPhaseOptions.Count > 0)
            ShipSelectedPhase = ShipPhaseOptions[0];
    }

    /// <summary>
    /// Picks the ritual's phase in this order: the parsed ship selection, then the last Done phase,
    /// then the first phase. A number of 0 means "nothing found yet", so a label such as "0.5",
    /// whose integer part is 0, also falls through to the later choices.
    /// </summary>
    void RefreshPostPhaseRitual()
    {
        if (CurrentProject?.HasPlanning != true)
        {
            // Without planning the ritual is reset with an empty root and phase 0, and the agent
            // list is not rebuilt.
            PostPhaseRitualVm.PrepareForPhase("", 0, "", "");
            return;
        }

        int number = 0;
        string label = "";
        string name = "";

        if (!string.IsNullOrEmpty(ShipSelectedPhase))
            (number, label, name) = ParseSelectedPhase();

        if (number == 0)
        {
            // LastOrDefault follows list order, so the Done phase nearest the end of Phases wins
            // even if earlier ones are also Done.
            var lastDone = CurrentProject.Phases.LastOrDefault(p => p.Status == PhaseStatus.Done);
            if (lastDone != null)
            {
                number = lastDone.Number;
                label = lastDone.NumberLabel;
                name = lastDone.Name;
            }
        }

        if (number == 0 && CurrentProject.Phases.Count > 0)
        {
            var first = CurrentProject.Phases[0];
            number = first.Number;
            label = first.NumberLabel;
            name = first.Name;
        }

        PostPhaseRitualVm.PrepareForPhase(CurrentProject.RootPath, number, label, name);

        // Every known agent is listed with its availability flag. The preferred one is the first
        // available agent in ClaudeLauncherService.Agents order, and it stays null when none is
        // available.
        var agents = new List<AgentOption>();
        AgentOption? preferred = null;
        foreach (var agent in ClaudeLauncherService.Agents)
        {
            bool available = _claudeLauncher.IsAgentAvailable(agent.Key);
            var option = new AgentOption(agent.Key, agent.DisplayName, agent.Executable,
                agent.Style.ToString(), null, available);
            agents.Add(option);
            if (preferred == null && available)
                preferred = option;
        }
        PostPhaseRitualVm.SetAgents(agents, preferred);
    }

    /// <summary>
    /// Copies the whole option text into the PR title, so "Phase 3: Payments" becomes the title. An
    /// empty selection leaves the current title untouched.
    /// </summary>
    void UpdateShipDefaults()
    {
        if (string.IsNullOrEmpty(ShipSelectedPhase)) return;
        ShipPrTitle = ShipSelectedPhase;
    }

    (int Number, string Label, string Name) ParseSelectedPhase()
    {
        // Reverses the RefreshShip format. The label is digits and dots, and the number is the
        // integer before the first dot, so "Phase 2.1: Auth" gives (2, "2.1", "Auth"). A label
        // like "." fails TryParse and yields 0. Text that does not match returns 0 with the whole
        // string as the name, and every caller treats 0 as "no phase".
        if (string.IsNullOrEmpty(ShipSelectedPhase))
            return (0, "", "");

        var match = Regex.Match(ShipSelectedPhase, @"^Phase\s+([\d.]+):\s*(.+)$");
        if (match.Success)
        {
            string label = match.Groups[1].Value;
            int.TryParse(label.Split('.')[0], out int number);
            return (number, label, match.Groups[2].Value.Trim());
        }
        return (0, "", ShipSelectedPhase);
    }

    /// <summary>
    /// The body needs a real phase number, so an unparsed selection leaves ShipPrBody as it was.
    /// Section settings come from .planning/config.json and are passed with the planning folder and
    /// the base branch.
    /// </summary>
    void GenerateShipBody()
    {
        if (CurrentProject?.HasPlanning != true) return;

        var (number, label, name) = ParseSelectedPhase();
        if (number == 0) return;

        string planningDir = Path.Combine(CurrentProject.RootPath, ".planning");
        string configPath = Path.Combine(planningDir, "config.json");
        var sections = _shipService.LoadPrBodySections(configPath);
        ShipPrBody = _shipService.BuildPrBody(planningDir, number, label, name, ShipBaseBranch, sections);
    }

    /// <summary>
    /// Ships the selected phase as a pull request. The two-factor check runs before any output is
    /// cleared, so a declined check keeps the previous run's log on screen.
    /// </summary>
    async Task ExecuteShipAsync()
    {
        if (CurrentProject?.HasPlanning != true || string.IsNullOrEmpty(ShipSelectedPhase)) return;

        var (num, lbl, name) = ParseSelectedPhase();
        if (num == 0) return;

        if (!await RequireTwoFactorAsync("ship")) return;

        ShipOutput = "";
        ShipPrUrl = "";
        ShipOutput += $"[ship] Start: Phase {lbl}: {name}\n";

        // A body is generated only when empty, so text the user edited by hand is submitted as is.
        if (string.IsNullOrEmpty(ShipPrBody))
            GenerateShipBody();

        // The handler is attached only for this call and removed in finally, including after the
        // early return on success, so repeated ships never add duplicate output lines.
        _shipService.OutputReceived += OnShipOutput;
        try
        {
            var result = await _shipService.ShipAsync(CurrentProject.RootPath, num, lbl, name,
                ShipBaseBranch, ShipPrTitle, ShipPrBody, ShipDraft, CancellationToken.None);
            if (result.Success)
            {
                ShipPrUrl = result.PrUrl ?? "";
                ShipOutput += "\n[ship] âś“ PR vytvoĹ™eno: " + result.PrUrl + "\n";
                ShipOutput += "\n[ship] â†’ NynĂ\u00AD spustit Post-Phase Ritual (kroky 3 a 4: learnings + mempalace).\n";
                // After a successful ship the ritual is re-prepared, so it points at the phase
                // just shipped.
                RefreshPostPhaseRitual();
                return;
            }
            ShipOutput += "\n[ship] âś— Chyba: " + result.Error + "\n";
        }
        finally
        {
            _shipService.OutputReceived -= OnShipOutput;
        }
    }

    /// <summary>
    /// Dispatcher.UIThread.Invoke runs the append on the UI thread and waits for it, so lines
    /// raised from any thread reach ShipOutput one at a time and in order.
    /// </summary>
    void OnShipOutput(string line)
    {
        Dispatcher.UIThread.Invoke(() => { ShipOutput = ShipOutput + line + "\n"; });
    }

    /// <summary>
    /// Converts the open folder to a GSD project. It confirms an overwrite of an existing .planning
    /// folder, collects the files to back up, checks the agent, asks for final confirmation, backs
    /// up, then launches the agent with /gsd-new-project. Each refusal or failure returns before
    /// ConversionRunning is set, except failures inside the try, which are reported there.
    /// </summary>
    async Task ConvertToGsdAsync()
    {
        string? path = CurrentProject?.RootPath;
        if (string.IsNullOrEmpty(path)) return;
        // The same flag guards InitGitAsync, so only one of the two can run at a time.
        if (ConversionRunning) return;

        if (Directory.Exists(Path.Combine(path, ".planning")))
        {
            var overwrite = await MessageBoxHelper.ShowAsync(
                "SloĹľka .planning/ uĹľ existuje v tomto projektu.\n\n" + path + "\n\nOpravdu chceĹˇ spustit konverzi znovu? Agent mĹŻĹľe pĹ™epsat existujĂ\u00ADcĂ\u00AD GSD artefakty.",
                ".planning/ jiĹľ existuje",
                MessageBoxHelper.MessageBoxButton.YesNo,
                MessageBoxHelper.MessageBoxImage.Warning);
            if (overwrite != MessageBoxHelper.MessageBoxResult.Yes) return;
        }

        // The backup list is filled before the agent checks, so the view shows the files even when
        // the run stops at an agent error.
        FilesToBackup.Clear();
        foreach (var file in _conversionService.DetectExistingFiles(path))
            FilesToBackup.Add(file);
        Raise("HasFilesToBackup");

        string agentKey = ConvertAgentKey;
        var agentInfo = ClaudeLauncherService.FindAgent(agentKey);
        if (agentInfo is null)
        {
            ConversionStatus = "âś— NeznĂˇmĂ˝ agent: " + agentKey;
            return;
        }

        // A known agent missing from PATH can send the user to the Setup view, and the status line
        // is set either way.
        if (!_claudeLauncher.IsAgentAvailable(agentKey))
        {
            var openSetup = await MessageBoxHelper.ShowAsync(
                agentInfo.DisplayName + " nenĂ\u00AD dostupnĂ˝ na PATH.\n\nChceĹˇ otevĹ™Ă\u00ADt Setup view pro kontrolu instalace?\n\n(PĹ™Ă\u00ADpadnÄ› mĹŻĹľeĹˇ agenta nainstalovat ruÄŤnÄ› a zkusit znovu.)",
                "Agent nedostupnĂ˝: " + agentInfo.DisplayName,
                MessageBoxHelper.MessageBoxButton.YesNo,
                MessageBoxHelper.MessageBoxImage.Warning);
            if (openSetup == MessageBoxHelper.MessageBoxResult.Yes)
                CurrentView = ViewKind.Setup;
            ConversionStatus = "âś— " + agentInfo.DisplayName + " nenĂ\u00AD na PATH â€” otevĹ™i Setup.";
            return;
        }

        string backupList = FilesToBackup.Count > 0
            ? "\n\nNalezeny soubory k zĂˇloze (*.bak):\n" + string.Join("\n", FilesToBackup.Select(f => "  â€˘ " + f))
            : "";
        string runtimeName = agentInfo.DisplayName;

        var confirm = await MessageBoxHelper.ShowAsync(
            $"PĹ™evĂ©st tento projekt na GSD?\n\nSloĹľka: {path}\nAgent: {runtimeName}{backupList}\n\nOtevĹ™e se novĂ© okno s agentem a spustĂ\u00AD /gsd-new-project. Po dokonÄŤenĂ\u00AD klikni 'đź”„ Refresh'.",
            "PĹ™evĂ©st na GSD projekt",
            MessageBoxHelper.MessageBoxButton.YesNo,
            MessageBoxHelper.MessageBoxImage.Question);
        if (confirm != MessageBoxHelper.MessageBoxResult.Yes) return;

        ConversionOutput = "";
        ConversionStatus = "ZĂˇlohuji existujĂ\u00ADcĂ\u00AD soubory...";
        ConversionRunning = true;
        try
        {
            // The backup is file work, so it runs on the thread pool while the UI stays
            // responsive. An exception there skips the launch and lands in the outer catch.
            await Task.Run(() => _conversionService.BackupExistingFiles(path));

            ConversionStatus = "SpouĹˇtĂ\u00ADm " + runtimeName + " s /gsd-new-project...";
            ConversionOutput += "[convert] SpouĹˇtĂ\u00ADm " + runtimeName + " v: " + path + Environment.NewLine;
            ConversionOutput += "[convert] Prompt: /gsd-new-project" + Environment.NewLine;

            string? model = WizardSelectedModel;
            // The wizard's "default" entry, in any letter case, is passed as null rather than as a
            // model name.
            if (string.Equals(model, "default", StringComparison.OrdinalIgnoreCase))
                model = null;

            // This inner catch separates a failed agent launch from a failed backup, so each gets
            // its own status text.
            try
            {
                // If the launch reports false, the method returns without a success status, and
                // finally still clears ConversionRunning.
                if (!StartAgentAt(path, agentKey, model, "/gsd-new-project")) return;

                ConversionStatus = "âś“ " + runtimeName + " spuĹˇtÄ›n ve vestavÄ›nĂ©m terminĂˇlu. Po dokonÄŤenĂ\u00AD konverze klikni 'đź”„ Refresh'.";
                ConversionOutput += "[convert] âś“ " + runtimeName + " spuĹˇtÄ›n. Sleduj Agent view a poÄŤkej na dokonÄŤenĂ\u00AD." + Environment.NewLine;
                StatusMessage = runtimeName + " spuĹˇtÄ›n v: " + path + " (prompt: /gsd-new-project)";
            }
            catch (Exception ex)
            {
                ConversionStatus = "âś— NepodaĹ™ilo se spustit " + runtimeName + " â€” zkontroluj PATH.";
                ConversionOutput += "[error] " + ex.Message + Environment.NewLine;
            }
        }
        catch (Exception ex)
        {
            ConversionStatus = "âś— Chyba pĹ™i konverzi: " + ex.Message;
            ConversionOutput += "[error] " + ex.Message + Environment.NewLine;
        }
        finally
        {
            ConversionRunning = false;
        }
    }

    /// <summary>
    /// Initialises a git repository after checking that git exists and asking the user. It shares
    /// the ConversionRunning guard with conversion. An exception while probing git counts as git
    /// being unavailable.
    /// </summary>
    async Task InitGitAsync()
    {
        string? path = CurrentProject?.RootPath;
        if (string.IsNullOrEmpty(path)) return;
        if (ConversionRunning) return;

        ConversionStatus = "OvÄ›Ĺ™uji git...";
        bool gitAvailable;
        try
        {
            gitAvailable = await Task.Run(() => IsGitAvailable());
        }
        catch
        {
            gitAvailable = false;
        }

        if (!gitAvailable)
        {
            ConversionStatus = "âś— git nenĂ\u00AD na PATH. Nainstaluj Git for Windows (https://git-scm.com/download/win) a restartuj aplikaci.";
            ConversionOutput += "[git] git nedostupnĂ˝ na PATH." + Environment.NewLine;
            HasConversionOutput = true;
            // This dialog is shown through the synchronous Show call, and the method returns right
            // after it.
            MessageBoxHelper.Show(
                "git nenĂ\u00AD dostupnĂ˝ na PATH.\n\nNainstaluj Git for Windows:\nhttps://git-scm.com/download/win\n\nPo instalaci restartuj aplikaci.",
                "Git nedostupnĂ˝",
                MessageBoxHelper.MessageBoxButton.OK,
                MessageBoxHelper.MessageBoxImage.Warning);
            return;
        }

        var confirm = await MessageBoxHelper.ShowAsync(
            "Inicializovat git repozitĂˇĹ™ v tĂ©to sloĹľce?\n\n" + path + "\n\nSpustĂ\u00AD se:\n  â€˘ VytvoĹ™enĂ\u00AD .gitignore (node_modules/, bin/, obj/, .venv/)\n  git init\ngit add -A\ngit commit -m \"Initial commit (pre-GSD conversion)\"\n\nTo umoĹľnĂ\u00AD Ship a Worktrees funkcionalitu.",
            "Git init",
            MessageBoxHelper.MessageBoxButton.YesNo,
            MessageBoxHelper.MessageBoxImage.Question);
        if (confirm != MessageBoxHelper.MessageBoxResult.Yes) return;

        ConversionOutput = "";
        ConversionStatus = "Inicializuji git...";
        ConversionRunning = true;
        try
        {
            // The .gitignore is written before the service's git init runs, so it is already in
            // place for whatever the service stages.
            CreateGitignore(path);
            ConversionOutput += "[git] VytvoĹ™en .gitignore" + Environment.NewLine;
            bool ok = await _conversionService.InitGitAsync(path);
            ConversionStatus = ok
                ? "âś“ Git repozitĂˇĹ™ inicializovĂˇn. Ship a Worktrees jsou nynĂ\u00AD dostupnĂ©."
                : "âś— Git init selhal â€” zkontroluj output (je git v PATH?)";
        }
        catch (Exception ex)
        {
            ConversionStatus = "âś— Chyba: " + ex.Message;
            ConversionOutput += "[error] " + ex.Message + Environment.NewLine;
        }
        finally
        {
            ConversionRunning = false;
            // The project is reloaded in finally, so the views reflect the folder's git state
            // whether init succeeded, failed or threw.
            LoadProject(path);
        }
    }

    /// <summary>
    /// The empty strings become blank lines between the commented groups once the lines are joined
    /// in CreateGitignore.
    /// </summary>
    static readonly string[] GitignoreLines =
    {
        "# Build artifacts", "bin/", "obj/", "*.dll", "*.exe", "*.pdb", "",
        "# Node.js", "node_modules/", "npm-debug.log*", "yarn-debug.log*", "yarn-error.log*", "",
        "# Python", "__pycache__/", "*.py[cod]", ".venv/", "venv/", "*.egg-info/", "",
        "# IDE", ".vs/", ".vscode/", ".idea/", "*.user", "*.suo", "",
        "# OS", ".DS_Store", "Thumbs.db", "",
        "# Env", ".env", ".env.local", ".env.*.local", "",
        "# Logs", "*.log", "logs/",
    };

    /// <summary>
    /// An existing .gitignore is never overwritten. A new one uses CRLF line endings and ends with
    /// a trailing newline.
    /// </summary>
    static void CreateGitignore(string projectPath)
    {
        string gitignorePath = Path.Combine(projectPath, ".gitignore");
        if (File.Exists(gitignorePath)) return;
        File.WriteAllText(gitignorePath, string.Join("\r\n", GitignoreLines) + "\r\n");
    }

    /// <summary>
    /// Runs "git --version" with a timeout argument of 3000, and treats git as present only when
    /// the third item of the result is 0.
    /// </summary>
    static bool IsGitAvailable() =>
        ProcessLauncher.Run("git", "--version", null, 3000).Item3 == 0;

    /// <summary>
    /// Falls back to SelectedProjectPath when no project is loaded. The first document found is
    /// opened at once; with none found, a placeholder message and a dash title are shown instead.
    /// </summary>
    void RefreshDocs()
    {
        DocsEntries.Clear();
        string? root = CurrentProject?.RootPath ?? SelectedProjectPath;
        if (string.IsNullOrEmpty(root)) return;

        foreach (var entry in _docsService.LoadDocuments(root))
            DocsEntries.Add(entry);

        if (DocsEntries.Count > 0)
        {
            DocsContent = _docsService.LoadContent(DocsEntries[0].Path);
            DocsSelectedTitle = DocsEntries[0].Title;
            return;
        }
        DocsContent = "Ĺ˝ĂˇdnĂˇ dokumentace nenalezena.\n\nOtevĹ™i projekt s .planning/ sloĹľkou nebo AGENTS.md.";
        DocsSelectedTitle = "â€”";
    }

    /// <summary>
    /// Detects the test command for the root and shows either it or a placeholder. It then starts
    /// the CI refresh without awaiting it, so the tab appears before the CI runs arrive.
    /// </summary>
    void RefreshTestsView()
    {
        string? root = CurrentProject?.RootPath ?? SelectedProjectPath;
        if (string.IsNullOrEmpty(root)) return;

        TestsCommand = _testsService.DetectTestCommand(root);
        if (string.IsNullOrEmpty(TestsCommand))
        {
            TestsCommand = "(nedetekovĂˇn)";
            TestsOutput = "V tomto projektu nebyl detekovĂˇn ĹľĂˇdnĂ˝ testovacĂ\u00AD framework.\nHledal jsem: .csproj/.sln, package.json, Cargo.toml, go.mod, pyproject.toml";
        }
        else
        {
            TestsOutput = "DetekovĂˇno: " + TestsCommand + "\nKlikni 'Spustit testy' pro bÄ›h.";
        }
        _ = RefreshCiAsync();
    }

    /// <summary>
    /// Streamed lines are appended as they arrive through the callback. A non-empty final Output
    /// then replaces the streamed text entirely, and the pass and fail counts and duration come
    /// from the result.
    /// </summary>
    async Task RunTestsAsync()
    {
        string? root = CurrentProject?.RootPath ?? SelectedProjectPath;
        if (string.IsNullOrEmpty(root)) return;

        TestsRunning = true;
        TestsOutput = "SpouĹˇtĂ\u00ADm: " + TestsCommand + "...\n";
        var result = await _testsService.RunTestsAsync(root, line => { TestsOutput = TestsOutput + line + "\n"; });
        TestsPassed = result.Passed;
        TestsFailed = result.Failed;
        TestsDuration = result.Duration;
        if (!string.IsNullOrEmpty(result.Output))
            TestsOutput = result.Output;
        TestsRunning = false;
    }

    /// <summary>
    /// The list is cleared before the root check, so stale runs disappear even when no folder is
    /// known.
    /// </summary>
    async Task RefreshCiAsync()
    {
        CiRuns.Clear();
        string? root = CurrentProject?.RootPath ?? SelectedProjectPath;
        if (string.IsNullOrEmpty(root)) return;

        foreach (var run in await _testsService.GetCiRunsAsync(root))
            CiRuns.Add(run);
    }

    /// <summary>
    /// Unlike the other refreshers, there is no early return here: a null root is passed straight
    /// to LoadServers.
    /// </summary>
    void RefreshMcpServers()
    {
        McpServers.Clear();
        string? root = CurrentProject?.RootPath ?? SelectedProjectPath;
        foreach (var server in _mcpService.LoadServers(root))
            McpServers.Add(server);
    }

    /// <summary>
    /// A status code above 0 means a response arrived, so its body is shown even when Success is
    /// false. Otherwise the error text is shown. The content type is always sent as JSON.
    /// </summary>
    async Task SendApiRequestAsync()
    {
        if (string.IsNullOrWhiteSpace(ApiUrl)) return;

        ApiRunning = true;
        ApiStatus = "OdesĂ\u00ADlĂˇm...";
        var response = await _apiConsoleService.SendAsync(ApiMethod, ApiUrl, ApiBody, "application/json");
        if (response.Success || response.StatusCode > 0)
        {
            ApiStatus = $"{response.StatusCode} {response.StatusText} Â· {response.ElapsedMs} ms";
            ApiResponseText = response.Body;
        }
        else
        {
            ApiStatus = $"Chyba Â· {response.ElapsedMs} ms";
            ApiResponseText = response.Error;
        }
        ApiRunning = false;
    }

    /// <summary>
    /// Skills are reloaded only when Set reports a real change, so assigning the same agent again
    /// does no discovery.
    /// </summary>
    public string GsdSelectedAgent
    {
        get => _gsdSelectedAgent;
        set
        {
            if (Set(ref _gsdSelectedAgent, value, nameof(GsdSelectedAgent)))
                LoadGsdSkills();
        }
    }

    /// <summary>
    /// Maps the display name back to an agent key. First throws when no agent has that display
    /// name.
    /// </summary>
    string GsdAgentKey =>
        ClaudeLauncherService.Agents.First(a => a.DisplayName == GsdSelectedAgent).Key;

    public ICommand ConnectGsdBrowser { get; private set; }
    public ICommand ConfigureHermesGsd { get; private set; }
    public ICommand GoGsd { get; private set; }
    public ICommand RefreshGsdEcosystem { get; private set; }

    /// <summary>
    /// Each change re-filters the already discovered skills without running discovery again.
    /// </summary>
    public string GsdSkillSearch
    {
        get => _gsdSkillSearch;
        set
        {
            if (Set(ref _gsdSkillSearch, value, nameof(GsdSkillSearch)))
                FilterGsdSkills();
        }
    }

    public string GsdEcosystemStatus
    {
        get => _gsdEcosystemStatus;
        private set => Set(ref _gsdEcosystemStatus, value, nameof(GsdEcosystemStatus));
    }

    /// <summary>
    /// Assigns the four GSD commands and fills the product and action rows, so it must run before
    /// the view binds these properties. Browser and Hermes setup refuse a locked tab or a missing
    /// project. They report only the listed exception types, and any other exception propagates.
    /// </summary>
    void InitializeGsdEcosystem()
    {
        GoGsd = new RelayCommand(() =>
        {
            // The GSD tab adopts the agent view's preset only when that preset is one of the GSD
            // agent options.
            if (GsdAgentOptions.Contains(AgentSelectedPreset))
                GsdSelectedAgent = AgentSelectedPreset;
            CurrentView = ViewKind.Gsd;
            LoadGsdSkills();
        }, null);

        ConnectGsdBrowser = new RelayCommand(() =>
        {
            if (IsProjectLocked || CurrentProject == null)
            {
                GsdEcosystemStatus = "Otevři projekt v nečinné záložce.";
                return;
            }
            try
            {
                string configPath = GsdProjectIntegration.ConfigureBrowserMcp(CurrentProject.RootPath, GsdAgentKey);
                GsdEcosystemStatus = "MCP nastaveno v " + configPath + ". Nainstaluj Browser, spusť novou relaci agenta a potvrď důvěru projektu/MCP, pokud ji host vyžádá. Existující připojení zůstala zachována.";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
            {
                GsdEcosystemStatus = "MCP nebylo změněno: " + ex.Message;
            }
        }, null);

        // The can-execute check reads _gsdEcosystemBusy, which DetectGsdEcosystemAsync toggles and
        // announces.
        RefreshGsdEcosystem = new RelayCommand(async () => await DetectGsdEcosystemAsync(), () => !_gsdEcosystemBusy);

        ConfigureHermesGsd = new RelayCommand(() =>
        {
            if (IsProjectLocked || CurrentProject == null)
            {
                GsdEcosystemStatus = "Otevři projekt v nečinné záložce.";
                return;
            }
            try
            {
                var result = HermesGsdIntegration.ConfigureProject(CurrentProject.RootPath);
                GsdEcosystemStatus = result.Changed
                    ? "Hermes + GSD Core je připraven. V nové relaci potvrď `hermes skills trust`."
                    : "Hermes + GSD Core už byl pro tento projekt připraven.";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                GsdEcosystemStatus = "Hermes + GSD nebylo změněno: " + ex.Message;
            }
        }, null);

        // Each action row captures its own action for the callback, so every button runs the tool
        // it was built for.
        foreach (var product in GsdEcosystem.Products)
            GsdProducts.Add(new GsdProductRow(product, InstallGsdProduct));

        foreach (var action in GsdEcosystem.Actions)
            GsdToolActions.Add(new GsdActionRow(action.Label, action.Explanation, () => RunGsdTool(action)));
    }

    /// <summary>
    /// With no project the root is an empty string. The status count is the full discovered total,
    /// not the filtered count.
    /// </summary>
    void LoadGsdSkills()
    {
        _allGsdSkills = GsdEcosystem.DiscoverSkills(CurrentProject?.RootPath ?? "", GsdRuntimeForAgent(), null);
        FilterGsdSkills();
        GsdEcosystemStatus = $"Nalezeno {_allGsdSkills.Count} GSD skillů pro tento projekt a prostředí. Jazyk agenta: {SelectedAgentLanguage}.";
    }

    int GsdRuntimeForAgent() => LaunchDiagnosticsService.RuntimeForAgent(GsdAgentKey);

    /// <summary>
    /// Blank or whitespace search shows every skill. Otherwise a skill matches when its name or
    /// description contains the text, ignoring case.
    /// </summary>
    void FilterGsdSkills()
    {
        GsdSkills.Clear();
        var matches = _allGsdSkills.Where(s =>
            string.IsNullOrWhiteSpace(GsdSkillSearch)
            || s.Name.Contains(GsdSkillSearch, StringComparison.OrdinalIgnoreCase)
            || s.Description.Contains(GsdSkillSearch, StringComparison.OrdinalIgnoreCase));

        foreach (var skill in matches)
        {
            // A row launches its skill as a slash prompt, so a skill named "gsd-plan" starts the
            // agent with "/gsd-plan". The project root is checked when the row is clicked, not
            // when it is built.
            GsdSkills.Add(new GsdActionRow(skill.Name, skill.Description, () =>
            {
                string? root = CurrentProject?.RootPath;
                if (root == null)
                {
                    GsdEcosystemStatus = "Nejprve otevři projekt.";
                    return;
                }
                StartAgentAt(root, GsdAgentKey, null, "/" + skill.Name);
            }));
        }
    }

    /// <summary>
    /// The busy flag both blocks re-entry and, through RaiseCanExecuteChanged, disables the refresh
    /// command until finally restores it. Only released products are probed. Core is read from the
    /// installation files, then read again with the second argument set to true when the first read
    /// finds nothing. Other products are probed by running their executable with "--version".
    /// </summary>
    async Task DetectGsdEcosystemAsync()
    {
        if (_gsdEcosystemBusy) return;

        _gsdEcosystemBusy = true;
        (RefreshGsdEcosystem as RelayCommand)?.RaiseCanExecuteChanged();
        try
        {
            string root = CurrentProject?.RootPath ?? "";
            foreach (var row in GsdProducts.Where(p => p.Released))
            {
                CliInstallerService.CliStatus status = row.Product.Key == "core"
                    ? GsdInstallation.Read(root, false, GsdRuntimeForAgent(), "", null, null)
                    : await _installer.DetectAsync(row.Product.Executable, "--version");

                if (row.Product.Key == "core" && !status.Installed)
                    status = GsdInstallation.Read(root, true, GsdRuntimeForAgent(), "", null, null);

                row.Status = status.Installed
                    ? "Nalezeno: " + status.Version + " · " + status.Path
                    : "Nenainstalováno nebo se nástroj nepodařilo ověřit";
            }
            // Skills are rediscovered after detection, so newly installed skills appear in the
            // list.
            LoadGsdSkills();
        }
        finally
        {
            _gsdEcosystemBusy = false;
            (RefreshGsdEcosystem as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Coming-soon products are ignored. Search directories are refreshed before launching, so a
    /// freshly installed npx or npm can be found. Core installs need an open project and run
    /// through npx with arguments for the current agent's runtime; other products install through
    /// npm.
    /// </summary>
    void InstallGsdProduct(GsdProduct product)
    {
        if (product.ComingSoon) return;

        ProcessLauncher.RefreshSearchDirs();
        if (product.Key == "core")
        {
            if (CurrentProject == null)
            {
                GsdEcosystemStatus = "Nejprve otevři projekt.";
                return;
            }
            StartGsdTerminal("npx", GsdCliService.InstallArguments(false, GsdRuntimeForAgent()));
            return;
        }
        StartGsdTerminal("npm", GsdEcosystem.InstallArguments(product));
    }

    /// <summary>
    /// Single throws unless exactly one product has the action's key. For "pi" the action's own
    /// arguments are replaced entirely.
    /// </summary>
    void RunGsdTool(GsdToolAction action)
    {
        var product = GsdEcosystem.Products.Single(p => p.Key == action.Product);
        string args = action.Arguments;

        if (product.Key == "pi")
            args = GsdProjectIntegration.PiArguments(RunnerMode.Guided, _agentLanguageCode);

        if (product.Key == "browser")
        {
            if (CurrentProject == null)
            {
                GsdEcosystemStatus = "Nejprve otevři projekt.";
                return;
            }
            // Navigation accepts only an absolute http or https address. Text without a scheme
            // fails TryCreate and stops here with a status message.
            if (action.Arguments == "navigate")
            {
                if (!Uri.TryCreate(GsdBrowserUrl, UriKind.Absolute, out var uri)
                    || !(uri.Scheme == "http" || uri.Scheme == "https"))
                {
                    GsdEcosystemStatus = "Zadej platnou http:// nebo https:// adresu webu.";
                    return;
                }
                args = args + " " + CommandLine.QuoteArgument(uri.AbsoluteUri);
            }
            // Browser commands always get the JSON flag and this project's session name in front
            // of the action's arguments.
            args = "--json --session " + GsdProjectIntegration.BrowserSession(CurrentProject.RootPath) + " " + args;
        }

        StartGsdTerminal(product.Executable, args);
    }

    /// <summary>
    /// Switches the agent view to a custom preset carrying this command and arguments, and marks a
    /// start as queued. The queued flag is set and announced before the post, so launch state shows
    /// a pending start until the posted callback clears it.
    /// </summary>
    void StartGsdTerminal(string command, string args)
    {
        if (!CanLaunchAgentWorkflow || IsProjectLocked || CurrentProject == null)
        {
            GsdEcosystemStatus = "Otevři projekt v nečinné záložce, nebo přidej další projekt.";
            return;
        }

        AgentSelectedPreset = "custom";
        AgentCommand = command;
        AgentArgs = args;
        AgentAdvancedExpanded = true;
        CurrentView = ViewKind.Agent;
        _agentStartQueued = true;
        NotifyAgentLaunchStateChanged();

        // The start is posted rather than called directly, so it runs after the current handler
        // finishes and after the preset and view changes. If the app is shutting down by then, the
        // agent is not started.
        Dispatcher.UIThread.Post(() =>
        {
            _agentStartQueued = false;
            NotifyAgentLaunchStateChanged();
            if (!_shuttingDown)
                StartAgent(null);
        });
    }
}
