/*
 * Hosts a terminal pane that runs an agent process and connects it to the main view model. On load
 * it creates the pane only if none exists, attaches it to the TerminalHost grid, and subscribes to
 * pane exit and failure events and to the view model's start and stop requests. Unload removes
 * those subscriptions and detaches the pane, but keeps it for a later load. Event handlers hop to
 * the UI thread before touching the pane or DataContext.
 */
using System.Threading.Tasks;
using Lorrino.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Lorrino.Views;

public partial class AgentView : UserControl
{
    /// <summary>
    /// Survives unload, so a reload reattaches the same pane instead of creating a new one.
    /// </summary>
    private ITerminalPane _pane;

    // Guards the VM <-> pane wiring so a detach/reattach doesn't stack duplicate handlers.
    private bool _wired;
    // The view model the handlers were wired to; Unloaded unwires it even when DataContext is gone.
    private MainViewModel _vm;

    public AgentView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var vm = DataContext as MainViewModel;
        // If DataContext is not yet a MainViewModel, nothing is wired and a later Loaded can still
        // wire it.
        if (vm == null || _wired) return;
        _wired = true;
        _vm = vm;

        if (_pane == null)
            _pane = vm.CreateTerminal();
        if (this.FindControl<Grid>("TerminalHost") is { } host)
            _pane.Attach(host, this.FindControl<Iciclecreek.Terminal.TerminalControl>("Terminal"));

        _pane.ProcessExited += OnProcessExited;
        _pane.ProcessFailed += OnProcessFailed;
        vm.AgentStartRequested += OnAgentStartRequested;
        vm.AgentStopRequested += OnAgentStopRequested;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        var vm = _vm;
        if (vm == null || !_wired) return;
        _wired = false;

        vm.AgentStartRequested -= OnAgentStartRequested;
        vm.AgentStopRequested -= OnAgentStopRequested;
        _pane.ProcessExited -= OnProcessExited;
        _pane.ProcessFailed -= OnProcessFailed;
        _pane.Detach();
    }

    // The VM may raise these off the UI thread; the pane must be driven on the UI thread.
    private void OnAgentStartRequested(string command, string args, string workDir)
    {
        Avalonia.Threading.Dispatcher.UIThread.Invoke(() => { _pane.LaunchAsync(command, args, workDir); });
    }

    private void OnAgentStopRequested()
    {
        Avalonia.Threading.Dispatcher.UIThread.Invoke(() => _pane.Kill());
    }

    /// <summary>
    /// The returned task is discarded so the routed-event handler stays synchronous.
    /// </summary>
    private void OnCopySelection(object sender, RoutedEventArgs e) => _ = CopySelectionAsync();

    private async Task CopySelectionAsync()
    {
        // The top level is passed so the pane can reach the window's clipboard; false selects the
        // nothing-selected message.
        var copied = await _pane.CopySelectionAsync(TopLevel.GetTopLevel(this));
        if (DataContext is MainViewModel vm)
            vm.StatusMessage = copied
                ? "Výběr z terminálu zkopírován."
                : "V terminálu nic vybraného — označ text myší a zkus to znovu.";
    }

    private void OnProcessFailed(string error)
    {
        // Post queues the update without blocking the raising thread, unlike the Invoke calls used
        // for exit and start.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (DataContext is MainViewModel vm)
                vm.AgentStatus = "Spuštění selhalo: " + error;
        });
    }

    private void OnProcessExited(int exitCode)
    {
        // DataContext is read on the UI thread.
        Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
        {
            if (DataContext is MainViewModel vm) vm.OnAgentProcessExited(exitCode);
        });
    }
}
