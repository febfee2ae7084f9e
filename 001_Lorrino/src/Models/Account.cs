using System.Text.Json.Serialization;

namespace Lorrino.Models;

public sealed record LicenseInfo(string Email, string Name, string Organization, string Role, string Tier,
    string Status, DateTime? ExpiresAt, string SessionToken)
{
    private bool IsActive => Status == "active" && (ExpiresAt is null || ExpiresAt > DateTime.UtcNow);

    public bool IsPremium => IsActive && Tier is "premium_1m" or "premium_6m" or "premium_1y" or "fulltime";

    /// <summary>The level the server's feature gates are ranked against: free, premium or fulltime.</summary>
    public string GateLevel => !IsActive ? "free"
        : Tier == "fulltime" ? "fulltime"
        : Tier.StartsWith("premium_", StringComparison.Ordinal) ? "premium" : "free";
}

public sealed class DeviceInfo
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Os { get; set; } = "";
    public string Status { get; set; } = "";
    [JsonPropertyName("last_seen_at")] public DateTimeOffset? LastSeenAt { get; set; }

    public string DisplayName => Name;
    public string Detail => LastSeenAt is { } seen ? $"{Os} · naposledy {seen.ToLocalTime():d.M. HH:mm}" : Os;
    public string ProviderName => Status;
}

public sealed class RunnerInfo
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Os { get; set; } = "";
    public string Status { get; set; } = "";
    public string Version { get; set; } = "";
    [JsonPropertyName("last_seen_at")] public DateTimeOffset? LastSeenAt { get; set; }

    public string Subtitle => LastSeenAt is { } seen ? $"{Os} · naposledy {seen.ToLocalTime():d.M. HH:mm}" : Os;
    public string Badge => Status;
}
