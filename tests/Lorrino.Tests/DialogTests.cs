/*
 * Tests the app's dialog helpers under Avalonia's headless platform: a message box, a text prompt
 * and a command palette. Each dialog is found as the one window owned by the main window, then
 * driven by raising button Click events or key presses. WithMainWindow installs a desktop lifetime
 * with a shown main window for the test body and clears it afterwards, so calls made outside it
 * exercise the path with no owner. PromptDialog.Show returns its answer synchronously, so the test
 * posts its interaction to the UI dispatcher before calling it.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lorrino.Dialogs;
using static Lorrino.Dialogs.MessageBoxHelper;

namespace Lorrino.Tests;

public class DialogTests
{
    /// <summary>
    /// Runs the test with a shown main window as the desktop lifetime's MainWindow, the dialogs' owner,
    /// as in the program. The headless session fixes the lifetime at null once the app is set up, so
    /// the test writes Application's lifetime field directly.
    /// </summary>
    private static async Task WithMainWindow(Func<Window, Task> test)
    {
        // The field is picked by its type, not its name; Single throws if Application has no such
        // instance field or more than one, which fails the test before any dialog opens.
        var field = typeof(Application).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Single(f => f.FieldType == typeof(IApplicationLifetime));
        var main = new Window();
        main.Show();
        // Dialogs opened from now on are owned by main, so they show up in main.OwnedWindows,
        // which is how every test finds them.
        field.SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { MainWindow = main });
        try { await test(main); }
        finally
        {
            // Resetting to null puts the application back in the no-owner state for the next test.
            field.SetValue(Application.Current, null);
            main.Close();
        }
    }

    /// <summary>
    /// Matches the button whose Content equals the caption; Single throws if it is missing or
    /// repeated. Raising ClickEvent directly runs the button's handlers without any pointer input.
    /// </summary>
    private static void Click(Window dialog, string text) =>
        dialog.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, text))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task MessageBoxReturnsTheChosenButtonAndAnswersAtOnceWithoutMainWindow()
    {
        // No lifetime is set here, so there is no owner window and ShowAsync completes at once
        // with None instead of opening a dialog.
        Assert.Equal(MessageBoxResult.None, await ShowAsync("Smazat?", "Potvrzení", MessageBoxButton.YesNo, MessageBoxImage.Warning));

        await WithMainWindow(async main =>
        {
            // The task is left unawaited; the dialog is already among the owned windows right
            // after the call, so opening it does not wait for the answer.
            var answer = ShowAsync("Smazat worktree?", "Potvrzení", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            var dialog = Assert.Single(main.OwnedWindows);
            // Clicking "Ano" yields Yes, and "Ne" below yields No.
            Click(dialog, "Ano");
            Assert.Equal(MessageBoxResult.Yes, await answer);

            answer = ShowAsync("Smazat worktree?", "Potvrzení", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            Click(Assert.Single(main.OwnedWindows), "Ne");
            Assert.Equal(MessageBoxResult.No, await answer);
        });
    }

    [AvaloniaFact]
    public async Task PromptDialogReturnsTheEnteredTextAndNullOnCancel()
    {
        // Without a main window Show returns null and opens nothing.
        Assert.Null(PromptDialog.Show("Nový worktree", "Název worktree:", "phase-X-feature"));

        await WithMainWindow(main =>
        {
            string? shown = null;
            // The posted work cannot run until Show is processing dispatcher jobs with its dialog
            // open, so it must be queued before the call that blocks.
            Dispatcher.UIThread.Post(() =>
            {
                var dialog = main.OwnedWindows.Single();
                var box = dialog.GetLogicalDescendants().OfType<TextBox>().Single();
                // Captures the text the box opened with, checked below to equal the default passed
                // to Show.
                shown = box.Text;
                box.Text = "ui-refresh";
                Click(dialog, "OK");
            });
            Assert.Equal("ui-refresh", PromptDialog.Show("Nový worktree", "Název worktree:", "phase-X-feature"));
            Assert.Equal("phase-X-feature", shown);

            // "Zrušit" closes the dialog with a null result, the cancel path.
            Dispatcher.UIThread.Post(() => Click(main.OwnedWindows.Single(), "Zrušit"));
            Assert.Null(PromptDialog.Show("Nový worktree", "Název worktree:", "phase-X-feature"));
            return Task.CompletedTask;
        });
    }

    [AvaloniaFact]
    public async Task CommandPaletteFiltersMovesThroughAllRowsAndRunsTheChosenCommand()
    {
        await WithMainWindow(async main =>
        {
            string? ran = null;
            // Thirty commands; every third one (3, 6, …, 30) is in category "Cloud", so ten match
            // the filter below. Each action writes its own title into ran.
            var commands = Enumerable.Range(1, 30)
                .Select(i => new CommandPalette.Command($"Příkaz {i}", i % 3 == 0 ? "Cloud" : "Přejít", () => ran = $"Příkaz {i}", null))
                .ToList();
            CommandPalette.Show(commands);
            var dialog = Assert.Single(main.OwnedWindows);
            var list = dialog.GetLogicalDescendants().OfType<ListBox>().Single();
            var filter = dialog.GetLogicalDescendants().OfType<TextBox>().Single();
            void Press(Key key) => dialog.KeyPress(key, RawInputModifiers.None, PhysicalKey.None, null);

            // Lowercase "cloud" still matches the category "Cloud"; RunJobs lets the filter apply
            // before ItemCount is read.
            filter.Text = "cloud";
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(10, list.ItemCount);
            Assert.Contains("Příkaz 3", list.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
            // Twelve Down presses over ten rows end at index 9, so the selection stops at the last
            // row instead of wrapping.
            for (var i = 0; i < 12; i++) Press(Key.Down);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(9, list.SelectedIndex);

            filter.Text = "";
            Dispatcher.UIThread.RunJobs();
            // With the filter cleared all thirty rows return; jobs run after each press so every
            // move is handled before the next, and forty presses stop at the last index, 29.
            for (var i = 0; i < 40; i++) { Press(Key.Down); Dispatcher.UIThread.RunJobs(); }
            Assert.Equal(29, list.SelectedIndex);
            // Up moves to index 28, so Enter runs the command shown in that row; the check
            // compares against SelectedItem rather than a fixed title.
            Press(Key.Up);
            Press(Key.Enter);
            // The chosen action runs after Enter returns, so the test polls until ran is set.
            await Wait.Until(() => ran is not null);
            Assert.Equal(((CommandPalette.Command)list.SelectedItem!).Title, ran);
        });
    }
}
