using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Lorrino.Services;
using Lorrino.ViewModels;
using Lorrino.Views;

namespace Lorrino;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        var themes = new ThemeService();
        themes.ApplyTheme(themes.LoadPersistedTheme());
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = CreateMainWindow();
        base.OnFrameworkInitializationCompleted();
    }

    internal static MainWindow CreateMainWindow() => new() { DataContext = new LoginViewModel(new AuthService()) };
}
