/*
 * Keeps one JSON record per run in a per-user recovery directory, so a run can be found and
 * resumed after its owning process is gone. Begin writes a new record, optionally linked to the
 * run it resumes. Each later status change goes through Update, which re-reads the record, applies
 * the change, stamps UpdatedUtc and rewrites it. All reads and writes of records happen under one
 * lock. Checkpoints copy the phase and step from the project's STATE.md into the record.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorrino.Services;

public sealed partial class RunRecoveryService
{
    private readonly object _gate = new();
    private readonly string _directory;
    private readonly int _ownerPid = Environment.ProcessId;
    /// <summary>
    /// The owner is identified by process id plus start time, because process ids get reused;
    /// IsOwnerAlive compares both.
    /// </summary>
    private readonly DateTime _ownerStarted = Process.GetCurrentProcess().StartTime.ToUniversalTime();
    /// <summary>
    /// Liveness check that the internal constructor lets callers replace.
    /// </summary>
    private readonly Func<int, DateTime, bool> _isAlive;
    public string Warning { get; private set; } = "";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    public RunRecoveryService(string? directory = null) : this(directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorrino", "recovery"), IsOwnerAlive) { }
    internal RunRecoveryService(string directory, Func<int, DateTime, bool> isAlive) { _directory = directory; _isAlive = isAlive; }
    public RecoverableRun Begin(RecoverableRun draft, string? resumeId = null)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(_directory);
            // This exclusive lease file, held until the block ends, stops two processes from
            // resuming the same run at once while the following availability check runs.
            using var leaseStream = resumeId is null ? null : new FileStream(RecordPath(resumeId) + ".lease", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            if (resumeId is not null && !ListRecoverable().Any(r => r.Id == resumeId)) throw new IOException("Tento běh už byl obnoven nebo není dostupný.");
            // A resume gets a fresh Id and points back through ParentRunId. Arguments and Task are
            // masked before anything reaches disk.
            var run = WithCheckpoint(draft with
            {
                ParentRunId = resumeId, Id = Guid.NewGuid().ToString("N"), OwnerPid = _ownerPid, OwnerStartedUtc = _ownerStarted,
                Status = LocalRunStatus.Running, UpdatedUtc = DateTime.UtcNow,
                Arguments = SensitiveDataMasker.Mask(draft.Arguments), Task = SensitiveDataMasker.Mask(draft.Task)
            });
            Save(run);
            return run;
        }
    }
    public void Checkpoint(string id) => Update(id, run => WithCheckpoint(run));
    public void Finish(string id, int exitCode, bool stopped) => Update(id, run => WithCheckpoint(run with { ExitCode = exitCode, Status = stopped ? LocalRunStatus.Stopped : exitCode == 0 ? LocalRunStatus.Completed : LocalRunStatus.Failed }));
    public void Interrupt(string id) => Update(id, run => WithCheckpoint(run with { Status = LocalRunStatus.Interrupted }));
    public void Dismiss(string id) => Update(id, run => run with { Status = LocalRunStatus.Dismissed });
    public void MarkResumed(string id) => Update(id, run => run with { Status = LocalRunStatus.Resumed });
    private void Update(string id, Func<RecoverableRun,RecoverableRun> change)
    {
        lock (_gate)
        {
            var path = RecordPath(id);
            // A missing file throws from ReadAllText, and a record that deserializes to null
            // throws here, so neither is silently replaced.
            var current = JsonSerializer.Deserialize<RecoverableRun>(File.ReadAllText(path), Json) ?? throw new IOException("Záznam obnovy je prázdný.");
            Save(change(current) with { UpdatedUtc = DateTime.UtcNow });
        }
    }
    /// <summary>
    /// The stored Phase is kept when no state is found or its phase is "" or "—"; for example, a
    /// state phase of "" with run Phase "Plan" leaves "Plan". IO and permission errors return the
    /// run unchanged, so an unreadable state file does not fail the checkpoint.
    /// </summary>
    private static RecoverableRun WithCheckpoint(RecoverableRun run)
    {
        try
        {
            var state = ReadProjectState(run.WorkingDirectory);
            return run with
            {
                Phase = state is not null && state.CurrentPhase is not ("" or "—") ? state.CurrentPhase : run.Phase,
                Step = !string.IsNullOrWhiteSpace(state?.CurrentStep) ? state.CurrentStep : run.Step,
            };
        }
        catch (IOException) { return run; }
        catch (UnauthorizedAccessException) { return run; }
    }
    private static StateParser.StateInfo? ReadProjectState(string root)
    {
        var gsd = StateParser.Parse(Path.Combine(root, ".gsd", "STATE.md"));
        // The .gsd state wins; .planning is read only when that parse returns null.
        return gsd ?? StateParser.Parse(Path.Combine(root, ".planning", "STATE.md"));
    }
    private string RecordPath(string id)
    {
        // Requiring a 32-hex-digit GUID keeps path separators out of the id, so the record path
        // stays inside _directory.
        if (!Guid.TryParseExact(id,"N",out _)) throw new ArgumentException("Neplatné ID běhu.",nameof(id));
        return Path.Combine(_directory,id+".json");
    }
    private void Save(RecoverableRun run)
    {
        Directory.CreateDirectory(_directory);
        // On non-Windows systems the directory is limited to the owner (mode 700) and each record
        // to mode 600.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(_directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = RecordPath(run.Id);
        if (!AtomicFile.WriteAllText(path, JsonSerializer.Serialize(run, Json)))
            throw new IOException("Nelze uložit stav pro obnovu. Ověř volné místo a oprávnění k datům Lorrino.");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
    private static bool IsOwnerAlive(int pid, DateTime started)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            // Start times within one second count as the same process. A missing pid or an exited
            // process means dead, while a Win32Exception, raised when the process cannot be
            // inspected, counts as alive.
            return !p.HasExited && Math.Abs((p.StartTime.ToUniversalTime() - started).TotalSeconds) < 1;
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (System.ComponentModel.Win32Exception) { return true; }
    }
}
