/*
 * Stops the agent and the GSD runner, manages git worktrees and evidence files, drives the
 * browser-automation and setup screens, and turns a dropped project folder into the home card. The
 * agent stop and the runner stop follow one pattern. They set a stop flag so repeat calls return
 * early, write a recovery checkpoint for the active run, and raise a stop event for whichever view
 * owns the terminal. Then they wait up to five seconds on a completion source that the exit
 * handler completes. Starting the runner opens a recoverable run record and creates that
 * completion source before raising the start event. OnRunnerProcessExited closes the record, stops
 * the timer and watcher, and releases any waiting stop. Irreversible actions go through modal
 * yes/no dialogs, and a declined destructive command is written to the audit log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Markdig;
using Lorrino.Dialogs;
using Lorrino.Models;
using Lorrino.Services;
using Lorrino.Services.Platform;
using Lorrino.Services.Work;
using RelayCommand = Lorrino.ViewModels.RelayCommand;

namespace Lorrino.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private async Task StopAgentWithPauseAsync()
    {
        // Returns at once when no agent runs or a stop is already pending, so a second click
        // cannot raise the stop event twice or overwrite the status.
        if (!AgentIsRunning || _agentStopWasRequested) return;

        // The flag is set before any await, so a re-entrant call sees it; nothing in this method
        // clears it again.
        _agentStopWasRequested = true;
        AgentStatus = "Zastavuji…";

        var run = _activeAgentRun;
        if (run != null)
        {
            // The checkpoint is written before the stop signal, so a recovery point exists even if
            // the process dies while stopping.
            TryJournal(() => _recovery.Checkpoint(run.Id));
        }

        // With no subscriber nothing is actually stopped here, and the wait below runs to its
        // timeout if a completion source exists.
        AgentStopRequested?.Invoke();
        var completion = _agentExitCompletion;
        if (completion != null)
        {
            try
            {
                // WaitAsync throws TimeoutException after five seconds without cancelling the
                // underlying task, so the exit handler may still complete it later.
                await completion.Task.WaitAsync(TimeSpan.FromSeconds(5));
            }
            catch (TimeoutException)
            {
                AgentStatus = "Proces zatím nepotvrdil ukončení. Počkej nebo aplikaci zavři.";
            }
        }
    }

    /// <summary>
    /// Synchronous exit hook: it blocks on the agent service's stop-with-pause, then asks the
    /// runner to stop and releases the state watcher. Each step sits in its own empty catch, so an
    /// agent failure does not skip the runner step and nothing throws into the exit path.
    /// </summary>
    public void PauseEmbeddedSessionsForExit()
    {
        try
        {
            if (_agentService.IsRunning)
            {
                // A null project counts as having no planning.
                var hasPlanning = CurrentProject?.HasPlanning == true;
                // GetAwaiter().GetResult() blocks the calling thread until the stop finishes; any
                // exception surfaces unwrapped and is swallowed below.
                _agentService.StopWithPauseAsync(hasPlanning).GetAwaiter().GetResult();
            }
        }
        catch { }

        try
        {
            if (RunnerIsRunning)
                RunnerStopRequested?.Invoke();
            // StopWatching runs even when the runner is not running, so the watcher is released in
            // either case.
            _runner.StopWatching();
        }
        catch { }
    }

    /// <summary>
    /// Matches the preset picked in the UI or a bare command of claude in any letter case; the
    /// Equals call needs AgentCommand to be non-null when the preset differs.
    /// </summary>
    private bool IsClaudeCodePreset() => AgentSelectedPreset == "Claude Code" ||
                                          AgentCommand.Equals("claude", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Same test as the Claude check, for the devin command or the Devin CLI preset.
    /// </summary>
    private bool IsDevinCliPreset() => AgentSelectedPreset == "Devin CLI" ||
                                        AgentCommand.Equals("devin", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Strips one surrounding pair of double quotes. For example, the argument fix tests wrapped in
    /// quotes returns fix tests, any quotes inside are kept, and a blank string returns null.
    /// </summary>
    private static string? ExtractPromptFromArgs(string args)
    {
        var trimmed = args.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        if (trimmed.StartsWith("\"") && trimmed.EndsWith("\""))
            return trimmed[1..^1];
        return trimmed;
    }

    /// <summary>
    /// Appends each chunk on the UI thread with a synchronous Invoke, so the calling thread waits
    /// until AgentOutput is updated. No newline is added, and isError does not change how the text
    /// is appended.
    /// </summary>
    private void OnAgentOutput(string line, bool isError)
    {
        Dispatcher.UIThread.Invoke(() =>
        {
            AgentOutput += line;
        });
    }

    private void OnAgentStateChanged(bool running, int? exitCode)
    {
        Dispatcher.UIThread.Invoke(() =>
        {
            // Status text works like this: running gives running, stopped with exit code 3 gives
            // stopped (exit 3), and stopped with no code gives stopped. Afterwards the Start and
            // Stop commands are re-queried so their buttons follow the new state.
            AgentIsRunning = running;
            AgentStatus = running
                ? "running"
                : exitCode is { } code
                    ? $"stopped (exit {code})"
                    : "stopped";
            // When the agent stops with a code, an exit line is appended for zero and non-zero
            // codes alike. No line is added when the code is null.
            if (!running && exitCode is { } zeroCode && zeroCode == 0)
            {
                AgentOutput += $"\n[agent] Process exited with code {zeroCode}\n";
            }
            else if (!running && exitCode is { } value && value != 0)
            {
                AgentOutput += $"\n[agent] Process exited with code {value}\n";
            }
            (AgentStart as RelayCommand)?.RaiseCanExecuteChanged();
            (AgentStop as RelayCommand)?.RaiseCanExecuteChanged();
        });
    }

    // ------ Worktree operations ------

    private async Task RefreshWorktreesAsync()
    {
        // Does nothing without a project root. The list is cleared before the async call, so a
        // swallowed error leaves it empty rather than stale.
        if (CurrentProject?.RootPath is not { Length: > 0 } root) return;
        Worktrees.Clear();
        try
        {
            var list = await _worktreeService.ListAsync(root);
            foreach (var wt in list) Worktrees.Add(new WorktreeViewModel(wt));
        }
        catch { }
    }

    private async Task AddWorktreeAsync()
    {
        // Four prompts in sequence; cancelling or emptying any of the first three aborts with no
        // change.
        if (CurrentProject?.RootPath is not { Length: > 0 } root) return;

        // Prompt for name/branch (simple inline prompt with PromptDialog)
        var name = PromptDialog.Show("Nový worktree", "Název worktree:", "phase-X-feature");
        if (string.IsNullOrEmpty(name)) return;
        // The slug feeds both defaults: slug s gives branch gsd/s and a folder named s beside the
        // project folder.
        var slug = WorktreeService.Slugify(name);
        var branch = PromptDialog.Show("Nový worktree", "Branch název:", $"gsd/{slug}");
        if (string.IsNullOrEmpty(branch)) return;
        // GetDirectoryName returns null for a filesystem root, and in that case the default path
        // is placed inside the root itself.
        var pathDefault = Path.Combine(Path.GetDirectoryName(root) ?? root, slug);
        var path = PromptDialog.Show("Nový worktree", "Cesta k worktree:", pathDefault);
        if (string.IsNullOrEmpty(path)) return;
        // An empty base branch is turned into null below, so the service gets no explicit base.
        var baseBranch = PromptDialog.Show("Nový worktree", "Base branch (prázdné = aktuální):", "");

        var result = await _worktreeService.AddAsync(root, branch, path,
            string.IsNullOrEmpty(baseBranch) ? null : baseBranch);
        if (result.Success)
        {
            MessageBoxHelper.Show($"Worktree vytvořen:\n{path}\nBranch: {branch}",
                "Hotovo", MessageBoxHelper.MessageBoxButton.OK, MessageBoxHelper.MessageBoxImage.Information);
            // The list is refreshed only after a successful add.
            await RefreshWorktreesAsync();
        }
        else
        {
            MessageBoxHelper.Show($"Chyba:\n{result.Error}", "Worktree selhal",
                MessageBoxHelper.MessageBoxButton.OK, MessageBoxHelper.MessageBoxImage.Error);
        }
    }

    private void OpenWorktree(string path)
    {
        // Missing directories are ignored, and the view switches to the browser only when
        // LoadProject reports success.
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;
        if (LoadProject(path)) CurrentView = ViewKind.Browser;
    }

    /// <summary>Pokud je příkaz destruktivní, zeptá se přes modální okno. Vrací false = zrušeno.</summary>
    private async Task<bool> ConfirmDestructiveAsync(string command, string question)
    {
        // Commands the security policy does not flag pass straight through with no dialog. For
        // flagged commands only an explicit Yes continues; No records the decline in the audit log
        // and sets the status bar.
        if (!_security.NeedsConfirmation(command)) return true;
        var result = await MessageBoxHelper.ShowAsync(
            $"{question}\n\nPříkaz:\n{command}",
            "Potvrzení destruktivního příkazu",
            MessageBoxHelper.MessageBoxButton.YesNo,
            MessageBoxHelper.MessageBoxImage.Warning);
        if (result == MessageBoxHelper.MessageBoxResult.Yes) return true;
        _audit.Blocked("destructive.declined", command);
        StatusMessage = "Zrušeno — destruktivní příkaz se neprovedl.";
        return false;
    }

    private async Task RemoveWorktreeAsync(string path)
    {
        // Removal has two stages: a plain remove first and, only if that fails, an offer to retry
        // with --force. The forced retry needs two confirmations: the retry question, then the
        // destructive-command check.
        if (string.IsNullOrEmpty(path)) return;
        if (CurrentProject?.RootPath is not { Length: > 0 } root) return;

        var confirm = await MessageBoxHelper.ShowAsync(
            $"Opravdu smazat worktree?\n{path}\n\nToto odstraní adresář a worktree z git.",
            "Smazat worktree", MessageBoxHelper.MessageBoxButton.YesNo,
            MessageBoxHelper.MessageBoxImage.Warning);
        if (confirm != MessageBoxHelper.MessageBoxResult.Yes) return;

        // A successful plain remove is audited as ok. A failed plain remove is audited only if the
        // forced retry actually runs.
        var result = await _worktreeService.RemoveAsync(root, path);
        if (!result.Success)
        {
            var retry = await MessageBoxHelper.ShowAsync(
                $"Smazání selhalo (možná ne-commitnuté změny).\n{result.Error}\n\nZkusit s --force?",
                "Worktree selhal", MessageBoxHelper.MessageBoxButton.YesNo,
                MessageBoxHelper.MessageBoxImage.Question);
            if (retry == MessageBoxHelper.MessageBoxResult.Yes)
            {
                // This text is built for the security check and the dialog only; the service
                // performs the removal itself, with force: true.
                var forceCommand = $"git worktree remove --force {path}";
                if (await ConfirmDestructiveAsync(forceCommand,
                    $"Smazat worktree i s ne-commitnutými změnami?\n{path}\n\nZměny v něm se nedají vrátit."))
                {
                    result = await _worktreeService.RemoveAsync(root, path, force: true);
                    _audit.Git("worktree.remove", $"--force {path}", result.Success ? "ok" : "failed");
                }
            }
        }
        else _audit.Git("worktree.remove", path, "ok");

        // If either dialog was declined, result still holds the first failure, so the error box
        // shows that original error.
        if (result.Success)
            await RefreshWorktreesAsync();
        else
            MessageBoxHelper.Show($"Chyba:\n{result.Error}", "Worktree selhal",
                MessageBoxHelper.MessageBoxButton.OK, MessageBoxHelper.MessageBoxImage.Error);
    }

    private void OpenCommandPalette()
    {
        // The entries are rebuilt on every open. Each has a label, a group, an action and an
        // optional shortcut, where null means none is shown. Views with a refresh method call it
        // after switching, and the async refreshes are started without being awaited.
        CommandPalette.Show(new List<CommandPalette.Command>
        {
            new("Domů (Dashboard)", "Přejít", () => CurrentView = ViewKind.Home, "Ctrl+H"),
            new("Nový projekt (Wizard)", "Přejít", () => CurrentView = ViewKind.Wizard, "Ctrl+N"),
            new("Prohlížeč", "Přejít", () => CurrentView = ViewKind.Browser, "Ctrl+B"),
            new("Plány", "Přejít", () => { CurrentView = ViewKind.Plans; RefreshPlans(); }, "Ctrl+P"),
            new("Guided Mode", "Přejít", () => { CurrentView = ViewKind.Guided; RefreshGuided(); }, "Ctrl+G"),
            new("Ship Handoffs", "Přejít", () => { CurrentView = ViewKind.Ship; RefreshShip(); }, "Ctrl+S"),
            new("Agent Control", "Přejít", () => CurrentView = ViewKind.Agent, "Ctrl+A"),
            new("Běhy", "Přejít", () => { CurrentView = ViewKind.Runs; RefreshRunsAsync(); }, null),
            new("Worktrees", "Přejít", () => { CurrentView = ViewKind.Worktrees; RefreshWorktreesAsync(); }, "Ctrl+W"),
            new("Evidence", "Přejít", () => { CurrentView = ViewKind.Evidence; RefreshEvidenceAsync(); }, "Ctrl+E"),
            new("Runner", "Přejít", () => CurrentView = ViewKind.Runner, "Ctrl+R"),
            new("Browser Automation", "Přejít", () => CurrentView = ViewKind.Automation, null),
            new("Setup", "Přejít", () => CurrentView = ViewKind.Setup, null),
            new("Cloud", "Přejít", () => CurrentView = ViewKind.Cloud, null),
            new("Otevřít projekt", "Akce", () => BrowseProjectPath.Execute(null), "Ctrl+O"),
            new("About dialog", "Akce", () => AboutDialog.Show(), "F1"),
        });
    }

    // ---------- Evidence ----------

    private async Task RefreshEvidenceAsync()
    {
        var planning = CurrentProject?.PlanningPath;
        // Requires a planning path; the list is cleared before loading.
        if (planning is not { Length: > 0 }) return;
        EvidenceItems.Clear();
        try
        {
                // Listing runs on a thread-pool thread.
                var items = await Task.Run(() => _evidenceService.List(planning));
            // A null selection or the all-phases label shows every item; otherwise an item's Phase
            // must equal the selected text exactly. The summary still gets the full, unfiltered
            // list.
            foreach (var item in items.Where(i => EvidenceSelectedPhase is null or "Všechny fáze" || i.Phase == EvidenceSelectedPhase)) EvidenceItems.Add(new EvidenceItemViewModel(item));
            ShowEvidenceSummary(items);
        }
        catch { }
    }

    private async Task AddEvidenceAsync()
    {
        var planning = CurrentProject?.PlanningPath;
        if (planning is not { Length: > 0 }) return;

        // Ptej se na phase — buď zadaná v phase filter, nebo se zeptej
        int phaseNum;
        // Reuses the phase filter when it parses. For example, Phase 3.1 loses the Phase prefix
        // and keeps the part before the first dot, giving 3. A null or unparsable filter leads to
        // the prompt.
        var phaseHint = EvidenceSelectedPhase == "Všechny fáze" ? "" : EvidenceSelectedPhase;
        if (string.IsNullOrEmpty(phaseHint) || !int.TryParse(phaseHint.Replace("Phase ", "").Split('.')[0], out phaseNum))
        {
            var phaseInput = PromptDialog.Show("Přidat evidence", "Číslo fáze (1-10):", "1");
            if (phaseInput is null) return;
            // Accepts 1 to 20 inclusive. Input 4.2 gives 4, while 0, 21 or plain text shows a
            // warning and aborts.
            if (!int.TryParse(phaseInput.Split('.')[0], out phaseNum) || phaseNum < 1 || phaseNum > 20)
            {
                if (phaseInput is not null)
                    MessageBoxHelper.Show("Neplatné číslo fáze.", "Evidence",
                        MessageBoxHelper.MessageBoxButton.OK, MessageBoxHelper.MessageBoxImage.Warning);
                return;
            }
        }

        // Vyber existující evidence soubor (screenshot, log, ...)
        var file = await FilePickerService.PickFileAsync("Vyber evidence soubor (screenshot, log, výstup, ...)");
        // A null result means the picker was cancelled.
        if (file is null) return;

        {
            try
            {
                // The copy runs off the UI thread. Any exception from the copy or the refresh
                // lands in the catch and its message is shown.
                await Task.Run(() => _evidenceService.AddFile(planning, phaseNum, file));
                await RefreshEvidenceAsync();
                MessageBoxHelper.Show($"Evidence přidána do phase-{phaseNum}:\n{Path.GetFileName(file)}",
                    "Hotovo", MessageBoxHelper.MessageBoxButton.OK, MessageBoxHelper.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBoxHelper.Show("Chyba při kopírování:\n" + ex.Message, "Evidence selhala",
                    MessageBoxHelper.MessageBoxButton.OK, MessageBoxHelper.MessageBoxImage.Error);
            }
        }
    }

    private void OpenEvidence(string path)
    {
        // A null path is replaced by an empty string before it reaches the service.
        _evidenceService.Open(path ?? "");
    }

    private async Task RemoveEvidenceAsync(string path)
    {
        // Only Yes proceeds; the boolean from Remove decides between refreshing the list and
        // showing a failure box.
        if (string.IsNullOrEmpty(path)) return;
        if (await MessageBoxHelper.ShowAsync(
            $"Opravdu smazat evidence soubor?\n{Path.GetFileName(path)}\n\nToto smaže jen evidence kopii (originál zůstává).",
            "Smazat evidence",
                MessageBoxHelper.MessageBoxButton.YesNo,
                MessageBoxHelper.MessageBoxImage.Warning) != MessageBoxHelper.MessageBoxResult.Yes) return;
        if (_evidenceService.Remove(path)) await RefreshEvidenceAsync();
        else MessageBoxHelper.Show("Smazání selhalo.", "Evidence",
            MessageBoxHelper.MessageBoxButton.OK, MessageBoxHelper.MessageBoxImage.Error);
    }

    /// <summary>
    /// Discards the task so a synchronous command can start the async launch, which means no caller
    /// ever awaits it.
    /// </summary>
    private void StartRunnerExec() { _ = StartRunnerGuardedAsync(); }

    private async Task StartRunnerGuardedAsync()
    {
        // Refuses while shutting down or while the project is locked. The workspace check gets the
        // same path fallback used below: project root, then selected path, then empty string.
        if (_shuttingDown || IsProjectLocked) return;
        if (!CheckWorkspaceLaunch(CurrentProject?.RootPath ?? SelectedProjectPath ?? "")) return;
        // RunnerIsChecking stays true through diagnostics and launch; the finally block resets it
        // and refreshes the command states.
        RunnerIsChecking = true;
        try
        {
            var path = CurrentProject?.RootPath ?? SelectedProjectPath ?? "";
            var mode = SelectedMode;
            var milestone = MilestoneNumber;
            var args = GsdProjectIntegration.PiArguments(mode, _agentLanguageCode);
            // The last flag is true only for Execute and Iterate modes.
            var request = new LaunchRequest("gsd", args, path, "pi", IsAuthenticated, false,
                mode is RunnerMode.Execute or RunnerMode.Iterate);
            var diagnostic = await DiagnoseAsync(request, RunnerDiagnostics);
            // If the lifetime token was cancelled during diagnostics this throws. The filtered
            // catch returns quietly only during shutdown; otherwise the generic catch reports it
            // as an error.
            _lifetime.Token.ThrowIfCancellationRequested();
            // Diagnostics and authentication must both pass. Nothing has been started yet, so
            // there is nothing to undo.
            if (!diagnostic.CanStart || !IsAuthenticated)
            {
                RunnerStatus = "Nespuštěno — vyřeš chyby v kontrole.";
                return;
            }
            // Without a subscriber there is no terminal to launch into; the generic catch shows
            // this message as the status.
            if (RunnerStartRequested == null)
                throw new InvalidOperationException("Terminál není připraven. Otevři obrazovku Runner.");
            // The recoverable run record is opened before any process starts. If a later step
            // throws, the catch closes it through FinishLocalRun with code -1.
            _activeRunnerRun = BeginLocalRun(new RecoverableRun
            {
                ResponseLanguage = _agentLanguageCode,
                Kind = "runner",
                Command = "gsd",
                Arguments = args,
                Task = "Pokračovat v GSD projektu",
                AgentKey = "pi",
                WorkingDirectory = path,
                Worktree = diagnostic.Worktree,
                Branch = diagnostic.Branch,
                RunnerMode = mode.ToString(),
                Milestone = milestone
            });
            // The stop flag is cleared, the stopwatch and UI timer restart, and the state folder
            // is watched before the running state is published.
            _runnerStopRequested = false;
            _runnerStopwatch.Restart();
            _runnerTimer.Start();
            _runner.Watch(path);
            RunnerIsRunning = true;
            RunnerStatus = $"Běží ({mode})";
            RefreshStateLive();
            RaiseRunnerCommandStates();
            // The completion source is created just before the start event, so a stop issued after
            // launch has something to wait on. RunContinuationsAsynchronously keeps the awaiting
            // stop code from running inline inside TrySetResult.
            _runnerExitCompletion = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            RunnerStartRequested("gsd", args, path);
        }
        catch (OperationCanceledException) when (_shuttingDown) { return; }
        catch (Exception ex)
        {
            FinishLocalRun(runner: true, code: -1, stopped: false);
            _runnerStopwatch.Stop();
            _runnerTimer.Stop();
            _runner.StopWatching();
            RunnerIsRunning = false;
            // The exception message goes through the sensitive-data masker before it reaches the
            // status text.
            RunnerStatus = "Chyba: " + SensitiveDataMasker.Mask(ex.Message);
        }
        finally { RunnerIsChecking = false; RaiseRunnerCommandStates(); }
    }

    public void OnRunnerProcessExited(int exitCode)
    {
        // The run record is closed as stopped only when a stop was requested. The flag is read and
        // then cleared, so the next start begins fresh.
        FinishLocalRun(runner: true, code: exitCode, stopped: _runnerStopRequested);
        var wasStopRequested = _runnerStopRequested;
        _runnerStopRequested = false;
        _runnerStopwatch.Stop();
        _runnerTimer.Stop();
        _runner.StopWatching();
        RunnerIsRunning = false;
        UpdateRunnerMetrics();
        // A requested stop gives the stopped text, code 0 gives done, and code 2 gives the
        // ended-with-code-2 text.
        RunnerStatus = wasStopRequested
            ? "Zastaveno."
            : exitCode == 0
                ? "Dokončeno."
                : $"Skončilo s kódem {exitCode}.";
        RefreshStateLive();
        RaiseRunnerCommandStates();
        // Releases a waiting stop; TrySetResult returns false without throwing if the source is
        // already completed, and the null check covers a source never created.
        _runnerExitCompletion?.TrySetResult(exitCode);
    }

    private void RaiseRunnerCommandStates()
    {
        (StartRunner as RelayCommand)?.RaiseCanExecuteChanged();
        (StopRunner as RelayCommand)?.RaiseCanExecuteChanged();
        (RestartRunner as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private async Task StopRunnerWithPauseAsync()
    {
        // Same sequence as the agent stop, using the runner's own flag, run record, event and
        // completion source. OnRunnerProcessExited clears the flag, so until the process reports
        // exit, further stop calls return immediately.
        if (!RunnerIsRunning || _runnerStopRequested) return;

        _runnerStopRequested = true;
        RunnerStatus = "Zastavuji…";

        var run = _activeRunnerRun;
        if (run != null)
        {
            TryJournal(() => _recovery.Checkpoint(run.Id));
        }

        RunnerStopRequested?.Invoke();
        var completion = _runnerExitCompletion;
        if (completion != null)
        {
            try
            {
                await completion.Task.WaitAsync(TimeSpan.FromSeconds(5));
            }
            catch (TimeoutException)
            {
                // After a timeout the process may still be running; RunnerIsRunning is left
                // unchanged.
                RunnerStatus = "Proces zatím nepotvrdil ukončení. Počkej nebo aplikaci zavři.";
            }
        }
    }

    private async Task RestartRunnerWithPauseAsync()
    {
        // A restart is ignored while a stop is pending.
        if (_runnerStopRequested) return;

        await StopRunnerWithPauseAsync();
        // Starts again only if the exit handler has already set RunnerIsRunning false within the
        // wait and the app is not shutting down. After a timeout the restart does nothing beyond
        // the stop.
        if (!RunnerIsRunning && !_shuttingDown)
        {
            StartRunnerExec();
        }
    }

    private void UpdateRunnerMetrics()
    {
        var elapsed = _runnerStopwatch.Elapsed;
        // Under an hour the text is m:ss, so 7 min 5 s gives 7:05. From an hour on it is total
        // hours then mm:ss, so 1 h 2 min 3 s gives 1:02:03 and 26 h gives 26:00:00.
        RunnerElapsedText = elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}"
            : $"{elapsed.Minutes:D1}:{elapsed.Seconds:D2}";
    }

    private void RefreshStateLive()
    {
        if (CurrentProject is null) return;
        var gsdState = Path.Combine(CurrentProject.RootPath, ".gsd", "STATE.md");
        var planningState = Path.Combine(CurrentProject.RootPath, ".planning", "STATE.md");
        // Prefers .gsd/STATE.md and falls back to .planning/STATE.md. If neither exists, a
        // placeholder is shown and the parsed fields keep their previous values.
        var statePath = File.Exists(gsdState) ? gsdState : planningState;
        if (!File.Exists(statePath))
        {
            StateLiveContent = "Stav GSD Pi bude uložen do .gsd/ po založení projektu.";
            return;
        }
        // The raw text is shown even if parsing fails; on a null parse result, phase, progress and
        // timeline keep their old values.
        StateLiveContent = File.ReadAllText(statePath);
        var info = StateParser.Parse(statePath);
        if (info is null) return;
        StateLiveContent = File.ReadAllText(statePath);
        CurrentPhase = info.CurrentPhase;
        LastAction = info.LastAction;
        ProgressPercent = info.ProgressPercent;
        ProgressStep = info.ProgressStep;
        // The timeline is replaced, not merged.
        TimelineEvents.Clear();
        foreach (var e in info.Timeline) TimelineEvents.Add(e);
    }

    private async Task BrowserNavigateAsync()
    {
        if (string.IsNullOrWhiteSpace(BrowserUrl)) return;
        // Clears the terminal output and shows a waiting placeholder. The snapshot runs after
        // navigate whatever navigate's exit code was.
        BrowserTerminalOutput = "";
        BrowserSnapshotText = "(čekám na snapshot po navigate...)";
        await _browser.RunCommandAsync(new[] { "navigate", BrowserUrl });
        await BrowserSnapshotAsync();
    }

    private async Task BrowserSnapshotAsync()
    {
        BrowserSnapshotText = "(načítám snapshot...)";
        var snap = await _browser.RunCommandAsync(new[] { "snapshot" });
        // Only exit code 0 shows stdout; on failure the user is pointed to the terminal.
        BrowserSnapshotText = snap.exitCode == 0
            ? snap.stdout
            : "(snapshot selhal — viz terminál)";
    }

    private async Task BrowserScreenshotAsync()
    {
        // The file name is gsd-screenshot- plus a local yyyyMMdd-HHmmss timestamp in the system
        // temp folder.
        var tmpPath = Path.Combine(Path.GetTempPath(),
            $"gsd-screenshot-{DateTime.Now:yyyyMMdd-HHmmss}.png");
        var (code, _) = await _browser.RunCommandAsync(new[] { "screenshot", "--output", tmpPath });
        var capturedPath = code == 0 ? tmpPath : null;
        if (capturedPath != null && File.Exists(capturedPath))
        {
            // The Bitmap is created on the UI thread, and the using disposes the file stream when
            // the lambda ends.
            Dispatcher.UIThread.Invoke(() =>
            {
                using var stream = File.OpenRead(capturedPath);
                ScreenshotImage = new Bitmap(stream);
            });
        }
    }

    private async Task BrowserRunCommandAsync(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return;
        string[] args;
        // Splits the line by Windows command-line quoting rules. On a FormatException, its message
        // is appended to the terminal and nothing runs.
        try { args = CommandLine.ParseWindows(command); }
        catch (FormatException ex)
        {
            BrowserTerminalOutput += ex.Message;
            return;
        }
        await _browser.RunCommandAsync(args);

        // Po navigate nebo back/forward/reload obnov snapshot.
        var lower = command.ToLowerInvariant();
        // Compared in lower case: any command starting with nav refreshes the snapshot, while
        // back, forward and reload must be the whole line.
        if (lower.StartsWith("nav")
         || lower == "back"
         || lower == "forward"
         || lower == "reload")
        {
            await BrowserSnapshotAsync();
        }
    }

    private async Task BrowserStartViewerAsync()
    {
        ViewerStatus = "Spouštím viewer...";
        var url = await _browser.StartViewerAsync();
        // A null URL means the viewer did not start.
        if (url is not null)
        {
            ViewerStatus = "Běží na " + url;
            // Otevři v defaultním prohlížeči.
            try
            {
                // UseShellExecute lets the OS open the URL with its default handler. If opening
                // fails, the failure is logged to the terminal while the status still shows the
                // URL.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                BrowserTerminalOutput += "[error] open viewer: " + ex.Message + Environment.NewLine;
            }
        }
        else
        {
            ViewerStatus = "Selhalo — viz terminál.";
        }
    }

    private async Task BrowserSaveEvidenceAsync()
    {
        // Each validation failure sets EvidenceStatus and returns before any command runs.
        if (CurrentProject is null)
        {
            EvidenceStatus = "Nejprve otevři projekt.";
            return;
        }
        if (string.IsNullOrWhiteSpace(EvidenceName))
        {
            EvidenceStatus = "Zadej název evidence.";
            return;
        }
        EvidenceStatus = "Ukládám " + EvidenceName + "...";
        var (code, output) = await _browser.SaveEvidenceAsync(
            CurrentProject.RootPath, EvidenceName);
        // Only exit code 0 counts as saved.
        EvidenceStatus = code == 0
            ? "Uloženo — cesta a obsah balíčku jsou ve výstupu Browseru."
            : "Uložení selhalo — viz výstup Browseru.";
    }

    private async Task SetupRefreshAsync()
    {
        // Resets the setup terminal text, detects the CLIs for the configured target and runtime,
        // then detects Graphify. The overall status is computed only after both finish.
        SetupOverallStatus = "Kontroluji CLI...";
        SetupTerminalOutput = "[setup] spouštím detekci..." + Environment.NewLine;
        await _installer.DetectAllAsync(Config.TargetPath, Config.GlobalInstall, RuntimeNumber);
        await GraphifyDetectAsync();
        UpdateSetupOverallStatus();
    }

    private async Task GraphifyDetectAsync()
    {
        var s = await _graphify.DetectAsync();
        GraphifyStatusText = s.Installed
            ? "✓ Nainstalováno (" + s.Version + ")"
            : "✗ Není nainstalováno";
        GraphifyPathText = s.Path;
        // IsMissing comes from the service separately from Installed.
        GraphifyMissing = s.IsMissing;
    }

    private async Task GraphifyInstallAsync()
    {
        SetupTerminalOutput += "[setup] Instaluji Graphify (knowledge graph)..." + Environment.NewLine;
        // Detection re-runs only when the install reports success.
        if (await _graphify.InstallAsync()) await GraphifyDetectAsync();
    }

    private async Task GraphifyBuildGraphAsync()
    {
        var path = SelectedProjectPath;
        // Falls back to a folder picker when the selected path is empty or gone; a cancelled
        // picker ends the method.
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
        {
            path = await FolderPickerService.PickFolderAsync("Vyber složku projektu pro knowledge graph");
        }
        if (string.IsNullOrEmpty(path)) return;
        // The graph is opened only after a successful build.
        if (await _graphify.BuildGraphAsync(path)) _graphify.OpenGraph(path);
    }

    /// <summary>
    /// Zmapuje stav projektu na smart home kartu (SmartIcon/SmartName/SmartHeadline/SmartSubText)
    /// a přepne na Home.
    /// </summary>
    public void RunSmartDetection(string path)
    {
        // The selected path is set first. The action kind and path are kept for
        // ExecuteSmartAction.
        SelectedProjectPath = path;

        // A locked tab keeps its project when another folder is dropped, so that folder is read on its own.
        var project = RecentProjectsService.SamePath(CurrentProject?.RootPath, path) ? CurrentProject : _reader.Load(path);
        var det = ProjectStateDetector.Detect(path, project, EnvReady);
        _smartPath = path;
        _smartActionKind = det.PrimaryActionKind;
        SmartIcon = det.Icon;
        SmartName = det.Name;
        SmartHeadline = det.Headline;
        SmartSubText = det.SubText;
        SmartPrimaryLabel = det.PrimaryLabel;
        // The card is hidden only for the Invalid state, and the view switches to Home either way.
        SmartVisible = det.State != ProjectStateDetector.Kind.Invalid;

        CurrentView = ViewKind.Home;
    }

    private void ExecuteSmartAction()
    {
        // Restores the path the card was built for, in case the selection changed since.
        if (!string.IsNullOrEmpty(_smartPath)) SelectedProjectPath = _smartPath;
        switch (_smartActionKind)
        {
            case "setup":
                CurrentView = ViewKind.Setup;
                break;
            case "onboarding":
                // Předvyplní OnboardingVm.ProjectPath, pokud cesta existuje.
                OpenOnboardingFor(_smartPath);
                break;
            case "wizard":
                CurrentView = ViewKind.Wizard;
                break;
            case "resume":
                CurrentView = ViewKind.Resume;
                break;
            case "dashboard":
                CurrentView = ViewKind.Home;
                break;
            // Unknown action kinds land on Home, the same as dashboard.
            default:
                CurrentView = ViewKind.Home;
                break;
        }
    }

    private void OpenOnboardingFor(string? path)
    {
        // Uses the given path, or else the selected one. The onboarding path is overwritten only
        // when the folder exists, but the view switches to onboarding either way.
        var target = !string.IsNullOrWhiteSpace(path) ? path : SelectedProjectPath;
        if (!string.IsNullOrWhiteSpace(target) && Directory.Exists(target))
            OnboardingVm.ProjectPath = target;
        CurrentView = ViewKind.Onboarding;
    }
}
