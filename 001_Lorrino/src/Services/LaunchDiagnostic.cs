/*
 * Holds one launch check's outcome; StatusText shows ✓ for Passed, ! for Warning and ✗ otherwise.
 */
namespace Lorrino.Services;

public sealed record LaunchDiagnostic(
    string Code,
    string Title,
    DiagnosticSeverity Severity,
    string Message,
    string Remedy = "",
    string Action = "")
{
    public string StatusText => Severity switch
    {
        DiagnosticSeverity.Passed => "✓",
        DiagnosticSeverity.Warning => "!",
        _ => "✗"
    };
}
