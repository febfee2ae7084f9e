/*
 * Checks the theme resources that ThemeService manages: applying a theme swaps the brushes in the
 * application resources, and the choice is saved so that a new ThemeService loads it back. Brush
 * reads a colour from the current resources, and PaletteColor parses a palette hex value to
 * compare it with.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.VisualTree;
using Lorrino.Services;
using Lorrino.ViewModels;
using Lorrino.Views;

namespace Lorrino.Tests;

public class ShellTests
{
    private static Color Brush(string key) =>
        ((ISolidColorBrush)Application.Current!.FindResource(key)!).Color;

    private static Color PaletteColor(string hex) => Color.Parse(hex);

    [AvaloniaFact]
    public void StartShowsSignInScreenInPersistedTheme()
    {
        new ThemeService().ApplyTheme(ThemeKind.Nord);

        // Runs app start-up again so that the main window is built after Nord has been saved as
        // the theme.
        Application.Current!.OnFrameworkInitializationCompleted();
        var window = App.CreateMainWindow();
        window.Show();

        Assert.True(window.GetVisualDescendants().OfType<LoginView>().Single().IsEffectivelyVisible);
        Assert.Equal(PaletteColor(ThemeOption.PaletteFor(ThemeKind.Nord).Content), Brush("BgContentBrush"));
        window.Close();
    }

    [AvaloniaFact]
    public void SwitchingThemeChangesBrushesAndSurvivesRestart()
    {
        var themes = new ThemeService();
        themes.ApplyTheme(ThemeKind.Light);
        Assert.Equal(PaletteColor(ThemeOption.PaletteFor(ThemeKind.Light).Primary), Brush("AccentPrimaryBrush"));

        themes.ApplyTheme(ThemeKind.Dracula);
        Assert.Equal(PaletteColor(ThemeOption.PaletteFor(ThemeKind.Dracula).Primary), Brush("AccentPrimaryBrush"));
        // Switching themes must replace the theme dictionary rather than add a second one.
        Assert.Single(Application.Current!.Resources.MergedDictionaries);

        // A separate service instance reads back the last applied theme.
        Assert.Equal(ThemeKind.Dracula, new ThemeService().LoadPersistedTheme());
    }
}
