using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Lorrino.Services;

public sealed record ApiResponse(bool Success, int StatusCode, string StatusText, long ElapsedMs, string Body, string Error);

/// <summary>Sends one HTTP request typed in the API console and reports status, time and body.</summary>
public sealed class ApiConsoleService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<ApiResponse> SendAsync(string method, string url, string? body, string contentType, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var verb = new HttpMethod((method ?? "GET").Trim().ToUpperInvariant());
            using var request = new HttpRequestMessage(verb, url.Trim());
            if (!string.IsNullOrEmpty(body) && verb != HttpMethod.Get && verb != HttpMethod.Head)
                request.Content = new StringContent(body, Encoding.UTF8, contentType);

            using var response = await Http.SendAsync(request, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            sw.Stop();
            return new ApiResponse(response.IsSuccessStatusCode, (int)response.StatusCode, response.ReasonPhrase ?? "",
                sw.ElapsedMilliseconds, Pretty(text), "");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException
                                       or InvalidOperationException or ArgumentException or FormatException)
        {
            sw.Stop();
            var error = ex is TaskCanceledException && !ct.IsCancellationRequested ? "Vypršel časový limit požadavku." : ex.Message;
            return new ApiResponse(false, 0, "", sw.ElapsedMilliseconds, "", error);
        }
    }

    private static string Pretty(string text)
    {
        var t = text.TrimStart();
        if (!t.StartsWith('{') && !t.StartsWith('[')) return text;
        try
        {
            using var doc = JsonDocument.Parse(text);
            return JsonSerializer.Serialize(doc.RootElement, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            });
        }
        catch (JsonException) { return text; }
    }
}
