/*
 * Polls a run directory once a second on a background task and forwards newly appended lines of an
 * events JSONL file, plus changes in a status JSON file, to the dispatch service. It also relays
 * instruction, stop and abort commands to the harness through a Python child process. A
 * byte-offset cursor is saved per run, so a restarted poller resumes after the lines it already
 * sent. Start launches the loop, DrainAsync stops it, waits a settle period and makes one final
 * pass, and Dispose cancels it. _rounds is shared by the event and status paths, while _lastStatus
 * and _reportedRounds suppress repeated status reports.
 */
using System.Text;
using System.Text.Json;
using Lorrino.Services.Platform;

namespace Lorrino.Services;

/// <summary>
/// Connects a LongHorizon supervision run to Lorrino's backend dispatch: forwards the
/// harness events and run status, and passes control commands to the harness.
/// </summary>
public sealed class LongHorizonBridgeService : IDisposable
{
    private readonly string _runId;
    private readonly string _runDir;
    private readonly string _cursorPath;
    private readonly DispatchService _dispatch;
    private readonly CancellationTokenSource _stop = new();
    private Task? _monitor;
    /// <summary>
    /// Absolute byte position in events.jsonl up to which complete lines have been forwarded;
    /// loaded from the cursor file at construction and advanced only by whole lines.
    /// </summary>
    private long _eventOffset;
    /// <summary>
    /// Highest round number seen in either events or status; every update takes a maximum, so it
    /// never decreases.
    /// </summary>
    private int _rounds;
    /// <summary>
    /// Round count last sent with a status report; together with _lastStatus it decides whether a
    /// poll reports again.
    /// </summary>
    private int _reportedRounds;
    private const string CursorPrefix = "offset=";
    /// <summary>
    /// Because this starts as "starting" and _reportedRounds as 0, a first status of "starting"
    /// with no rounds is not reported.
    /// </summary>
    private string _lastStatus = "starting";

    /// <summary>
    /// Exit code the embedded script uses when the harness package cannot be imported;
    /// RunControlAsync then tries the next interpreter instead of failing.
    /// </summary>
    private const int MissingHarnessExit = 3;

    public LongHorizonBridgeService(string workspace, string runId, DispatchService dispatch)
    {
        _runId = runId;
        // The Python script derives the runs directory and workspace root from parent levels of
        // this path, so its depth matters.
        _runDir = Path.Combine(workspace, ".lh-harness", "runs", runId);
        _dispatch = dispatch;
        // Cursor file lives beside the event queue, named after the sanitized run id.
        _cursorPath = Path.Combine(RunEventQueue.DefaultDirectory, SafeName(runId) + ".cursor");
        _eventOffset = LoadCursor();
    }

    public void Start()
    {
        // ??= makes repeated Start calls no-ops, so each instance runs at most one monitor task.
        _monitor ??= Task.Run(() => MonitorAsync(_stop.Token));
    }

    /// <summary>
    /// Flushes append-only events and the final harness status after the harness has
    /// stopped writing it.
    /// </summary>
    public async Task DrainAsync(TimeSpan settle)
    {
        // Cancelling first ends the monitor loop, so the final forward below does not race it on
        // _eventOffset and the cursor.
        try { _stop.Cancel(); }
        catch (ObjectDisposedException) { return; }   // already disposed — nothing left to flush

        if (_monitor is not null)
        {
            // Errors from the monitor are swallowed; here it only has to be finished.
            try { await _monitor.ConfigureAwait(false); }
            catch { }
        }

        // Gives the harness time to write its last events and status before the final read.
        if (settle > TimeSpan.Zero)
        {
            try { await Task.Delay(settle).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }

        try
        {
            // CancellationToken.None is used because the stop token is already cancelled and would
            // abort the copy.
            await ForwardEventsAsync(CancellationToken.None).ConfigureAwait(false);
            await ForwardStatusAsync().ConfigureAwait(false);
        }
        catch
        {
            // The run is already terminal; do not invent a second failure here.
        }
    }

    public async Task<(string Outcome, string Message)> ApplyCommandAsync(DispatchService.Command command)
    {
        // Stays empty for stop and abort but is still passed, because the script always unpacks
        // five arguments.
        var text = "";
        if (command.Kind == "instructions")
        {
            if (command.Payload.ValueKind == JsonValueKind.Object
                && command.Payload.TryGetProperty("text", out var t))
            {
                text = t.GetString() ?? "";
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return ("rejected", "prázdné instrukce");
            }
        }
        // Checking for instructions comes first, so empty instructions are rejected before the
        // kind check; any other unknown kind is rejected here.
        if (command.Kind is not ("instructions" or "stop" or "abort"))
        {
            return ("rejected", $"pokyn '{command.Kind}' LongHorizon neumí");
        }

        // The control directory may not exist yet right after the run starts. Wait
        // briefly instead of losing an accepted command.
        var owner = Path.Combine(_runDir, "control", "owner.json");
        // Up to 20 waits of 250 ms, about five seconds, for owner.json to appear.
        for (var attempt = 0; attempt < 20 && !File.Exists(owner); attempt++)
        {
            await Task.Delay(250).ConfigureAwait(false);
        }

        if (!File.Exists(owner))
        {
            return ("failed", "LongHorizon control bus ještě není dostupný");
        }

        var result = await RunControlAsync(command.Kind, command.CommandId, text).ConfigureAwait(false);
        if (!result.Ok)
        {
            return ("failed", result.Output);
        }

        var message = command.Kind switch
        {
            "instructions" => "instrukce vložena do LongHorizon control busu",
            "stop" => "LongHorizon přijal požadavek na bezpečné zastavení",
            _ => "LongHorizon přijal požadavek na okamžité přerušení"
        };
        return ("applied", message);
    }

    private async Task MonitorAsync(CancellationToken token)
    {
        // Known transient errors are swallowed so the next one-second pass retries, and
        // cancellation ends the loop.
        while (!token.IsCancellationRequested)
        {
            try
            {
                await ForwardEventsAsync(token).ConfigureAwait(false);
                await ForwardStatusAsync().ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (IOException)
            {
                // Harness may still be creating files. The next poll is sufficient.
            }
            catch (JsonException)
            {
                // A file may be mid-write. The next poll sees it completely.
            }
            catch (UnauthorizedAccessException)
            {
                // The run directory can be cleaned while the app is being closed.
            }
            catch (InvalidOperationException)
            {
                // status.json holds a non-string status or failure_reason; the next poll reads it again.
            }

            try
            {
                await Task.Delay(1_000, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task ForwardEventsAsync(CancellationToken token)
    {
        var eventsPath = Path.Combine(_runDir, "lh_harness", "role_orchestration", "events.jsonl");
        var info = new FileInfo(eventsPath);
        if (!info.Exists)
        {
            return;
        }
        // Example: with a cursor of 5000 and a new file of 1200 bytes, the offset resets to 0 and
        // the file is read from the start.
        if (info.Length < _eventOffset)
        {
            // Same run directory was replaced/truncated — a durable offset from the old
            // file would otherwise skip the whole new stream forever.
            _eventOffset = 0;
        }
        if (info.Length == _eventOffset)
        {
            return;
        }

        byte[] chunk;
        // Sharing ReadWrite and Delete lets the harness keep appending to or replacing the file
        // while it is read.
        await using (var stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            stream.Seek(_eventOffset, SeekOrigin.Begin);
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer, token).ConfigureAwait(false);
            chunk = buffer.ToArray();
        }

        // The file grows while we copy. Only lines with a newline are complete. The
        // trailing partial tail stays unread for the next poll.
        var events = new List<HarnessEvent>();
        // Example: a chunk "a\nb" consumes 2 bytes, so "b" is reread on the next poll from the
        // advanced offset.
        var consumed = ReadCompleteLines(chunk, events);
        foreach (var e in events)
        {
            if (e.Round is { } round)
            {
                _rounds = Math.Max(_rounds, round);
            }
            // Events are reported before the cursor is saved, so a crash in between replays them
            // rather than losing them.
            _dispatch.ReportEvent(e.Kind, e.Payload);
        }
        if (consumed == 0)
        {
            return;
        }
        _eventOffset += consumed;
        SaveCursor();
    }

    /// <summary>
    /// Parses every newline-terminated line of the buffer and returns the number of bytes
    /// consumed. Lines that are not valid JSON are skipped.
    /// </summary>
    internal static int ReadCompleteLines(byte[] buffer, List<HarnessEvent> into)
    {
        var consumed = 0;
        while (true)
        {
            // Searching raw bytes for '\n' works because UTF-8 multi-byte sequences never contain
            // that byte.
            var newline = Array.IndexOf(buffer, (byte)'\n', consumed);
            if (newline < 0)
            {
                break;
            }
            // Trim also strips the '\r' of CRLF lines; blank lines still advance consumed but
            // produce no event.
            var line = Encoding.UTF8.GetString(buffer, consumed, newline - consumed).Trim();
            consumed = newline + 1;
            if (line.Length == 0)
            {
                continue;
            }

            JsonElement root;
            try
            {
                using var document = JsonDocument.Parse(line);
                // Clone keeps the element usable after the document is disposed at the end of this
                // block.
                root = document.RootElement.Clone();
            }
            catch (JsonException)
            {
                continue;
            }

            var isObject = root.ValueKind == JsonValueKind.Object;
            // Falls back to "longhorizon_event" when the line is not an object or has no string
            // "event".
            var kind = isObject && root.TryGetProperty("event", out var eventElement) && eventElement.ValueKind == JsonValueKind.String
                ? eventElement.GetString() ?? "longhorizon_event"
                : "longhorizon_event";
            // A round is taken only from an integral number that fits in Int32; 3.5 or "3" gives
            // null.
            int? round = isObject && root.TryGetProperty("round", out var roundElement)
                && roundElement.ValueKind == JsonValueKind.Number && roundElement.TryGetInt32(out var parsed)
                ? parsed
                : null;
            into.Add(new HarnessEvent(kind, root, round));
        }
        return consumed;
    }

    internal readonly record struct HarnessEvent(string Kind, JsonElement Payload, int? Round);

    /// <summary>
    /// Cursor is an absolute byte offset (already-sent ones stay sent across a poller
    /// restart). Kept per run_id; atomic write, and unreadable/out-of-range counts as 0.
    /// </summary>
    private long LoadCursor()
    {
        try
        {
            if (!File.Exists(_cursorPath))
            {
                return 0;
            }
            var text = File.ReadAllText(_cursorPath).Trim();
            // Only "offset=<positive integer>" is accepted; "offset=0", "offset=-4" or a bare
            // "5000" all load as 0.
            return text.StartsWith(CursorPrefix, StringComparison.Ordinal)
                && long.TryParse(text[CursorPrefix.Length..], out var v) && v > 0 ? v : 0;
        }
        catch
        {
            return 0;
        }
    }

    private void SaveCursor()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cursorPath)!);
            // The written format must match the prefix LoadCursor parses.
            AtomicFile.WriteAllText(_cursorPath, CursorPrefix + _eventOffset.ToString());
        }
        catch
        {
            // Without a cursor the poller would replay duplicates after a crash —
            // but never lose data.
        }
    }

    // Keeps run_id readable while removing path characters.
    private static string SafeName(string runId)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Drops every character invalid in file names; if nothing usable remains, "run" is used.
        var cleaned = new string([.. runId.Where(c => Array.IndexOf(invalid, c) < 0)]);
        return string.IsNullOrWhiteSpace(cleaned) ? "run" : cleaned;
    }

    private async Task ForwardStatusAsync()
    {
        var path = Path.Combine(_runDir, "control", "status.json");
        if (!File.Exists(path))
        {
            return;
        }
        // A half-written file throws JsonException here, which the monitor loop catches and
        // retries on the next poll.
        using var document = JsonDocument.Parse(await File.ReadAllTextAsync(path).ConfigureAwait(false));
        var root = document.RootElement;
        // A non-string "status" value makes GetString throw InvalidOperationException, which the
        // monitor loop catches.
        var status = root.TryGetProperty("status", out var statusElement) ? statusElement.GetString() ?? "" : "";
        // Matching is case-insensitive, and the four cancel spellings collapse to "cancelled";
        // unknown values become empty and are not reported.
        status = NormalizeStatus(status);
        if (string.IsNullOrEmpty(status))
        {
            return;
        }

        // Example: _rounds 4, rounds_run 3 and current_round 5 give 5.
        var rounds = _rounds;
        foreach (var property in new[] { "rounds_run", "round", "current_round" })
        {
            if (root.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var parsed))
            {
                rounds = Math.Max(rounds, parsed);
            }
        }

        // Suppresses a report each second when neither status nor rounds changed.
        if (status == _lastStatus && rounds == _reportedRounds)
        {
            return;
        }
        _rounds = rounds;
        _reportedRounds = rounds;
        _lastStatus = status;

        // The failure reason is read only when a report is actually sent.
        var failure = root.TryGetProperty("failure_reason", out var failureElement)
            ? failureElement.GetString() ?? ""
            : "";
        await _dispatch.ReportStatusAsync(status, rounds, failure).ConfigureAwait(false);
    }

    private static string NormalizeStatus(string status) => status.Trim().ToLowerInvariant() switch
    {
        "starting" => "starting",
        "running" => "running",
        "waiting_approval" => "waiting_approval",
        "stopping" => "stopping",
        "completed" => "completed",
        "incomplete" => "incomplete",
        "blocked" => "blocked",
        "failed" => "failed",
        "canceled" or "stopped" or "aborted" or "cancelled" => "cancelled",
        _ => ""
    };

    /// <summary>
    /// Uses the harness' public control-bus implementation through a Python child
    /// process; Lorrino never writes those files directly.
    /// </summary>
    private async Task<(bool Ok, string Output)> RunControlAsync(string action, string commandId, string text)
    {
        var failures = new List<string>();
        // Moves to the next interpreter only when starting fails, throws or yields no process, or
        // on MissingHarnessExit; any other outcome, including a timeout, is final.
        foreach (var candidate in PythonCandidates())
        {
            try
            {
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = candidate.Executable,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(_runDir) ?? AppContext.BaseDirectory
                };
                foreach (var arg in candidate.PrefixArgs)
                {
                    startInfo.ArgumentList.Add(arg);
                }
                // The script is passed with -c, followed by five positional arguments whose order
                // must match the sys.argv[1:6] unpacking.
                startInfo.ArgumentList.Add("-c");
                // Instructions are appended to the control bus as inject_instruction with the
                // command id; stop or abort calls the method of that name on an attached
                // supervisor. The result is printed as JSON on stdout.
                startInfo.ArgumentList.Add(
                    "import json, sys\r\n"
                    + "from pathlib import Path\r\n"
                    + "action, run_dir, run_id, command_id, instruction = sys.argv[1:6]\r\n"
                    + "run_dir = Path(run_dir)\r\n"
                    + "try:\r\n"
                    + "    if action == \"instructions\":\r\n"
                    + "        from lh_harness.supervisor.control_bus import ControlBus\r\n"
                    + "    else:\r\n"
                    + "        from lh_harness.supervisor.service import RunSupervisor\r\n"
                    + "except ImportError as exc:\r\n"
                    + "    print(f\"lh_harness not importable: {exc}\", file=sys.stderr)\r\n"
                    + "    sys.exit(3)\r\n"
                    + "if action == \"instructions\":\r\n"
                    + "    result = ControlBus(run_dir).append(\"inject_instruction\", {\"instructions\": instruction}, created_by=\"lorrino-backend\", command_id=command_id)\r\n"
                    + "else:\r\n"
                    + "    supervisor = RunSupervisor(run_dir.parent, workspace_root=run_dir.parent.parent.parent, attached_only=True, attached_run_id=run_id)\r\n"
                    + "    result = getattr(supervisor, action)(run_id)\r\n"
                    + "print(json.dumps(result, ensure_ascii=False))");
                startInfo.ArgumentList.Add(action);
                startInfo.ArgumentList.Add(_runDir);
                startInfo.ArgumentList.Add(_runId);
                startInfo.ArgumentList.Add(commandId);
                startInfo.ArgumentList.Add(text);

                using var process = System.Diagnostics.Process.Start(startInfo);
                if (process is null)
                {
                    continue;
                }

                // Drain both pipes continuously: a child write must never block on a
                // full pipe while the parent is waiting for process exit.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                // Each attempt gets 15 seconds; a timeout kills the whole process tree and returns
                // failure.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                try
                {
                    await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    try
                    {
                        process.Kill(entireProcessTree: true);
                    }
                    catch
                    {
                        // The process may have exited between timeout and kill.
                    }
                    try
                    {
                        await Task.WhenAll(output, error).ConfigureAwait(false);
                    }
                    catch
                    {
                        // Ignore broken pipe after the parent forced termination.
                    }
                    return (false, "LongHorizon control vypršel");
                }

                // Stderr is awaited first because both failure branches below need it.
                var errOut = (await error.ConfigureAwait(false)).Trim();
                if (process.ExitCode == 0)
                {
                    var result = await output.ConfigureAwait(false);
                    return (true, result.Trim());
                }
                if (process.ExitCode == MissingHarnessExit)
                {
                    failures.Add(errOut);
                    continue;
                }
                return (false, string.IsNullOrWhiteSpace(errOut)
                    ? $"LongHorizon pokyn odmítl (exit {process.ExitCode})"
                    : errOut);
            }
            catch (Exception ex)
            {
                failures.Add(ex.Message);
            }
        }
        // After every candidate failed, the last nonblank message is returned; otherwise a generic
        // not-found message is.
        var last = failures.LastOrDefault(value => !string.IsNullOrWhiteSpace(value));
        return (false, string.IsNullOrEmpty(last)
            ? "Python s lh-harness nebyl nalezen"
            : last);
    }

    private sealed record PythonCandidate(string Executable, string[] PrefixArgs);

    private static IEnumerable<PythonCandidate> PythonCandidates()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The LORRINO_PYTHON environment variable is tried first, with no prefix arguments.
        var configured = Environment.GetEnvironmentVariable("LORRINO_PYTHON");
        if (!string.IsNullOrWhiteSpace(configured) && seen.Add(configured))
        {
            yield return new PythonCandidate(configured, []);
        }
        // On Windows, python is tried and then the py launcher with -3; elsewhere python3 and then
        // python.
        var commands = OperatingSystem.IsWindows()
            ? new[] { "python", "py" }
            : new[] { "python3", "python" };
        foreach (var command in commands)
        {
            var executable = ProcessLauncher.ResolveExecutable(command);
            // The case-insensitive set skips a name that resolves to a path already tried.
            if (!seen.Add(executable))
            {
                continue;
            }
            yield return new PythonCandidate(executable, command == "py" ? ["-3"] : []);
        }
    }

    public void Dispose()
    {
        // A second call hits ObjectDisposedException and returns, so Dispose can be called
        // repeatedly.
        try { _stop.Cancel(); }
        catch (ObjectDisposedException) { return; }   // already disposed
        _stop.Dispose();
    }
}
