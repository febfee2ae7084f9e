/*
 * Renders the real MainWindow for one MainViewModel tab on Avalonia's headless platform and acts
 * as a user would, with mouse clicks, typed text and key presses. The tests cover signing up
 * through the login view, sidebar navigation that keeps one view per screen, this machine in the
 * Account device list, the lock overlay and Ctrl+A. A BackendServer serves the account, and its
 * URL is set in LORRINO_BACKEND_URL before the tab is built. Hidden screens stay in the visual
 * tree, so lookups only consider effectively visible controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lorrino.Services;
using Lorrino.ViewModels;
using Lorrino.Views;

namespace Lorrino.Tests;

/// <summary>The main window: login gate, sidebar navigation with kept views, the Account screen and the lock overlay.</summary>
[Collection("backend")]
public sealed class MainWindowTests : IDisposable
{
    private readonly BackendServer _server = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("lorrino-window-").FullName;
    private readonly MainViewModel _tab;
    private readonly MainWindow _window;

    public MainWindowTests()
    {
        Environment.SetEnvironmentVariable("LORRINO_BACKEND_URL", _server.Url);
        // A tab without the environment applies no theme, and buttons without their brushes take no clicks.
        var themes = new ThemeService();
        themes.ApplyTheme(themes.LoadPersistedTheme());
        _tab = new MainViewModel(new MainViewModelOptions
        {
            InitializeEnvironment = false, RestoreAccount = false, RestoreProject = false,
            AuditDirectory = Path.Combine(_dir, "audit"),
            Recovery = new RunRecoveryService(Path.Combine(_dir, "recovery")),
        });
        // Showing the window is what gives it layout, rendering and input for the simulated clicks
        // and keys.
        _window = App.CreateMainWindow(new MainWindowViewModel(_tab));
        _window.Show();
    }

    public void Dispose()
    {
        // The window closes before the server is disposed and the folder is deleted.
        _window.Close();
        _server.Dispose();
        Directory.Delete(_dir, true);
    }


    /// <summary>Clicks happen on what was last rendered, so the window is laid out and rendered first.</summary>
    private void Click(Control control)
    {
        control.BringIntoView();
        _window.UpdateLayout();
        // Jobs are run before and after the forced render tick so the tick sees the finished
        // layout and its own queued work completes before the click.
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
        // The control's centre is converted to window coordinates, because the simulated mouse
        // events are given relative to the window.
        var centre = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), _window)!.Value;
        _window.MouseDown(centre, MouseButton.Left);
        _window.MouseUp(centre, MouseButton.Left);
    }

    /// <summary>
    /// Single throws when no visible control of that type exists or when there are several, so it
    /// also checks that only one screen of a kind is showing.
    /// </summary>
    private T Shown<T>() where T : Control => _window.GetVisualDescendants().OfType<T>().Single(v => v.IsEffectivelyVisible);

    private Button Button(System.Windows.Input.ICommand command)
    {
        _window.UpdateLayout();
        // Layout is updated first so visibility is current; the first visible button bound to the
        // command is returned.
        return _window.GetVisualDescendants().OfType<Button>().First(b => b.Command == command && b.IsEffectivelyVisible);
    }

    private async Task SignUpAsync()
    {
        _tab.LoginVm.IsRegisterMode = true;
        _tab.LoginVm.Email = $"jana{Guid.NewGuid():N}@firma.cz";
        _tab.LoginVm.Password = "tajne-heslo-1";
        _tab.LoginVm.SubmitCommand.Execute(null);
        await Wait.Until(() => _tab.IsAuthenticated);
    }

    [AvaloniaFact]
    public async Task SigningInThroughTheLoginViewShowsTheShell()
    {
        var login = Shown<LoginView>();
        // Switches the login view to register mode, because the address typed next is new to the
        // server.
        Click(Button(_tab.LoginVm.ToggleModeCommand));
        // The first text box is taken as the email and the second as the password.
        var boxes = login.GetVisualDescendants().OfType<TextBox>().ToList();
        boxes[0].Text = $"petr{Guid.NewGuid():N}@firma.cz";
        boxes[1].Text = "tajne-heslo-2";
        Click(Button(_tab.LoginVm.SubmitCommand));

        await Wait.Until(() => _window.FindControl<DockPanel>("Shell")!.IsEffectivelyVisible);
        Assert.False(login.IsEffectivelyVisible);
        Assert.Same(_tab, Shown<HomeView>().DataContext);
    }

    [AvaloniaFact]
    public async Task SidebarNavigationKeepsOneViewPerScreen()
    {
        await SignUpAsync();

        Click(Button(_tab.GoAccount));
        var account = Shown<AccountView>();
        Click(Button(_tab.GoHome));
        Assert.False(account.IsEffectivelyVisible);
        Shown<HomeView>();
        Click(Button(_tab.GoAccount));

        // The same instance and a single AccountView in the tree show that returning to Account
        // reuses the kept view instead of building a new one.
        Assert.Same(account, Shown<AccountView>());
        Assert.Single(_window.GetVisualDescendants().OfType<AccountView>());
    }

    [AvaloniaFact]
    public async Task AccountScreenListsThisMachine()
    {
        await SignUpAsync();

        Click(Button(_tab.GoAccount));

        var devices = Shown<AccountView>().FindControl<ItemsControl>("DeviceList")!;
        await Wait.Until(() =>
        {
            // Layout is updated on each attempt so device rows that arrived since the last check
            // are realised as text blocks.
            _window.UpdateLayout();
            return devices.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == Environment.MachineName);
        });
    }

    [AvaloniaFact]
    public async Task LockOverlayCoversTheShellWhenTheTabLocks()
    {
        await SignUpAsync();
        var lockScreen = _window.FindControl<Border>("LockScreen")!;
        Assert.False(lockScreen.IsEffectivelyVisible);

        // The overlay's visibility is checked straight after ShareLock, with no wait.
        _tab.ShareLock(true);

        Assert.True(lockScreen.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task CtrlAInATextBoxSelectsItsTextAndElsewhereOpensTheAgentScreen()
    {
        await SignUpAsync();
        Click(Button(_tab.GoAccount));
        var box = Shown<AccountView>().GetVisualDescendants().OfType<TextBox>().First(b => b.IsEffectivelyVisible);
        box.Text = "/tmp/projekt";
        box.Focus();

        // With a text box focused, Ctrl+A selects its text and leaves the current screen alone.
        _window.KeyPress(Key.A, RawInputModifiers.Control, PhysicalKey.A, "a");
        Assert.Equal(MainViewModel.ViewKind.Account, _tab.CurrentView);
        Assert.Equal(box.Text, box.SelectedText);

        // With a button focused instead, the same shortcut opens the Agent screen.
        Button(_tab.GoAccount).Focus();
        _window.KeyPress(Key.A, RawInputModifiers.Control, PhysicalKey.A, "a");
        Assert.Equal(MainViewModel.ViewKind.Agent, _tab.CurrentView);
    }
}
