using System.Windows.Input;
using Avalonia.Threading;

namespace Lorrino.ViewModels;

/// <summary>Synchronous command bound to a handler, with an optional can-execute predicate.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute == null ? null : _ => canExecute()) { }

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// Without a predicate the command is always executable.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _execute(parameter);

    private static bool _timerStarted;

    private static event EventHandler? RequerySuggested;

    // All commands share one requery event. The first subscriber starts a coarse 250ms timer
    // that keeps re-raising it; RaiseCanExecuteChanged forces an immediate requery.
    public event EventHandler? CanExecuteChanged
    {
        add { EnsureRequeryTimer(); RequerySuggested += value; }
        remove => RequerySuggested -= value;
    }

    // Raises the requery directly on the UI thread, or posts it there from any other thread.
    public void RaiseCanExecuteChanged()
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            // The event is static, so this requeries every command, not just this one.
            RequerySuggested?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            Dispatcher.UIThread.Post(() => RequerySuggested?.Invoke(this, EventArgs.Empty));
        }
    }

    private static void EnsureRequeryTimer()
    {
        if (_timerStarted) return;
        // Started once per process and never stopped. Ticks run at Background priority on the UI
        // thread, with a null sender.
        _timerStarted = true;
        var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) => RequerySuggested?.Invoke(null, EventArgs.Empty));
        timer.Start();
    }
}
