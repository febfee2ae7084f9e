/*
 * Immutable guardrail and policy rows with display properties derived from their flag or color
 * string.
 */
using Avalonia.Media;

namespace Lorrino.ViewModels;

/// <summary>Single guardrail row.</summary>
public sealed record GuardrailRow(string Name, string Desc, bool On, string ColorHex)
{
    public IBrush Color => PlatformBrush.Of(ColorHex);
    public string StateText => On ? "ON" : "OFF";
    /// <summary>
    /// State colors are fixed hex values, independent of the row's ColorHex.
    /// </summary>
    public IBrush StateBrush => On ? PlatformBrush.Of("#a6e3a1") : PlatformBrush.Of("#6c7086");
}

/// <summary>Single policy row.</summary>
public sealed record PolicyRow(string Name, bool Active)
{
    public string StateText => Active ? "aktivní" : "draft";
}
