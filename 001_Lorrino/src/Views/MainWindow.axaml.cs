using System.Collections.Specialized;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Lorrino.ViewModels;

namespace Lorrino.Views;

public partial class MainWindow : Window
{
    // One panel per tab holding one view per visited screen. Hidden views stay in the tree, so a running
    // terminal keeps its process and still receives the stop requests sent on shutdown.
    private readonly Dictionary<MainViewModel, Panel> _tabPanels = new();
    private readonly Dictionary<(MainViewModel Tab, MainViewModel.ViewKind Kind), Control> _views = new();
    private MainWindowViewModel? _host;

    public MainWindow()
    {
        InitializeComponent();
        // Every tab has its own idle lock, so activity anywhere in the window counts for all of them.
        AddHandler(PointerMovedEvent, OnActivity, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerPressedEvent, OnActivity, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(KeyDownEvent, OnActivity, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(KeyDownEvent, OnCtrlA, RoutingStrategies.Tunnel);
        // The views are still loaded here, so running agents get their pause and stop requests.
        Closing += (_, _) => _host?.Shutdown();
    }

    /// <summary>The view of a tab's screen, built at the first visit and kept for the tab's lifetime.</summary>
    internal Control ViewFor(MainViewModel tab, MainViewModel.ViewKind kind)
    {
        if (_views.TryGetValue((tab, kind), out var view)) return view;
        view = ViewFactory.Create(kind, tab);
        _views[(tab, kind)] = view;
        _tabPanels[tab].Children.Add(view);
        return view;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_host != null)
        {
            _host.PropertyChanged -= OnHostChanged;
            _host.Workspaces.CollectionChanged -= OnWorkspacesChanged;
            foreach (var tab in _tabPanels.Keys.ToList()) RemoveTab(tab);
        }
        _host = DataContext as MainWindowViewModel;
        if (_host == null) return;
        _host.PropertyChanged += OnHostChanged;
        _host.Workspaces.CollectionChanged += OnWorkspacesChanged;
        foreach (var tab in _host.Workspaces) AddTab(tab);
        ShowSelectedTab();
    }

    private void AddTab(MainViewModel tab)
    {
        if (_tabPanels.ContainsKey(tab)) return;
        var panel = new Panel();
        _tabPanels[tab] = panel;
        ContentHost.Children.Add(panel);
        tab.PropertyChanged += OnTabChanged;
        ShowCurrentView(tab);
    }

    private void RemoveTab(MainViewModel tab)
    {
        if (!_tabPanels.Remove(tab, out var panel)) return;
        tab.PropertyChanged -= OnTabChanged;
        ContentHost.Children.Remove(panel);
        foreach (var key in _views.Keys.Where(k => k.Tab == tab).ToList()) _views.Remove(key);
    }

    private void ShowCurrentView(MainViewModel tab)
    {
        var current = ViewFor(tab, tab.CurrentView);
        foreach (var view in _tabPanels[tab].Children) view.IsVisible = view == current;
    }

    private void ShowSelectedTab()
    {
        foreach (var (tab, panel) in _tabPanels) panel.IsVisible = tab == _host?.SelectedWorkspace;
    }

    private void OnTabChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is MainViewModel tab && e.PropertyName == nameof(MainViewModel.CurrentView) && _tabPanels.ContainsKey(tab))
            ShowCurrentView(tab);
    }

    private void OnHostChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.SelectedWorkspace)) ShowSelectedTab();
    }

    private void OnWorkspacesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (var tab in _tabPanels.Keys.Except(_host!.Workspaces).ToList()) RemoveTab(tab);
        foreach (var tab in _host.Workspaces) AddTab(tab);
        ShowSelectedTab();
    }

    private void OnTabSelected(object? sender, SelectionChangedEventArgs e)
    {
        // The strip only reports clicks; removing a tab briefly selects nothing, which is ignored.
        if (_host != null && TabStrip.SelectedItem is MainViewModel tab) _host.SelectedWorkspace = tab;
    }

    // Not a window key binding: those run before the focused control sees the key, and a text box keeps Ctrl+A.
    private void OnCtrlA(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.A || e.KeyModifiers != KeyModifiers.Control || FocusManager?.GetFocusedElement() is TextBox) return;
        _host?.SelectedWorkspace.GoAgent.Execute(null);
        e.Handled = true;
    }

    private void OnActivity(object? sender, RoutedEventArgs e) => _host?.NotifyUserActivity();
}
