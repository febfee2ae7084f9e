using System.Diagnostics;

namespace Lorrino.Services.Platform;

/// <summary>Opens a command line in an outside terminal window of the operating system.</summary>
public static class TerminalLauncher
{
    public static bool Open(string workDir, string commandLine)
    {
        try
        {
            ProcessStartInfo psi;
            if (OperatingSystem.IsWindows())
                psi = new ProcessStartInfo("cmd.exe", "/k " + commandLine) { UseShellExecute = true };
            else if (OperatingSystem.IsMacOS())
                psi = new ProcessStartInfo("osascript")
                {
                    ArgumentList = { "-e", $"tell application \"Terminal\" to do script \"cd {CommandLine.QuotePosix(workDir)}; {commandLine.Replace("\"", "\\\"")}\"" },
                };
            else
            {
                var terminal = new[] { "x-terminal-emulator", "gnome-terminal", "konsole", "xterm" }
                    .FirstOrDefault(t => ProcessLauncher.FindOnPath(t) is not null);
                if (terminal is null) return false;
                psi = new ProcessStartInfo(terminal) { ArgumentList = { "-e", "bash", "-lc", commandLine + "; exec bash" } };
            }
            psi.WorkingDirectory = workDir;
            Process.Start(psi)?.Dispose();
            return true;
        }
        catch { return false; }
    }
}
