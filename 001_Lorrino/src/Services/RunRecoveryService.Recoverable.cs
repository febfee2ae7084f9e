/*
 * Reads every run record in the recovery folder, skipping files that cannot be read or parsed. It
 * keeps runs that ended short, and runs still marked running whose owner _isAlive reports as gone.
 * Warning is reset on each call, and each skipped file overwrites it, so only the last one is
 * named.
 */
using System.Text.Json;

namespace Lorrino.Services;

public sealed partial class RunRecoveryService
{
    /// <summary>
    /// Interrupted, failed and stopped runs, and running ones whose owner process is gone, newest first. A run that
    /// a later record already continues is left out.
    /// </summary>
    public IReadOnlyList<RecoverableRun> ListRecoverable()
    {
        lock (_gate)
        {
            Warning = "";
            if (!Directory.Exists(_directory)) return [];
            var runs = new List<RecoverableRun>();
            foreach (var path in Directory.EnumerateFiles(_directory, "*.json"))
            {
                try
                {
                    if (JsonSerializer.Deserialize<RecoverableRun>(File.ReadAllText(path), Json) is { } run) runs.Add(run);
                }
                catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
                {
                    Warning = "Některý záznam pro obnovu je poškozený nebo nečitelný, byl přeskočen: " + Path.GetFileName(path);
                }
            }
            // Every non-null ParentRunId marks that run as continued. For example, if run B has
            // ParentRunId A, then A is left out and B can still be listed.
            var continued = runs.Select(r => r.ParentRunId).OfType<string>().ToHashSet();
            return runs
                .Where(r => !continued.Contains(r.Id))
                .Where(r => r.Status is LocalRunStatus.Interrupted or LocalRunStatus.Failed or LocalRunStatus.Stopped
                            || r.Status == LocalRunStatus.Running && !_isAlive(r.OwnerPid, r.OwnerStartedUtc))
                .OrderByDescending(r => r.UpdatedUtc)
                .ToList();
        }
    }
}
