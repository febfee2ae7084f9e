/*
 * Gives HermesRemoteClient an HttpClient whose handler returns a fixed server-sent event stream,
 * so the reply parsing can be checked without any network.
 */
using System.Net;
using System.Text;
using Lorrino.Services;

namespace Lorrino.Tests;

public sealed class HermesRemoteClientTests
{
    /// <summary>Answers every request with one server-sent event stream.</summary>
    private sealed class EventStream(string events) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(events, Encoding.UTF8, "text/event-stream") });
    }

    [Fact]
    public async Task ReplyIsJoinedFromTheDeltasAndEventsWithoutThemAreSkipped()
    {
        // Only the first and fourth events carry delta content. The error event and the usage
        // event with an empty choices array must be skipped, so the reply is "Ahoj" followed by ",
        // hotovo.".
        var client = new HermesRemoteClient(new HttpClient(new EventStream("""
            data: {"choices":[{"delta":{"role":"assistant","content":"Ahoj"}}]}

            data: {"error":{"message":"přetíženo"}}

            data: {"choices":[],"usage":{"total_tokens":9}}

            data: {"choices":[{"delta":{"content":", hotovo."}}]}

            data: [DONE]

            """)));

        // The handler ignores the request, so the address, token and path arguments only have to
        // be accepted.
        var reply = await client.SendAsync("http://127.0.0.1:1", "token", "", "/src/app", "Ahoj", TestContext.Current.CancellationToken);

        Assert.Equal("Ahoj, hotovo.", reply);
    }
}
