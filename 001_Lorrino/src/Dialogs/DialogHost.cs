using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Threading;

namespace Lorrino.Dialogs;

/// <summary>What the small dialogs share: the owner window, the themed frame and a synchronous modal run.</summary>
internal static class DialogHost
{
    /// <summary>The shown desktop main window, or null (headless, before start-up): the dialogs then answer at once.</summary>
    internal static Window? Owner =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow is { IsVisible: true } w ? w : null;

    internal static Window Create(string title, Control content, double width)
    {
        var window = new Window
        {
            Title = title,
            Width = width,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Border { Padding = new Thickness(20), Child = content },
        };
        window.Themed(Window.BackgroundProperty, "BgContentBrush").Themed(Window.ForegroundProperty, "FgBaseBrush");
        return window;
    }

    /// <summary>Binds a property to a theme resource, so the dialog follows a theme switch.</summary>
    internal static T Themed<T>(this T control, AvaloniaProperty property, string key) where T : Control
    {
        control.Bind(property, control.GetResourceObservable(key));
        return control;
    }

    internal static Button Button(string text, string theme, Action onClick, bool isDefault = false, bool isCancel = false)
    {
        var b = new Button { Content = text, IsDefault = isDefault, IsCancel = isCancel, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        if (Application.Current?.TryFindResource(theme, out var t) == true && t is ControlTheme ct) b.Theme = ct;
        b.Click += (_, _) => onClick();
        return b;
    }

    internal static StackPanel ButtonRow(params Button[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        row.Children.AddRange(buttons);
        return row;
    }

    /// <summary>Shows the dialog modally and returns only after it closed, keeping the UI alive in a nested dispatcher loop.</summary>
    internal static void RunModal(Window dialog, Window owner)
    {
        var frame = new DispatcherFrame();
        dialog.Closed += (_, _) => frame.Continue = false;
        _ = dialog.ShowDialog(owner);
        Dispatcher.UIThread.PushFrame(frame);
    }
}
