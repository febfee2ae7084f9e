/*
 * Connects the app to a run-coordination backend over HTTP using snake_case JSON. One Machine
 * object holds the runner registration, the token, the HttpClient and the long-poll loop. Every
 * DispatchService made by CreateSession shares that Machine but keeps its own current run and
 * RunEventQueue. RegisterAsync starts PollAsync, which offers each assignment to the sessions in
 * turn and hands each command to the session leading that run. Events are posted in batches from
 * the run's queue, a per-session semaphore keeps them ahead of the status sent after them, and a
 * terminal status ends the session's run.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lorrino.Services.Platform;

namespace Lorrino.Services;

/// <summary>
/// Run coordination with the backend: registers this machine as a runner, takes remote run assignments and
/// commands from its work poll, reports run events (through the <see cref="RunEventQueue"/> outbox) and status,
/// lists the account's runs and sends stop/abort to them. Reporting never throws: the local run must not stop
/// for coordination. Each workspace tab has its own session (<see cref="CreateSession"/>) with its own run,
/// sharing the machine registration and its poll.
/// </summary>
public sealed class DispatchService : IDisposable
{
    public sealed record Assignment(string Id, string Agent, string? Model, string Task, int MaxRounds);

    /// <summary>
    /// The wire name of CommandId is "id". The other names follow the snake_case policy, for
    /// example RunId as run_id.
    /// </summary>
    public sealed record Command(
        [property: JsonPropertyName("id")] string CommandId,
        string RunId,
        string Kind,
        JsonElement Payload);

    /// <summary>
    /// Under the Web defaults with SnakeCaseLower, RunnerId reads from runner_id and CreatedAt from
    /// created_at. WorkDir is pinned to workdir, which the policy alone would have made work_dir.
    /// </summary>
    public sealed record RunSummary(
        string Id, int Revision, bool Active, long? RunnerId, string? Task, string? Model, string Agent, int MaxRounds,
        int RoundsRun, string Status, DateTimeOffset CreatedAt, DateTimeOffset? StartedAt, DateTimeOffset? EndedAt,
        string? AbortReason, string? RunnerName = null, [property: JsonPropertyName("workdir")] string? WorkDir = null);

    private sealed record WorkResponse(List<Assignment>? Assignments, List<Command>? Commands);
    private sealed record IdResponse(string? Id);
    private sealed record AckResponse(List<long>? Acked);
    private sealed record ErrorResponse(string? Error);

    /// <summary>
    /// Sent as wait=25 on every work request of the poll.
    /// </summary>
    private const int PollWaitSeconds = 25;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);
    /// <summary>
    /// In ReportStatusAsync, a status in this list ends the session's run; any other status keeps
    /// it.
    /// </summary>
    private static readonly string[] TerminalStatuses = ["completed", "failed", "cancelled", "incomplete", "blocked"];

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>What all sessions of this machine share: the registration, the HTTP client and the work poll.</summary>
    private sealed class Machine
    {
        public readonly HttpClient Http = BackendHttp.CreateClient();
        public readonly List<DispatchService> Sessions = [];
        /// <summary>
        /// Replaced on each Unregister. A poll started later gets a fresh token, while the old poll
        /// stays cancelled through the old token.
        /// </summary>
        public CancellationTokenSource Stop = new();
        public readonly string BaseUrl = BackendHttp.Url;
        /// <summary>
        /// Volatile because the poll loop and the senders read it on other threads while
        /// registration and Unregister change it.
        /// </summary>
        public volatile string? Token;
        public long? Id;
        public Task? Poll;
    }

    private readonly Machine _machine;
    /// <summary>
    /// Only the session made by the public constructor owns the Machine, and disposing it stops the
    /// poll for every session.
    /// </summary>
    private readonly bool _owner;
    /// <summary>
    /// Guards CurrentRunId and _queue together, so a reader never pairs one run's id with another
    /// run's queue.
    /// </summary>
    private readonly object _runLock = new();
    /// <summary>
    /// Allows one send at a time per session, which keeps event batches and a status posted after
    /// them in order.
    /// </summary>
    private readonly SemaphoreSlim _send = new(1, 1);
    private RunEventQueue? _queue;
    private bool _disposed;

    public DispatchService() : this(new Machine(), owner: true) { }

    private DispatchService(Machine machine, bool owner)
    {
        _machine = machine;
        _owner = owner;
        // Every session, the owner included, joins the list that OfferAsync and DeliverAsync
        // search.
        lock (machine.Sessions) machine.Sessions.Add(this);
    }

    public bool IsRegistered => _machine.Id != null;
    public long? MachineId => _machine.Id;
    public string? CurrentRunId { get; private set; }

    /// <summary>A remote command for this session's run; the outcome (applied|rejected|failed) is posted back.</summary>
    public event Func<Command, Task<(string Outcome, string Detail)>>? CommandReceived;

    /// <summary>Offered each remote assignment; true takes it (it is claimed), false leaves it for another session or a later poll.</summary>
    public Func<Assignment, Task<bool>>? AssignmentHandler { get; set; }

    /// <summary>A coordination problem worth telling the user; the local run goes on.</summary>
    public event Action<string>? Diagnostic;

    /// <summary>A new tab's session: the same machine registration and poll, its own run, outbox and handlers.</summary>
    public DispatchService CreateSession() => new(_machine, owner: false);

    /// <summary>
    /// A failed registration is reported and thrown. A successful one stores the token and id under
    /// the sessions lock. Registering again while a poll runs only refreshes the token and id; it
    /// starts neither a new poll nor the leftover resend.
    /// </summary>
    public async Task RegisterAsync(string sessionToken, string? machineName)
    {
        var body = new
        {
            name = machineName ?? Environment.MachineName,
            os = RuntimeInformation.OSDescription,
            machine_key = MachineKey(),
            app_version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0"
        };
        // Uses the token passed in, because the machine has no stored token until this call
        // succeeds.
        using var response = await SendAsync(HttpMethod.Post, "/v1/runners", body, sessionToken, CancellationToken.None).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var error = await ErrorTextAsync(response).ConfigureAwait(false);
            Report("[dispečink] stroj se nepodařilo zaregistrovat: " + error);
            throw new InvalidOperationException(error);
        }
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        lock (_machine.Sessions)
        {
            _machine.Token = sessionToken;
            _machine.Id = document.RootElement.GetProperty("id").GetInt64();
            if (_machine.Poll != null) return;
            // Taken here: Unregister may replace Stop before the poll starts running.
            var stop = _machine.Stop.Token;
            // The poll reads the machine's id and token on every request, so a later
            // re-registration takes effect without restarting it.
            _machine.Poll = Task.Run(() => PollAsync(stop));
        }
        // Not awaited, so sending leftover outboxes does not delay registration.
        _ = Task.Run(ResendLeftoverQueuesAsync);
    }

    /// <summary>Sign-out: the machine's work poll stops and its token is dropped; the next RegisterAsync starts a new poll.</summary>
    public void Unregister()
    {
        lock (_machine.Sessions)
        {
            // Cancelling the old source stops the running poll through the token it captured when
            // it started.
            _machine.Stop.Cancel();
            _machine.Stop = new CancellationTokenSource();
            (_machine.Token, _machine.Id, _machine.Poll) = (null, null, null);
        }
    }

    /// <summary>
    /// Never throws. Any failure is reported and gives null, and the session is left without a new
    /// run. On success the returned id becomes this session's run with a fresh outbox.
    /// </summary>
    public async Task<string?> StartRunAsync(string task, string agentKey, string? model, int maxRounds, string workDir)
    {
        try
        {
            // runner_id is null when the machine has not registered.
            var body = new { task, agent = agentKey, model, max_rounds = maxRounds, workdir = workDir, runner_id = _machine.Id };
            using var response = await SendAsync(HttpMethod.Post, "/v1/runs", body, _machine.Token, CancellationToken.None).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Report("[dispečink] běh nebyl přijat: " + await ErrorTextAsync(response).ConfigureAwait(false));
                return null;
            }
            var created = await response.Content.ReadFromJsonAsync<IdResponse>(Json).ConfigureAwait(false);
            var runId = created?.Id;
            if (string.IsNullOrEmpty(runId)) return null;
            Begin(runId);
            return runId;
        }
        catch (Exception ex)
        {
            Report("[dispečink] server není dostupný: " + ex.Message);
            return null;
        }
    }

    /// <summary>Takes an assigned run as this session's run; false when this session already leads one.</summary>
    public bool AdoptRun(Assignment a)
    {
        // Checking and setting under one lock stops two assignments from both becoming this
        // session's run. Begin takes the same lock again, which Monitor allows.
        lock (_runLock)
        {
            if (CurrentRunId != null) return false;
            Begin(a.Id);
            return true;
        }
    }

    /// <summary>
    /// Only reports the failure. The session keeps its current run until a terminal status goes
    /// through ReportStatusAsync.
    /// </summary>
    public async Task FailRunAsync(string runId, string reason)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Post, $"/v1/runs/{Uri.EscapeDataString(runId)}/fail", new { reason }, _machine.Token, CancellationToken.None).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                Report("[dispečink] selhání běhu se nepodařilo ohlásit: " + await ErrorTextAsync(response).ConfigureAwait(false));
        }
        catch (Exception ex)
        {
            Report("[dispečink] server není dostupný: " + ex.Message);
        }
    }

    /// <summary>
    /// Without a current run the event is dropped. Otherwise it is queued first and posted by an
    /// unawaited flush, so a slow or unreachable server never blocks the caller.
    /// </summary>
    public void ReportEvent(string kind, object? payload)
    {
        lock (_runLock)
        {
            if (_queue == null) return;
            _queue.Enqueue(kind, payload);
        }
        _ = FlushAsync();
    }

    public async Task ReportStatusAsync(string status, int rounds = 0, string error = "")
    {
        string? runId;
        RunEventQueue? queue;
        // The run and its queue are read together, so a run replaced meanwhile is still reported
        // under its own id.
        lock (_runLock) (runId, queue) = (CurrentRunId, _queue);
        if (runId == null || queue == null) return;
        try
        {
            await _send.WaitAsync().ConfigureAwait(false);
            try
            {
                // Events queued before this status go out first.
                await SendPendingAsync(runId, queue).ConfigureAwait(false);
                using var response = await SendAsync(HttpMethod.Post, $"/v1/runs/{Uri.EscapeDataString(runId)}/status",
                    new { status, rounds_run = rounds, error }, _machine.Token, CancellationToken.None).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    Report("[dispečink] stav běhu nebyl přijat: " + await ErrorTextAsync(response).ConfigureAwait(false));
            }
            finally
            {
                _send.Release();
            }
        }
        catch (Exception ex)
        {
            Report("[dispečink] stav běhu se nepodařilo odeslat: " + ex.Message);
        }

        // Only a terminal status ends the run, and only when no new run took its place while the
        // status was being sent.
        if (Array.IndexOf(TerminalStatuses, status) < 0) return;
        lock (_runLock)
        {
            if (CurrentRunId != runId) return;
            CurrentRunId = null;
            _queue = null;
        }
        // A queue that still holds unsent events stays on disk, so ResendLeftoverQueuesAsync can
        // post it after a later registration.
        if (queue.IsDrained) queue.Delete();
    }

    public async Task<IReadOnlyList<RunSummary>> ListRunsAsync(string sessionToken, string status, int limit)
    {
        try
        {
            // An empty status adds no filter. For example, limit 20 with status failed gives
            // /v1/runs?limit=20&status=failed.
            var query = $"/v1/runs?limit={limit}" + (string.IsNullOrEmpty(status) ? "" : "&status=" + Uri.EscapeDataString(status));
            using var response = await SendAsync(HttpMethod.Get, query, null, sessionToken, CancellationToken.None).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Report("[dispečink] seznam běhů se nepodařilo načíst: " + await ErrorTextAsync(response).ConfigureAwait(false));
                return [];
            }
            // A JSON null body also yields an empty list.
            return await response.Content.ReadFromJsonAsync<List<RunSummary>>(Json).ConfigureAwait(false) ?? [];
        }
        catch (Exception ex)
        {
            Report("[dispečink] seznam běhů se nepodařilo načíst: " + ex.Message);
            return [];
        }
    }

    /// <summary>Queues stop/abort for the machine that runs it; null on success, otherwise the reason.</summary>
    public async Task<string?> SendRunCommandAsync(string sessionToken, string runId, string kind, int revision)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Post, $"/v1/runs/{Uri.EscapeDataString(runId)}/commands",
                new { kind, revision }, sessionToken, CancellationToken.None).ConfigureAwait(false);
            // For a refused command this returns the server's error text, or its status code when
            // the body has no error.
            return response.IsSuccessStatusCode ? null : await ErrorTextAsync(response).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return "Server není dostupný: " + ex.Message;
        }
    }

    public void Dispose()
    {
        // A second call to Dispose does nothing.
        if (_disposed) return;
        _disposed = true;
        // One last unawaited attempt to post whatever the outbox still holds.
        _ = FlushAsync();
        if (_owner)
        {
            _machine.Stop.Cancel();
            // The owner cancels the poll and removes every session, so OfferAsync and DeliverAsync
            // find none afterwards.
            lock (_machine.Sessions) _machine.Sessions.Clear();
        }
        else
        {
            lock (_machine.Sessions) _machine.Sessions.Remove(this);
        }
    }

    // ---- Runs and the outbox ----

    private void Begin(string runId)
    {
        lock (_runLock)
        {
            CurrentRunId = runId;
            // Starting or adopting a run replaces the session's run id and queue reference
            // together under the lock.
            _queue = new RunEventQueue(runId);
        }
    }

    private async Task FlushAsync()
    {
        string? runId;
        RunEventQueue? queue;
        lock (_runLock) (runId, queue) = (CurrentRunId, _queue);
        // Events with no current run have no queue to flush, so nothing is sent.
        if (runId == null || queue == null) return;
        try
        {
            await _send.WaitAsync().ConfigureAwait(false);
            try { await SendPendingAsync(runId, queue).ConfigureAwait(false); }
            finally { _send.Release(); }
        }
        catch (Exception ex)
        {
            Report("[dispečink] události běhu se nepodařilo odeslat: " + ex.Message);
        }
    }

    /// <summary>Posts the queue's pending events in seq order; returns false when the server does not know the run.</summary>
    private async Task<bool> SendPendingAsync(string runId, RunEventQueue queue)
    {
        // Posts the pending events in batches and marks only the acknowledged seqs as sent,
        // looping until none are pending.
        while (queue.Pending() is { Count: > 0 } pending)
        {
            var body = new { events = pending.Select(e => new { seq = e.Seq, kind = e.Kind, payload = e.Payload }) };
            using var response = await SendAsync(HttpMethod.Post, $"/v1/runs/{Uri.EscapeDataString(runId)}/events",
                body, _machine.Token, CancellationToken.None).ConfigureAwait(false);
            // 404 means the server has no such run, and false lets the caller delete the queue.
            if (response.StatusCode == HttpStatusCode.NotFound) return false;
            if (!response.IsSuccessStatusCode)
            {
                Report("[dispečink] události běhu nebyly přijaty: " + await ErrorTextAsync(response).ConfigureAwait(false));
                // Any other refusal leaves the events queued for a later flush and returns true,
                // so the queue is not deleted.
                return true;
            }
            var acked = (await response.Content.ReadFromJsonAsync<AckResponse>(Json).ConfigureAwait(false))?.Acked ?? [];
            // An empty acknowledgement stops the loop, so the same batch is not posted again at
            // once.
            if (acked.Count == 0) return true;
            queue.MarkSent(acked);
        }
        return true;
    }

    /// <summary>Queues that an earlier app run left unsent (its run id is the file name) go out now; drained ones are removed.</summary>
    private async Task ResendLeftoverQueuesAsync()
    {
        try
        {
            RunEventQueue.CleanupDrained(TimeSpan.FromDays(7));
            if (!Directory.Exists(RunEventQueue.DefaultDirectory)) return;
            foreach (var file in Directory.EnumerateFiles(RunEventQueue.DefaultDirectory, "*.jsonl"))
            {
                var runId = Path.GetFileNameWithoutExtension(file);
                bool live;
                // Files belonging to runs that a session still leads are skipped; that session's
                // own flushes send them.
                lock (_machine.Sessions) live = _machine.Sessions.Any(s => s.CurrentRunId == runId);
                if (live) continue;
                // The leftover file is opened by its run id and posted the same way as a live
                // queue.
                var queue = new RunEventQueue(runId);
                // A run the server does not know can never take its events.
                if (!await SendPendingAsync(runId, queue).ConfigureAwait(false) || queue.IsDrained) queue.Delete();
            }
        }
        catch (Exception ex)
        {
            Report("[dispečink] neodeslané události z minula se nepodařilo odeslat: " + ex.Message);
        }
    }

    // ---- The machine's work poll (also its heartbeat) ----

    private async Task PollAsync(CancellationToken ct)
    {
        // Ends only when the machine's Stop token is cancelled. A refused request or a failure
        // waits RetryDelay, 5 s, and tries again.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The id and token are read again for every request, so the poll follows
                // re-registration.
                using var response = await SendAsync(HttpMethod.Get, $"/v1/runners/{_machine.Id}/work?wait={PollWaitSeconds}",
                    null, _machine.Token, ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    Report("[dispečink] práce pro tento stroj se nepodařilo vyzvednout: " + await ErrorTextAsync(response).ConfigureAwait(false));
                    await Task.Delay(RetryDelay, ct).ConfigureAwait(false);
                    continue;
                }
                var work = await response.Content.ReadFromJsonAsync<WorkResponse>(Json, ct).ConfigureAwait(false);
                // Each assignment is offered and awaited in turn, so the next work request waits
                // until every session has taken or declined it.
                foreach (var assignment in work?.Assignments ?? [])
                    await OfferAsync(assignment).ConfigureAwait(false);
                // Commands run beside the poll: applying one may take a while (LongHorizon control).
                foreach (var command in work?.Commands ?? [])
                    _ = Task.Run(() => DeliverAsync(command));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of the poll's own token ends the loop. Any other cancellation,
                // such as an HttpClient timeout, falls through to the retry below.
                break;
            }
            catch (Exception ex)
            {
                Report("[dispečink] spojení se serverem selhalo: " + ex.Message);
                try { await Task.Delay(RetryDelay, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private async Task OfferAsync(Assignment assignment)
    {
        DispatchService[] sessions;
        // Handlers run over a copy of the list, so sessions can join or leave while an assignment
        // is being offered.
        lock (_machine.Sessions) sessions = [.. _machine.Sessions];
        foreach (var session in sessions)
        {
            // Sessions are asked in the order they joined. The first one that returns true takes
            // the assignment, and later sessions never see it.
            if (session.AssignmentHandler is not { } handler) continue;
            bool taken;
            // A handler that throws is reported and counted as declining.
            try { taken = await handler(assignment).ConfigureAwait(false); }
            catch (Exception ex)
            {
                Report("[dispečink] přidělený běh se nepodařilo převzít: " + ex.Message);
                continue;
            }
            if (!taken) continue;
            try
            {
                // The claim is posted only after a session has taken the run. A refused claim is
                // only reported, and nothing is undone here.
                using var response = await SendAsync(HttpMethod.Post, $"/v1/runs/{Uri.EscapeDataString(assignment.Id)}/claim",
                    new { runner_id = _machine.Id }, _machine.Token, CancellationToken.None).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    Report("[dispečink] přidělený běh se nepodařilo převzít: " + await ErrorTextAsync(response).ConfigureAwait(false));
            }
            catch (Exception ex)
            {
                Report("[dispečink] přidělený běh se nepodařilo převzít: " + ex.Message);
            }
            // When no session takes the assignment, nothing is posted for it.
            return;
        }
    }

    private async Task DeliverAsync(Command command)
    {
        DispatchService? session;
        // The command goes to the first session whose current run matches the command's run id.
        lock (_machine.Sessions) session = _machine.Sessions.FirstOrDefault(s => s.CurrentRunId == command.RunId);
        var handler = session?.CommandReceived;
        (string Outcome, string Detail) result;
        // With no such session, or one without a handler, the command is rejected, so an outcome
        // is still posted back.
        if (handler == null)
            result = ("rejected", "tento běh na tomto stroji neběží");
        else
        {
            // A handler that throws turns into outcome failed, with the exception message as the
            // detail.
            try { result = await handler(command).ConfigureAwait(false); }
            catch (Exception ex) { result = ("failed", ex.Message); }
        }
        try
        {
            using var response = await SendAsync(HttpMethod.Post,
                $"/v1/runs/{Uri.EscapeDataString(command.RunId)}/commands/{Uri.EscapeDataString(command.CommandId)}/result",
                new { outcome = result.Outcome, detail = result.Detail }, _machine.Token, CancellationToken.None).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                Report("[dispečink] výsledek pokynu nebyl přijat: " + await ErrorTextAsync(response).ConfigureAwait(false));
        }
        catch (Exception ex)
        {
            Report("[dispečink] výsledek pokynu se nepodařilo odeslat: " + ex.Message);
        }
    }

    // ---- HTTP ----

    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, string? token, CancellationToken ct)
    {
        // Paths are appended to the base URL unchanged, so each caller escapes its own ids.
        var request = new HttpRequestMessage(method, _machine.BaseUrl + path);
        // Without a token the request goes out without an Authorization header.
        if (token != null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        // Bodies are serialised with the snake_case options; names that are already snake_case,
        // such as max_rounds, stay the same.
        if (body != null) request.Content = JsonContent.Create(body, options: Json);
        return _machine.Http.SendAsync(request, ct);
    }

    private static async Task<string> ErrorTextAsync(HttpResponseMessage response)
    {
        try
        {
            // Reads an {"error": ...} body. A body that is empty, blank or not JSON falls back to
            // the status code text.
            var error = await response.Content.ReadFromJsonAsync<ErrorResponse>(Json).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(error?.Error)) return error.Error;
        }
        catch { /* not JSON */ }
        return $"server odpověděl {(int)response.StatusCode}";
    }

    /// <summary>
    /// Messages from the poll, OfferAsync and DeliverAsync go to the subscribers of the session
    /// whose RegisterAsync started the poll.
    /// </summary>
    private void Report(string message) => Diagnostic?.Invoke(message);

    /// <summary>A random key kept beside the app's data, so this machine registers as the same runner every time.</summary>
    private static string MachineKey()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lorrino", "machine-key");
        try
        {
            // An existing non-empty key is reused. Otherwise a new GUID of 32 hex digits is
            // written and returned.
            if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } existing) return existing;
            var key = Guid.NewGuid().ToString("N");
            AtomicFile.WriteAllText(path, key);
            return key;
        }
        catch
        {
            // If any file operation fails, the key is built from the machine name and the user
            // name instead.
            return Environment.MachineName + "/" + Environment.UserName;
        }
    }
}
