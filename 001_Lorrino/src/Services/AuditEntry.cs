namespace Lorrino.Services;

/// <summary>One line of the audit log (AuditLogService writes it as JSON).</summary>
public sealed record AuditEntry(DateTimeOffset Timestamp, string Category, string Verb, string Text, string Outcome);
