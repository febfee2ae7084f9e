using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Lorrino.ViewModels;
using Lorrino.Views;

namespace Lorrino;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The first tab needs the UI dispatcher and the application (its constructor applies the persisted theme).
            var workspaces = new MainWindowViewModel(new MainViewModel());
            desktop.MainWindow = CreateMainWindow(workspaces);
            desktop.ShutdownRequested += (_, _) => workspaces.Shutdown();
        }
        base.OnFrameworkInitializationCompleted();
    }

    internal static MainWindow CreateMainWindow(MainWindowViewModel? workspaces = null) =>
        new() { DataContext = workspaces ?? new MainWindowViewModel(new MainViewModel()) };
}
