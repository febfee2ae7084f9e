/*
 * Handles three parts of the main view model: support tickets, the list of coordinated runs, and
 * the full life of an agent launch. A launch starts at StartAgentAt or HandleAssignmentAsync,
 * which fill in AgentArgs and the preset, then post StartAgent to the UI dispatcher.
 * StartAgentGuardedAsync refuses overlapping starts and then runs StartAgentAsync, which checks
 * the launch, builds the final argument line, opens or adopts a coordination run for harness
 * agents, and raises AgentStartRequested. OnAgentProcessExited ends the local run and queues
 * CloseDispatchRunAsync on the serial chain that EnqueueDispatch maintains. These methods share
 * _pendingAssignment, _agentStartQueued and _agentStopWasRequested, so the order in which they are
 * set and cleared matters.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Lorrino.Services;
using Lorrino.Services.Platform;
using Lorrino.Models;

namespace Lorrino.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    // MARK: - Support

    public async Task RefreshSupportTicketsAsync()
    {
        // With no session token the method returns at once and leaves the existing list as it is.
        var token = License?.SessionToken;
        if (token == null) return;
        // ConfigureAwait(true) resumes on the captured context, so the collection is cleared and
        // refilled where the call began.
        var list = await _support.ListAsync(token).ConfigureAwait(true);

        // The whole list is replaced rather than merged, so a ticket that the service no longer
        // returns disappears.
        SupportTickets.Clear();
        foreach (var t in list) SupportTickets.Add(new SupportTicketViewModel(t));
    }

    private async Task SubmitSupportTicketAsync()
    {
        var token = License?.SessionToken;
        if (token == null)
        {
            // This returns before SupportBusy is set, so the submit command stays enabled for a
            // retry after sign-in.
            SupportStatus = "Přihlas se, ať víme, komu odpovědět.";
            return;
        }
        // The busy flag and the CanExecute refresh keep the command from firing twice while a
        // request is in flight; the finally block undoes both even when CreateAsync or the refresh
        // throws.
        SupportBusy = true;
        (SupportSubmit as RelayCommand)?.RaiseCanExecuteChanged();
        try
        {
            // Kinds pairs a code (Item1) with a display label (Item2). An unmatched label makes
            // FirstOrDefault return the default tuple, whose null Item1 falls back to "other".
            var kind = Lorrino.Services.SupportService.Kinds.FirstOrDefault(k => k.Item2 == SupportSelectedKind).Item1 ?? "other";
            var err = await _support.CreateAsync(token, kind, SupportDescription).ConfigureAwait(true);
            // A non-null result is an error message that is shown as-is. The description is kept
            // so the user can send it again.
            if (err != null) { SupportStatus = err; return; }
            // The description is cleared only after a successful create. The success status is set
            // after the refresh, so it does not appear if the refresh throws.
            SupportDescription = "";
            await RefreshSupportTicketsAsync().ConfigureAwait(true);
            SupportStatus = "Odesláno. Odpovíme na e-mail účtu.";
        }
        finally
        {
            SupportBusy = false;
            (SupportSubmit as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Loads the run list: only the active runs, or everything.
    /// </summary>
    public async Task RefreshRunsAsync()
    {
        var token = License?.SessionToken;
        if (token == null) { RunsStatus = "Přihlas se, ať je vidět, co běží."; return; }
        // The finally block clears RunsLoading even when the list call throws.
        RunsLoading = true;

        try
        {
            // The filter is "active" or an empty string for all runs, and at most 50 runs are
            // requested.
            var runs = await _dispatch.ListRunsAsync(token, RunsShowActiveOnly ? "active" : "", 50).ConfigureAwait(true);
            // The list is refilled on the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Runs.Clear();
                // This machine's id is handed to each row together with the run.
                foreach (var r in runs) Runs.Add(new RunViewModel(r, _dispatch.MachineId));
                // With runs present the status is cleared. An empty result shows one of two
                // messages, depending on whether the active-only filter is on.
                RunsStatus = runs.Count == 0 ? (RunsShowActiveOnly ? "Teď nic neběží." : "Zatím žádné běhy.") : "";
            });
        }
        finally
        {
            RunsLoading = false;
        }
    }

    private async Task SendRunCommandAsync(RunViewModel run, string kind)
    {
        var token = License?.SessionToken;
        // A missing token or a null run makes the method return with no status at all.
        if (token == null || run == null) return;

        // The run's current Revision is sent with the command. A non-null return is an error
        // message.
        var error = await _dispatch.SendRunCommandAsync(token, run.Id, kind, run.Revision).ConfigureAwait(true);
        // The refresh runs before the status is set because RefreshRunsAsync sets RunsStatus to an
        // empty string whenever runs exist. Setting the status first would erase the command's
        // outcome.
        await RefreshRunsAsync().ConfigureAwait(true);
        RunsStatus = error ?? (kind == "abort"
            ? "Pokyn odeslán — stroj běh přeruší, jakmile si ho vyzvedne."
            : "Pokyn odeslán — stroj běh zastaví, jakmile si ho vyzvedne.");
    }

    /// <summary>
    /// Two preset names are fixed. Any other name is looked up as an agent display name, and an
    /// unknown name leaves AgentCommand and AgentArgs untouched.
    /// </summary>
    public void ApplyAgentPreset(string preset)
    {
        if (preset == "npm test")
        {
            AgentCommand = "npm";
            AgentArgs = "test";
        }
        else if (preset == "custom")
        {
            AgentCommand = "";
            AgentArgs = "";
        }
        else
        {
            var agent = ClaudeLauncherService.Agents.FirstOrDefault(a => a.DisplayName == preset);
            if (agent != null)
            {
                AgentCommand = agent.Executable;
                AgentArgs = "";
            }
        }
        // The model list is refreshed on every path, including an unknown preset, so the choices
        // follow the current command.
        RefreshAgentModels();

    }

    /// <summary>
    /// The Mission's entry point: hands off to one agent at `workDir` and
    /// opens the Agent screen so the live external terminal is in front of the
    /// user.
    /// </summary>
    private bool StartAgentAt(string workDir, string agentKey, string model, string prompt)
    {
        if (!CanLaunchAgentWorkflow)
        {
            StatusMessage = "Nejprve zastav běžícího agenta nebo počkej na dokončení kontroly spuštění.";
            return false;
        }

        // A refused project change returns false without setting a status message here.
        if (string.IsNullOrWhiteSpace(workDir) || !CanChangeProject(workDir))
            return false;

        // The path is normalized once, and every step below uses the normalized form.
        workDir = RecentProjectsService.NormalizePath(workDir);
        if (!Directory.Exists(workDir))
        {
            // A creation failure is ignored; LoadProject below then decides whether the directory
            // can be used.
            try { Directory.CreateDirectory(workDir); }
            catch { /* best effort */ }
        }

        // An unknown key falls back to the built-in default agent key, and the method returns
        // false only when that lookup fails too.
        var agent = ClaudeLauncherService.FindAgent(agentKey) ?? ClaudeLauncherService.FindAgent("claude");
        if (agent == null) return false;

        // Open the project the agent works on before launching it there.
        if (!LoadProject(workDir))
            return false;

        string effective;
        // Harness agents turn the two slash commands into plain instructions. Any other prompt is
        // passed through unchanged.
        if (agent.Style == ClaudeLauncherService.PromptStyle.Harness)
        {
            if (string.Equals(prompt, "/gsd-new-project", StringComparison.OrdinalIgnoreCase))
            {
                effective = "Initialize a new GSD project in this directory using the Lorrino workflow.";
            }
            else if (string.Equals(prompt, "/gsd-resume-work", StringComparison.OrdinalIgnoreCase))
            {
                // This is the same file the long-prompt branch below writes, so a prompt staged by
                // an earlier launch is read back here as the task.
                var resumePath = Path.Combine(workDir, ".planning", ".resume-prompt.txt");
                if (File.Exists(resumePath))
                {
                    try { effective = File.ReadAllText(resumePath); }
                    catch { effective = "Resume the GSD project in this directory and continue the Lorrino workflow."; }
                }
                else
                {
                    effective = "Resume the GSD project in this directory and continue the Lorrino workflow.";
                }
            }
            else
            {
                effective = prompt;
            }
        }
        else if (prompt.Contains('\n') || prompt.Contains('\r') || prompt.Length > 200)
        {
            // Long or multi-line tasks can't ride a launch argument -- the
            // prompt would be truncated or mangled. Stage it in the project and
            // let the agent resume from it.
            try
            {
                var resume = Path.Combine(workDir, ".planning", ".resume-prompt.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(resume)!);
                // A write failure is ignored, and the prompt below still becomes the resume
                // command.
                File.WriteAllText(resume, prompt);
            }
            catch { /* best effort */ }
            effective = "/gsd-resume-work";
        }
        else
        {
            effective = prompt;
        }

        // In remote Hermes mode, bypass all CLI logic and send via HTTP API.
        if (agent.Key == "hermes" && IsRemoteHermesMode)
        {
            AgentSelectedPreset = agent.DisplayName;
            RemoteHermesPrompt = effective;
            RemoteHermesOutput = "";
            CurrentView = ViewKind.Agent;
            _ = SendRemoteHermesAsync();
            return true;
        }

        AgentSelectedPreset = agent.DisplayName;
        // ApplyAgentPreset clears AgentArgs for a named agent, so the argument lines built below
        // are written into an empty field.
        ApplyAgentPreset(agent.DisplayName);
        // A model the agent does not offer is left out and the agent's
        // current selection stays.
        if (!string.IsNullOrEmpty(model) && !string.Equals(model, "default", StringComparison.OrdinalIgnoreCase))
        {
            RefreshAgentModels();
            if (AgentModelOptions.Contains(model)) AgentSelectedModel = model;
        }

        if (agent.Style == ClaudeLauncherService.PromptStyle.Harness)
        {
            // Harness arguments are built with a round limit of 25. The leading whitespace is
            // trimmed before the result is stored.
            var argsOut = ClaudeLauncherService.BuildAgentArgs(agent, workDir, effective, model, 25, _agentLanguageCode);
            AgentArgs = argsOut.TrimStart();
        }
        else
        {
            // Other styles carry the prompt as prefixed launch arguments.
            AgentArgs = ClaudeLauncherService.PrefixPromptForAgent(agent, effective, true, _agentLanguageCode);
        }

        // For this one agent key, the quoted working directory is placed in front of the arguments
        // as a --cd option.
        if (agent.Key == "codex")
        {
            AgentArgs = $"--cd {CommandLine.QuoteArgument(workDir)} {AgentArgs}";
        }

        // The queued flag makes StartAgentGuardedAsync and HandleAssignmentAsync treat a start as
        // already pending. The view switches before the start is posted at Background priority.
        _agentStartQueued = true;
        NotifyAgentLaunchStateChanged();
        CurrentView = ViewKind.Agent;
        Dispatcher.UIThread.Post(() =>
        {
            // The flag must be cleared before StartAgent, because the guard in
            // StartAgentGuardedAsync would otherwise see a queued start and return without
            // launching.
            _agentStartQueued = false;
            NotifyAgentLaunchStateChanged();
            StartAgent(workDir);
        }, DispatcherPriority.Background);
        // True means the launch was queued, not that the agent process started.
        return true;
    }

    private void StartAgent(string? overrideWorkDir = null)
    {
        // The task is discarded because StartAgentGuardedAsync catches its own failures and
        // reports them through the status fields.
        _ = StartAgentGuardedAsync(overrideWorkDir);
    }

    private async Task SendRemoteHermesAsync()
    {
        // Each of the three early checks returns silently, and no busy state is set.
        if (!IsRemoteHermesMode) return;
        var token = License?.SessionToken;
        if (token == null) return;

        var prompt = RemoteHermesPrompt.Trim();
        if (prompt.Length == 0) return;

        // The open project's root is used first, then the selected path, so the request can still
        // carry a directory when no project is loaded.
        var workDir = CurrentProject?.RootPath ?? SelectedProjectPath;
        AgentIsRunning = true;
        AgentStatus = "Vzdaleny Hermes pracuje...";
        // The user's turn is added to the transcript before the request is sent, so it remains
        // visible even if the send fails.
        RemoteHermesOutput = RemoteHermesOutput + "\n\n[user] " + prompt + "\n";

        try
        {
            // When no model is selected, "hermes-agent" is sent. The view model's lifetime token
            // is passed so the request can be cancelled.
            var result = await _hermesRemote.SendAsync(
                _authService.BackendUrl,
                token,
                AgentSelectedModel ?? "hermes-agent",
                workDir,
                prompt,
                _lifetime.Token);

            // AgentOutput copies the transcript only on success. Clearing the prompt only here
            // keeps a failed prompt in place so it can be sent again.
            RemoteHermesOutput = RemoteHermesOutput + "\n[hermes]\n" + result + "\n";
            AgentOutput = RemoteHermesOutput;
            RemoteHermesPrompt = "";
            AgentStatus = "Vzdaleny Hermes dokoncil odpoved.";
        }
        catch (Exception ex)
        {
            // The exception text is masked before it reaches the transcript or the status line.
            var message = SensitiveDataMasker.Mask(ex.Message);
            RemoteHermesOutput = RemoteHermesOutput + "\n[chyba] " + message + "\n";
            AgentStatus = "Vzdaleny Hermes selhal: " + message;
        }
        finally
        {
            AgentIsRunning = false;
            (RemoteHermesSend as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    private async Task StartAgentGuardedAsync(string? overrideWorkDir)
    {
        // Any start already checking, running or queued makes this return at once. A stashed
        // assignment is left alone for that start to handle.
        if (_shuttingDown || AgentIsChecking || AgentIsRunning || _agentStartQueued)
            return;
        // A failed workspace check fails the stashed assignment so that its lease is closed.
        if (!CheckWorkspaceLaunch(AgentWorkingDirectory(overrideWorkDir)))
        {
            FailPendingAssignment();
            return;
        }
        // AgentIsChecking stays set for the whole awaited start, and the finally block clears it
        // on every exit path.
        AgentIsChecking = true;
        try
        {
            await StartAgentAsync(overrideWorkDir);
        }
        catch (OperationCanceledException) when (_shuttingDown)
        {
            // Cancellation during shutdown only tears down the stats and the bridge; no failure
            // status or run record is written.
            AgentIsRunning = false;
            _claudeStats.Stop();
            _longHorizonBridge?.Dispose();
            _longHorizonBridge = null;
        }
        catch (Exception ex)
        {
            // Any other error records the local run as failed with exit code -1, then shows the
            // masked message in both the status and the output.
            FinishLocalRun(false, -1, false);
            _claudeStats.Stop();
            AgentIsRunning = false;
            AgentStatus = "Spuštění selhalo: " + SensitiveDataMasker.Mask(ex.Message);
            AgentOutput = AgentOutput + "\n[error] " + SensitiveDataMasker.Mask(ex.Message) + "\n";
        }
        finally
        {
            // Any assignment that StartAgentAsync did not clear is failed here, whether the start
            // returned early, was refused or threw.
            FailPendingAssignment();
            AgentIsChecking = false;
            (AgentStart as RelayCommand)?.RaiseCanExecuteChanged();
            (AgentStop as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// An assignment still stashed when its start ends was never launched (a failed check, a refused
    /// launch or an error): it is failed, so its lease closes and later assignments are taken.
    /// </summary>
    private void FailPendingAssignment()
    {
        // The pattern copies the stash to a local and returns when nothing is stashed. Both fields
        // are cleared before the report, so a second call does nothing.
        if (_pendingAssignment is not { } stale) return;
        _pendingAssignment = null;
        _pendingAssignmentWorkDir = null;
        // The report is not awaited, and its reason ends with whatever AgentStatus held at that
        // moment.
        _ = _dispatch.FailRunAsync(stale.Id, "tento stroj přidělený běh nespustil: " + AgentStatus);
        NotifyAgentLaunchStateChanged();
    }

    private async Task StartAgentAsync(string? overrideWorkDir = null)
    {
        // The assignment the dispatcher stashed for this start, if any.
        var assignment = _pendingAssignment;

        // The assignment is read before any await, because the fields that hold it are cleared
        // later in this method.
        var projectDir = AgentWorkingDirectory(overrideWorkDir);
        var request = new LaunchRequest(
            AgentCommand,
            AgentArgs,
            projectDir,
            AgentKeyFromPreset,
            IsAuthenticated,
            UsesGsd(AgentArgs),
            false);

        var selectedModel = AgentSelectedModel;
        var modelFlag = BuildAgentModelFlag();
        // After the diagnosis, ThrowIfCancellationRequested sends a shutdown to the
        // OperationCanceledException branch of StartAgentGuardedAsync.
        var preflight = await DiagnoseAsync(request, AgentDiagnostics);
        _lifetime.Token.ThrowIfCancellationRequested();
        // Authentication is checked again here because it can change while the diagnosis is
        // awaited.
        if (!preflight.CanStart || !IsAuthenticated)
        {
            AgentStatus = "Nespuštěno — vyřeš chyby v kontrole.";
            return;
        }

        // Without a handler on AgentStartRequested nothing can launch the process. The exception
        // becomes the failure status in StartAgentGuardedAsync.
        if (AgentStartRequested == null)
            throw new InvalidOperationException("Terminál není připraven. Otevři obrazovku Agent a spusť kontrolu znovu.");

        // The verdict can block the launch, allow it with a warning in Reason, or allow it
        // silently. BypassAllowed decides below whether a skip-permission flag may be added.
        var verdict = _security.CheckAgentLaunch(projectDir, CurrentProject?.RootPath, AgentBypassMode);
        if (!verdict.Allowed)
        {
            AgentStatus = "nespuštěno";
            StatusMessage = verdict.Reason;
            OnDispatchDiagnostic($"[zabezpečení] {verdict.Reason}");
            // A blocked launch is written to the audit log along with the command, the directory
            // and the reason.
            _audit.Blocked("agent.start", $"{AgentCommand} v {projectDir} — {verdict.Reason}");
            return;
        }
        if (!string.IsNullOrEmpty(verdict.Reason))
        {
            StatusMessage = verdict.Reason;
            OnDispatchDiagnostic($"[zabezpečení] {verdict.Reason}");
        }
        var skipPermissions = verdict.BypassAllowed;
        AgentOutput = "";
        AgentStatus = "Spouštím…";
        (AgentStart as RelayCommand)?.RaiseCanExecuteChanged();
        (AgentStop as RelayCommand)?.RaiseCanExecuteChanged();
        var workDir = projectDir;
        var command = request.Command;
        var args = request.Arguments;
        var agent = ClaudeLauncherService.FindAgent(request.AgentKey);
        if (agent != null)
        {
            // The project's language settings are written before the arguments are built.
            LanguageService.ConfigureGsdProject(workDir, _agentLanguageCode);
            // A non-harness agent with empty arguments gets a prompt that tells it to wait for the
            // user's task.
            if (string.IsNullOrWhiteSpace(args) && agent.Style != ClaudeLauncherService.PromptStyle.Harness)
                args = ClaudeLauncherService.PrefixPromptForAgent(agent, "Wait for the user's task before starting work.", true, _agentLanguageCode);
            // Claude receives the client's system instructions out of band, so
            // they apply to every in-session request, not just the first one.
            if (agent.Key == "claude" && !args.Contains("--append-system-prompt", StringComparison.Ordinal))
                args = $"--append-system-prompt {CommandLine.QuoteArgument(LanguageService.InstructionFor(_agentLanguageCode))} {args}";
        }

        // Besides the agent key, the executable's file name is compared without its extension and
        // ignoring case. A full path whose bare name equals the key therefore counts as well.
        var isClaude = agent?.Key == "claude"
            || string.Equals(Path.GetFileNameWithoutExtension(command), "claude", StringComparison.OrdinalIgnoreCase);
        ResetAgentStatCards(isClaude);
        // Stats collection starts only when the environment is initialized. Otherwise it is
        // stopped.
        if (isClaude && _runtimeOptions.InitializeEnvironment) _claudeStats.Start(workDir);
        else _claudeStats.Stop();

        // A harness run takes the dispatcher's task when there is one;
        // otherwise fresh work is wrapped into a harness invocation.
        if (agent?.Style == ClaudeLauncherService.PromptStyle.Harness)
        {
            // An assignment's task and MaxRounds take priority. Arguments that start with "run "
            // are kept as they are. Any other non-empty text becomes the task with 25 rounds, and
            // empty arguments become "Run the next step.".
            var fromPreset = args.Trim();
            if (assignment != null)
            {
                args = ClaudeLauncherService.BuildAgentArgs(agent, workDir, assignment.Task, selectedModel, assignment.MaxRounds, _agentLanguageCode)
                    .TrimStart();
            }
            else if (string.IsNullOrEmpty(fromPreset) || !fromPreset.StartsWith("run ", StringComparison.Ordinal))
            {
                var task = string.IsNullOrEmpty(fromPreset) ? "Run the next step." : fromPreset;
                args = ClaudeLauncherService
                    .BuildAgentArgs(agent, workDir, task, AgentSelectedModel, 25, _agentLanguageCode)
                    .TrimStart();
            }
        }

        // The model flag is merged into the final argument line, and the helper is told whether
        // this is a harness agent.
        args = WithModelFlag(
            args,
            modelFlag,
            agent?.Style == ClaudeLauncherService.PromptStyle.Harness);
        // A skip-permission flag is added only when the user enabled bypass mode and the security
        // verdict allowed it.
        if (AgentBypassMode && skipPermissions)
        {
            // The match is on the exact command string, so only two bare command names get a flag.
            // A path or any other command gets none.
            var perm = command switch
            {
                "claude" => "--dangerously-skip-permissions",
                "devin" => "--yolo",
                _ => ""
            };
            if (!string.IsNullOrEmpty(perm)) args = string.IsNullOrEmpty(args) ? perm : $"{perm} {args}";
        }
        var isHarness = agent?.Style == ClaudeLauncherService.PromptStyle.Harness;
        // An unregistered machine still runs a harness agent; only this diagnostic is emitted.
        if (isHarness && !_dispatch.IsRegistered)
            OnDispatchDiagnostic("[dispečink] tenhle stroj není přihlášený — běh poběží lokálně, bez dashboardu a bez dálkového řízení");

        // A Harness run is coordinated: it goes on the wire. A Preset run stays local.
        if (isHarness && _dispatch.IsRegistered)
        {
            // Re-subscribe so the handler is attached exactly once.
            _dispatch.CommandReceived -= HandleDispatchCommandAsync;
            _dispatch.CommandReceived += HandleDispatchCommandAsync;

            string? runId;
            var adopt = assignment;
            // The stash is cleared before any await, so the finally block of
            // StartAgentGuardedAsync does not fail a run that is adopted or started here.
            _pendingAssignment = null;
            _pendingAssignmentWorkDir = null;
            if (adopt != null)
            {
                // The dispatcher chose this run: adopt it instead of opening a new one.
                if (!_dispatch.AdoptRun(adopt))
                {
                    // A refused adoption is reported as a failure on the assigned run. The method
                    // returns before any local process starts.
                    await _dispatch.FailRunAsync(adopt.Id, "tento stroj přidělený běh nepřevzal; nejspíš už jeden vede");
                    AgentIsRunning = false;
                    AgentStatus = "přidělený běh nebylo možné převzít";
                    return;
                }
                runId = adopt.Id;
            }
            else
            {
                // A fresh run is opened with the task and round limit read back from the final
                // arguments, so the service sees what will actually be launched.
                runId = await _dispatch.StartRunAsync(ClaudeLauncherService.TaskFromArgs(workDir, args), agent!.Key, selectedModel, ClaudeLauncherService.MaxRoundsFromArgs(args), workDir);
            }
            if (runId == null)
                OnDispatchDiagnostic("[dispečink] běh se nepodařilo ohlásit — poběží jen lokálně, bez dashboardu a bez dálkového řízení");
            if (runId != null)
            {
                // Coordination must never stop the local run: the agent runs
                // standalone if the service is unreachable or the run is refused.
                // The run's id goes into the argv so the harness reports under it.
                args = ClaudeLauncherService.WithHarnessRunId(args, runId);
                // Any earlier bridge is disposed first, so at most one bridge is held at a time.
                _longHorizonBridge?.Dispose();
                _longHorizonBridge = new LongHorizonBridgeService(workDir, runId, _dispatch);
                _dispatch.ReportEvent("run_started", new { agentKey = agent!.Key, source = "backend" });
                await _dispatch.ReportStatusAsync("starting");
                // The bridge starts only after the "starting" status has been awaited.
                _longHorizonBridge.Start();
                // The dashboard call is not awaited and needs a session token.
                if (License?.SessionToken is { } token) OpenDashboardOnceAsync(token);
            }
        }

        // This second cancellation check covers shutdowns that happen during the dispatch awaits
        // above, before the local run is recorded.
        _lifetime.Token.ThrowIfCancellationRequested();
        // The recorded run keeps the final command and arguments, the preflight worktree and
        // branch, and the task read back from the arguments.
        _activeAgentRun = BeginLocalRun(new RecoverableRun
        {
            ResponseLanguage = _agentLanguageCode,
            Kind = "agent",
            Command = command,
            Arguments = args,
            AgentKey = request.AgentKey,
            WorkingDirectory = workDir,
            Worktree = preflight.Worktree,
            Branch = preflight.Branch,
            Model = selectedModel ?? "",
            Task = ClaudeLauncherService.TaskFromArgs(workDir, args),
            RequiresGsd = request.RequiresGsd
        });
        // The stop flag is reset for each run, so an earlier operator stop cannot mark this run as
        // cancelled.
        _agentStopWasRequested = false;
        _audit.Agent("start", $"{command} {args}".Trim() + $" (cwd: {workDir})", "ok");

        // A Preset run announces itself too, so this machine shows up in the
        // device list. A Harness run already reports through its coordination run.
        if (!isHarness && _runtimeOptions.InitializeEnvironment)
            EnqueueDispatch(() => AnnounceRunAsync(workDir, agent?.Key ?? request.AgentKey, args));

        // A new completion source is created for each run. RunContinuationsAsynchronously keeps
        // waiters from running inline inside OnAgentProcessExited's TrySetResult call.
        _agentExitCompletion = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        AgentIsRunning = true;
        AgentStatus = "Běží";
        (AgentStart as RelayCommand)?.RaiseCanExecuteChanged();
        (AgentStop as RelayCommand)?.RaiseCanExecuteChanged();

        _pendingAssignmentWorkDir = null;
        // This call hands the command, the arguments and the directory to the handler that
        // launches the process.
        AgentStartRequested(command, args, workDir);
        // AgentIsRunning is checked again after the launch call. If it has already been cleared,
        // "running" is not reported for a run that has exited.
        if (isHarness && _dispatch.CurrentRunId != null && AgentIsRunning)
        {
            await _dispatch.ReportStatusAsync("running");
        }
    }

    /// <summary>
    /// Returns false only when the machine is busy. It returns true when the assignment was stashed
    /// and a start was posted, and also when it was rejected and its run closed.
    /// </summary>
    private async Task<bool> HandleAssignmentAsync(DispatchService.Assignment assignment)
    {
        var busy = false;
        string? rejection = null;
        // All checks and field changes run on the UI thread, so they cannot interleave with a
        // start that is in progress.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // A stashed assignment counts as busy, so at most one assignment waits for its start
            // at a time.
            if (_shuttingDown || AgentIsChecking || AgentIsRunning || _agentStartQueued || _pendingAssignment != null)
            {
                busy = true;
                return;
            }
            var agent = ClaudeLauncherService.FindAgent(assignment.Agent);
            // Only harness agents can take remote assignments; any other key is rejected.
            if (agent?.Style != ClaudeLauncherService.PromptStyle.Harness)
            {
                rejection = $"Unsupported remote agent '{assignment.Agent}'.";
                return;
            }

            // The open project is tried first, then the selected path. Both must exist on disk.
            var directory = CurrentProject?.RootPath;
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                directory = SelectedProjectPath;
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                rejection = "No project is open on the assigned computer. Open the intended project in Lorrino and run the task again.";
                return;
            }

            _pendingAssignment = assignment;
            // The stash and its full path are read by the posted start. StartAgentAsync then
            // adopts the assignment or lets the guard fail it.
            _pendingAssignmentWorkDir = Path.GetFullPath(directory);
            AgentSelectedPreset = agent.DisplayName;
            ApplyAgentPreset(agent.DisplayName);
            RefreshAgentModels();
            if (!string.IsNullOrWhiteSpace(assignment.Model) && AgentModelOptions.Contains(assignment.Model))
            {
                // The assigned model is applied only when the agent offers it; otherwise the
                // current selection stays.
                AgentSelectedModel = assignment.Model;
            }
            AgentArgs = assignment.Task;
            CurrentView = ViewKind.Agent;
            // The start is posted rather than called directly, so it runs after this delegate
            // returns and goes through the guard in StartAgentGuardedAsync.
            Dispatcher.UIThread.Post(() => StartAgent(null), DispatcherPriority.Background);
        });
        // Here busy is the only case that returns false.
        if (busy) return false;
        if (rejection == null) return true;

        // The assignment may not have started a local process, but it still
        // owns the run. Leaving it active would make later identical prompts
        // resolve to the dead lease.
        if (_dispatch.AdoptRun(assignment))
        {
            _dispatch.ReportEvent("assignment_rejected", new { reason = rejection });
            // The adopted run is closed with a "failed" status carrying the rejection text. If
            // adoption fails, the run is failed by its id instead.
            await _dispatch.ReportStatusAsync("failed", 0, rejection);
        }
        else
        {
            await _dispatch.FailRunAsync(assignment.Id, rejection);
        }
        return true;
    }

    /// <summary>
    /// A Preset run opens a run under the same account as everything else,
    /// so every computer doing this account's work appears in the devices.
    /// </summary>
    private async Task AnnounceRunAsync(string workDir, string agentKey, string args)
    {
        // An unregistered machine announces nothing.
        if (!_dispatch.IsRegistered) return;
        try
        {
            // Removing the handler first keeps repeated announcements from attaching it more than
            // once.
            _dispatch.CommandReceived -= HandleDispatchCommandAsync;
            _dispatch.CommandReceived += HandleDispatchCommandAsync;
            var runId = await _dispatch.StartRunAsync(ClaudeLauncherService.TaskFromArgs(workDir, args), agentKey, AgentSelectedModel, ClaudeLauncherService.MaxRoundsFromArgs(args), workDir);
            if (runId != null)
                _dispatch.ReportEvent("run_started", new { agentKey, args });
            // "running" is reported even when no run id came back. Any exception in this block is
            // swallowed.
            await _dispatch.ReportStatusAsync("running");
        }
        catch { /* announcing the run is not required to run it */ }
    }

    private void OnDispatchDiagnostic(string message)
    {
        // The message is posted to the UI thread because it can come from background
        // continuations. It is appended to the output and also becomes the status.
        Dispatcher.UIThread.Post(() =>
        {
            AgentOutput = AgentOutput + "\n" + message + "\n";
            StatusMessage = message;
        });
    }

    /// <summary>
    /// Acts on a forwarded instruction and reports whether it could be applied.
    /// A rejection is final: the dispatch records it instead of reporting a
    /// result that never took effect.
    /// </summary>
    private async Task<(string Outcome, string Detail)> HandleDispatchCommandAsync(DispatchService.Command command)
    {
        // A harness run's instructions go to its bridge; only the bare
        // agents answer them here.
        if (_longHorizonBridge is { } bridge
            && command.Kind is "stop" or "abort" or "instructions")
        {
            // Stop, abort and instructions go to the bridge whenever one exists, and its outcome
            // is returned unchanged.
            var outcome = await bridge.ApplyCommandAsync(command).ConfigureAwait(true);
            // An applied stop or abort is the operator's own close, not a failure.
            if (outcome.Item1 == "applied"
                && command.Kind is "stop" or "abort")
            {
                // The flag makes the later exit report the run as cancelled instead of failed.
                _agentStopWasRequested = true;
            }
            if (outcome.Item1 == "applied" && command.Kind == "instructions")
            {
                var text = command.Payload.TryGetProperty("text", out var t) ? t.GetString() : null;
                // Applied instructions start a new launch at the project root with the default
                // agent key, no model, and the text as the prompt.
                Dispatcher.UIThread.Post(() => StartAgentAt(CurrentProject?.RootPath ?? SelectedProjectPath, "claude", "", text ?? ""));
            }
            return outcome;
        }

        switch (command.Kind)
        {
            case "stop":
            case "abort":
                // A stop for a machine with nothing running is rejected rather than reported as
                // applied.
                if (!AgentIsRunning)
                    return ("rejected", "na tomto stroji už nic neběží");

                _agentStopWasRequested = true;
                // The stop flag is set before StopAgent runs on the UI thread, so the exit that
                // follows is counted as the operator's close.
                await Dispatcher.UIThread.InvokeAsync(StopAgent);
                return ("applied", command.Kind == "abort" ? "běh přerušen" : "běh zastaven s uložením kontextu");

            case "instructions":
                var text = command.Payload.TryGetProperty("text", out var t) ? t.GetString() : null;
                // Null or whitespace-only text is rejected before anything is echoed.
                if (string.IsNullOrWhiteSpace(text)) return ("rejected", "prázdné instrukce");
                // They are echoed into the output. "Instructions applied" is
                // what a driver acts on, and these reach no one.
                Dispatcher.UIThread.Post(() =>
                {
                    AgentOutput += "\n[instructions] " + text + "\n";
                    StatusMessage = "Instrukce přijaty: " + text;
                });
                // The text is shown locally, but the result is still a rejection.
                return ("rejected", "tenhle agent neumí přebírat instrukce za běhu; text je jen vypsán ve výstupu");

            default:
                // Any other command kind is rejected, and the message names the kind.
                return ("rejected", $"pokyn '{command.Kind}' tenhle klient neumí");
        }
    }

    public void OnAgentProcessExited(int exitCode)
    {
        // The local run is closed first, with the stop flag deciding whether it counts as the
        // operator's close.
        FinishLocalRun(false, exitCode, _agentStopWasRequested);
        var bridge = _longHorizonBridge;
        // The bridge is taken out of the field, so a later start cannot reuse it, and is handed to
        // the close task.
        _longHorizonBridge = null;
        AgentIsRunning = false;
        AgentStatus = $"stopped (exit {exitCode})";
        _claudeStats.Stop();
        _audit.Agent("exit", $"{AgentCommand} skončil s kódem {exitCode}", exitCode == 0 ? "ok" : "failed");
        (AgentStart as RelayCommand)?.RaiseCanExecuteChanged();
        (AgentStop as RelayCommand)?.RaiseCanExecuteChanged();

        // The user's own close is not a failure.
        var stopped = _agentStopWasRequested;
        // The flag is copied into a local and then reset, so the queued close keeps this run's
        // value even if a new run starts first.
        _agentStopWasRequested = false;

        // The close is queued behind any pending announcement, so an announced run is opened
        // before it is closed.
        if (_runtimeOptions.InitializeEnvironment)
            EnqueueDispatch(() => CloseDispatchRunAsync(exitCode, stopped, bridge));

        // TrySetResult runs last and tolerates repeated exits, so anyone awaiting the exit sees a
        // finished local state.
        _agentExitCompletion?.TrySetResult(exitCode);
    }

    private void EnqueueDispatch(Func<Task> action)
    {
        lock (_dispatchLifecycleSync)
        {
            // Each action is chained after the previous task under the lock, so dispatch reports
            // run strictly one after another in the order they were queued.
            _dispatchLifecycle = RunDispatchAfterAsync(_dispatchLifecycle, action);
        }
    }

    private static async Task RunDispatchAfterAsync(Task previous, Func<Task> action)
    {
        // A failed earlier step is swallowed, so the chain goes on.
        try { await previous.ConfigureAwait(false); }
        catch { /* keep the account sequential after a failed report */ }
        // A failing action is swallowed too, so the returned task never faults and the next step
        // in the chain always runs.
        try { await action().ConfigureAwait(false); }
        catch { /* local completion must not wait on the coordination service */ }
    }

    private async Task CloseDispatchRunAsync(int exitCode, bool stopped, LongHorizonBridgeService? bridge)
    {
        if (bridge != null)
        {
            // The bridge gets up to two seconds to drain. It is disposed whether or not the drain
            // succeeds.
            try { await bridge.DrainAsync(TimeSpan.FromSeconds(2)); }
            catch { /* reporting the outcome is best effort */ }
            bridge.Dispose();
        }

        // Close the coordination run so it does not stay "running" after the
        // agent has exited. A bare agent has no run.
        if (_dispatch.CurrentRunId != null)
        {
            // For example, a stopped run is "cancelled" whatever its exit code, exit 0 gives
            // "completed", and exit 3 gives "failed" with "exit 3".
            var (status, error) = stopped ? ("cancelled", "zastaveno obsluhou")
                : exitCode == 0 ? ("completed", "")
                : ("failed", $"exit {exitCode}");
            try
            {
                // The exit event is sent before the final status, and any error in either is
                // swallowed.
                _dispatch.ReportEvent("run_exited", new { exitCode, stopped });
                await _dispatch.ReportStatusAsync(status, 0, error);
            }
            catch { /* local completion must not wait on the dispatcher */ }
        }
    }
}
