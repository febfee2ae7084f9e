using Avalonia.Threading;

namespace Lorrino.Tests;

/// <summary>Polls a condition on the headless UI thread, running its queued jobs, until it holds or time runs out.</summary>
internal static class Wait
{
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
