using System.Text.Json;

namespace Lorrino.Services;

/// <summary>The user's security settings, kept in settings.json under the local app-data folder.</summary>
public sealed class SettingsService
{
    public sealed record SecuritySettings(
        bool TwoFactorEnabled = false,
        bool LockOnInactivityEnabled = false,
        bool AgentSandboxEnabled = true,
        bool DestructiveConfirmEnabled = true,
        bool AuditLogEnabled = true,
        bool MaskSensitiveDataEnabled = true,
        bool AutoLogoutTokensEnabled = true,
        bool HermesRemoteEnabled = false);

    private readonly string _path;

    public SettingsService(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorrino", "settings.json");
    }

    /// <summary>A missing or unreadable file gives the defaults; a flag missing from the file keeps its default.</summary>
    public SecuritySettings Load()
    {
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<SecuritySettings>(File.ReadAllText(_path)) ?? new SecuritySettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return new SecuritySettings();
    }

    public void Save(SecuritySettings settings) =>
        AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
}
