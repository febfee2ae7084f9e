using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Threading;
using Lorrino.Services;

namespace Lorrino.ViewModels;

/// <summary>
/// The main window's workspace tabs, one MainViewModel each. The first tab owns the environment; every
/// tab shares the account and the lock, and no two tabs work in the same folder at once.
/// </summary>
public sealed class MainWindowViewModel : ObservableObject
{
    private MainViewModel _selectedWorkspace;
    // Sharing sets the same members on the other tabs, whose change events must not share back.
    private bool _sharing;

    public ObservableCollection<MainViewModel> Workspaces { get; } = new();

    public MainViewModel SelectedWorkspace
    {
        get => _selectedWorkspace;
        set => Set(ref _selectedWorkspace, value);
    }

    public MainWindowViewModel(MainViewModel first)
    {
        _selectedWorkspace = first;
        Add(first);
    }

    private void Add(MainViewModel tab)
    {
        tab.NewWorkspaceCommand = new RelayCommand(AddWorkspace, () => SelectedWorkspace.CanManageWorkspaces);
        tab.CloseWorkspaceCommand = new RelayCommand(() => Close(tab),
            () => Workspaces.Count > 1 && !tab.IsProjectLocked && tab.CanManageWorkspaces);
        tab.WorkspaceCanStart = path => !Workspaces.Any(other => other != tab && other.IsProjectLocked
            && RecentProjectsService.SamePath(other.AgentContextPath, path));
        tab.PropertyChanged += OnWorkspaceChanged;
        Workspaces.Add(tab);
    }

    internal void AddWorkspace()
    {
        var tab = SelectedWorkspace.CreateWorkspace();
        tab.ShareAccountFrom(SelectedWorkspace);
        Add(tab);
        SelectedWorkspace = tab;
    }

    internal void Close(MainViewModel tab)
    {
        if (Workspaces.Count < 2 || !Workspaces.Contains(tab)) return;
        tab.PauseEmbeddedSessionsForExit();
        tab.Shutdown();
        tab.PropertyChanged -= OnWorkspaceChanged;
        var index = Workspaces.IndexOf(tab);
        Workspaces.Remove(tab);
        if (SelectedWorkspace == tab) SelectedWorkspace = Workspaces[Math.Min(index, Workspaces.Count - 1)];
        foreach (var other in Workspaces) other.RefreshWorkspaceHeader();
    }

    /// <summary>Window activity counts for every tab: each has its own idle lock, and one lock locks them all.</summary>
    public void NotifyUserActivity()
    {
        foreach (var tab in Workspaces) tab.NotifyUserActivity();
    }

    /// <summary>On exit: running agents are paused, runs journalled as interrupted, services stopped.</summary>
    public void Shutdown()
    {
        foreach (var tab in Workspaces.ToList())
        {
            tab.PauseEmbeddedSessionsForExit();
            tab.Shutdown();
        }
    }

    private void OnWorkspaceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not MainViewModel tab) return;
        var security = MainViewModel.SecuritySettingNames.Contains(e.PropertyName);
        if (!_sharing && (security || e.PropertyName is nameof(MainViewModel.License) or nameof(MainViewModel.IsLocked) or nameof(MainViewModel.CurrentTheme)))
        {
            _sharing = true;
            try
            {
                foreach (var other in Workspaces.Where(other => other != tab))
                {
                    if (e.PropertyName == nameof(MainViewModel.License)) other.ShareAccountFrom(tab);
                    else if (e.PropertyName == nameof(MainViewModel.IsLocked)) other.ShareLock(tab.IsLocked);
                    // The switch raises its change before it saves, so the others read the file afterwards.
                    else if (security) Dispatcher.UIThread.Post(other.ReloadSecuritySettings);
                    else other.SyncTheme(tab.CurrentTheme);
                }
            }
            finally { _sharing = false; }
        }
        if (e.PropertyName is nameof(MainViewModel.IsAuthenticated) or nameof(MainViewModel.IsLocked)
            or nameof(MainViewModel.TwoFactorDialogVisible) or nameof(MainViewModel.CurrentProject)
            or nameof(MainViewModel.IsProjectLocked) or nameof(MainViewModel.ProjectActivityText))
            tab.RefreshWorkspaceHeader();
    }
}
