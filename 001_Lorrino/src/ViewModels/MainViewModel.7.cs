/*
 * Drives several panels of the main window: opening a project graph, reflecting detected CLI tools
 * and running their installers, loading a project folder, the browser file tree, the dashboard
 * phase summary, the resume-last-work flow, plan filtering and the guided workflow steps.
 * LoadProject is the hub: it reads the folder through the project reader, then rebuilds the backup
 * list, recent entries, dashboard phases and file tree, and raises change notifications so bound
 * views re-read them. Some refresh methods move their collection changes onto the UI thread with
 * Dispatcher.UIThread.Invoke, while others change collections directly and so expect to be called
 * on the UI thread. Each installer method appends to SetupTerminalOutput, reruns detection with
 * the current target path, global flag and runtime number, and then recomputes the overall setup
 * status. The recent-projects list is read again from disk each time it is needed rather than kept
 * in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using AvaloniaApplication = Avalonia.Application;
using Avalonia.Media;
using Avalonia.Threading;
using Lorrino.Dialogs;
using Lorrino.Models;
using Lorrino.Services;
using Markdig;

namespace Lorrino.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject
    {
        // ---- Graph view (Graphify) ----

        private async Task GraphifyOpenGraphAsync()
        {
            // Priority: 1) current project, 2) last known graph, 3) folder picker
            if (!string.IsNullOrEmpty(SelectedProjectPath) && Services.GraphifyService.HasGraph(SelectedProjectPath))
            {
                // Only reached when the selected project already has a built graph; the return
                // skips both the last-graph fallback and the folder picker.
                _graphify.OpenGraph(SelectedProjectPath);
                return;
            }

            // Fallback: načti poslední zobrazený graf
            if (!string.IsNullOrEmpty(_graphify.LastGraphProjectPath) && Services.GraphifyService.HasGraph(_graphify.LastGraphProjectPath))
            {
                // The remembered path is checked with HasGraph again, so a graph that no longer
                // exists on disk falls through to the picker instead of being opened.
                _graphify.OpenGraph(_graphify.LastGraphProjectPath);
                return;
            }

            // Poslední možnost: nabídni folder picker
            var selected = await Services.Platform.FolderPickerService.PickFolderAsync("Vyber projekt s postaveným grafem");
            // A cancelled picker gives an empty or null result and nothing opens; a picked folder
            // is opened without a HasGraph check.
            if (!string.IsNullOrEmpty(selected))
            {
                _graphify.OpenGraph(selected);
            }
        }

        /// <summary>
        /// Copies one detection result into that tool's status text, path and missing flag. For
        /// example, an installed Node with version 20.1 shows the check mark with "(v20.1)". The
        /// Npm and Devin kinds show a manual-install hint instead of the missing mark. A kind not
        /// listed in the switch changes nothing.
        /// </summary>
        private void ApplyCliStatus(CliInstallerService.CliKind kind, CliInstallerService.CliStatus status)
        {
            switch (kind)
            {
                case CliInstallerService.CliKind.Node:
                    NodeStatusText = status.Installed ? $"✓ Nainstalováno (v{status.Version})" : "✗ Chybí";
                    NodePathText = status.Path;
                    NodeMissing = status.IsMissing;
                    break;
                case CliInstallerService.CliKind.Npm:
                    NpmStatusText = status.Installed ? $"✓ Nainstalováno (v{status.Version})" : "instaluj ručně";
                    NpmPathText = status.Path;
                    NpmMissing = status.IsMissing;
                    break;
                case CliInstallerService.CliKind.GsdBrowser:
                    GsdBrowserStatusText = status.Installed ? $"✓ Nainstalováno (v{status.Version})" : "✗ Chybí";
                    GsdBrowserPathText = status.Path;
                    GsdBrowserMissing = status.IsMissing;
                    break;
                case CliInstallerService.CliKind.GsdCore:
                    // For GsdCore only the latest available version is stored here, and
                    // RefreshGsdStatus builds the displayed state from it, so this case sets no
                    // text, path or flag directly.
                    _gsdLatestVersion = status.LatestVersion;
                    RefreshGsdStatus();
                    break;
                case CliInstallerService.CliKind.GsdPi:
                    GsdPiStatusText = status.Installed ? $"✓ Nainstalováno (v{status.Version})" : "✗ Chybí";
                    GsdPiPathText = status.Path;
                    GsdPiMissing = status.IsMissing;
                    break;
                case CliInstallerService.CliKind.Devin:
                    DevinStatusText = status.Installed ? $"✓ Nainstalováno (v{status.Version})" : "instaluj ručně";
                    DevinPathText = status.Path;
                    DevinMissing = status.IsMissing;
                    break;
                case CliInstallerService.CliKind.LhHarness:
                    LhHarnessStatusText = status.Installed ? $"✓ Nainstalováno (v{status.Version})" : "✗ Chybí";
                    LhHarnessPathText = status.Path;
                    LhHarnessMissing = status.IsMissing;
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the summary line from the missing flags in a fixed order. For example, with
        /// only NpmMissing and LhHarnessMissing set, the result is the "Chybí:" prefix followed by
        /// "npm, lh-harness".
        /// </summary>
        private void UpdateSetupOverallStatus()
        {
            var missing = new List<string>();
            if (NodeMissing) missing.Add("Node.js");
            if (NpmMissing) missing.Add("npm");
            if (GsdBrowserMissing) missing.Add("gsd-browser");
            if (GsdCoreMissing) missing.Add("gsd-core");
            if (GsdPiMissing) missing.Add("gsd-pi");
            if (DevinMissing) missing.Add("Devin CLI");
            if (LhHarnessMissing) missing.Add("lh-harness");

            SetupOverallStatus = missing.Count == 0
                ? "✓ Vše nainstalováno."
                : "Chybí: " + string.Join(", ", missing);
            // SetupOverallOk and EnvReady are raised by name so bindings re-read them after the
            // flags used for the summary may have changed.
            Raise("SetupOverallOk");
            Raise(nameof(EnvReady));
        }

        private async Task SetupInstallGsdBrowserAsync()
        {
            SetupTerminalOutput += $"[setup] Instaluji gsd-browser..." + Environment.NewLine;
            // Detection below runs whether the install succeeded or failed, so the flags show the
            // real state of the machine rather than the installer's result.
            var ok = await _installer.InstallGsdBrowserAsync();
            SetupTerminalOutput += ok
                ? $"[setup] gsd-browser instalace OK." + Environment.NewLine
                : $"[setup] gsd-browser instalace SELHALA." + Environment.NewLine;
            await _installer.DetectAllAsync(Config.TargetPath, Config.GlobalInstall, RuntimeNumber);
            UpdateSetupOverallStatus();
        }

        private async Task SetupInstallGsdCoreAsync()
        {
            // Re-entry guard: a second call while an install runs returns at once. GsdCanInstall
            // is raised on entry and again in finally, so a bound button is disabled during the
            // run and enabled again even if the installer throws.
            if (_gsdInstalling) return;
            _gsdInstalling = true;
            Raise("GsdCanInstall");
            try
            {
                // Runtime number 19 always forces a local install, even when GlobalInstall is set.
                // For example, GlobalInstall true with runtime 19 gives global false and toolPath
                // set to Config.TargetPath; with any other runtime the tool goes to the user
                // profile folder.
                var global = Config.GlobalInstall && RuntimeNumber != 19;
                var toolPath = global ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : Config.TargetPath;
                SetupTerminalOutput += $"[setup] Instaluji/aktualizuji GSD: {SelectedRuntime}, {(global ? "globálně" : toolPath)}..." + Environment.NewLine;

                var ok = await _installer.InstallGsdCoreAsync(toolPath, global, RuntimeNumber);
                SetupTerminalOutput += (ok
                    ? $"[setup] GSD instalace dokončena."
                    : $"[setup] GSD instalace SELHALA.") + Environment.NewLine;

                // Detection is passed Config.GlobalInstall, not the adjusted global flag used for
                // the install above.
                await _installer.DetectAllAsync(Config.TargetPath, Config.GlobalInstall, RuntimeNumber);
                UpdateSetupOverallStatus();
            }
            finally
            {
                _gsdInstalling = false;
                Raise("GsdCanInstall");
            }
        }

        private async Task SetupInstallGsdPiAsync()
        {
            SetupTerminalOutput += $"[setup] Instaluji gsd-pi..." + Environment.NewLine;
            // Same log, install, detect and summary sequence as gsd-browser, without the re-entry
            // guard that gsd-core uses.
            var ok = await _installer.InstallGsdPiAsync();
            SetupTerminalOutput += ok
                ? $"[setup] gsd-pi instalace OK." + Environment.NewLine
                : $"[setup] gsd-pi instalace SELHALA." + Environment.NewLine;
            await _installer.DetectAllAsync(Config.TargetPath, Config.GlobalInstall, RuntimeNumber);
            UpdateSetupOverallStatus();
        }

        private async Task SetupInstallLhHarnessAsync()
        {
            SetupTerminalOutput += $"[setup] Instaluji LongHorizon-Harness (lh-harness)..." + Environment.NewLine;
            // Follows the same sequence as the other single-tool installers; a failed install
            // still reruns detection.
            var ok = await _installer.InstallLhHarnessAsync();
            SetupTerminalOutput += ok
                ? $"[setup] lh-harness instalace OK." + Environment.NewLine
                : $"[setup] lh-harness instalace SELHALA." + Environment.NewLine;
            await _installer.DetectAllAsync(Config.TargetPath, Config.GlobalInstall, RuntimeNumber);
            UpdateSetupOverallStatus();
        }

        private async Task RunNewProjectAsync()
        {
            // Output is cleared and CliRunning set before the CLI starts. Only the exception path
            // resets CliRunning and reports the error here; a normal run leaves CliRunning as it
            // is.
            CliOutput = "";
            CliRunning = true;
            StatusMessage = $"Spouštím npx @opengsd/gsd-core@latest (runtime: {SelectedRuntime})...";
            try
            {
                await _cli.RunNewProjectAsync(Config.TargetPath, Config.GlobalInstall, RuntimeNumber);
            }
            catch (Exception ex)
            {
                CliOutput += "[error] " + ex.Message + Environment.NewLine;
                CliRunning = false;
                StatusMessage = "Chyba: " + ex.Message;
            }
        }

        private async Task ResumeRunGsdCoreAsync()
        {
            // The folder must exist before the CLI runs; a blank or missing ResumeTargetPath only
            // sets a status message and starts nothing.
            if (string.IsNullOrWhiteSpace(ResumeTargetPath) || !Directory.Exists(ResumeTargetPath))
            {
                StatusMessage = "Nejdřív vyber projekt s .planning/ (Procházet).";
                return;
            }
            CliOutput = "";
            CliRunning = true;
            StatusMessage = $"Spouštím npx @opengsd/gsd-core@latest v {ResumeTargetPath} (runtime: {SelectedRuntime})...";
            try
            {
                // Uses the same CLI entry point as a new project, only pointed at ResumeTargetPath
                // instead of Config.TargetPath.
                await _cli.RunNewProjectAsync(ResumeTargetPath, Config.GlobalInstall, RuntimeNumber);
            }
            catch (Exception ex)
            {
                CliOutput += "[error] " + ex.Message + Environment.NewLine;
                CliRunning = false;
                StatusMessage = "Chyba: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns false only when CanChangeProject refuses the switch. The stored path is then
        /// unchanged, and raising SelectedProjectPath makes bound controls read the old value back.
        /// A blank or missing folder still returns true, with CurrentProject cleared.
        /// </summary>
        private bool LoadProject(string path)
        {
            path = RecentProjectsService.NormalizePath(path);
            if (!CanChangeProject(path))
            {
                Raise(nameof(SelectedProjectPath));
                return false;
            }

            // The comparison uses the loaded project's root, falling back to the selected path
            // when nothing is loaded. ResumeTargetPath is overwritten only on a real change, so
            // reloading the same project keeps whatever the sidebar field holds.
            var projectChanged = !SameProjectPath(CurrentProject?.RootPath ?? SelectedProjectPath, path);

            Set(ref _selectedProjectPath, path, nameof(SelectedProjectPath));

            // Synchronizace inline fieldu v sidebaru s aktuálním projektem.
            if (projectChanged)
            {
                ResumeTargetPath = path;
            }
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                CurrentProject = null;
                return true;
            }

            // Read before the reload so that a folder which was non-GSD on the previous load and
            // now has planning is recognised as a conversion that just finished.
            var wasNonGsd = CurrentProject?.IsNonGsdProject ?? false;
            StatusMessage = $"Načítám {path}...";
            CurrentProject = _reader.Load(path);

            StatusMessage = CurrentProject?.HasPlanning == true
                ? $"Načteno: {CurrentProject.Name} ({CurrentProject.StatusSummary})"
                : $"Složka {path} neobsahuje .planning/ — není to GSD projekt.";

            var nowHasPlanning = CurrentProject?.HasPlanning ?? false;

            // Vymaž dosavadní seznam a naplň podle aktuálního stavu projektu.
            FilesToBackup.Clear();
            // The backup list is filled only for a non-GSD project; for every other case it stays
            // empty after the Clear above.
            if (CurrentProject?.IsNonGsdProject == true)
            {
                // Non-GSD projekt → doplň seznam existujících souborů pro backup-and-continue dialog.
                foreach (var f in _conversionService.DetectExistingFiles(path))
                    FilesToBackup.Add(f);
            }
            else if (wasNonGsd && nowHasPlanning)
            {
                // Právě dokončena konverze.
                // Zobraz notifikaci o úspěchu a vyčisti status po 5 s.
                ConversionStatus = "✓ Projekt úspěšně převeden na GSD! Všechny funkce jsou nyní dostupné.";
                StatusMessage = "✓ Konverze dokončena — projekt je nyní GSD projekt.";
                // A one-shot timer: the Tick handler stops it after its first run. After 5 seconds
                // the conversion messages are cleared only if the current project still has
                // planning; otherwise they stay on screen.
                var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                timer.Tick += (_, _) =>
                {
                    if (CurrentProject?.HasPlanning == true)
                    {
                        ConversionStatus = "";
                        ConversionOutput = "";
                        HasConversionOutput = false;
                    }
                    timer.Stop();
                };
                timer.Start();
            }

            // Raised after the list has been rebuilt, on every path through the branches above.
            Raise(nameof(HasFilesToBackup));

            if (CurrentProject?.HasPlanning == true)
            {
                // Načti aktuální recent list z disku.
                var recentList = _runtimeOptions.InitializeEnvironment ? _recent.Load() : new List<RecentProjectsService.RecentEntry>();
                if (_runtimeOptions.InitializeEnvironment)
                    recentList = _recent.AddOrUpdate(recentList, CurrentProject.Name, CurrentProject.RootPath, CurrentProject.StatusSummary);
                RefreshRecentEntries(recentList);

                // The live state and dashboard refresh run only for projects with planning, after
                // CurrentProject has been replaced.
                RefreshStateLive();
                RefreshDashboardPhases();
            }
            else
            {
                // Cleared directly rather than through the dispatcher, and without raising
                // DashboardPhaseProgress, DashboardPhaseSummary or HasDashboardPhases.
                DashboardPhases.Clear();
            }

            // Fill browser file tree when loading a project
            RefreshBrowserFileTree(path);

            // Always refresh markdown view with the new project
            Raise(nameof(SelectedDocMarkdown));
            Raise(nameof(BrowserFileTree));
            return true;
        }

        // Rekurzivní naplnění stromu souborů pro Browser panel
        private void RefreshBrowserFileTree(string rootPath)
        {
            // The tree is cleared first, so a blank or missing root leaves it empty. The outer
            // catch swallows errors from the root folder itself, which can leave a partly filled
            // tree.
            BrowserFileTree.Clear();
            if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath)) return;
            try
            {
                WalkDirectory(rootPath, 0);
            }
            catch { }

            void WalkDirectory(string dir, int depth)
            {
                // Four spaces per depth level; files get four more than their folder. For example,
                // a folder at depth 1 is indented 4 spaces and its files 8.
                var indent = new string(' ', depth * 4);
                // folder icon + name
                var folderName = depth == 0 ? Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar)) : Path.GetFileName(dir);
                BrowserFileTree.Add($"{indent}📁 {folderName}");
                // Subfolders are listed before the files of the same folder, and both groups are
                // sorted by full path with the default string comparer.
                foreach (var sub in Directory.GetDirectories(dir).OrderBy(d => d))
                {
                    // An unreadable folder is listed empty and the walk goes on.
                    try { WalkDirectory(sub, depth + 1); }
                    catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { }
                }
                // Files of a folder that threw are never reached, because the exception leaves
                // WalkDirectory before this loop.
                foreach (var file in Directory.GetFiles(dir).OrderBy(f => f))
                    BrowserFileTree.Add($"{indent}    📄 {Path.GetFileName(file)}");
            }
        }

        public int DashboardPhaseProgress
        {
            get
            {
                // An empty list gives 0 instead of dividing by zero.
                if (DashboardPhases.Count == 0) return 0;
                var done = DashboardPhases.Count(p => p.Status == PhaseStatus.Done);
                // Math.Round uses banker's rounding by default. For example, 1 done of 3 gives
                // 33.33 and so 33, 2 of 3 gives 67, and 1 of 8 gives 12.5, which rounds to 12.
                return (int)Math.Round((double)done / DashboardPhases.Count * 100);
            }
        }

        public string DashboardPhaseSummary
        {
            get
            {
                // A dash for no phases. For example, 2 done, 1 in progress, out of 5 reads "2/5
                // dokončeno · 1 in-progress"; the in-progress part is left out when the count is
                // 0.
                if (DashboardPhases.Count == 0) return "—";
                var done = DashboardPhases.Count(p => p.Status == PhaseStatus.Done);
                var inProg = DashboardPhases.Count(p => p.Status == PhaseStatus.InProgress);
                return $"{done}/{DashboardPhases.Count} dokončeno" +
                       (inProg > 0 ? $" · {inProg} in-progress" : "");
            }
        }

        private void RefreshDashboardPhases()
        {
            // Invoke runs the rebuild on the UI thread and blocks the caller until it finishes.
            // The early return for a project without planning skips the three Raise calls at the
            // end.
            Dispatcher.UIThread.Invoke(() =>
            {
                DashboardPhases.Clear();
                if (CurrentProject?.HasPlanning != true) return;
                foreach (var ph in CurrentProject.Phases)
                {
                    var vm = new PhaseViewModel(ph.Number, ph.Name, ph.NumberLabel);
                    foreach (var plan in ph.Plans)
                    {
                        // Each plan view model carries its phase's number, label and name along
                        // with the plan's name and done flag.
                        vm.Plans.Add(new PlanViewModel(ph.Number, ph.NumberLabel, ph.Name, plan.Name, plan.Done));
                    }
                    DashboardPhases.Add(vm);
                }
                Raise(nameof(DashboardPhaseProgress));
                Raise(nameof(DashboardPhaseSummary));
                Raise(nameof(HasDashboardPhases));
            });
        }

        public bool HasDashboardPhases => DashboardPhases.Count > 0;

        public ICommand DashboardSelectPhase { get; }

        /// <summary>
        /// Parameters that are not a PhaseViewModel are ignored. RefreshPlans runs before the
        /// filter is set so the filter options already hold the matching "Phase label: name" text.
        /// </summary>
        private void DashboardSelectPhaseExec(object? p)
        {
            if (p is PhaseViewModel ph)
            {
                // Filter by phase in Plans view
                CurrentView = ViewKind.Plans;
                RefreshPlans();
                PlansSelectedFilter = $"Phase {ph.NumberLabel}: {ph.Name}";
            }
        }

        public void ShowPhaseInPlans(Models.Phase ph)
        {
            CurrentView = ViewKind.Plans;
            RefreshPlans();
            // Same as the dashboard command, but for a model phase instead of a view model. The
            // filter string must match the format RefreshPlans builds, or no phase will be
            // visible.
            PlansSelectedFilter = $"Phase {ph.NumberLabel}: {ph.Name}";
        }

        /// <summary>
        /// Při startu aplikace: načti poslední cestu z recent listu, automaticky vyber.
        /// Pokud žádná poslední cesta neexistuje, nechat výběr prázdný.
        /// Pokud je složka nedostupná, tiše ji odstraníme ze seznamu.
        /// </summary>
        private void RestoreLastProject()
        {
            // Entries with a blank path count as removed, as do missing folders. The list is saved
            // only when something was dropped, and the first remaining entry is the one selected,
            // so the stored order decides which project is treated as the last one.
            var entries = _recent.Load();

            // Filtruj pouze existující složky — neexistující prostě vyhodíme.
            var existing = new List<RecentProjectsService.RecentEntry>();
            int removedCount = 0;
            foreach (var entry in entries)
            {
                if (!string.IsNullOrWhiteSpace(entry.Path) && Directory.Exists(entry.Path))
                    existing.Add(entry);
                else
                    removedCount++;
            }

            // Pokud došlo ke změnám (chybějící cesty), zapiš ihned upravený stav.
            if (removedCount > 0)
                _recent.Save(existing);

            RefreshRecentEntries(existing);

            if (existing.Count == 0)
            {
                StatusMessage = "Žádný nedávný projekt — vyber složku v Prohlížeči.";
                return;
            }

            // Assigned through the property rather than by calling LoadProject here.
            SelectedProjectPath = existing[0].Path;
        }

        private void RefreshRecentEntries(List<RecentProjectsService.RecentEntry> list)
        {
            // Invoke marshals the collection change onto the UI thread and waits for it, so
            // callers on other threads see the list updated when the call returns.
            Dispatcher.UIThread.Invoke(() =>
            {
                RecentEntries.Clear();
                foreach (var e in list) RecentEntries.Add(e);
            });
        }

        // ---- Resume last work ----

        private void ResumeCurrentProject()
        {
            var path = CurrentProject?.RootPath;
            // Does nothing when no project is loaded.
            if (string.IsNullOrEmpty(path)) return;
            ResumeAtPath(path);
        }

        /// <summary>
        /// Returns silently when an agent workflow cannot launch or the project switch is refused.
        /// The last agent is found with a case-insensitive path match, and the first match wins. A
        /// null dialog result means cancel. A model named "default" in any case becomes null. A
        /// failed StartAgentAt leaves the status and recent list untouched.
        /// </summary>
        private void ResumeAtPath(string projectPath)
        {
            if (!CanLaunchAgentWorkflow || !CanChangeProject(projectPath))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(projectPath) || !Directory.Exists(projectPath))
            {
                StatusMessage = "Složka neexistuje.";
                return;
            }

            // Detekuj kontext před otevřením dialogu
            var context = _resumeService.DetectContext(projectPath);

            // Načti posledního agenta pro tento projekt z recent listu.
            string? lastAgentKey = null;
            var recentList = _recent.Load();
            foreach (var e in recentList)
            {
                if (string.Equals(e.Path, projectPath, StringComparison.OrdinalIgnoreCase))
                {
                    lastAgentKey = e.LastAgent;
                    break;
                }
            }

            // Otevři Resume dialog a nech uživatele vybrat agent+model+prompt.
            var resumeResult = ResumeDialog.Show(projectPath, context?.ToString() ?? "", lastAgentKey ?? "");
            if (resumeResult == null) return; // cancelled

            // Sestav resume prompt.
            var prompt = _resumeService.BuildResumePrompt(projectPath);
            var model = string.Equals(resumeResult.Model, "default", StringComparison.OrdinalIgnoreCase)
                ? null
                : resumeResult.Model;

            // Načti terminál s vybraným agentem + modelem.
            if (!StartAgentAt(projectPath, resumeResult.AgentKey, model, prompt))
            {
                return;
            }

            StatusMessage = $"{resumeResult.AgentDisplayName} připravuje spuštění v: {projectPath} (resume)";

            // Unlike LaunchResumeExec, the last agent is written here without checking
            // InitializeEnvironment.
            var updatedList = _recent.UpdateLastAgent(recentList, projectPath, resumeResult.AgentKey);
            RefreshRecentEntries(updatedList);
        }

        /// <summary>
        /// Every known agent is listed, with a mark showing whether it is available, so unavailable
        /// agents still appear. The default pick is the agent last used for this project, otherwise
        /// the first option.
        /// </summary>
        private void RefreshResumeAgentOptions()
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                ResumeAgentOptions.Clear();
                // Výchozí výběr: poslední rozpracovaný agent tohoto projektu (pokud existuje v recent).
                string? lastAgentKey = null;
                var projectPath = CurrentProject?.RootPath;
                if (!string.IsNullOrEmpty(projectPath))
                {
                    var recent = _recent.Load();
                    foreach (var e in recent)
                    {
                        if (string.Equals(e.Path, projectPath, StringComparison.OrdinalIgnoreCase))
                        {
                            lastAgentKey = e.LastAgent;
                            break;
                        }
                    }
                }
                // Fallback key used when the project has no recent entry or that entry names no
                // agent.
                lastAgentKey ??= "claude";

                AgentListItem? defaultPick = null;
                foreach (var a in ClaudeLauncherService.Agents)
                {
                    var available = _claudeLauncher.IsAgentAvailable(a.Key);
                    var icon = available ? "✓ " : "✗ ";
                    var displayText = icon + a.DisplayName;
                    var item = new AgentListItem(a.Key, a.DisplayName, displayText, available);
                    ResumeAgentOptions.Add(item);
                    if (a.Key.Equals(lastAgentKey, StringComparison.OrdinalIgnoreCase))
                        defaultPick = item;
                }
                ResumeSelectedAgent = defaultPick ?? ResumeAgentOptions[0];
            });
        }

        private void RefreshResumeContext()
        {
            // A target counts as resumable when it has either a .planning or a .gsd folder.
            // Otherwise every field is reset to its placeholder and the continue-here status gets
            // a grey brush.
            if (string.IsNullOrWhiteSpace(ResumeTargetPath) ||
                (!Directory.Exists(Path.Combine(ResumeTargetPath, ".planning")) &&
                 !Directory.Exists(Path.Combine(ResumeTargetPath, ".gsd"))))
            {
                _resumeContext = null;
                ResumeProjectName = "—";
                ResumeCurrentPhase = "—";
                ResumeCurrentStep = "—";
                ResumeLastAction = "";
                ResumeProgress = 0;
                ResumeStatsDone = ResumeStatsInProgress = ResumeStatsRemaining = ResumeStatsInterrupted = 0;
                ResumeContinueHereStatus = "—";
                ResumeContinueHereColor = new SolidColorBrush(Color.FromRgb(108, 112, 134));
                ResumePromptPreview = "";
            }
            else
            {
                _resumeContext = _resumeService.DetectContext(ResumeTargetPath);
                // If DetectContext returns null, the values from the previous refresh stay,
                // although all properties are still raised below.
                if (_resumeContext != null)
                {
                    // Load full project context
                    var project = _reader.Load(ResumeTargetPath);

                    // Falls back to the folder name when the reader gives no project.
                    ResumeProjectName = project?.Name ?? Path.GetFileName(ResumeTargetPath);
                    ResumeCurrentPhase = _resumeContext.CurrentPhase;
                    ResumeCurrentStep = _resumeContext.CurrentStep;
                    // Long actions are cut to 100 characters plus an ellipsis. For example, a
                    // 150-character action shows its first 100 characters followed by "…".
                    ResumeLastAction = _resumeContext.LastAction.Length > 100
                        ? _resumeContext.LastAction.Substring(0, 100) + "…"
                        : _resumeContext.LastAction;
                    ResumeProgress = _resumeContext.ProgressPercent;

                    if (_resumeContext.HasContinueHere)
                    {
                        // Fresh means modified within the last 7 days in UTC. A missing timestamp
                        // counts as stale. Fresh and stale share the same green brush and differ
                        // only in text.
                        bool isFresh = _resumeContext.ContinueHereModified.HasValue
                            && (DateTime.UtcNow - _resumeContext.ContinueHereModified.Value).TotalDays <= 7;
                        ResumeContinueHereStatus = isFresh
                            ? "✓ nalezen (čerstvý → /gsd-resume-work)"
                            : "✓ nalezen (starší → fallback)";
                        ResumeContinueHereColor = new SolidColorBrush(Color.FromRgb(166, 227, 161));
                    }
                    else
                    {
                        ResumeContinueHereStatus = "✗ nenalezen (fallback prompt ze STATE.md)";
                        ResumeContinueHereColor = new SolidColorBrush(Color.FromRgb(249, 226, 175));
                    }

                    ResumePromptPreview = _resumeContext.IsInterrupted
                        ? "⚠ Práce byla přerušena — agent pokračuje tam, kde jsi skončil."
                        : "";

                    // Phase stats
                    ResumeStatsInterrupted = _resumeContext.IsInterrupted ? 1 : 0;

                    // Vypočítej statistiky fází z projektu
                    var phases = project?.Phases;
                    if (phases != null && phases.Count > 0)
                    {
                        // Only Done, InProgress and Pending are counted, so phases with any other
                        // status fall into none of the three numbers.
                        ResumeStatsDone = phases.Count(p => p.Status == Models.PhaseStatus.Done);
                        ResumeStatsInProgress = phases.Count(p => p.Status == Models.PhaseStatus.InProgress);
                        ResumeStatsRemaining = phases.Count(p => p.Status == Models.PhaseStatus.Pending);
                    }
                    else
                    {
                        ResumeStatsDone = 0;
                        ResumeStatsInProgress = 0;
                        ResumeStatsRemaining = 0;
                    }
                }
            }

            // All properties are raised on every path, including ResumeIsInterrupted, which this
            // method does not assign.
            Raise(nameof(ResumeProjectName));
            Raise(nameof(ResumeCurrentPhase));
            Raise(nameof(ResumeCurrentStep));
            Raise(nameof(ResumeLastAction));
            Raise(nameof(ResumeProgress));
            Raise(nameof(ResumeContinueHereStatus));
            Raise(nameof(ResumeContinueHereColor));
            Raise(nameof(ResumePromptPreview));
            Raise(nameof(ResumeIsInterrupted));
            Raise(nameof(ResumeStatsDone));
            Raise(nameof(ResumeStatsInProgress));
            Raise(nameof(ResumeStatsRemaining));
            Raise(nameof(ResumeStatsInterrupted));
        }

        private void RefreshResumeModels()
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                // Cleared first, so with no agent selected the model list stays empty and
                // ResumeHasModels is not raised.
                ResumeModelOptions.Clear();
                if (ResumeSelectedAgent == null) return;
                foreach (var m in ClaudeLauncherService.GetModelsForAgent(ResumeSelectedAgent.Key))
                    ResumeModelOptions.Add(m);

                // The first model becomes the selection; an agent with no models gives null.
                ResumeSelectedModel = ResumeModelOptions.Count > 0 ? ResumeModelOptions[0] : null;
                Raise(nameof(ResumeHasModels));
            });
        }

        private void LaunchResumeExec()
        {
            // Needs ResumeCanLaunch and a selected agent. Unlike ResumeAtPath it shows no dialog
            // and uses the agent and model already chosen in the panel.
            if (!ResumeCanLaunch || ResumeSelectedAgent == null) return;

            var path = ResumeTargetPath;
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                StatusMessage = "Složka neexistuje.";
                return;
            }

            // Sestav resume prompt.
            var prompt = _resumeService.BuildResumePrompt(path);
            // "default" in any case is passed as null, while the status line below still shows the
            // selected text, or "default" when nothing is selected.
            var model = string.Equals(ResumeSelectedModel, "default", StringComparison.OrdinalIgnoreCase)
                ? null
                : ResumeSelectedModel;

            // Použij existující StartAgentAt s vybraným agentem a resume promptem.
            if (!StartAgentAt(path, ResumeSelectedAgent.Key, model, prompt))
            {
                return;
            }

            StatusMessage = $"{ResumeSelectedAgent.DisplayName} připravuje spuštění v: {path} (resume, model: {ResumeSelectedModel ?? "default"})";

            // Aktualizuj poslední použitý agent v recent listu.
            var recentList = _recent.Load();
            if (_runtimeOptions.InitializeEnvironment)
            {
                var updatedList = _recent.UpdateLastAgent(recentList, path, ResumeSelectedAgent.Key);
                RefreshRecentEntries(updatedList);
            }
        }

        // ---- Plans ----

        private void RefreshPlans()
        {
            // Without planning, the lists are reset and the filter offers only the all-phases
            // option. Otherwise the project is reloaded from disk and CurrentProject replaced, so
            // checkbox changes made outside the app appear.
            if (CurrentProject?.HasPlanning != true)
            {
                AllPhases.Clear();
                VisiblePhases.Clear();
                PlansFilterOptions.Clear();
                PlansFilterOptions.Add("Všechny fáze");
                Raise(nameof(PlansOverallProgress));
                return;
            }

            CurrentProject = _reader.Load(CurrentProject.RootPath);
            AllPhases.Clear();
            PlansFilterOptions.Clear();
            PlansFilterOptions.Add("Všechny fáze");

            foreach (var ph in CurrentProject.Phases)
            {
                var vm = new PhaseViewModel(ph.Number, ph.Name, ph.NumberLabel);
                foreach (var plan in ph.Plans)
                {
                    vm.Plans.Add(new PlanViewModel(ph.Number, ph.NumberLabel, ph.Name, plan.Name, plan.Done));
                }
                AllPhases.Add(vm);
                // The option text uses the same "Phase label: name" form that ApplyPlansFilter
                // compares against and that the dashboard selection sets.
                PlansFilterOptions.Add($"Phase {ph.NumberLabel}: {ph.Name}");
            }

            // PlansSelectedFilter is not reset here, so a filter that matches no rebuilt option
            // leaves VisiblePhases empty.
            ApplyPlansFilter();
            Raise(nameof(PlansOverallProgress));
        }

        private void ApplyPlansFilter()
        {
            VisiblePhases.Clear();
            // The all-phases option or an empty filter shows every phase. Any other value needs an
            // exact text match, so two phases with the same label and name are both shown.
            if (PlansSelectedFilter == "Všechny fáze" || string.IsNullOrEmpty(PlansSelectedFilter))
            {
                foreach (var p in AllPhases) VisiblePhases.Add(p);
            }
            else
            {
                foreach (var p in AllPhases)
                {
                    if ($"Phase {p.NumberLabel}: {p.Name}" == PlansSelectedFilter)
                        VisiblePhases.Add(p);
                }
            }
        }

        // ---- Guided workflow ----

        private void RefreshGuided()
        {
            // Reads the step from STATE.md and marks the five fixed steps against it. A
            // case-insensitive name match gives the current index. "Done" sets the index past the
            // end so all steps are done, and an unknown step leaves -1 so all are pending.
            GuidedSteps.Clear();
            if (CurrentProject?.HasPlanning != true)
            {
                GuidedProgressPercent = 0;
                GuidedProgressText = "—";
                GuidedCurrentPhase = "";
                return;
            }

            var state = StateParser.Parse(Path.Combine(CurrentProject.RootPath, ".planning", "STATE.md"));
            var currentStep = state?.ProgressStep ?? "—";

            var steps = new[]
            {
                (Num: 1, Name: "Discuss", Desc: "Definovat co a proč. Diskutovat s uživatelem, vyjasnit požadavky, zapsat do PROJECT.md/REQUIREMENTS.md.", Pct: 20),
                (Num: 2, Name: "Plan",    Desc: "Rozdělit na plány. Vytvořit ROADMAP.md s checkboxy, identifikovat závislosti.", Pct: 40),
                (Num: 3, Name: "Execute", Desc: "Implementovat. Postupně odškrtávat plány v ROADMAP.md, commitovat.", Pct: 60),
                (Num: 4, Name: "Verify",  Desc: "Ověřit že funguje. Spustit testy, ruční UAT, sebrat evidence (screenshoty, logy).", Pct: 80),
                (Num: 5, Name: "Ship",    Desc: "Vytvořit PR. Branch, commit, push, gh pr create s rich body (Summary, Changes, Verification).", Pct: 100)
            };

            int currentIdx = -1;
            for (int i = 0; i < steps.Length; i++)
            {
                if (string.Equals(steps[i].Name, currentStep, StringComparison.OrdinalIgnoreCase))
                {
                    currentIdx = i;
                    break;
                }
            }
            // Checked after the loop, because "Done" is not one of the step names and would
            // otherwise leave the index at -1.
            if (string.Equals(currentStep, "Done", StringComparison.OrdinalIgnoreCase)) currentIdx = steps.Length;

            for (int i = 0; i < steps.Length; i++)
            {
                var s = steps[i];
                // For example, step "Execute" gives index 2: Discuss and Plan are Done, Execute is
                // Current, and Verify and Ship are Pending.
                var stepState = i < currentIdx ? GuidedStepViewModel.StepState.Done
                              : i == currentIdx ? GuidedStepViewModel.StepState.Current
                              : GuidedStepViewModel.StepState.Pending;
                var step = new GuidedStepViewModel(s.Num, s.Name, s.Desc, s.Pct)
                {
                    State = stepState
                };
                GuidedSteps.Add(step);
            }

            // The percentage comes from the parsed state, not from the fixed Pct values of the
            // steps; a missing or unreadable state gives 0 and dashes.
            GuidedProgressPercent = state?.ProgressPercent ?? 0;
            GuidedProgressText = state != null
                ? $"Krok: {state.ProgressStep} ({state.ProgressPercent}%)"
                : "—";
            GuidedCurrentPhase = state != null
                ? $"Aktuální fáze: {state.CurrentPhase} | Last action: {state.LastAction}"
                : "";
        }
    }
}
