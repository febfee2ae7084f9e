using Avalonia.Controls;
using Avalonia.Interactivity;
using Lorrino.Services.Platform;
using Lorrino.ViewModels;

namespace Lorrino.Views;

public partial class SetupView : UserControl
{
    public SetupView()
    {
        InitializeComponent();
    }

    private void OnLight(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.SwitchThemeCommand.Execute(Services.ThemeKind.Light.ToString());
    }

    private void OnDark(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.SwitchThemeCommand.Execute(Services.ThemeKind.Catppuccin.ToString());
    }

    private void OnResetDefault(object? sender, RoutedEventArgs e)
    {
        // Reset sends the same Catppuccin value as OnDark, because that is the default theme.
        if (DataContext is MainViewModel vm)
            vm.SwitchThemeCommand.Execute(Services.ThemeKind.Catppuccin.ToString());
    }

    private void OnTwoFactorToggled(object? sender, RoutedEventArgs e)
    {
        // The setter only opens the dialog and keeps the old value; a binding ignores a change raised with an
        // unchanged value, so the switch is set back to the real value here.
        if (sender is ToggleSwitch toggle && DataContext is MainViewModel vm)
            toggle.IsChecked = vm.TwoFactorEnabled;
    }

    private void OnOpenUrl(object? sender, RoutedEventArgs e)
    {
        // The URL comes from the clicked button's Tag; a button without a string Tag opens
        // nothing.
        if (sender is Button b && b.Tag is string url)
            ShellIntegration.OpenUrl(url);
    }
}
