namespace Lorrino.Services;

public sealed partial class PostPhaseRitualService
{
    /// <summary>The agent a ritual step runs: key, executable, prompt style name and model (null = the agent's default).</summary>
    public sealed record AgentLaunchInfo(string Key, string Exe, string PromptStyle, string? Model);
}
