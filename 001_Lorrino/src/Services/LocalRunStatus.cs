namespace Lorrino.Services;

/// <summary>State of a local run in the recovery journal; stored by name.</summary>
public enum LocalRunStatus { Running, Completed, Failed, Stopped, Interrupted, Dismissed, Resumed }
