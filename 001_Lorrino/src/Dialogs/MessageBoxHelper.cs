using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Lorrino.Dialogs;

/// <summary>A small modal message box owned by the main window.</summary>
public static class MessageBoxHelper
{
    public enum MessageBoxButton { OK, YesNo }
    public enum MessageBoxImage { Information, Question, Warning, Error }
    public enum MessageBoxResult { None, OK, Yes, No }

    /// <summary>Shows the message without waiting for it to be closed.</summary>
    public static void Show(string text, string caption, MessageBoxButton button, MessageBoxImage image) =>
        _ = ShowAsync(text, caption, button, image);

    /// <summary>The button the user chose; None when the box is closed otherwise or there is no main window.</summary>
    public static Task<MessageBoxResult> ShowAsync(string text, string caption, MessageBoxButton button, MessageBoxImage image)
    {
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.InvokeAsync(() => ShowAsync(text, caption, button, image));
        if (DialogHost.Owner is not { } owner) return Task.FromResult(MessageBoxResult.None);

        Window? dialog = null;
        void Answer(MessageBoxResult r) => dialog!.Close(r);
        var buttons = button == MessageBoxButton.YesNo
            ? DialogHost.ButtonRow(
                DialogHost.Button("Ano", "PrimaryButton", () => Answer(MessageBoxResult.Yes), isDefault: true),
                DialogHost.Button("Ne", "GhostButton", () => Answer(MessageBoxResult.No), isCancel: true))
            : DialogHost.ButtonRow(DialogHost.Button("OK", "PrimaryButton", () => Answer(MessageBoxResult.OK), isDefault: true, isCancel: true));

        var (glyph, brush) = image switch
        {
            MessageBoxImage.Question => ("?", "AccentPrimaryBrush"),
            MessageBoxImage.Warning => ("⚠", "AccentWarnBrush"),
            MessageBoxImage.Error => ("✖", "AccentErrorBrush"),
            _ => ("ℹ", "AccentPrimaryBrush"),
        };
        var icon = new TextBlock { Text = glyph, FontSize = 28, Margin = new Avalonia.Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Top }
            .Themed(TextBlock.ForegroundProperty, brush);
        var message = new ScrollViewer
        {
            MaxHeight = 420,
            Content = new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
        };
        var body = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(icon, Dock.Left);
        body.Children.AddRange(new Control[] { buttons, icon, message });

        dialog = DialogHost.Create(caption, body, 460);
        return dialog.ShowDialog<MessageBoxResult>(owner);
    }
}
