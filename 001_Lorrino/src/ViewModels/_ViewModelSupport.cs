/*
 * Immutable view-model row records that hold a hex color string and expose it as an Avalonia
 * brush.
 */
using Avalonia.Media;

namespace Lorrino.ViewModels;

public sealed record AuditRow(string Verb, string Text, string ColorHex)
{
    /// <summary>
    /// The getter calls PlatformBrush.Of on every read, so the brush follows ColorHex.
    /// </summary>
    public IBrush Color => PlatformBrush.Of(ColorHex);
}

/// <summary>An EU AI Act obligation row.</summary>
public sealed record AiActRow(string Article, string Name, string Status, string ColorHex, string Doc)
{
    public IBrush Color => PlatformBrush.Of(ColorHex);
}
