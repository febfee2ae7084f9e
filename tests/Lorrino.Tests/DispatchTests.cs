/*
 * Integration tests for DispatchService, which registers this machine as a runner with a backend,
 * starts and reports runs, relays remote commands and assignments, and keeps unsent run events in
 * a per-run outbox file. Each test gets its own BackendServer, whose URL goes into
 * LORRINO_BACKEND_URL, a temporary work directory and a fresh account token from sign-up. The
 * backend's /v1/test endpoints expose a run's record and create assignments, letting tests check
 * what actually arrived. Harness tests start the lh-harness agent and connect it through
 * LongHorizonBridgeService, which forwards its status and event files and applies commands to it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Lorrino.Services;
using Lorrino.Services.Platform;
using Lorrino.ViewModels;

namespace Lorrino.Tests;

/// <summary>
/// Tests in one xUnit collection run one after another, which matters because the backend URL is a
/// process-wide environment variable.
/// </summary>
[Collection("backend")]
public sealed class DispatchTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test has its own server and work
    /// directory.
    /// </summary>
    private readonly BackendServer _server = new();
    private readonly string _work = Directory.CreateTempSubdirectory("lorrino-dispatch-").FullName;

    /// <summary>
    /// Set before any service is built, so each DispatchService and AuthService in the test talks
    /// to this server; the offline test overwrites it.
    /// </summary>
    public DispatchTests() => Environment.SetEnvironmentVariable("LORRINO_BACKEND_URL", _server.Url);

    public void Dispose()
    {
        _server.Dispose();
        // Recursive, because the bridge and harness leave a .lh-harness tree inside the work
        // directory.
        Directory.Delete(_work, recursive: true);
    }

    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>
    /// Each call creates a new account; its session token is the bearer for every later request.
    /// </summary>
    private static async Task<string> SignUpAsync() =>
        (await new AuthService().RegisterAsync("petr@firma.cz", "tajne-heslo-1")).SessionToken;

    /// <summary>
    /// "dilna" is the runner name later expected in the runner and run lists.
    /// </summary>
    private static async Task<DispatchService> RegisteredAsync(string token)
    {
        var dispatch = new DispatchService();
        await dispatch.RegisterAsync(token, "dilna");
        return dispatch;
    }

    /// <summary>stubs/bin on PATH (lh-harness) and the lh_harness stand-in module for the bridge's control helper.</summary>
    private static StandInEnvironment HarnessEnvironment() => new(null,
        ("PYTHONPATH", Path.Combine(SampleProject.RepoRoot, "stubs", "python")), ("LH_HARNESS_ROUND_DELAY", "0.2"));

    /// <summary>
    /// Reaches backend endpoints that DispatchService does not wrap. EnsureSuccessStatusCode makes
    /// any non-success reply throw, so a failed call fails the test.
    /// </summary>
    private async Task<JsonElement> BackendAsync(HttpMethod method, string path, string token, object? body = null)
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(method, _server.Url + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null) request.Content = JsonContent.Create(body);
        using var response = await http.SendAsync(request, Ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>(Ct);
    }

    /// <summary>The stand-in's test-only record of a run: its summary, claim, arrival log, events and commands.</summary>
    private Task<JsonElement> RecordAsync(string token, string runId) => BackendAsync(HttpMethod.Get, "/v1/test/runs/" + runId, token);

    /// <summary>
    /// Probes once, then every 100 ms while the condition fails, for at most 15 seconds (150
    /// waits). The final assert carries the last value, so a timeout shows what was actually seen.
    /// </summary>
    private static async Task<T> UntilAsync<T>(Func<Task<T>> probe, Func<T, bool> done)
    {
        var value = await probe();
        for (var waited = 0; !done(value) && waited < 15_000; waited += 100)
        {
            await Task.Delay(100, Ct);
            value = await probe();
        }
        Assert.True(done(value), $"not reached: {value}");
        return value;
    }

    /// <summary>
    /// Event kinds in the order the backend stored them.
    /// </summary>
    private static string[] Kinds(JsonElement record) =>
        [.. record.GetProperty("events").EnumerateArray().Select(e => e.GetProperty("kind").GetString()!)];

    /// <summary>
    /// Builds the agent's arguments the way the app does, then tags them with the run id so the
    /// harness writes its files under the run the bridge watches.
    /// </summary>
    private static Process StartHarness(string workDir, string task, string? model, int maxRounds, string runId)
    {
        var agent = ClaudeLauncherService.FindAgent("lh-harness")!;
        var args = ClaudeLauncherService.WithHarnessRunId(
            ClaudeLauncherService.BuildAgentArgs(agent, workDir, task, model, maxRounds).TrimStart(), runId);
        var harness = Process.Start(ProcessLauncher.Create(agent.Executable, args, workDir))!;
        // Both pipes are drained and discarded so the child never blocks on a full output buffer.
        _ = harness.StandardOutput.ReadToEndAsync();
        _ = harness.StandardError.ReadToEndAsync();
        return harness;
    }

    [Fact]
    public async Task RegisteredMachineAppearsInTheAccountsRunnerList()
    {
        // Registering twice with one token must reuse the machine id and leave one runner entry,
        // not two.
        var token = await SignUpAsync();
        using var dispatch = await RegisteredAsync(token);
        using var again = await RegisteredAsync(token);

        Assert.True(dispatch.IsRegistered);
        Assert.Equal(dispatch.MachineId, again.MachineId);
        var runner = Assert.Single(await new AuthService().GetRunnersAsync(token));
        Assert.Equal((dispatch.MachineId, "dilna", "online"), (runner.Id, runner.Name, runner.Status));
    }

    [Fact]
    public async Task ReportedRunEndsInTheRunListWithItsRoundsAndEventsBeforeEachStatus()
    {
        var token = await SignUpAsync();
        using var dispatch = await RegisteredAsync(token);

        // Returns the new run id and makes it the session's current run.
        var runId = await dispatch.StartRunAsync("Napiš testy", "claude", "sonnet", 5, _work);
        Assert.NotNull(runId);
        Assert.Equal(runId, dispatch.CurrentRunId);
        // ReportEvent is not awaited, yet the arrival log below shows each event stored before the
        // status reported after it.
        dispatch.ReportEvent("run_started", new { agentKey = "claude", args = "--model sonnet" });
        await dispatch.ReportStatusAsync("running", 1);
        dispatch.ReportEvent("round_completed", new { round = 2 });
        dispatch.ReportEvent("run_exited", new { exitCode = 0, stopped = false });
        // A terminal status clears CurrentRunId.
        await dispatch.ReportStatusAsync("completed", 2);

        Assert.Null(dispatch.CurrentRunId);
        // An empty filter lists every run; 50 is the page size.
        var run = Assert.Single(await dispatch.ListRunsAsync(token, "", 50));
        Assert.Equal((runId, "completed", false, 2, dispatch.MachineId, "dilna", _work),
            (run.Id, run.Status, run.Active, run.RoundsRun, run.RunnerId, run.RunnerName, run.WorkDir));
        Assert.NotNull(run.EndedAt);
        // Built with this machine's id, so WhereText reads "tento stroj"; RoundsText is rounds run
        // over the maximum, 2 of 5 giving "2/5", and AgentLine joins agent and model.
        var card = new RunViewModel(run, dispatch.MachineId);
        Assert.Equal(("hotovo", "2/5", "claude · sonnet", "tento stroj"), (card.StatusText, card.RoundsText, card.AgentLine, card.WhereText));

        var record = await RecordAsync(token, runId);
        Assert.Equal(["event:run_started", "status:running", "event:round_completed", "event:run_exited", "status:completed"],
            record.GetProperty("log").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal("--model sonnet", record.GetProperty("events")[0].GetProperty("payload").GetProperty("args").GetString());
        // Once delivered, the run's outbox file is removed from the default directory.
        Assert.False(File.Exists(Path.Combine(RunEventQueue.DefaultDirectory, runId + ".jsonl")));
    }

    [Fact]
    public async Task RunsListAllOrActiveAndAStopFromTheListReachesTheHarnessAndItsOutcomeComesBack()
    {
        using var env = HarnessEnvironment();
        var token = await SignUpAsync();
        using var first = await RegisteredAsync(token);
        // A second session on the same machine; the first run is completed before the second
        // starts.
        using var second = first.CreateSession();
        var ended = await first.StartRunAsync("Hotová práce", "claude", null, 0, _work);
        await first.ReportStatusAsync("completed");

        const string task = "Projdi celý projekt";
        var runId = await second.StartRunAsync(task, "lh-harness", null, 25, _work);
        Assert.NotNull(runId);
        // Subscribing the bridge lets a command that reaches the second session be applied to the
        // harness.
        using var bridge = new LongHorizonBridgeService(_work, runId, second);
        second.CommandReceived += bridge.ApplyCommandAsync;
        bridge.Start();
        using var harness = StartHarness(_work, task, null, 25, runId);

        // Waits until exactly one run is active and it reports running.
        var active = await UntilAsync(() => first.ListRunsAsync(token, "active", 50), runs => runs is [{ Status: "running" }]);
        Assert.Equal(runId, active[0].Id);
        // Listing all runs puts the newer, active run ahead of the completed one.
        Assert.Equal([runId, ended], (await first.ListRunsAsync(token, "", 50)).Select(r => r.Id));
        var card = new RunViewModel(active[0], first.MachineId);
        Assert.True(card.IsThisMachine && card.IsLive);

        // Null means the backend accepted the stop; the card's revision is the one seen in the
        // list.
        Assert.Null(await first.SendRunCommandAsync(token, card.Id, "stop", card.Revision));
        await harness.WaitForExitAsync(Ct);
        // Lets the bridge forward what the harness wrote just before it exited.
        await bridge.DrainAsync(TimeSpan.FromMilliseconds(300));

        Assert.Equal(0, harness.ExitCode);
        // The outcome is filled in only after the harness's answer is reported back, so the test
        // polls for it.
        var command = (await UntilAsync(() => RecordAsync(token, runId),
            r => r.GetProperty("commands")[0].GetProperty("outcome").ValueKind == JsonValueKind.String)).GetProperty("commands")[0];
        Assert.Equal(("stop", "applied", "LongHorizon přijal požadavek na bezpečné zastavení"),
            (command.GetProperty("kind").GetString(), command.GetProperty("outcome").GetString(), command.GetProperty("detail").GetString()));
        var run = (await first.ListRunsAsync(token, "", 50))[0];
        Assert.Equal(("cancelled", false), (run.Status, run.Active));
        // The stop took effect before the harness reached its 25 rounds.
        Assert.True(run.RoundsRun < 25);
        Assert.Null(second.CurrentRunId);
        Assert.Empty(await first.ListRunsAsync(token, "active", 50));
    }

    [Fact]
    public async Task RemoteHarnessAssignmentIsTakenAndItsEventsAndStatusReachTheBackendThroughTheBridge()
    {
        using var env = HarnessEnvironment();
        var token = await SignUpAsync();
        using var dispatch = await RegisteredAsync(token);
        // Continuations run asynchronously, so SetResult inside the background task does not
        // resume the test on that thread.
        var finished = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);

        // As the app's assignment handler and agent start do for a harness assignment.
        dispatch.AssignmentHandler = a =>
        {
            // Declining returns false, which leaves the assignment free to be offered elsewhere;
            // non-harness agents are declined, as is any assignment AdoptRun refuses.
            if (ClaudeLauncherService.FindAgent(a.Agent)?.Style != ClaudeLauncherService.PromptStyle.Harness || !dispatch.AdoptRun(a))
                return Task.FromResult(false);
            // The work runs in the background so the handler can answer true at once.
            _ = Task.Run(async () =>
            {
                var bridge = new LongHorizonBridgeService(_work, a.Id, dispatch);
                dispatch.ReportEvent("run_started", new { agentKey = a.Agent, source = "backend" });
                await dispatch.ReportStatusAsync("starting");
                bridge.Start();
                using var harness = StartHarness(_work, a.Task, a.Model, a.MaxRounds, a.Id);
                await dispatch.ReportStatusAsync("running");
                await harness.WaitForExitAsync();
                await bridge.DrainAsync(TimeSpan.FromMilliseconds(300));
                bridge.Dispose();
                finished.SetResult(harness.ExitCode);
            });
            return Task.FromResult(true);
        };
        // Creates an assignment for this runner; the backend then offers it to the handler above.
        var assigned = await BackendAsync(HttpMethod.Post, "/v1/test/assignment", token,
            new { runner_id = dispatch.MachineId, agent = "lh-harness", model = "sonnet", task = "Oprav přihlášení", max_rounds = 3 });
        var runId = assigned.GetProperty("id").GetString()!;

        Assert.Equal(0, await finished.Task.WaitAsync(TimeSpan.FromSeconds(20), Ct));
        var record = await RecordAsync(token, runId);
        Assert.True(record.GetProperty("claimed").GetBoolean());
        Assert.Equal(("completed", 3), (record.GetProperty("status").GetString(), record.GetProperty("rounds_run").GetInt32()));
        // The first run_started comes from the handler, the second from the harness through the
        // bridge; three rounds match max_rounds.
        Assert.Equal(["run_started", "run_started", "round_started", "round_completed", "round_started", "round_completed",
            "round_started", "round_completed", "run_completed"], Kinds(record));
        Assert.StartsWith("Oprav přihlášení", record.GetProperty("events")[1].GetProperty("payload").GetProperty("task").GetString());
        Assert.Null(dispatch.CurrentRunId);
    }

    [Fact]
    public async Task StopWithAStaleRevisionIsRefusedWithTheServersText()
    {
        var token = await SignUpAsync();
        using var dispatch = await RegisteredAsync(token);
        var runId = await dispatch.StartRunAsync("Práce", "claude", null, 0, _work);
        // The revision is captured before the status changes to running.
        var seen = Assert.Single(await dispatch.ListRunsAsync(token, "active", 50));
        await dispatch.ReportStatusAsync("running", 1);

        // The status change made the captured revision stale, so the stop is refused with the
        // server's own message and no command is stored.
        Assert.Equal("Běh se mezitím změnil. Obnov seznam a zkus to znovu.",
            await dispatch.SendRunCommandAsync(token, seen.Id, "stop", seen.Revision));
        Assert.Empty((await RecordAsync(token, runId!)).GetProperty("commands").EnumerateArray());
    }

    [Fact]
    public async Task StopSentRoundsAfterTheListLoadedIsQueuedForTheRun()
    {
        var token = await SignUpAsync();
        using var dispatch = await RegisteredAsync(token);
        var runId = await dispatch.StartRunAsync("Práce", "claude", null, 0, _work);
        await dispatch.ReportStatusAsync("running", 1);
        // Here the list is read after the status became running; later round counts alone leave
        // the stop accepted and queued.
        var seen = Assert.Single(await dispatch.ListRunsAsync(token, "active", 50));
        await dispatch.ReportStatusAsync("running", 2);
        await dispatch.ReportStatusAsync("running", 3);

        Assert.Null(await dispatch.SendRunCommandAsync(token, seen.Id, "stop", seen.Revision));
        Assert.Equal("stop", (await RecordAsync(token, runId!)).GetProperty("commands")[0].GetProperty("kind").GetString());
    }

    [Fact]
    public async Task AnAssignmentABusyTabDeclinesGoesToTheNextTabAndTheLicencesRunLimitHolds()
    {
        var token = await SignUpAsync();
        using var busy = await RegisteredAsync(token);
        using var free = busy.CreateSession();
        var offered = new List<string>();
        // Handlers may run on other threads, hence the lock on the shared list.
        busy.AssignmentHandler = a => { lock (offered) offered.Add("busy"); return Task.FromResult(false); };
        free.AssignmentHandler = a => { lock (offered) offered.Add("free"); return Task.FromResult(free.AdoptRun(a)); };
        var diagnostics = new List<string>();
        busy.Diagnostic += diagnostics.Add;

        var runId = (await BackendAsync(HttpMethod.Post, "/v1/test/assignment", token,
            new { runner_id = busy.MachineId, agent = "lh-harness", task = "Úkol", max_rounds = 3 })).GetProperty("id").GetString();

        await UntilAsync(() => RecordAsync(token, runId!), r => r.GetProperty("claimed").GetBoolean());
        // The assignment the busy session declined went next to the other session on the same
        // machine.
        Assert.Equal(["busy", "free"], offered);
        Assert.Equal((null, runId), (busy.CurrentRunId, free.CurrentRunId));
        // The free plan runs one run at a time: the other tab's new run is refused, and the local run goes on without it.
        Assert.Null(await busy.StartRunAsync("Další", "claude", null, 0, _work));
        Assert.Contains(diagnostics, d => d.Contains("nejvýš 1 souběžný"));
    }

    [Fact]
    public async Task NothingThrowsWhenTheBackendIsUnreachableAndEventsWaitInTheOutbox()
    {
        // A free port with nothing listening, so every request fails to connect.
        Environment.SetEnvironmentVariable("LORRINO_BACKEND_URL", "http://127.0.0.1:" + Wait.FreePort());
        using var dispatch = new DispatchService();

        // Registration is the only call expected to throw; the rest return null, empty lists or an
        // error text.
        await Assert.ThrowsAnyAsync<Exception>(() => dispatch.RegisterAsync("token", null));
        Assert.False(dispatch.IsRegistered);
        Assert.Null(await dispatch.StartRunAsync("Práce", "claude", null, 0, _work));
        Assert.Empty(await dispatch.ListRunsAsync("token", "", 50));
        Assert.StartsWith("Server není dostupný", await dispatch.SendRunCommandAsync("token", "r_1", "stop", 1));
        await dispatch.FailRunAsync("r_1", "důvod");

        // A unique id keeps this outbox file apart from others in the shared default directory.
        var runId = "r_offline" + Guid.NewGuid().ToString("N")[..8];
        Assert.True(dispatch.AdoptRun(new DispatchService.Assignment(runId, "lh-harness", null, "Úkol", 3)));
        // A session that already holds a run refuses a second assignment.
        Assert.False(dispatch.AdoptRun(new DispatchService.Assignment("r_other", "lh-harness", null, "Úkol", 3)));
        dispatch.ReportEvent("run_started", new { agentKey = "lh-harness" });
        // Even offline a terminal status clears the current run, while the event stays queued on
        // disk.
        await dispatch.ReportStatusAsync("failed", 0, "bez spojení");
        Assert.Null(dispatch.CurrentRunId);
        var queue = new RunEventQueue(runId);
        Assert.Equal("run_started", Assert.Single(queue.Pending()).Kind);
        // Deletes the file this test left in the default outbox directory.
        queue.Delete();
    }

    [Fact]
    public async Task EventsLeftUnsentByAnEarlierAppRunAreSentWhenTheMachineRegisters()
    {
        var token = await SignUpAsync();
        using var earlier = await RegisteredAsync(token);
        var runId = await earlier.StartRunAsync("Práce", "claude", null, 0, _work);
        // Written straight to the outbox, as if the app had ended before sending it.
        new RunEventQueue(runId!).Enqueue("round_completed", new { round = 1 });

        // Registering another session sends events left in the outbox for the account's runs.
        using var later = await RegisteredAsync(token);

        var record = await UntilAsync(() => RecordAsync(token, runId!), r => r.GetProperty("events").GetArrayLength() > 0);
        Assert.Equal(["round_completed"], Kinds(record));
        await UntilAsync(() => Task.FromResult(new RunEventQueue(runId!).IsDrained), drained => drained);
    }

    [Fact]
    public async Task BridgeKeepsForwardingAfterAStatusFileWithANonStringStatusAndARoundThatIsNull()
    {
        var token = await SignUpAsync();
        using var dispatch = await RegisteredAsync(token);
        var runId = await dispatch.StartRunAsync("Práce", "lh-harness", null, 25, _work);
        var control = Path.Combine(_work, ".lh-harness", "runs", runId!, "control");
        Directory.CreateDirectory(control);
        // A numeric status and, below, a null round are malformed input the bridge must skip
        // without stopping.
        File.WriteAllText(Path.Combine(control, "status.json"), """{"status": 3}""");
        var events = Directory.CreateDirectory(Path.Combine(_work, ".lh-harness", "runs", runId!, "lh_harness", "role_orchestration")).FullName;
        File.WriteAllText(Path.Combine(events, "events.jsonl"), """{"event": "round_started", "round": null}""" + "\n");
        using var bridge = new LongHorizonBridgeService(_work, runId!, dispatch);
        bridge.Start();
        // Gives the bridge time to read the malformed files before a valid status replaces them.
        await Task.Delay(1_500, Ct);

        File.WriteAllText(Path.Combine(control, "status.json"), """{"status": "running", "round": null, "rounds_run": 2}""");

        await UntilAsync(() => dispatch.ListRunsAsync(token, "", 50), runs => runs is [{ Status: "running", RoundsRun: 2 }]);
        Assert.Equal(["round_started"], Kinds(await UntilAsync(() => RecordAsync(token, runId!), r => r.GetProperty("events").GetArrayLength() > 0)));
    }

    [Fact]
    public void QueueKeepsItsEventsWhenItsFileCannotBeReadWhileMarkingThemSent()
    {
        // Uses the work directory as the outbox folder, so the file is r_locked.jsonl there.
        var queue = new RunEventQueue("r_locked", _work);
        queue.Enqueue("round_started");
        queue.Enqueue("round_completed");

        // An exclusive open blocks MarkSent from reading the file, so it throws IOException.
        using (new FileStream(Path.Combine(_work, "r_locked.jsonl"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Throws<IOException>(() => queue.MarkSent([1]));

        // Both events stay pending; sequence numbers start at 1.
        Assert.Equal([1L, 2L], queue.Pending().Select(e => e.Seq));
    }
}
