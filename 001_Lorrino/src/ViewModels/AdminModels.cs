/*
 * Immutable records carry the text, color and, for nodes, X/Y position shown for agents, templates
 * and routing rules; each turns its ColorHex string into a brush whenever read.
 */
using Avalonia.Media;

namespace Lorrino.ViewModels;

public sealed record AgentNode(
    string Name,
    string Sub,
    string StatusText,
    string ColorHex,
    double X,
    double Y,
    string Icon = "●")
{
    public IBrush Color => PlatformBrush.Of(ColorHex);
}

public sealed record AgentCardRow(
    string Name,
    string Role,
    string Model,
    string StatusText,
    string ColorHex)
{
    public IBrush Color    => PlatformBrush.Of(ColorHex);
    /// <summary>
    /// Builds a new brush on every read, tinting the same color at 0.18 opacity; Color.Parse throws
    /// if ColorHex is not a valid color.
    /// </summary>
    public IBrush StatusBg => new SolidColorBrush(Avalonia.Media.Color.Parse(ColorHex), 0.18);
}

public sealed record AgentTemplateRow(
    string Name,
    string Desc,
    string Tag,
    string ColorHex)
{
    public IBrush Color  => PlatformBrush.Of(ColorHex);
    public IBrush TagBg  => new SolidColorBrush(Avalonia.Media.Color.Parse(ColorHex), 0.18);
}

public sealed record RoutingRuleRow(string When, string Route, string ColorHex)
{
    public IBrush Color => PlatformBrush.Of(ColorHex);
}
