/*
 * Watch tears down any earlier watchers, then watches the project root for state folders that
 * appear later, plus STATE.md in each state folder that already exists. Every file event funnels
 * into Poke, which re-arms a one-shot timer, so a burst of events yields a single StateChanged
 * raised from the timer's callback. All watcher and timer state is guarded by _gate, and a null
 * _debounce marks the stopped state.
 */
namespace Lorrino.Services;

/// <summary>
/// Watches a project's .gsd/STATE.md and .planning/STATE.md while the runner works and raises StateChanged (off the
/// UI thread, at most once per 250 ms burst) when either changes.
/// </summary>
public sealed class ProjectRunnerService : IDisposable
{
    private static readonly string[] StateFolders = [".gsd", ".planning"];
    private readonly object _gate = new();
    private readonly List<FileSystemWatcher> _watchers = new();
    private Timer? _debounce;

    public event Action? StateChanged;

    public void Watch(string projectRoot)
    {
        lock (_gate)
        {
            StopWatching();
            if (!Directory.Exists(projectRoot)) return;
            // Created with no due time, the timer stays idle until Poke arms it.
            _debounce = new Timer(_ => StateChanged?.Invoke());
            // The root watcher catches a state folder created after the start (a first run writes it).
            var root = new FileSystemWatcher(projectRoot) { NotifyFilter = NotifyFilters.DirectoryName };
            // A folder renamed to a state-folder name is handled the same as one created under
            // that name.
            root.Created += (_, e) => OnFolder(e.FullPath);
            root.Renamed += (_, e) => OnFolder(e.FullPath);
            Add(root);
            foreach (var folder in StateFolders)
                if (Directory.Exists(Path.Combine(projectRoot, folder))) WatchFolder(Path.Combine(projectRoot, folder));
        }
    }

    public void StopWatching()
    {
        lock (_gate)
        {
            foreach (var watcher in _watchers) watcher.Dispose();
            _watchers.Clear();
            _debounce?.Dispose();
            _debounce = null;
        }
    }

    public void Dispose() => StopWatching();

    private void OnFolder(string path)
    {
        if (!StateFolders.Contains(Path.GetFileName(path))) return;
        lock (_gate)
        {
            // A null timer means StopWatching ran after this event was queued, so a stopped
            // service gets no new watcher.
            if (_debounce == null) return;
            WatchFolder(path);
            Poke();
        }
    }

    private void WatchFolder(string folder)
    {
        var watcher = new FileSystemWatcher(folder, "STATE.md")
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
        };
        watcher.Changed += (_, _) => Poke();
        watcher.Created += (_, _) => Poke();
        watcher.Deleted += (_, _) => Poke();
        watcher.Renamed += (_, _) => Poke();
        Add(watcher);
    }

    private void Add(FileSystemWatcher watcher)
    {
        _watchers.Add(watcher);
        watcher.EnableRaisingEvents = true;
    }

    private void Poke()
    {
        // Each call pushes the due time back to 250 ms from now, with no period, so only the last
        // event of a burst fires.
        lock (_gate) _debounce?.Change(250, Timeout.Infinite);
    }
}
