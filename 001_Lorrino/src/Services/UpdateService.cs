/*
 * Holds the update feed and channel and builds a Velopack UpdateManager lazily on first use.
 * Changing Channel discards the manager, so the next call builds one for the new channel. Checking
 * returns null when no feed is set, while downloading and applying throw from the Manager property
 * in that case. The displayed version is read once from the assembly attributes.
 */
using System.Reflection;
using Velopack;
using Velopack.Locators;

namespace Lorrino.Services;

public enum UpdateState { Idle, Checking, Available, Downloading, Ready, Error }

/// <summary>
/// Updates through Velopack from the feed in LORRINO_UPDATE_URL (a URL or a folder); without it
/// updates are not configured.
/// </summary>
public sealed class UpdateService
{
    private readonly string? _feed;
    private readonly IVelopackLocator? _locator;
    private string? _channel = "release";
    private UpdateManager? _manager;

    public UpdateService() : this(Environment.GetEnvironmentVariable("LORRINO_UPDATE_URL")) { }

    /// <param name="locator">Null for this installed copy; tests pass Velopack's test locator.</param>
    public UpdateService(string? feed, IVelopackLocator? locator = null)
    {
        // A blank or whitespace-only feed counts as none, so IsConfigured is false.
        _feed = string.IsNullOrWhiteSpace(feed) ? null : feed.Trim();
        _locator = locator;
    }

    /// <summary>The informational version without the "+commit" suffix.</summary>
    public static string DisplayVersion { get; } = ReadVersion();

    /// <summary>
    /// A version with a pre-release suffix, such as 1.4.0-beta.2, contains a dash and counts as a
    /// pre-release.
    /// </summary>
    public static bool IsPrerelease => DisplayVersion.Contains('-');

    public bool IsConfigured => _feed != null;

    public string? Channel
    {
        get => _channel;
        set { _channel = value; _manager = null; }
    }

    /// <summary>
    /// Null, empty and "release" all show the stable label, and any other channel name is shown as
    /// is.
    /// </summary>
    public string ChannelLabel => _channel switch
    {
        null or "" or "release" => "Stabilní",
        "beta" => "Beta",
        var c => c,
    };

    public async Task<UpdateInfo?> CheckForUpdatesAsync()
    {
        if (!IsConfigured) return null;
        return await Manager.CheckForUpdatesAsync();
    }

    public Task DownloadUpdatesAsync(UpdateInfo info, Action<int> progress) =>
        Manager.DownloadUpdatesAsync(info, progress);

    public void ApplyUpdatesAndRestart(UpdateInfo info) =>
        Manager.ApplyUpdatesAndRestart(info.TargetFullRelease);

    private UpdateManager Manager =>
        _manager ??= new UpdateManager(_feed ?? throw new InvalidOperationException("Zdroj aktualizací není nastavený."),
            new UpdateOptions { ExplicitChannel = _channel }, _locator);

    private static string ReadVersion()
    {
        var asm = typeof(UpdateService).Assembly;
        var v = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? asm.GetName().Version?.ToString(3) ?? "0.0.0";
        var plus = v.IndexOf('+');
        // For example, 1.4.0+abc123 becomes 1.4.0. With no informational version the three-part
        // assembly version is used, and 0.0.0 is the last resort.
        return plus >= 0 ? v[..plus] : v;
    }
}
