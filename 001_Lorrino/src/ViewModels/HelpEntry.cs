/*
 * Immutable help item pairing a title and analogy with ordered steps.
 */
namespace Lorrino.ViewModels;
/// <summary>
/// Record equality compares Steps by array reference, not element contents.
/// </summary>
public sealed record HelpEntry(string Title, string Analogy, string[] Steps);
