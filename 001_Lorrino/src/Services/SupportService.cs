/*
 * Sends support tickets to a backend and lists the user's existing ones, putting a bearer session
 * token on each request. Both calls build their request through Authorized, which prefixes the
 * path with BackendUrl, and send it on one HttpClient shared by every instance. CreateAsync
 * reports its outcome as null or a Czech message for the user, while ListAsync turns every failure
 * into an empty list.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json.Serialization;

namespace Lorrino.Services;

/// <summary>Talks to the SaaS backend's /v1/incidents.</summary>
public sealed class SupportService
{
    /// <summary>
    /// It is static, so all instances reuse it; the token goes on each request rather than on this
    /// shared client.
    /// </summary>
    private static readonly HttpClient _client = new();

    /// <summary>
    /// An empty LORRINO_BACKEND_URL is kept as is and produces relative request URLs.
    /// </summary>
    public string BackendUrl { get; } = Environment.GetEnvironmentVariable("LORRINO_BACKEND_URL")
                                        ?? "https://lorrino.example";

    /// <summary>Kind code + its Czech label, in the order shown in the report dialog.</summary>
    public static readonly IReadOnlyList<(string Code, string Label)> Kinds =
    [
        ("bug", "Chyba v aplikaci"),
        ("agent", "Problém s během agenta"),
        ("billing", "Platba nebo licence"),
        ("account", "Účet a přihlášení"),
        ("other", "Něco jiného"),
    ];

    /// <summary>Returns null on success, otherwise a user-facing Czech error message.</summary>
    public async Task<string?> CreateAsync(string sessionToken, string kind, string description)
    {
        if (string.IsNullOrWhiteSpace(description))
            return "Napiš, co se děje — bez popisu se to řešit nedá.";

        try
        {
            var req = Authorized(HttpMethod.Post, "/v1/incidents", sessionToken);
            // Kind is sent as given, with no check against Kinds.
            req.Content = JsonContent.Create(new { kind, description = description.Trim() });

            using var resp = await _client.SendAsync(req);
            if (resp.IsSuccessStatusCode) return null;

            // A 401 asks the user to log in again and a 413 reports a too-long description; any
            // other status is shown with its number, e.g. "(500)".
            return resp.StatusCode switch
            {
                HttpStatusCode.Unauthorized => "Přihlášení vypršelo. Přihlas se znovu a zkus to poslat ještě jednou.",
                HttpStatusCode.RequestEntityTooLarge => "Popis je příliš dlouhý.",
                _ => $"Tiket se nepodařilo odeslat ({(int)resp.StatusCode}).",
            };
        }
        catch (Exception ex)
        {
            // Any exception from building, sending or reading ends here, with its message
            // appended.
            return "Tiket se nepodařilo odeslat: " + ex.Message;
        }
    }

    public async Task<List<Ticket>> ListAsync(string sessionToken)
    {
        try
        {
            using var resp = await _client.SendAsync(
                Authorized(HttpMethod.Get, "/v1/incidents", sessionToken));
            // A failed status, a null body or an exception all give an empty list, so callers
            // cannot tell an error from having no tickets.
            if (!resp.IsSuccessStatusCode) return [];
            return await resp.Content.ReadFromJsonAsync<List<Ticket>>() ?? [];
        }
        catch { return []; }
    }

    private HttpRequestMessage Authorized(HttpMethod method, string path, string sessionToken) =>
        new(method, BackendUrl + path)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", sessionToken) }
        };

    public sealed record Ticket(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("kind")] string Kind,
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("reason")] string Reason,
        [property: JsonPropertyName("action")] string Action,
        [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt,
        [property: JsonPropertyName("resolved_at")] DateTimeOffset? ResolvedAt);
}
