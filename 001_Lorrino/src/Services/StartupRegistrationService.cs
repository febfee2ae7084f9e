using Velopack.Locators;

namespace Lorrino.Services;

/// <summary>
/// Starts the installed program when the user logs in: the HKCU Run key on Windows, an XDG
/// autostart entry on Linux. A copy not installed through Velopack (a dev build) registers nothing.
/// </summary>
public static class StartupRegistrationService
{
    private const string Name = "Lorrino";

    public static void EnsureRegistered()
    {
        try
        {
            if (!VelopackLocator.IsCurrentSet || VelopackLocator.Current.CurrentlyInstalledVersion == null) return;
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;

            if (OperatingSystem.IsWindows())
            {
                using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
                if (run.GetValue(Name) as string != $"\"{exe}\"") run.SetValue(Name, $"\"{exe}\"");
            }
            else if (OperatingSystem.IsLinux())
            {
                // An AppImage runs from a new mount point each time; the entry points at the image itself.
                var target = Environment.GetEnvironmentVariable("APPIMAGE") is { Length: > 0 } image ? image : exe;
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "autostart", "lorrino.desktop");
                var entry = $"[Desktop Entry]\nType=Application\nName={Name}\nExec=\"{target}\"\nX-GNOME-Autostart-enabled=true\n";
                if (!File.Exists(path) || File.ReadAllText(path) != entry) AtomicFile.WriteAllText(path, entry);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or InvalidOperationException) { }
    }
}
