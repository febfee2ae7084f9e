using System.Diagnostics;

namespace Lorrino.Services.Platform;

/// <summary>Opens a web address, a folder or a file with the desktop's default program.</summary>
public static class ShellIntegration
{
    public static void OpenUrl(string url) => Open(url);

    public static void OpenFolder(string path) => Open(path);

    /// <summary>A missing opener (no xdg-open) is written to the trace, never thrown at the caller.</summary>
    public static void Open(string target)
    {
        try
        {
            var psi = OperatingSystem.IsWindows() ? new ProcessStartInfo(target) { UseShellExecute = true }
                : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { ArgumentList = { target }, UseShellExecute = false };
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Nelze otevřít {target}: {ex.Message}");
        }
    }
}
