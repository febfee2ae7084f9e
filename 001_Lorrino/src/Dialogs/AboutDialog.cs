using Avalonia.Controls;
using Lorrino.Services;

namespace Lorrino.Dialogs;

/// <summary>The program's name and version.</summary>
public static class AboutDialog
{
    public static void Show()
    {
        if (DialogHost.Owner is not { } owner) return;
        Window? dialog = null;
        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(new TextBlock { Text = "Lorrino", FontSize = 22, FontWeight = Avalonia.Media.FontWeight.Bold });
        body.Children.Add(new TextBlock { Text = "v" + UpdateService.DisplayVersion + (UpdateService.IsPrerelease ? "  ·  předběžné vydání" : "") }
            .Themed(TextBlock.ForegroundProperty, "FgMutedBrush"));
        body.Children.Add(new TextBlock
        {
            Text = "Desktopová aplikace pro řízení AI agentů a plánování projektů GSD.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 8, 0, 0),
        });
        body.Children.Add(DialogHost.ButtonRow(DialogHost.Button("Zavřít", "PrimaryButton", () => dialog!.Close(), isDefault: true, isCancel: true)));
        dialog = DialogHost.Create("O aplikaci", body, 380);
        _ = dialog.ShowDialog(owner);
    }
}
