using System.Net;
using System.Text;
using Lorrino.Services;

namespace Lorrino.Tests;

public class ApiConsoleServiceTests
{
    [Fact]
    public async Task RequestToLocalServerShowsStatusTimeAndBody()
    {
        var port = Wait.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var served = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            var received = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync(TestContext.Current.CancellationToken);
            var reply = Encoding.UTF8.GetBytes($$"""{"method":"{{ctx.Request.HttpMethod}}","type":"{{ctx.Request.ContentType}}","got":{{received}}}""");
            ctx.Response.StatusCode = 201;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(reply, TestContext.Current.CancellationToken);
            ctx.Response.Close();
        }, TestContext.Current.CancellationToken);

        var response = await new ApiConsoleService().SendAsync("post", $"http://127.0.0.1:{port}/items", """{"name":"Žluťoučký"}""", "application/json",
            TestContext.Current.CancellationToken);
        await served;

        Assert.True(response.Success);
        Assert.Equal((201, "Created"), (response.StatusCode, response.StatusText));
        Assert.True(response.ElapsedMs >= 0);
        Assert.Contains("\"method\": \"POST\"", response.Body);
        Assert.Contains("application/json", response.Body);
        Assert.Contains("\"name\": \"Žluťoučký\"", response.Body);
        Assert.Contains('\n', response.Body);
    }

    [Theory]
    [InlineData("not a url")]
    [InlineData("http://127.0.0.1:{0}/closed")]
    public async Task BadUrlOrRefusedConnectionShowsError(string url)
    {
        var response = await new ApiConsoleService().SendAsync("GET", string.Format(url, Wait.FreePort()), null, "application/json",
            TestContext.Current.CancellationToken);

        Assert.False(response.Success);
        Assert.Equal(0, response.StatusCode);
        Assert.NotEmpty(response.Error);
    }
}
