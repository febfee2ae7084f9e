/*
 * Runs real processes in a TerminalPane attached to a TerminalControl inside a headless window.
 * The tests check output, typed input, launch errors, detaching and reattaching, and copying a
 * selection. The constructor records each ProcessFailed and ProcessExited event as a string in
 * _events, so tests check the order and the exit codes by comparing that list. Each test shows a
 * host before launching. Dispose kills any process still running, then closes the window and
 * deletes the working folder.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Iciclecreek.Terminal;
using Lorrino.Services.Platform;
using Lorrino.Views;

namespace Lorrino.Tests;

public class TerminalPaneTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lorrino-term-").FullName;
    /// <summary>
    /// Events in the order they were raised, for example a "failed: " entry followed by "exit 127".
    /// </summary>
    private readonly List<string> _events = [];
    private readonly TerminalPane _pane = new();
    private readonly Window _window = new() { Width = 800, Height = 400 };

    public TerminalPaneTests()
    {
        _pane.ProcessFailed += e => _events.Add("failed: " + e);
        _pane.ProcessExited += code => _events.Add("exit " + code);
    }

    public void Dispose()
    {
        _pane.Kill();
        _window.Close();
        Directory.Delete(_dir, true);
    }

    /// <summary>A view's host grid with the TerminalControl its XAML declares, attached as the views do on load.</summary>
    private (Grid Host, TerminalControl Terminal) ShowView()
    {
        var terminal = new TerminalControl { BufferSize = 5000 };
        var host = new Grid { Children = { terminal } };
        _window.Content = host;
        _window.Show();
        // Attach connects the pane to this host and control.
        _pane.Attach(host, terminal);
        return (host, terminal);
    }

    private static string Shown(TerminalControl terminal) =>
        terminal.GetVisualDescendants().OfType<SelectableTextBlock>().Single().Text ?? "";

    /// <summary>
    /// Processes start asynchronously, so waits poll for up to 10 seconds.
    /// </summary>
    private static Task Until(Func<bool> condition) => Wait.Until(condition, 10000);

    /// <summary>
    /// Counts occurrences by splitting: "a x a" split on "a" gives three parts, so the count is 2.
    /// </summary>
    private static int Count(string text, string part) => text.Split(part).Length - 1;

    private void Type(string line)
    {
        // Text goes in through the window's keyboard input as typing would, and Enter then sends
        // the line.
        _window.KeyTextInput(line);
        _window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
    }

    [AvaloniaFact]
    public async Task CommandRunsInFolderShowsOutputAndExitCode()
    {
        var (_, terminal) = ShowView();

        // The echo wraps its text in colour escape codes and exits with 3. The screen must show
        // the text without raw escapes, and the only event must be exit 3.
        await _pane.LaunchAsync("sh", "-c " + CommandLine.QuotePosix("echo \"\x1b[32mhere:$(pwd)\x1b[0m\"; exit 3"), _dir);
        await Until(() => _events.Count > 0);

        Assert.Equal(["exit 3"], _events);
        Assert.Contains("here:" + _dir, Shown(terminal));
        Assert.DoesNotContain("\x1b", Shown(terminal), StringComparison.Ordinal);
    }

    [AvaloniaFact]
    public async Task TypedInputReachesTheProcess()
    {
        var (_, terminal) = ShowView();
        await _pane.LaunchAsync("cat", "", _dir);

        Type("ahoj terminále");
        // The PTY echoes the line once and cat writes it back once more.
        await Until(() => Count(Shown(terminal), "ahoj terminále") == 2);
        // Ctrl+D on an empty line ends cat's input, so cat exits with 0.
        _window.KeyPress(Key.D, RawInputModifiers.Control, PhysicalKey.D, null);
        await Until(() => _events.Count > 0);

        Assert.Equal(["exit 0"], _events);
    }

    [AvaloniaFact]
    public async Task LaunchErrorsReportFailureThenExitCode()
    {
        ShowView();

        // No wait is used here, so the failure event and then exit 127 must both be raised before
        // LaunchAsync returns.
        await _pane.LaunchAsync("lorrino-no-such-command", "", _dir);
        Assert.Equal(2, _events.Count);
        Assert.StartsWith("failed: ", _events[0]);
        Assert.Contains("nenalezen", _events[0]);
        Assert.Equal("exit 127", _events[1]);

        _events.Clear();
        // A missing working folder also fails, but it reports exit code -1.
        await _pane.LaunchAsync("sh", "-c true", Path.Combine(_dir, "missing"));
        Assert.Equal(2, _events.Count);
        Assert.StartsWith("failed: ", _events[0]);
        Assert.Equal("exit -1", _events[1]);
    }

    [AvaloniaFact]
    public async Task ProcessKeepsRunningWhileDetachedAndReattached()
    {
        var (_, terminal) = ShowView();
        await _pane.LaunchAsync("cat", "", _dir);

        // While detached, the process must keep running, so no event may arrive.
        _pane.Detach();
        _window.Content = new TextBlock { Text = "jiná obrazovka" };
        await Task.Delay(300);
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(_events);

        // The view loads again with a fresh control from its XAML; the living one takes its place.
        var fresh = new TerminalControl();
        var host = new Grid { Children = { fresh } };
        _window.Content = host;
        _pane.Attach(host, fresh);
        // Attach swaps the fresh control for the original terminal, so the earlier output and the
        // live process stay with it.
        Assert.Same(terminal, Assert.Single(host.Children));

        Type("stále běží");
        await Until(() => Count(Shown(terminal), "stále běží") == 2);
        Assert.Empty(_events);
    }

    [AvaloniaFact]
    public async Task SelectionIsCopiedToClipboard()
    {
        var (_, terminal) = ShowView();
        await _pane.LaunchAsync("sh", "-c " + CommandLine.QuotePosix("echo vybraný text"), _dir);
        await Until(() => _events.Count > 0);

        // With nothing selected, CopySelectionAsync returns false.
        Assert.False(await _pane.CopySelectionAsync(_window));

        var text = terminal.GetVisualDescendants().OfType<SelectableTextBlock>().Single();
        // Dragging from just inside the text's top left corner 400 pixels to the right selects the
        // echoed line.
        var topLeft = text.TranslatePoint(new Point(1, 1), _window)!.Value;
        _window.MouseDown(topLeft, MouseButton.Left, RawInputModifiers.None);
        _window.MouseMove(topLeft + new Point(400, 5), RawInputModifiers.LeftMouseButton);
        _window.MouseUp(topLeft + new Point(400, 5), MouseButton.Left, RawInputModifiers.None);

        Assert.True(await _pane.CopySelectionAsync(_window));
        Assert.Contains("vybraný text", await _window.Clipboard!.TryGetTextAsync());
    }
}
