/*
 * Talks to a Hermes endpoint behind the Lorrino backend over an OpenAI-style chat API. CheckAsync
 * fetches the model list, and SendAsync posts a prompt and rebuilds the streamed reply into one
 * string. Both build their request through CreateRequest, which joins the base address with a
 * fixed path and adds a bearer token when one is given. One session id is kept per instance: it is
 * created on the first SendAsync, sent with each later one, and dropped by ResetSession.
 */
using System.Net.Http.Headers;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Lorrino.Services;

/// <summary>Minimal OpenAI-compatible Hermes API client.</summary>
public sealed class HermesRemoteClient
{
    private readonly HttpClient _http;
    private string? _sessionId;

    public HermesRemoteClient(HttpClient? http = null)
    {
        // Ten minutes leaves room for long streamed replies. A client supplied by the caller keeps
        // its own timeout.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    public string? SessionId => _sessionId;

    public async Task<string> CheckAsync(string baseUrl, string sessionToken, CancellationToken ct = default)
    {
        using var request = CreateRequest(
            baseUrl,
            sessionToken,
            HttpMethod.Get,
            "/v1/hermes/v1/models");
        using var response = await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        response.EnsureSuccessStatusCode();
        return text;
    }

    public async Task<string> SendAsync(string baseUrl, string sessionToken, string model, string workspace, string prompt, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(prompt)) throw new ArgumentException("Prompt nesmí být prázdný.", nameof(prompt));
        // Format N gives 32 hex digits without hyphens. Because of ??=, every call from this
        // instance carries the same id until ResetSession clears it.
        _sessionId ??= Guid.NewGuid().ToString("N");
        var body = JsonSerializer.Serialize(new
        {
            model = string.IsNullOrWhiteSpace(model) ? "hermes-agent" : model,
            stream = true,
            messages = new[]
            {
                new { role = "system", content = "Work on the remote workspace: " + workspace + ". Follow the project's GSD Core workflow and use .planning/ as the source of truth." },
                new { role = "user", content = prompt }
            }
        });

        using var request = CreateRequest(
            baseUrl,
            sessionToken,
            HttpMethod.Post,
            "/v1/hermes/v1/chat/completions");
        request.Headers.TryAddWithoutValidation("X-Hermes-Session-Id", _sessionId);
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        // Reading only the headers lets the body be consumed line by line as events arrive,
        // instead of after the whole reply is buffered.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);
        var result = new StringBuilder();
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            // Blank separator lines and other server-sent event fields such as event: are skipped.
            if (!line.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) continue;
            // Example: the line data: {"choices":[{"delta":{"content":"Hi"}}]} loses its
            // five-character prefix and the space, then parses and appends Hi. A null content
            // appends nothing.
            var json = line[5..].Trim();
            if (json == "[DONE]") break;
            // Malformed JSON lines, and events without choices[0].delta such as an error or a usage
            // chunk, are ignored, and the partial reply built so far is kept.
            try
            {
                using var document = JsonDocument.Parse(json);
                var delta = document.RootElement
                    .GetProperty("choices")[0]
                    .GetProperty("delta");
                if (delta.TryGetProperty("content", out var content))
                    result.Append(content.GetString());
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or IndexOutOfRangeException or InvalidOperationException)
            {
            }
        }
        return result.ToString();
    }

    public void ResetSession() => _sessionId = null;

    private static HttpRequestMessage CreateRequest(
        string baseUrl,
        string sessionToken,
        HttpMethod method,
        string path)
    {
        if (!Uri.TryCreate(baseUrl?.TrimEnd('/') + path, UriKind.Absolute, out var url) ||
            url.Scheme is not ("https" or "http"))
        {
            throw new ArgumentException("Zadej platnou HTTP(S) adresu Lorrino backendu.", nameof(baseUrl));
        }

        var request = new HttpRequestMessage(method, url);
        // A blank token sends the request without an Authorization header.
        if (!string.IsNullOrWhiteSpace(sessionToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer",
                sessionToken);
        }

        return request;
    }
}
