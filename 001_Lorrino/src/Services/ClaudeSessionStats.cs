namespace Lorrino.Services;

/// <summary>
/// Snapshot of usage statistics for a single Claude Code session.
/// </summary>
public readonly record struct ClaudeSessionStats(int Messages, long Tokens, int Tools);
