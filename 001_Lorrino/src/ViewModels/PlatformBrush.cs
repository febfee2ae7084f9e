/*
 * Holds the palette's hex colour strings and converts a hex string into a solid brush, falling
 * back to the Subtle grey.
 */
using Avalonia.Media;

namespace Lorrino.ViewModels;

/// <summary>
/// Catppuccin Mocha palette as hex-string constants.
/// </summary>
internal static class PlatformBrush
{
    public const string Blue = "#89b4fa";
    public const string Mauve = "#cba6f7";
    public const string Green = "#a6e3a1";
    public const string Yellow = "#f9e2af";
    public const string Red = "#f38ba8";
    public const string Teal = "#94e2d5";
    public const string Peach = "#fab387";
    public const string Sky = "#89dceb";
    public const string Subtle = "#6c7086";

    public static IBrush Of(string hex)
    {
        try
        {
            // Blank input, or any string Color.Parse rejects, falls through to the Subtle brush
            // instead of throwing.
            if (!string.IsNullOrWhiteSpace(hex))
            {
                return new SolidColorBrush(Color.Parse(hex));
            }
        }
        catch
        {
        }
        // Every call returns a new brush instance, including on this fallback path.
        return new SolidColorBrush(Color.Parse(Subtle));
    }
}
