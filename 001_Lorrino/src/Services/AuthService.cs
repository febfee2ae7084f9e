/*
 * Manages the desktop client's login session and account requests against the backend. Login and
 * registration store an encrypted session token in an indented auth.json under the user's
 * application-data folder, and LoadPersistedToken reads it back on later launches. Every other
 * call takes that token explicitly, builds a Bearer request through Authorized, and sends it on
 * one shared HttpClient. Core account and billing calls turn failures into
 * InvalidOperationException via ReadOrThrowAsync. Optional lookups such as limits, entitlements,
 * gates, features and prices fall back to null, empty collections or "release", so a backend
 * outage degrades features instead of failing the caller.
 */
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using Lorrino.Models;
using Lorrino.Services.Platform;

namespace Lorrino.Services;

public sealed class AuthService
{
    /// <summary>
    /// Read once per instance from BackendHttp; request URLs are built by plain concatenation with
    /// paths that start with '/', so this value is used as given.
    /// </summary>
    public string BackendUrl { get; } = BackendHttp.Url;

    /// <summary>Shared so new instances reuse the connection pool.</summary>
    private static readonly HttpClient _client = CreateClient();

    private static HttpClient CreateClient() => BackendHttp.CreateClient();

    /// <summary>
    /// Both paths are fixed at type load, so every instance reads and writes the same auth.json.
    /// </summary>
    private static readonly string AppDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lorrino");
    private static readonly string FilePath = Path.Combine(AppDir, "auth.json");
    /// <summary>
    /// Used for both writing and reading StoredAuth, so the file keys are the record's own
    /// PascalCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts =
        new JsonSerializerOptions { WriteIndented = true };

    /// <summary>Maximum session lifetime. The desktop client clears its
    /// stored token locally once it is older than this — the persisted
    /// session must not stay valid indefinitely. <c>null</c> disables
    /// the client-side check.</summary>
    public TimeSpan? TokenLifetime { get; set; }

    /// <summary>Read a previously persisted session token (or null if none / not usable).
    /// Tokens past <see cref="TokenLifetime"/> are dropped rather than sent to the
    /// server to be refused every launch.</summary>
    public string? LoadPersistedToken()
    {
        // Any failure while reading, parsing or unprotecting (missing folder, corrupt JSON, I/O
        // error) ends in the catch below and yields null, which callers treat as "not logged in".
        try
        {
            if (!File.Exists(FilePath))
                return null;
            var stored = JsonSerializer.Deserialize<StoredAuth>(File.ReadAllText(FilePath), JsonOpts);
            if (stored is null || string.IsNullOrEmpty(stored.SessionToken))
                return null;

            // The age check runs only when both a lifetime and a stored IssuedAt exist; files
            // written without IssuedAt deserialize it as null and skip the check. Example: with a
            // 30-day lifetime and a token issued 31 days ago, the difference exceeds the lifetime,
            // so the file is cleared and null returned.
            if (TokenLifetime is { } lifetime && stored.IssuedAt is { } issuedAt
                && DateTimeOffset.Now - issuedAt > lifetime)
            {
                ClearPersistedToken();
                return null;
            }

            // The file holds only the protected form; an empty result from unprotecting is treated
            // the same as having no token.
            var token = SecretStore.Unprotect(SecretKey, stored.SessionToken);
            if (string.IsNullOrEmpty(token))
                return null;

            // Upgrade older auth.json files in place.
            if (SecretStore.NeedsUpgrade(stored.SessionToken))
                PersistToken(stored.Email, token);
            // Upgrading rewrites the file through PersistToken, which also sets IssuedAt to the
            // current time.
            return token;
        }
        catch { return null; }
    }

    /// <summary>
    /// Only the protected token is written, stamped with the current time so LoadPersistedToken can
    /// later apply TokenLifetime. AtomicFile is used so a failed write does not leave a
    /// half-written file that would then fail to parse.
    /// </summary>
    private static void PersistToken(string email, string token)
    {
        var data = new StoredAuth(email, SecretStore.Protect(SecretKey, token), DateTimeOffset.Now);
        AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(data, JsonOpts));
    }

    /// <summary>
    /// Reads the stored value first so SecretStore can drop whatever it keeps under SecretKey
    /// before the file itself is deleted. Errors are swallowed, so a caller cannot tell whether
    /// deletion succeeded.
    /// </summary>
    public void ClearPersistedToken()
    {
        try
        {
            if (!File.Exists(FilePath))
                return;
            var stored = JsonSerializer.Deserialize<StoredAuth>(File.ReadAllText(FilePath), JsonOpts);
            if (stored is not null)
                SecretStore.Forget(SecretKey, stored.SessionToken);
            File.Delete(FilePath);
        }
        catch { }
    }

    /// <summary>
    /// One key shared by Protect, Unprotect, NeedsUpgrade and Forget; changing it would leave
    /// existing stored tokens unreadable.
    /// </summary>
    private const string SecretKey = "session-token";

    public async Task<LicenseInfo> RegisterAsync(string email, string password)
    {
        var resp = await _client.PostAsJsonAsync(
            BackendUrl + "/v1/auth/register",
            new { email, password });
        // The token is persisted before GetMeAsync runs, so if the profile fetch throws, the
        // session is still saved and will be loaded on the next launch.
        var ok = await ReadOrThrowAsync<TokenResponse>(resp);
        PersistToken(email, ok!.Token);
        return await GetMeAsync(ok.Token);
    }

    public async Task<LicenseInfo> LoginAsync(string email, string password)
    {
        var resp = await _client.PostAsJsonAsync(
            BackendUrl + "/v1/auth/login",
            new { email, password });
        var ok = await ReadOrThrowAsync<TokenResponse>(resp);
        PersistToken(email, ok!.Token);
        return await GetMeAsync(ok.Token);
    }

    /// <summary>
    /// The server-side revoke is best effort: a network failure is ignored and the response status
    /// is not checked, so the local file is cleared whether or not the server accepted the logout.
    /// </summary>
    public async Task LogoutAsync(string sessionToken)
    {
        var req = Authorized(HttpMethod.Post, "/v1/auth/logout", sessionToken);
        try { await _client.SendAsync(req); }
        catch { /* best-effort server-side revoke */ }
        ClearPersistedToken();
    }

    public async Task<LicenseInfo> GetMeAsync(string sessionToken)
    {
        var resp = await _client.SendAsync(
            Authorized(HttpMethod.Get, "/v1/me", sessionToken));
        var me = await ReadOrThrowAsync<MeResponse>(resp);
        // The caller's token is carried in LicenseInfo so later calls can reuse it without reading
        // the file again.
        return new LicenseInfo(me!.Email, me.Name, me.Organization, me.Role, me.Tier, me.Status, me.ExpiresAt, sessionToken);
    }

    public async Task UpdateProfileAsync(string sessionToken, string name, string organization, string role)
    {
        var req = Authorized(HttpMethod.Patch, "/v1/me", sessionToken);
        req.Content = JsonContent.Create(new { name, organization, role });
        var resp = await _client.SendAsync(req);
        // Unlike the ReadOrThrowAsync calls, a failure here surfaces as HttpRequestException with
        // only the status code, not the server's error text.
        resp.EnsureSuccessStatusCode();
    }

    public async Task<string?> StartCheckoutAsync(string sessionToken, string tier)
    {
        var req = Authorized(HttpMethod.Post, "/v1/billing/checkout", sessionToken);
        req.Content = JsonContent.Create(new { tier });
        var resp = await _client.SendAsync(req);
        var result = await ReadOrThrowAsync<CheckoutResponse>(resp);
        return result!.CheckoutUrl;
    }

    public async Task<string?> StartPortalAsync(string sessionToken)
    {
        var req = Authorized(HttpMethod.Post, "/v1/billing/portal", sessionToken);
        var resp = await _client.SendAsync(req);
        var result = await ReadOrThrowAsync<PortalResponse>(resp);
        return result!.PortalUrl;
    }

    /// <summary>
    /// Returns an absolute URL that the caller can open in a browser. The backend supplies only a
    /// relative path, which must begin with '/'; anything else is rejected rather than combined.
    /// </summary>
    public async Task<string> CreateDashboardLoginUrlAsync(string sessionToken)
    {
        var req = Authorized(HttpMethod.Post, "/v1/auth/browser-link", sessionToken);
        var resp = await _client.SendAsync(req);
        var result = await ReadOrThrowAsync<BrowserLinkResponse>(resp);
        if (string.IsNullOrWhiteSpace(result!.Path) || !result.Path.StartsWith('/'))
            throw new InvalidOperationException("Backend vrátil neplatný odkaz na dashboard.");
        // The base is forced to end in '/' and the path's leading '/' is removed so Uri resolution
        // appends the path instead of replacing the base's own path. Example: a backend URL ending
        // in /api and a returned path /dash give .../api/dash; with the leading slash kept, the
        // result would lose /api.
        return new Uri(new Uri(BackendUrl.TrimEnd('/') + "/"), result.Path.TrimStart('/')).ToString();
    }

    /// <summary>
    /// Never throws: a non-success status, a network or parse error, or a blank channel all fall
    /// back to "release".
    /// </summary>
    public async Task<string> GetUpdateChannelAsync(string sessionToken)
    {
        try
        {
            var req = Authorized(HttpMethod.Get, "/v1/updates/channel", sessionToken);
            var resp = await _client.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
                return "release";
            var result = await resp.Content.ReadFromJsonAsync<ChannelResponse>();
            return string.IsNullOrWhiteSpace(result?.Channel) ? "release" : result!.Channel;
        }
        catch
        {
            return "release";
        }
    }

    /// <summary>
    /// Returns null on any failure, so callers must treat a missing value as "limits unknown"
    /// rather than as zero limits.
    /// </summary>
    public async Task<PlanLimitsInfo?> GetLimitsAsync(string sessionToken)
    {
        try
        {
            var req = Authorized(HttpMethod.Get, "/v1/limits", sessionToken);
            var resp = await _client.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<PlanLimitsInfo>();
        }
        catch { return null; }
    }

    /// <summary>
    /// These three lookups return an empty dictionary on any failure, so a missing key cannot be
    /// told apart from an unreachable server.
    /// </summary>
    public async Task<Dictionary<string, bool>> GetEntitlementsAsync(string sessionToken)
    {
        try
        {
            var req = Authorized(HttpMethod.Get, "/v1/entitlements", sessionToken);
            var resp = await _client.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return new Dictionary<string, bool>();
            var result = await resp.Content.ReadFromJsonAsync<EntitlementsResponse>();
            return result?.Entitlements ?? new Dictionary<string, bool>();
        }
        catch { return new Dictionary<string, bool>(); }
    }

    public async Task<Dictionary<string, string>> GetFeatureGatesAsync(string sessionToken)
    {
        try
        {
            var req = Authorized(HttpMethod.Get, "/v1/feature-gates", sessionToken);
            var resp = await _client.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return new Dictionary<string, string>();
            var result = await resp.Content.ReadFromJsonAsync<FeatureGatesResponse>();
            return result?.Gates ?? new Dictionary<string, string>();
        }
        catch { return new Dictionary<string, string>(); }
    }

    public async Task<Dictionary<string, bool>> GetGlobalFeaturesAsync(string sessionToken)
    {
        try
        {
            var req = Authorized(HttpMethod.Get, "/v1/config/features", sessionToken);
            var resp = await _client.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return new Dictionary<string, bool>();
            var result = await resp.Content.ReadFromJsonAsync<GlobalFeaturesResponse>();
            return result?.Features ?? new Dictionary<string, bool>();
        }
        catch { return new Dictionary<string, bool>(); }
    }

    /// <summary>
    /// Returns null instead of an empty dictionary on failure, so callers can tell "no prices
    /// loaded" from a server that reported no prices.
    /// </summary>
    public async Task<Dictionary<string, long>?> GetPricesAsync(string sessionToken)
    {
        try
        {
            var req = Authorized(HttpMethod.Get, "/v1/prices", sessionToken);
            var resp = await _client.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;
            var result = await resp.Content.ReadFromJsonAsync<PricesResponse>();
            return result?.Prices;
        }
        catch { return null; }
    }

    /// <summary>
    /// Registers this machine as online, using the machine name and OS description from the
    /// runtime. A non-success status throws HttpRequestException.
    /// </summary>
    public async Task ReportDeviceAsync(string sessionToken)
    {
        var name = Environment.MachineName;
        var os = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        var status = "online";
        var req = Authorized(HttpMethod.Post, "/v1/devices", sessionToken);
        req.Content = JsonContent.Create(new { name, os, status });
        var resp = await _client.SendAsync(req);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// A non-success status yields an empty list, but network errors are not caught and propagate
    /// to the caller, unlike the guarded lookups above.
    /// </summary>
    public async Task<List<DeviceInfo>> GetDevicesAsync(string sessionToken)
    {
        var req = Authorized(HttpMethod.Get, "/v1/devices", sessionToken);
        var resp = await _client.SendAsync(req);
        if (!resp.IsSuccessStatusCode) return new List<DeviceInfo>();
        return await resp.Content.ReadFromJsonAsync<List<DeviceInfo>>() ?? new List<DeviceInfo>();
    }

    public async Task<List<RunnerInfo>> GetRunnersAsync(string sessionToken)
    {
        var req = Authorized(HttpMethod.Get, "/v1/runners", sessionToken);
        var resp = await _client.SendAsync(req);
        if (!resp.IsSuccessStatusCode) return new List<RunnerInfo>();
        return await resp.Content.ReadFromJsonAsync<List<RunnerInfo>>() ?? new List<RunnerInfo>();
    }

    public async Task DeleteRunnerAsync(string sessionToken, long runnerId)
    {
        // A success status returns at once; otherwise the response body is read for a JSON "error"
        // message, and the status code is used only when none is found.
        var req = Authorized(HttpMethod.Delete, $"/v1/runners/{runnerId}", sessionToken);
        var resp = await _client.SendAsync(req);
        if (resp.IsSuccessStatusCode) return;
        // Surface the server's reason instead of a bare status code.
        var body = await resp.Content.ReadAsStringAsync();
        throw new InvalidOperationException(ExtractError(body) ?? $"server odpověděl {(int)resp.StatusCode}");
    }

    /// <summary>
    /// Returns null for an empty or non-JSON body, a root that is not an object, or an "error"
    /// value that is not a string; in those last two cases the JsonElement calls throw and are
    /// caught here.
    /// </summary>
    private static string? ExtractError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var e))
                return e.GetString();
        }
        catch { /* not JSON */ }
        return null;
    }

    public async Task DeleteDeviceAsync(string sessionToken, long deviceId)
    {
        var req = Authorized(HttpMethod.Delete, $"/v1/devices/{deviceId}", sessionToken);
        var resp = await _client.SendAsync(req);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Builds a fresh message for each call, because an HttpRequestMessage cannot be sent twice.
    /// The token goes only into this request's headers, never into the shared client's default
    /// headers, so parallel calls with different tokens do not interfere.
    /// </summary>
    private HttpRequestMessage Authorized(HttpMethod method, string path, string sessionToken)
    {
        var req = new HttpRequestMessage(method, BackendUrl + path);
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", sessionToken);
        return req;
    }

    // ---- Wire DTOs (snake_case via explicit [JsonPropertyName] names) ----
    private sealed record TokenResponse([property: System.Text.Json.Serialization.JsonPropertyName("token")] string Token);

    /// <summary>
    /// ExpiresAt is nullable, so an absent or null expires_at deserializes without error.
    /// </summary>
    private sealed record MeResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("email")] string Email,
        [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name,
        [property: System.Text.Json.Serialization.JsonPropertyName("organization")] string Organization,
        [property: System.Text.Json.Serialization.JsonPropertyName("role")] string Role,
        [property: System.Text.Json.Serialization.JsonPropertyName("tier")] string Tier,
        [property: System.Text.Json.Serialization.JsonPropertyName("status")] string Status,
        [property: System.Text.Json.Serialization.JsonPropertyName("expires_at")] DateTime? ExpiresAt);

    private sealed record CheckoutResponse([property: System.Text.Json.Serialization.JsonPropertyName("checkout_url")] string CheckoutUrl);
    private sealed record PortalResponse([property: System.Text.Json.Serialization.JsonPropertyName("portal_url")] string PortalUrl);
    private sealed record BrowserLinkResponse([property: System.Text.Json.Serialization.JsonPropertyName("path")] string Path);
    private sealed record ChannelResponse([property: System.Text.Json.Serialization.JsonPropertyName("channel")] string Channel);
    /// <summary>
    /// Read only by ReadOrThrowAsync to pull the server's message out of a failed response.
    /// </summary>
    private sealed record ErrorResponse([property: System.Text.Json.Serialization.JsonPropertyName("error")] string Error);

    /// <summary>Server-side plan limits.</summary>
    public sealed record PlanLimits(
        [property: System.Text.Json.Serialization.JsonPropertyName("concurrent_runs")] int ConcurrentRuns,
        [property: System.Text.Json.Serialization.JsonPropertyName("runners")] int Runners,
        [property: System.Text.Json.Serialization.JsonPropertyName("rounds_per_run")] int RoundsPerRun,
        [property: System.Text.Json.Serialization.JsonPropertyName("history_days")] int HistoryDays);

    /// <summary>
    /// Level and Limits describe the current account, and Plans maps each plan name to its limits,
    /// presumably for comparison in the UI.
    /// </summary>
    public sealed record PlanLimitsInfo(
        [property: System.Text.Json.Serialization.JsonPropertyName("level")] string Level,
        [property: System.Text.Json.Serialization.JsonPropertyName("limits")] PlanLimits Limits,
        [property: System.Text.Json.Serialization.JsonPropertyName("plans")] Dictionary<string, PlanLimits> Plans);

    private sealed record FeatureGatesResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("gates")] Dictionary<string, string> Gates);

    private sealed record GlobalFeaturesResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("features")] Dictionary<string, bool> Features);

    private sealed record EntitlementsResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("entitlements")] Dictionary<string, bool> Entitlements);

    private sealed record PricesResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("prices")] Dictionary<string, long> Prices);

    // ---- Persistence ----
    private sealed record StoredAuth(string Email, string SessionToken, DateTimeOffset? IssuedAt = null);

    /// <summary>
    /// On a non-success status the server's "error" text becomes the exception message, with "HTTP
    /// &lt;code&gt;" kept when the body is not JSON or has no error. Example: a 409 response with
    /// {"error":"x"} throws "x", and a 502 with an HTML body throws "HTTP 502". On success, a body
    /// that deserializes to null (such as the literal null) also throws, which is why callers can
    /// safely use the result with !.
    /// </summary>
    private static async Task<T> ReadOrThrowAsync<T>(HttpResponseMessage resp)
    {
        if (!resp.IsSuccessStatusCode)
        {
            var msg = $"HTTP {(int)resp.StatusCode}";
            try
            {
                var err = await resp.Content.ReadFromJsonAsync<ErrorResponse>();
                if (!string.IsNullOrEmpty(err?.Error))
                    msg = err.Error;
            }
            catch { /* not JSON body — keep the HTTP status. */ }
            throw new InvalidOperationException(msg);
        }
        var result = await resp.Content.ReadFromJsonAsync<T>();
        return result ?? throw new InvalidOperationException("Prázdná odpověď serveru.");
    }
}
