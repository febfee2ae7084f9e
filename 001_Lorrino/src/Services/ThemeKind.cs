namespace Lorrino.Services;

public enum ThemeKind { Catppuccin, Fluent, Dracula, Nord, Gruvbox, TokyoNight, Light }

/// <summary>The swatches a theme card shows, as hex colours.</summary>
public sealed record ThemePalette(string Sidebar, string Content, string Panel, string Card, string Fg,
    string Primary, string Success, string Warn, string Error, string Muted);
