using Avalonia.Controls;
using Avalonia.Layout;
using Lorrino.ViewModels;

namespace Lorrino.Views;

/// <summary>Builds the view of one screen with the DataContext that view binds.</summary>
internal static class ViewFactory
{
    public static Control Create(MainViewModel.ViewKind kind, MainViewModel tab) => kind switch
    {
        MainViewModel.ViewKind.Home => new HomeView { DataContext = tab },
        MainViewModel.ViewKind.Setup => new SetupView { DataContext = tab },
        MainViewModel.ViewKind.Account => new AccountView { DataContext = tab },
        _ => Placeholder(kind),
    };

    private static Control Placeholder(MainViewModel.ViewKind kind)
    {
        var name = new TextBlock { Text = kind.ToString(), Margin = new(40, 32), VerticalAlignment = VerticalAlignment.Top };
        name.Classes.Add("h1");
        return name;
    }
}
