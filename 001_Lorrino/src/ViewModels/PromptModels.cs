/*
 * Immutable display rows for prompt, version and eval lists, each turning a stored hex color
 * string into a brush through PlatformBrush on every property read.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;
namespace Lorrino.ViewModels;

public sealed record PromptRow(string Name, string Category, string CategoryColorHex, string Version, string Agent, string LastUsed)
{
    public string FilePath { get; init; }

    // Platform-aware.
    public IBrush CategoryColor => PlatformBrush.Of(CategoryColorHex);
    /// <summary>
    /// Tints the category color at 18% opacity for a background; when PlatformBrush returns
    /// anything other than a SolidColorBrush, the fixed #6c7086 color is tinted instead.
    /// </summary>
    public IBrush CategoryBg => PlatformBrush.Of(CategoryColorHex) is SolidColorBrush s
        ? new SolidColorBrush(s.Color, 0.18) : new SolidColorBrush(Color.Parse("#6c7086"), 0.18);
}
public sealed record PromptVersionRow(string Version, string Note, string When);
public sealed record EvalSuiteRow(string Name, int Pass, int Fail, string Time, string ColorHex)
{
    public IBrush Color => PlatformBrush.Of(ColorHex);
}
public sealed record EvalDatasetRow(string Name, string Count, string Updated);
public sealed record EvalBar(double Height, string ColorHex)
{
    public IBrush Color => PlatformBrush.Of(ColorHex);
}
