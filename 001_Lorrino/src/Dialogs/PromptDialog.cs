using Avalonia.Controls;
using Avalonia.Threading;

namespace Lorrino.Dialogs;

/// <summary>Asks for one line of text.</summary>
public static class PromptDialog
{
    /// <summary>Returns the entered text, or null when cancelled or when there is no main window.</summary>
    public static string? Show(string title, string label, string defaultValue)
    {
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.Invoke(() => Show(title, label, defaultValue));
        if (DialogHost.Owner is not { } owner) return null;

        string? result = null;
        Window? dialog = null;
        var input = new TextBox { Text = defaultValue, Margin = new Avalonia.Thickness(0, 8, 0, 0) }
            .Themed(TextBox.BackgroundProperty, "BgInputBrush");
        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = label });
        body.Children.Add(input);
        body.Children.Add(DialogHost.ButtonRow(
            DialogHost.Button("OK", "PrimaryButton", () => { result = input.Text ?? ""; dialog!.Close(); }, isDefault: true),
            DialogHost.Button("Zrušit", "GhostButton", () => dialog!.Close(), isCancel: true)));

        dialog = DialogHost.Create(title, body, 420);
        dialog.Opened += (_, _) => { input.Focus(); input.SelectAll(); };
        DialogHost.RunModal(dialog, owner);
        return result;
    }
}
