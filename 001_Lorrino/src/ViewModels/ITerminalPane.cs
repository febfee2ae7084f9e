using Avalonia.Controls;
using Iciclecreek.Terminal;

namespace Lorrino.ViewModels;

/// <summary>
/// The embedded terminal of the Agent and Runner screens. It outlives the view that shows it, so a running
/// process survives navigation.
/// </summary>
public interface ITerminalPane
{
    void Attach(Grid host, TerminalControl? terminal);
    void Detach();
    Task LaunchAsync(string command, string args, string workDir);
    void Kill();
    /// <summary>False when nothing is selected.</summary>
    Task<bool> CopySelectionAsync(TopLevel? topLevel);
    event Action<int>? ProcessExited;
    event Action<string>? ProcessFailed;
}
