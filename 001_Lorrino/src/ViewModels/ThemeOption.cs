/*
 * Describes one selectable theme card in settings: it holds the theme kind, its display text and a
 * palette of hex color strings, and turns each palette entry into a solid brush for the preview
 * swatches and colored dots. The card keeps no selection state of its own, because whether it is
 * active and what switching does both come from callbacks supplied by its owner. After a switch
 * the owner has to call RefreshActive on every card in the group, since IsActive is computed on
 * each read and raises no change notification by itself.
 */
using System;
using Avalonia.Media;
using Lorrino.Services;

namespace Lorrino.ViewModels;

/// <summary>Jedna kartička v nastavení. Barví si ji pohledem žité aplikace.</summary>
public sealed class ThemeOption : ObservableObject
{
    /// <summary>
    /// Queried on every read of IsActive; without a callback it defaults to returning false, so
    /// such a card never shows as selected.
    /// </summary>
    private readonly Func<bool> _isActive;
    /// <summary>
    /// Receives this card's Kind when SwitchCommand runs; the default is a no-op, so the command
    /// does nothing when no callback was given.
    /// </summary>
    private readonly Action<ThemeKind> _activate;

    public ThemeKind Kind { get; }
    public string Name { get; }
    public string Description { get; }
    public ThemePalette Palette { get; }

    public ThemeOption(ThemeKind kind, string name, string description, ThemePalette palette,
        Func<bool>? isActive = null, Action<ThemeKind>? activate = null)
    {
        Kind = kind;
        Name = name;
        Description = description;
        Palette = palette;
        _isActive = isActive ?? (() => false);
        _activate = activate ?? (_ => { });
    }

    /// <summary>
    /// Color.Parse throws on a malformed string, so a bad palette entry fails only when its brush
    /// property is first read; every call builds a new brush object.
    /// </summary>
    private static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));

    public IBrush PreviewSidebarBrush => B(Palette.Sidebar);
    public IBrush PreviewContentBrush => B(Palette.Content);
    public IBrush PreviewPanelBrush => B(Palette.Panel);
    public IBrush PreviewCardBrush => B(Palette.Card);
    public IBrush PreviewFgBrush => B(Palette.Fg);
    public IBrush DotPrimaryBrush => B(Palette.Primary);
    public IBrush DotSuccessBrush => B(Palette.Success);
    public IBrush DotWarnBrush => B(Palette.Warn);
    public IBrush DotErrorBrush => B(Palette.Error);
    public IBrush DotMutedBrush => B(Palette.Muted);

    public bool IsActive => _isActive();

    /// <summary>
    /// A new RelayCommand is built on every read; it captures Kind and forwards it to the activate
    /// callback.
    /// </summary>
    public System.Windows.Input.ICommand SwitchCommand =>
        new RelayCommand(() => _activate(Kind));

    /// <summary>Zavolá se po přepnutí, aby se přepočetl výběr (notifikace je
    /// centrální v rámci skupiny, jinak by zůstaly kartičky dvě).</summary>
    public void RefreshActive() => Raise(nameof(IsActive));

    /// <summary>
    /// The discard arm repeats the values of the first case, so any kind not listed here falls back
    /// to those samples.
    /// </summary>
    public static ThemePalette PaletteFor(ThemeKind kind)
    {
        // Vzorky, které kartička ukazuje.
        return kind switch
        {
            ThemeKind.Catppuccin => new ThemePalette("#181825", "#1e1e2e", "#181825", "#11111b", "#cdd6f4",
                "#89b4fa", "#a6e3a1", "#f9e2af", "#f38ba8", "#a6adc8"),
            ThemeKind.Fluent => new ThemePalette("#1f1f1f", "#1f1f1f", "#2a2a2a", "#2a2a2a", "#ffffff",
                "#60cdff", "#4cc38a", "#f7d774", "#ff6b6b", "#cccccc"),
            ThemeKind.Dracula => new ThemePalette("#21222c", "#282a36", "#21222c", "#21222c", "#f8f8f2",
                "#bd93f9", "#50fa7b", "#f1fa8c", "#ff5555", "#bdc7d0"),
            ThemeKind.Nord => new ThemePalette("#242933", "#2e3440", "#242933", "#242933", "#e5e9f0",
                "#88c0d0", "#a3be8c", "#ebcb8b", "#bf616a", "#b9c0d0"),
            ThemeKind.Gruvbox => new ThemePalette("#1d2021", "#282828", "#1d2021", "#1d2021", "#ebdbb2",
                "#fabd2f", "#b8bb26", "#d79921", "#fb4934", "#d5c4a1"),
            ThemeKind.TokyoNight => new ThemePalette("#16161e", "#1a1b26", "#16161e", "#16161e", "#c0caf5",
                "#7aa2f7", "#9ece6a", "#e0af68", "#f7768e", "#a9b1d6"),
            ThemeKind.Light => new ThemePalette("#f1f5f9", "#ffffff", "#f8fafc", "#f1f5f9", "#0f172a",
                "#2563eb", "#16a34a", "#d97706", "#dc2626", "#475569"),
            _ => new ThemePalette("#181825", "#1e1e2e", "#181825", "#11111b", "#cdd6f4",
                "#89b4fa", "#a6e3a1", "#f9e2af", "#f38ba8", "#a6adc8"),
        };
    }
}
