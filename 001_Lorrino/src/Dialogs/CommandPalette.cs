using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace Lorrino.Dialogs;

/// <summary>A filterable list of commands: type to filter, Enter or a double click runs, Esc closes.</summary>
public static class CommandPalette
{
    public sealed record Command(string Title, string Category, Action Execute, string? Shortcut);

    public static void Show(IReadOnlyList<Command> commands)
    {
        if (DialogHost.Owner is not { } owner) return;
        Window? dialog = null;
        Command? chosen = null;
        var filter = new TextBox { Watermark = "Hledat příkaz…" }.Themed(TextBox.BackgroundProperty, "BgInputBrush");
        var list = new ListBox
        {
            MaxHeight = 360,
            Margin = new Avalonia.Thickness(0, 8, 0, 0),
            Background = Avalonia.Media.Brushes.Transparent,
            // The list builds and recycles rows before it hands them an item, so a row binds to its item.
            ItemTemplate = new FuncDataTemplate<Command>((_, _) => Row()),
        };

        void Refresh()
        {
            var q = filter.Text?.Trim() ?? "";
            var items = commands
                .Where(c => q.Length == 0 || c.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                                          || c.Category.Contains(q, StringComparison.CurrentCultureIgnoreCase))
                .GroupBy(c => c.Category).SelectMany(g => g).ToList();
            list.ItemsSource = items;
            list.SelectedIndex = items.Count > 0 ? 0 : -1;
        }
        void Run()
        {
            if (list.SelectedItem is not Command c) return;
            chosen = c;
            dialog!.Close();
        }

        filter.TextChanged += (_, _) => Refresh();
        list.DoubleTapped += (_, _) => Run();
        Refresh();

        var body = new StackPanel();
        body.Children.Add(filter);
        body.Children.Add(list);
        dialog = DialogHost.Create("Příkazy", body, 520);
        dialog.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            var count = list.ItemCount;
            switch (e.Key)
            {
                case Key.Escape: dialog.Close(); break;
                case Key.Enter: Run(); break;
                case Key.Down when count > 0: list.SelectedIndex = Math.Min(list.SelectedIndex + 1, count - 1); break;
                case Key.Up when count > 0: list.SelectedIndex = Math.Max(list.SelectedIndex - 1, 0); break;
                default: return;
            }
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        dialog.Opened += (_, _) => filter.Focus();
        // The command runs after the palette is gone, so a command that opens its own dialog gets the main window as owner.
        dialog.Closed += (_, _) => chosen?.Execute();
        _ = dialog.ShowDialog(owner);
    }

    private static Control Row()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("90,*,Auto") };
        var category = new TextBlock { [!TextBlock.TextProperty] = new ReflectionBinding(nameof(Command.Category)), FontSize = 11, VerticalAlignment = VerticalAlignment.Center }
            .Themed(TextBlock.ForegroundProperty, "FgMutedBrush");
        var title = new TextBlock { [!TextBlock.TextProperty] = new ReflectionBinding(nameof(Command.Title)), VerticalAlignment = VerticalAlignment.Center };
        var shortcut = new TextBlock { [!TextBlock.TextProperty] = new ReflectionBinding(nameof(Command.Shortcut)), FontSize = 11, VerticalAlignment = VerticalAlignment.Center }
            .Themed(TextBlock.ForegroundProperty, "FgSubtleBrush");
        Grid.SetColumn(title, 1);
        Grid.SetColumn(shortcut, 2);
        grid.Children.AddRange(new Control[] { category, title, shortcut });
        return grid;
    }
}
