using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;

namespace Lorrino.Services;

/// <summary>
/// Service for managing application theme switching.
/// </summary>
public sealed class ThemeService
{
    private const string SettingsFileName = "theme.json";
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Lorrino", SettingsFileName);

    private static readonly Dictionary<ThemeKind, string> ThemeSources = new()
    {
        [ThemeKind.Catppuccin] = "avares://Lorrino/Themes/Catppuccin.axaml",
        [ThemeKind.Fluent] = "avares://Lorrino/Themes/Fluent.axaml",
        [ThemeKind.Dracula] = "avares://Lorrino/Themes/Dracula.axaml",
        [ThemeKind.Nord] = "avares://Lorrino/Themes/Nord.axaml",
        [ThemeKind.Gruvbox] = "avares://Lorrino/Themes/Gruvbox.axaml",
        [ThemeKind.TokyoNight] = "avares://Lorrino/Themes/TokyoNight.axaml",
        [ThemeKind.Light] = "avares://Lorrino/Themes/Light.axaml",
    };

    /// <summary>
    /// The currently active theme.
    /// </summary>
    public ThemeKind CurrentTheme { get; private set; } = ThemeKind.Catppuccin;

    /// <summary>
    /// Loads the last-used theme from persistence, or falls back to the current theme.
    /// </summary>
    public ThemeKind LoadPersistedTheme()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                // The file is read with a regex rather than a JSON parser; only word characters
                // are captured, and the enum parse ignores case.
                var match = Regex.Match(json, @"""theme""\s*:\s*""(\w+)""");
                // An unknown or unparsable name leaves CurrentTheme unchanged, so the default or
                // the earlier value is returned.
                if (match.Success && Enum.TryParse(match.Groups[1].Value, true, out ThemeKind theme))
                    CurrentTheme = theme;
            }
        }
        catch { }
        return CurrentTheme;
    }

    /// <summary>
    /// Switches the application to the specified theme and persists the setting.
    /// </summary>
    public void ApplyTheme(ThemeKind theme)
    {
        // Only kinds listed in ThemeSources can be applied; adding a ThemeKind without an entry
        // here makes this throw.
        if (!ThemeSources.ContainsKey(theme))
            throw new ArgumentException($"Unknown theme: {theme}");

        // CurrentTheme is updated even when there is no running Application, so headless callers
        // still see the choice, but nothing is persisted.
        CurrentTheme = theme;

        var app = Avalonia.Application.Current;
        if (app is null) return;

        // Remove the old theme resource dictionaries
        while (app.Resources.MergedDictionaries.Count > 0)
            app.Resources.MergedDictionaries.RemoveAt(app.Resources.MergedDictionaries.Count - 1);

        // The light theme requests the light base variant; all others the dark one.
        app.RequestedThemeVariant = theme == ThemeKind.Light ? ThemeVariant.Light : ThemeVariant.Dark;

        // The base URI lets the relative resource resolve; the absolute Source points at the theme
        // file itself.
        var dict = new Avalonia.Markup.Xaml.Styling.ResourceInclude(new Uri("avares://Lorrino/App.axaml"))
        {
            Source = new Uri(ThemeSources[theme]),
        };
        app.Resources.MergedDictionaries.Add(dict);

        // Persist
        try
        {
            var dir = Path.GetDirectoryName(SettingsPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            // Written by hand in the same shape LoadPersistedTheme's regex expects; the enum name
            // contains only word characters.
            File.WriteAllText(SettingsPath, $"{{\"theme\":\"{theme}\"}}");
        }
        catch { }
    }
}
