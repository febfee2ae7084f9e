using System.Text.Json;
using Lorrino.Services;

namespace Lorrino.Tests;

public class ClaudeSessionStatsTests
{
    private static string User(string text) => JsonSerializer.Serialize(new { type = "user", message = new { role = "user", content = text } });

    private static string Assistant(string id, int input, int output, params string[] blockTypes) => JsonSerializer.Serialize(new
    {
        type = "assistant",
        message = new { id, role = "assistant", content = blockTypes.Select(t => new { type = t }), usage = new { input_tokens = input, output_tokens = output } }
    });

    private static async Task<ClaudeSessionStats> WaitFor(ClaudeSessionStatsService service, Func<ClaudeSessionStats, bool> done, Action append)
    {
        var reached = new TaskCompletionSource<ClaudeSessionStats>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnStats(ClaudeSessionStats s) { if (done(s)) reached.TrySetResult(s); }
        service.StatsChanged += OnStats;
        try
        {
            append();
            return await reached.Task.WaitAsync(TimeSpan.FromSeconds(6));
        }
        finally { service.StatsChanged -= OnStats; }
    }

    private static (ClaudeSessionStatsService Service, string Transcript) StartSession()
    {
        var workDir = Path.Combine(Path.GetTempPath(), "lorrino-claude-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);
        var folder = ClaudeSessionStatsService.TranscriptFolder(workDir);
        Directory.CreateDirectory(folder);
        var service = new ClaudeSessionStatsService();
        service.Start(workDir);
        return (service, Path.Combine(folder, Guid.NewGuid() + ".jsonl"));
    }

    [Fact]
    public async Task AppendedTranscriptLinesAreCounted()
    {
        var (service, transcript) = StartSession();
        try
        {
            var first = await WaitFor(service, s => s.Messages == 2, () =>
                File.AppendAllLines(transcript, [User("Ahoj"), Assistant("msg_1", 10, 5, "text", "tool_use")]));
            Assert.Equal(new ClaudeSessionStats(2, 15, 1), first);

            var more = await WaitFor(service, s => s.Messages == 4, () =>
                File.AppendAllLines(transcript, [User("Dál"), Assistant("msg_2", 20, 7, "tool_use", "tool_use")]));
            Assert.Equal(new ClaudeSessionStats(4, 42, 3), more);
        }
        finally { service.Stop(); }
    }

    [Fact]
    public async Task RepeatedMessageCountsOnceAndUnfinishedLineWaits()
    {
        var (service, transcript) = StartSession();
        try
        {
            var line = Assistant("msg_1", 10, 5, "tool_use");
            var split = line.Length / 2;
            var stats = await WaitFor(service, s => s.Messages == 1, () =>
                File.AppendAllText(transcript, line + "\n" + Assistant("msg_1", 10, 5, "tool_use") + "\n" + line[..split]));
            Assert.Equal(new ClaudeSessionStats(1, 15, 2), stats);

            stats = await WaitFor(service, s => s.Tools == 3, () => File.AppendAllText(transcript, line[split..] + "\n"));
            Assert.Equal(new ClaudeSessionStats(1, 15, 3), stats);
        }
        finally { service.Stop(); }
    }
}
