using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Lorrino.Tests.TestApp))]

namespace Lorrino.Tests;

public static class TestApp
{
    /// <summary>Every per-user file the app writes (theme, auth, secrets) goes into a folder of this test run.</summary>
    [ModuleInitializer]
    internal static void IsolateUserFolders()
    {
        var home = Path.Combine(Path.GetTempPath(), "lorrino-tests-" + Environment.ProcessId);
        // Folder lookups return "" for a folder that does not exist, so both are made first.
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Directory.CreateDirectory(Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
