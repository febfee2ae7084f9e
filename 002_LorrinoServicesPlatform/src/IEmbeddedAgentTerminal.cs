namespace Lorrino.Services.Platform;

/// <summary>
/// Provides a session surface for an embedded agent terminal.
/// The concrete platform implementation owns HWND / child-process lifecycle.
/// </summary>
public interface IEmbeddedAgentTerminal : IDisposable
{
    /// <summary>
    /// Raised with the process exit code and, when set, an error message.
    /// </summary>
    event EventHandler<TerminalProcessExitedEventArgs>? ProcessExited;

    /// <summary>Attach the provider output surface to a parent HWND.</summary>
    /// <returns>Child HWND handle as a raw pointer.</returns>
    nint Attach(nint parentHwnd, int width, int height);

    /// <summary>
    /// The command is launched in workingDir. The interface does not say whether Attach must come
    /// first; that ordering is left to the implementation.
    /// </summary>
    void LaunchProcess(string workingDir, string command);
    void Resize(int width, int height);
    void SendMouseWheel(int delta);
    string GetSelectedText();
    void Kill();
}

public sealed class TerminalProcessExitedEventArgs : EventArgs
{
    public TerminalProcessExitedEventArgs(int exitCode, string? error = null)
    {
        ExitCode = exitCode;
        Error = error;
    }

    public int ExitCode { get; }
    /// <summary>
    /// Null when no error accompanies the exit.
    /// </summary>
    public string? Error { get; }
}
