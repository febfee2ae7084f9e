using Lorrino.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System;
using System.Threading.Tasks;

namespace Lorrino.Views;

/// <summary>Runner surface with the embedded terminal.</summary>
public partial class RunnerView : UserControl
{
    // Terminal pane obtained from the MainViewModel and attached to the host Grid
    // and the TerminalControl of this view.
    private ITerminalPane? _pane;
    /// <summary>
    /// Set only while handlers are subscribed. A repeated Loaded cannot subscribe twice, and
    /// Unloaded undoes exactly one wiring.
    /// </summary>
    private bool _wired;
    // The view model the handlers were wired to; Unloaded unwires it even when DataContext is gone.
    private MainViewModel? _vm;

    public RunnerView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Checked before the flag, so a load without a MainViewModel leaves the view unwired and a
        // later Loaded can still wire it.
        if (DataContext is not MainViewModel vm) return;
        if (_wired) return;
        _wired = true;
        _vm = vm;
        // The pane is created once per view and kept across unload, so reloading re-attaches the
        // same terminal.
        _pane ??= vm.CreateTerminal();
        var host = this.FindControl<Grid>("TerminalHost");
        if (host is not null)
            _pane.Attach(host, this.FindControl<Iciclecreek.Terminal.TerminalControl>("Terminal"));
        _pane.ProcessExited += OnProcessExited;
        _pane.ProcessFailed += OnProcessFailed;
        vm.RunnerStartRequested += OnRunnerStartRequested;
        vm.RunnerStopRequested += OnRunnerStopRequested;
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        if (_vm is not { } vm) return;
        if (!_wired) return;
        _wired = false;
        vm.RunnerStartRequested -= OnRunnerStartRequested;
        vm.RunnerStopRequested -= OnRunnerStopRequested;
        _pane!.ProcessExited -= OnProcessExited;
        _pane!.ProcessFailed -= OnProcessFailed;
        _pane!.Detach();
    }

    private void OnRunnerStartRequested(string command, string args, string workDir)
    {
        Dispatcher.UIThread.Invoke(() => _pane!.LaunchAsync(command, args, workDir));
    }

    private void OnRunnerStopRequested()
    {
        Dispatcher.UIThread.Invoke(() => _pane!.Kill());
    }

    private void OnCopySelection(object? sender, RoutedEventArgs e) => _ = CopySelectionAsync();

    private async Task CopySelectionAsync()
    {
        var ok = await _pane!.CopySelectionAsync(TopLevel.GetTopLevel(this));
        if (DataContext is MainViewModel vm)
            vm.StatusMessage = ok
                ? "Výběr z terminálu zkopírován."
                : "V terminálu nic vybraného — označ text myší a zkus to znovu.";
    }

    private void OnProcessFailed(string error)
    {
        // Post queues the status update without blocking the thread that raised the failure.
        Dispatcher.UIThread.Post(() =>
        {
            if (DataContext is MainViewModel vm)
                vm.RunnerStatus = $"Spuštění selhalo: {error}";
        });
    }

    private void OnProcessExited(int exitCode)
    {
        // Invoke blocks the caller until the view model has handled the exit code; DataContext is
        // read on the UI thread.
        Dispatcher.UIThread.Invoke(() =>
        {
            if (DataContext is MainViewModel vm) vm.OnRunnerProcessExited(exitCode);
        });
    }
}
