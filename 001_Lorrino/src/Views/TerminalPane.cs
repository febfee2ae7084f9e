/*
 * Keeps one terminal control for the pane's whole life: Attach moves it into whichever view hosts
 * it, and LaunchAsync resolves the command on PATH and starts it through a PTY launcher on Windows
 * or through a shell elsewhere. Launch failures are reported through ProcessFailed followed by
 * ProcessExited, so listeners get an exit code even when nothing started.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Iciclecreek.Terminal;
using Lorrino.Services.Platform;
using Lorrino.ViewModels;

namespace Lorrino.Views;

/// <summary>The default terminal pane: one TerminalControl that moves from view to view with its process.</summary>
public sealed class TerminalPane : ITerminalPane
{
    private TerminalControl? _control;

    public event Action<int>? ProcessExited;
    public event Action<string>? ProcessFailed;

    public void Attach(Grid host, TerminalControl? terminal)
    {
        if (_control == null)
        {
            // The first control offered, or a new one, becomes the living control, and its exit
            // event is hooked only here, once.
            _control = terminal ?? new TerminalControl();
            _control.ProcessExited += (_, e) => ProcessExited?.Invoke(e.ExitCode);
        }
        // A view loaded anew brings a fresh control from its XAML; the living one takes its place.
        if (terminal != null && terminal != _control) host.Children.Remove(terminal);
        // An Avalonia control can have only one parent, so it leaves its old panel before joining
        // the new host.
        if (_control.Parent != host)
        {
            (_control.Parent as Panel)?.Children.Remove(_control);
            host.Children.Add(_control);
        }
        _control.Focus();
    }

    public void Detach() => (_control?.Parent as Panel)?.Children.Remove(_control);

    public async Task LaunchAsync(string command, string args, string workDir)
    {
        try
        {
            var exe = ProcessLauncher.FindOnPath(command);
            if (exe == null)
            {
                ProcessFailed?.Invoke($"Příkaz „{command}“ nenalezen.");
                // 127 is the exit code shells use for a command that was not found.
                ProcessExited?.Invoke(127);
                return;
            }
            string file;
            string[] argv;
            if (OperatingSystem.IsWindows())
                (file, argv) = CommandLine.WindowsPtyLauncher(exe, CommandLine.ParseWindows(args));
            else
            {
                // args come quoted for a POSIX shell (CommandLine.QuotePosix), so a shell splits them.
                file = OperatingSystem.IsMacOS() ? "/bin/zsh"
                    : Environment.GetEnvironmentVariable("SHELL") is { Length: > 0 } shell ? shell : "/bin/bash";
                argv = CommandLine.ShellArguments(file, CommandLine.QuotePosix(exe) + " " + args);
            }
            if (_control == null) throw new InvalidOperationException("Terminál není připojen.");
            await _control.LaunchProcess(workDir, file, argv);
        }
        catch (Exception ex)
        {
            ProcessFailed?.Invoke(ex.Message);
            ProcessExited?.Invoke(-1);
        }
    }

    public void Kill() => _control?.Kill();

    public async Task<bool> CopySelectionAsync(TopLevel? topLevel)
    {
        var text = _control?.GetSelectedText();
        // Nothing is copied when there is no selection or no clipboard, and false tells the caller
        // so.
        if (string.IsNullOrEmpty(text) || topLevel?.Clipboard is not { } clipboard) return false;
        await clipboard.SetTextAsync(text);
        return true;
    }
}
