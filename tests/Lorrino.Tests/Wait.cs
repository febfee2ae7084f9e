using System.Net;
using System.Net.Sockets;
using Avalonia.Threading;

namespace Lorrino.Tests;

/// <summary>What tests wait on: a condition polled on the headless UI thread, and a free loopback port.</summary>
internal static class Wait
{
    /// <summary>A loopback port that nothing listens on right now.</summary>
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static async Task Until(Func<bool> condition, int timeoutMs = 30_000)
    {
        for (var waited = 0; !condition() && waited < timeoutMs; waited += 20)
        {
            await Task.Delay(20, TestContext.Current.CancellationToken);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(condition(), "timed out");
    }
}
