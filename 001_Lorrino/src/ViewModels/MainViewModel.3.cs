/*
 * Partial of the main view model that ties the signed-in session token to account services and
 * keeps agent, theme, update, conversion, resume and run state bindable for the UI. Account calls
 * read License?.SessionToken once and return early when it is null. They then await the auth or
 * dispatch service and hand list or price updates to the UI thread with Dispatcher.UIThread.Post,
 * where an update is dropped if the app is shutting down or the token changed meanwhile. Property
 * setters store through Set and raise notifications for the derived properties that read them, so
 * CurrentTheme, AgentIsRunning, ConversionRunning and ResumeTargetPath update dependent flags and
 * command CanExecute states. Agent launch helpers build a model flag from the selected model and
 * the agent's flag style, and add it to the user's arguments only when those arguments do not
 * already name a model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Lorrino.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using Markdown.Avalonia;
using Lorrino.Services;
using Lorrino.Services.Platform;
using Avalonia.Input.Platform;

namespace Lorrino.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Asks the auth service for a login URL bound to the given session token and opens it in the
    /// system browser; an exception from either step goes to the caller.
    /// </summary>
    private async Task OpenDashboardAsync(string sessionToken)
    {
        var url = await _authService.CreateDashboardLoginUrlAsync(sessionToken);
        ShellIntegration.OpenUrl(url);
    }

    private async Task OpenDashboardOnRequestAsync()
    {
        // The token is read once into a local, so the null check and the later call use the same
        // value even if License changes in between.
        var sessionToken = License?.SessionToken;
        if (sessionToken == null)
        {
            // Without a token this only shows a sign-in hint in RunsStatus; nothing is requested
            // from the server.
            RunsStatus = "Dashboard je za přihlášením — přihlas se v Účtu.";
            return;
        }

        try
        {
            await OpenDashboardAsync(sessionToken);
            // The atomic write of 1 happens only after the browser was opened, so a failed open
            // leaves _dashboardOpenState as it was.
            Interlocked.Exchange(ref _dashboardOpenState, 1);
            RunsStatus = "Dashboard jsem otevřel v prohlížeči.";
        }
        catch (Exception ex)
        {
            // Failures do not propagate: the exception message is appended to the status text
            // shown in the runs area.
            RunsStatus = "Dashboard se otevřít nepodařilo: " + ex.Message;
        }
    }

    /// <summary>
    /// Reports this device to the server; without a session token it does nothing, and any failure
    /// is swallowed, so callers never see an exception.
    /// </summary>
    private async Task ReportDeviceAsync()
    {
        var sessionToken = License?.SessionToken;
        if (sessionToken == null)
        {
            return;
        }

        try
        {
            await _authService.ReportDeviceAsync(sessionToken);
        }
        catch
        {
            // Informativní akce: selhání nemá dopad na chod aplikace.
        }
    }

    /// <summary>
    /// Zaregistruje tento stroj na serveru.
    /// </summary>
    private async Task RegisterMachineAsync()
    {
        var sessionToken = License?.SessionToken;
        if (sessionToken == null)
        {
            return;
        }

        try
        {
            // Registers with the dispatch service using the session token and null as the second
            // argument; like ReportDeviceAsync it ends quietly on a missing token or any failure.
            await _dispatch.RegisterAsync(sessionToken, null);
        }
        catch
        {
            // Tiché selhání.
        }
    }

    /// <summary>
    /// Reloads the account's device list. The token is captured before the await and compared again
    /// inside the posted callback, so a list fetched for an account that has since signed out or
    /// switched is thrown away instead of being shown under the new one.
    /// </summary>
    public async Task RefreshMyDevicesAsync()
    {
        var sessionToken = License?.SessionToken;
        if (sessionToken == null) return;
        try
        {
            var devices = await _authService.GetDevicesAsync(sessionToken);
            // MyDevices is bound to the UI, so the clear-and-refill runs on the UI thread; Post
            // queues it and returns without waiting, so this method can finish before the list
            // changes.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (_shuttingDown || License?.SessionToken != sessionToken) return;
                // Clearing before re-adding replaces the whole list, so devices removed on the
                // server also disappear locally.
                MyDevices.Clear();
                foreach (var d in devices) MyDevices.Add(d);
            });
        }
        catch { }
    }

    /// <summary>
    /// Same token-guarded pattern as RefreshMyDevicesAsync, applied to MyRunners; a failing request
    /// leaves the current list unchanged.
    /// </summary>
    public async Task RefreshMyRunnersAsync()
    {
        var sessionToken = License?.SessionToken;
        if (sessionToken == null) return;
        try
        {
            var runners = await _authService.GetRunnersAsync(sessionToken);
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (_shuttingDown || License?.SessionToken != sessionToken) return;
                MyRunners.Clear();
                foreach (var r in runners) MyRunners.Add(r);
            });
        }
        catch { }
    }

    /// <summary>
    /// Command handler whose parameter must be a RunnerInfo; any other value, null included, or a
    /// missing token ends it silently.
    /// </summary>
    private async Task DeleteMyRunnerAsync(object? param)
    {
        var sessionToken = License?.SessionToken;
        if (sessionToken is null)
        {
            return;
        }

        if (param is not RunnerInfo runner)
        {
            return;
        }

        try
        {
            await _authService.DeleteRunnerAsync(sessionToken, runner.Id);
            AccountStatusMessage = $"Stroj „{runner.Name}“ odebrán.";
            // After a successful delete the runner list is reloaded first and the plan limits
            // second, both awaited, so the account view reflects the server change.
            await RefreshMyRunnersAsync();
            await RefreshPlanLimitsAsync();
        }
        catch (Exception ex)
        {
            // The status text names the runner even on failure and appends the exception message
            // as it is.
            AccountStatusMessage = $"Stroj „{runner.Name}“ se odebrat nepodařilo: {ex.Message}";
        }
    }

    /// <summary>
    /// Mirrors DeleteMyRunnerAsync for DeviceInfo, but sets no success message and on failure shows
    /// only the bare exception message.
    /// </summary>
    private async Task DeleteMyDeviceAsync(object? param)
    {
        var sessionToken = License?.SessionToken;
        if (sessionToken is null)
        {
            return;
        }

        if (param is not DeviceInfo device)
        {
            return;
        }

        try
        {
            await _authService.DeleteDeviceAsync(sessionToken, device.Id);
            await RefreshMyDevicesAsync();
        }
        catch (Exception ex)
        {
            AccountStatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Converts an amount in hundredths to a Czech price text. Dividing by 100m keeps decimal
    /// precision, so 150 becomes 1.50 rather than 1; 129900 becomes 1299 and formats with the cs-CZ
    /// group separator and decimal comma as 1 299,00 followed by Kč.
    /// </summary>
    internal static string FormatCataloguePrice(long minorUnits)
    {
        var major = minorUnits / 100m;
        return major.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("cs-CZ")) + " Kč";
    }

        /// <summary>
        /// Loads catalogue prices for the signed-in account and replaces AccountPrices on the UI
        /// thread; a null or empty result leaves the current prices untouched, and any exception is
        /// swallowed.
        /// </summary>
        public async Task RefreshAccountPricesAsync()
    {
        var token = License?.SessionToken;
        if (token is null)
        {
            return;
        }

        try
        {
            var prices = await _authService.GetPricesAsync(token);
            if (prices is null || prices.Count == 0)
            {
                return;
            }

            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Ochrana před závodem: mezi načtením a zápisem se mohl změnit přihlášený účet nebo aplikace končí.
                // Ceny zapíšeme jen pro stále stejný token.
                if (_shuttingDown || License?.SessionToken != token)
                {
                    return;
                }
                // Each of the four plan keys is used only when its value is positive; a missing
                // key reads as the default 0, so that plan keeps its previous text. Example: a
                // result holding only monthly = 19900 changes the monthly text to 199,00 Kč and
                // keeps the other three.
                AccountPrices = new AccountPricesInfo(
                    prices.GetValueOrDefault("monthly") > 0 ? FormatCataloguePrice(prices["monthly"]) : AccountPrices.MonthlyText,
                    prices.GetValueOrDefault("halfyear") > 0 ? FormatCataloguePrice(prices["halfyear"]) : AccountPrices.SixMonthlyText,
                    prices.GetValueOrDefault("yearly") > 0 ? FormatCataloguePrice(prices["yearly"]) : AccountPrices.YearlyText,
                    prices.GetValueOrDefault("fulltime") > 0 ? FormatCataloguePrice(prices["fulltime"]) : AccountPrices.FulltimeText);
            });
        }
        catch
        {
            // Offline nebo neověřený účet: ponechat lokální fallback.
        }
    }

    /// <summary>
    /// Stáhne aktuální update kanál ze serveru a propíše ho do UpdateService + znovu spustí kontrolu aktualizací.
    /// </summary>
    private async Task RefreshUpdateChannelAsync()
    {
        // Needs only a non-null License; its session token is passed as it is to the channel
        // lookup, and an exception from that lookup goes to the caller.
        if (License is null)
        {
            return;
        }
        string? channel = await _authService.GetUpdateChannelAsync(License.SessionToken);
        // The channel is assigned before the silent check starts, both on the UI thread, so the
        // check runs against the new channel; the check is started and not awaited inside the
        // callback.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _updateService.Channel = channel;
            // I při stejném kanálu zkontrolujeme aktualizace — mezitím mohla vyjít nová verze.
            UpdateVm.CheckForUpdatesAsync(silent: true);
        });
    }

    // ========== Update ==========
    public UpdateViewModel UpdateVm { get; private set; } = null!;

    // ========== Theme ==========
    public ThemeKind CurrentTheme
    {
        get => _currentTheme;
        private set
        {
            // Set returns true only on a real change, so the seven theme flags and the option
            // refresh fire only when the theme actually switches.
            if (Set(ref _currentTheme, value))
            {
                Raise(nameof(IsCatppuccin));
                Raise(nameof(IsFluent));
                Raise(nameof(IsDracula));
                Raise(nameof(IsNord));
                Raise(nameof(IsGruvbox));
                Raise(nameof(IsTokyoNight));
                Raise(nameof(IsLight));
                RefreshThemeOptions();
            }
        }
    }
    /// <summary>
    /// One flag per theme for view bindings; each is recomputed from CurrentTheme and announced by
    /// its setter.
    /// </summary>
    public bool IsCatppuccin => CurrentTheme == ThemeKind.Catppuccin;
    public bool IsFluent => CurrentTheme == ThemeKind.Fluent;
    public bool IsDracula => CurrentTheme == ThemeKind.Dracula;
    public bool IsNord => CurrentTheme == ThemeKind.Nord;
    public bool IsGruvbox => CurrentTheme == ThemeKind.Gruvbox;
    public bool IsTokyoNight => CurrentTheme == ThemeKind.TokyoNight;
    public bool IsLight => CurrentTheme == ThemeKind.Light;

    // Na přepnutí tématu obnovíme u každé volby jen příznak, zda je aktivní.
    private void RefreshThemeOptions()
    {
        foreach (var option in AvailableThemes)
        {
            option.RefreshActive();
        }
    }

    /// <summary>
    /// The null! initializer only silences nullable warnings; reading the property before it is
    /// assigned yields null.
    /// </summary>
    public System.Windows.Input.ICommand SwitchThemeCommand { get; private set; } = null!;

    // ========== Update ==========
    public bool UpdateAvailable
    {
        get => _updateAvailable;
        private set => Set(ref _updateAvailable, value);
    }
    /// <summary>
    /// Drives the update dialog: AcceptUpdateAsync hides it right after confirmation and shows it
    /// again when installation ends with an error.
    /// </summary>
    public bool UpdatePromptVisible
    {
        get => _updatePromptVisible;
        private set => Set(ref _updatePromptVisible, value);
    }
    public string UpdateBadgeText
    {
        get => _updateBadgeText;
        private set => Set(ref _updateBadgeText, value);
    }

    // Uživatel klikl ANO v promptu aktualizace: stáhni balíčky, nainstaluj a restartuj.
    private async Task AcceptUpdateAsync()
    {
        // Without a pending update the method returns before touching the dialog.
        if (!UpdateVm.HasUpdate)
        {
            return;
        }

        // Dialog zavřeme IHNED po potvrzení — schovat ho až po stažení by působilo,
        // jako by se po ANO nezavíral. Při chybě se dialog zobrazí znovu.
        UpdatePromptVisible = false;

        await UpdateVm.DownloadAndInstallAsync();
        // After the download and install, one of three outcomes follows: restart when the update
        // can be applied, reopen the prompt when an error was recorded, otherwise leave the dialog
        // closed.
        if (UpdateVm.CanRestart)
        {
            UpdateVm.RestartToApply();
        }
        else if (UpdateVm.HasError)
        {
            UpdatePromptVisible = true;
        }
    }

    // ========== Agent ==========
    public string AgentSelectedPreset
    {
        get => _agentSelectedPreset;
        set
        {
            // On a real change the preset's values are applied and IsRemoteHermesMode is raised
            // again, because it reads AgentKeyFromPreset, which depends on this property.
            if (Set(ref _agentSelectedPreset, value))
            {
                ApplyAgentPreset(value);
                Raise(nameof(IsRemoteHermesMode));
                // Rozbalené „pokročilé" jen u vlastního příkazu — vestavěné agenty dál skrývají command/argumenty.
                AgentAdvancedExpanded = value == "custom";
            }
        }
    }

    public string AgentCommand
    {
        get => _agentCommand;
        // The terminal title embeds the command, so it is raised on every assignment, even when
        // Set reports no change.
        set { Set(ref _agentCommand, value); Raise(nameof(AgentTerminalTitle)); }
    }

    public string AgentArgs
    {
        get => _agentArgs;
        set => Set(ref _agentArgs, value);
    }

    public string AgentOutput
    {
        get => _agentOutput;
        set => Set(ref _agentOutput, value);
    }

    // ---- Remote Hermes ----
    public string RemoteHermesPrompt
    {
        get => _remoteHermesPrompt;
        set
        {
            // Each prompt edit asks again whether RemoteHermesSend can run; if the command is not
            // a RelayCommand the cast gives null and nothing is raised.
            Set(ref _remoteHermesPrompt, value);
            (RemoteHermesSend as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public string RemoteHermesOutput
    {
        get => _remoteHermesOutput;
        private set => Set(ref _remoteHermesOutput, value);
    }

    /// <summary>
    /// True only when remote mode is enabled, licensed, and the selected agent key equals hermes in
    /// any letter case.
    /// </summary>
    public bool IsRemoteHermesMode =>
        HermesRemoteEnabled && HermesRemoteLicensed &&
        string.Equals(AgentKeyFromPreset, "hermes", StringComparison.OrdinalIgnoreCase);

    public bool AgentIsRunning
    {
        get => _agentIsRunning;
        // Dependents are refreshed on every assignment, changed or not: terminal title, run-state
        // text, agent context and launch state.
        set { Set(ref _agentIsRunning, value); Raise(nameof(AgentTerminalTitle)); Raise(nameof(AgentRunStateText)); RefreshAgentContext(); NotifyAgentLaunchStateChanged(); }
    }

    public string AgentRunStateText => AgentIsRunning ? "Běží" : "Stojí";

    public string AgentStatus
    {
        get => _agentStatus;
        set => Set(ref _agentStatus, value);
    }

    public string AgentMessageCountText
    {
        get => _agentMessageCountText;
        set => Set(ref _agentMessageCountText, value);
    }

    public string AgentTokenCountText
    {
        get => _agentTokenCountText;
        set => Set(ref _agentTokenCountText, value);
    }

    public string AgentToolsText
    {
        get => _agentToolsText;
        set => Set(ref _agentToolsText, value);
    }

    /// <summary>
    /// The active run's working directory wins, then the current project's root, then the selected
    /// project path.
    /// </summary>
    public string AgentContextPath => _activeAgentRun?.WorkingDirectory ?? CurrentProject?.RootPath ?? SelectedProjectPath;
    /// <summary>
    /// Shows only the last folder name; the trailing separator is trimmed first because GetFileName
    /// of /home/u/app/ is empty, while after trimming it gives app. A blank path shows an em dash.
    /// </summary>
    public string AgentContextText => string.IsNullOrWhiteSpace(AgentContextPath) ? "—" : Path.GetFileName(Path.TrimEndingDirectorySeparator(AgentContextPath));

    /// <summary>
    /// Živé počty zpráv / tokenů / nástrojů ze sezení agenta.
    /// Přicházejí z background threadu, proto na UI posíláme přes Dispatcher.
    /// </summary>
    private void OnClaudeStats(ClaudeSessionStats stats)
    {
        // The stats object is captured by the closure and read only when the UI thread runs the
        // callback.
        Dispatcher.UIThread.Post(() =>
        {
            AgentMessageCountText = FormatCount(stats.Messages);
            AgentTokenCountText = FormatTokens(stats.Tokens);
            AgentToolsText = FormatCount(stats.Tools);
        });
    }

    /// <summary>Mezi běhy vrátí karty do výchozího stavu (sledovaný nebo nesledovaný agent).</summary>
    private void ResetAgentStatCards(bool tracked)
    {
        // Tracked agents start at zero; untracked agents show a dash instead of a count.
        AgentMessageCountText = tracked ? "0" : "—";
        AgentTokenCountText = tracked ? "0" : "—";
        AgentToolsText = tracked ? "0" : "—";
    }

    /// <summary>Celé číslo s oddělovačem tisíců.</summary>
    private static string FormatCount(int value) => value.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>Tokeny mají velké rozpětí — pod 10k ukážeme celé číslo, pak k/M.</summary>
    private static string FormatTokens(long value)
    {
        var culture = CultureInfo.CurrentCulture;
        // Example: 9999 prints in full with group separators, 12345 becomes 12.3 k and 2500000
        // becomes 2.5 M, using the culture's decimal mark. The # placeholders drop trailing zeros,
        // so 20000 prints as 20 k, and 999999 rounds to 1000 k.
        if (value < 10000) { return value.ToString("N0", culture); }
        if (value < 1_000_000) { return (value / 1000.0).ToString("0.#", culture) + " k"; }
        return (value / 1_000_000.0).ToString("0.##", culture) + " M";
    }

    public event Action<string, string, string>? AgentStartRequested;
    public event Action? AgentStopRequested;

    public bool AgentBypassMode
    {
        get => _agentBypassMode;
        set => Set(ref _agentBypassMode, value);
    }
    public bool AgentHasModels => AgentModelOptions.Count > 0;
    public string? AgentSelectedModel
    {
        get => _agentSelectedModel;
        set => Set(ref _agentSelectedModel, value);
    }
    /// <summary>Key vybraného agenta z presetu (pro modely).</summary>
    public string AgentKeyFromPreset =>
        ClaudeLauncherService.Agents.FirstOrDefault(a => a.DisplayName == AgentSelectedPreset)?.Key ?? AgentCommand;
    /// <summary>
    /// Při změně výběru agenta načte jeho modely a nastaví výchozí.
    /// </summary>
    public void RefreshAgentModels()
    {
        // Invoke runs on the UI thread and waits for it, so a background caller continues only
        // after the list is rebuilt. The first model becomes the selection, or null when the agent
        // has none. AgentHasModels is raised by hand because it is computed from the collection
        // count.
        Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
        {
            AgentModelOptions.Clear();
            foreach (var m in ClaudeLauncherService.GetModelsForAgent(AgentKeyFromPreset))
                AgentModelOptions.Add(m);
            AgentSelectedModel = AgentModelOptions.Count > 0 ? AgentModelOptions[0] : null;
            Raise(nameof(AgentHasModels));
        });
    }
    /// <summary>
    /// Vrátí kus CLI argumentů pro vybraný model.
    /// </summary>
    public string BuildAgentModelFlag()
    {
        var model = AgentSelectedModel;
        // Returns an empty string for no model, for a model named default in any case, for an
        // unknown agent key, and for a flag style other than long or short. Example: model fast
        // gives --model fast with LongModel and -m fast with ShortModel.
        if (string.IsNullOrEmpty(model) || string.Equals(model, "default", StringComparison.OrdinalIgnoreCase))
            return "";
        var info = ClaudeLauncherService.FindAgent(AgentKeyFromPreset);
        if (info == null)
            return "";
        return info.ModelFlag switch
        {
            ClaudeLauncherService.ModelFlagStyle.LongModel => $"--model {model}",
            ClaudeLauncherService.ModelFlagStyle.ShortModel => $"-m {model}",
            _ => ""
        };
    }

    /// <summary>
    /// Doplní k argumentům přepínač modelu, pokud ho uživatel v argumentech už sám nezadal;
    /// harness agentům za argumenty, jinak před ně.
    /// </summary>
    internal static string WithModelFlag(string? args, string modelFlag, bool isHarnessAgent)
    {
        // Example: args --verbose and flag -m fast give -m fast --verbose for ordinary agents and
        // --verbose -m fast for harness agents. An empty flag, or args that already carry a model
        // option, returns args unchanged.
        if (string.IsNullOrEmpty(modelFlag) || ArgsAlreadyCarryModel(args))
        {
            return args;
        }
        if (string.IsNullOrEmpty(args))
        {
            // With empty or null args a harness agent gets those args back without the flag, while
            // any other agent gets the flag alone.
            return isHarnessAgent ? args : modelFlag;
        }
        return isHarnessAgent ? $"{args} {modelFlag}" : $"{modelFlag} {args}";
    }

    internal static bool ArgsAlreadyCarryModel(string? args)
    {
        if (string.IsNullOrWhiteSpace(args)) return false;
        // Splits on spaces and tabs only, so quoted values are not grouped. A token counts when it
        // is exactly --model or -m, or when it starts with --model=.
        var tokens = args.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var t in tokens)
        {
            if (t == "--model" || t == "-m") return true;
            if (t.StartsWith("--model=", StringComparison.Ordinal)) return true;
        }
        return false;
    }

    public string AgentTerminalTitle
    {
        get
        {
            // Example: command agent in folder app while running gives agent — app — běží; an
            // empty command shows as an em dash.
            var command = string.IsNullOrEmpty(AgentCommand) ? "—" : AgentCommand;
            var ctx = AgentContextText;
            var state = AgentIsRunning ? "běží" : "připraven";
            return $"{command} — {ctx} — {state}";
        }
    }

    public string DashboardCurrentPhase
    {
        get
        {
            // A guided phase takes precedence over a Ship phase; with neither set the text is an
            // em dash.
            if (!string.IsNullOrEmpty(GuidedCurrentPhase))
                return $"Guided: {GuidedCurrentPhase}";
            if (!string.IsNullOrEmpty(ShipSelectedPhase))
                return $"Ship: {ShipSelectedPhase}";
            return "—";
        }
    }

    public bool CanResumeCurrent => CurrentProject?.HasPlanning == true;
    public bool IsCurrentProjectInterrupted
    {
        get
        {
            // Calls the resume service's DetectContext on every read instead of caching, so the
            // answer follows the files on disk; a missing root or a null context counts as not
            // interrupted.
            var root = CurrentProject?.RootPath;
            if (root is null || root.Length <= 0)
            {
                return false;
            }

            return _resumeService.DetectContext(root)?.IsInterrupted == true;
        }
    }
    public bool IsNonGsdProject => CurrentProject?.IsNonGsdProject == true;
    public bool IsCurrentProjectGsd => CurrentProject?.HasPlanning == true;
    public bool CurrentProjectHasGit => CurrentProject?.HasGit == true;
    /// <summary>
    /// With no project open, CurrentProjectHasGit and CurrentProjectMissingGit are both false, so
    /// they are not simple opposites.
    /// </summary>
    public bool CurrentProjectMissingGit => CurrentProject != null && !CurrentProject.HasGit;
    /// <summary>
    /// Checks the disk on every read, so a project whose folder was deleted reads as absent.
    /// </summary>
    public bool HasCurrentProject => CurrentProject != null && Directory.Exists(CurrentProject.RootPath);
    public bool HasFilesToBackup => FilesToBackup.Count > 0;

    // ========== Convert ==========
    public bool ConversionRunning
    {
        get => _conversionRunning;
        private set
        {
            // On a real change it also raises HasConversionOutput, which counts a running
            // conversion as output, and asks the convert and git-init commands to re-evaluate
            // CanExecute.
            if (Set(ref _conversionRunning, value))
            {
                Raise(nameof(ConversionNotRunning));
                Raise(nameof(HasConversionOutput));
                (ConvertToGsd as RelayCommand)?.RaiseCanExecuteChanged();
                (InitGit as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }
    public bool ConversionNotRunning => !ConversionRunning;
    public bool HasConversionOutput
    {
        // The output panel stays visible for the whole run of a conversion, even before any text
        // arrives.
        get => _hasConversionOutput || ConversionRunning;
        private set
        {
            if (Set(ref _hasConversionOutput, value))
            {
                Raise(nameof(HasConversionOutput));
            }
        }
    }

    public string ConversionOutput
    {
        get => _conversionOutput;
        set
        {
            Set(ref _conversionOutput, value);
            // Empty or null output hides the panel unless a conversion is running.
            HasConversionOutput = !string.IsNullOrEmpty(value);
        }
    }

    public string ConversionStatus
    {
        get => _conversionStatus;
        set => Set(ref _conversionStatus, value);
    }

    // ========== Resume ==========
    public string ResumeTargetPath
    {
        get => _resumeTargetPath;
        set
        {
            // Every assignment, changed or not, reloads the resume context and raises the three
            // path-derived flags.
            Set(ref _resumeTargetPath, value);
            RefreshResumeContext();
            Raise(nameof(ResumePathInvalid));
            Raise(nameof(ResumeHasContext));
            Raise(nameof(ResumeCanLaunch));
        }
    }
    /// <summary>
    /// A path is invalid only when it is non-blank and holds neither a .planning nor a .gsd folder;
    /// a blank path is neither invalid nor has context.
    /// </summary>
    public bool ResumePathInvalid => !string.IsNullOrWhiteSpace(ResumeTargetPath) && !Directory.Exists(Path.Combine(ResumeTargetPath, ".planning")) && !Directory.Exists(Path.Combine(ResumeTargetPath, ".gsd"));
    public bool ResumeHasContext => !string.IsNullOrWhiteSpace(ResumeTargetPath) && (Directory.Exists(Path.Combine(ResumeTargetPath, ".planning")) || Directory.Exists(Path.Combine(ResumeTargetPath, ".gsd")));
    public bool ResumeIsInterrupted => _resumeContext?.IsInterrupted == true;
    /// <summary>
    /// These counters raise no notification themselves when set.
    /// </summary>
    public int ResumeProgress { get; private set; }
    public int ResumeStatsDone { get; private set; }
    public int ResumeStatsInProgress { get; private set; }
    public int ResumeStatsRemaining { get; private set; }
    public int ResumeStatsInterrupted { get; private set; }
    public AgentListItem? ResumeSelectedAgent
    {
        get => _resumeSelectedAgent;
        // Changing the agent reloads its model list and refreshes the shown name and launch
        // availability.
        set { Set(ref _resumeSelectedAgent, value); RefreshResumeModels(); Raise(nameof(ResumeAgentDisplayName)); Raise(nameof(ResumeCanLaunch)); }
    }
    public string ResumeAgentDisplayName => ResumeSelectedAgent?.DisplayName ?? "—";
    public bool ResumeHasModels => ResumeModelOptions.Count > 0;
    public string? ResumeSelectedModel
    {
        get => _resumeSelectedModel;
        set => Set(ref _resumeSelectedModel, value);
    }
    /// <summary>
    /// Launching needs a context folder, a chosen agent and CanLaunchAgentWorkflow, all at once.
    /// </summary>
    public bool ResumeCanLaunch => ResumeHasContext && ResumeSelectedAgent != null && CanLaunchAgentWorkflow;

    // ========== Wizard ==========
    public bool WizardHasModels => WizardModelOptions.Count > 0;
    public string? WizardSelectedModel
    {
        get => _wizardSelectedModel;
        set => Set(ref _wizardSelectedModel, value);
    }

    // ========== Support ==========
    public bool HasSupportTickets => SupportTickets.Count > 0;
    public string SupportSelectedKind
    {
        get => _supportSelectedKind;
        set => Set(ref _supportSelectedKind, value);
    }
    public string SupportDescription
    {
        get => _supportDescription;
        set => Set(ref _supportDescription, value);
    }
    public string SupportStatus
    {
        get => _supportStatus;
        set => Set(ref _supportStatus, value);
    }
    public bool SupportBusy
    {
        get => _supportBusy;
        set => Set(ref _supportBusy, value);
    }

    // ========== Runs ==========
    public int RunCount => Runs.Count;
    public bool HasRuns => Runs.Count > 0;

    public bool RunsLoading
    {
        get => _runsLoading;
        set => Set(ref _runsLoading, value);
    }

    /// <summary>
    /// Czech plural forms: exactly one is 1 běh, two to four use běhy, and zero or five and more
    /// use běhů, e.g. 0 běhů, 3 běhy, 12 běhů.
    /// </summary>
    public string RunCountText => Runs.Count switch
    {
        1 => "1 běh",
        >= 2 and <= 4 => $"{Runs.Count} běhy",
        _ => $"{Runs.Count} běhů"
    };

    public string RunsStatus
    {
        get => _runsStatus;
        set => Set(ref _runsStatus, value);
    }
    public bool RunsShowActiveOnly
    {
        get => _runsShowActiveOnly;
        // A real change starts RefreshRunsAsync without awaiting it, so the setter returns before
        // the list reloads.
        set { if (Set(ref _runsShowActiveOnly, value)) RefreshRunsAsync(); }
    }

    // ========== Worktrees ==========
    public int WorktreeCount => Worktrees.Count;
    // Dialogové vstupy nového worktree pracovního prostoru.
    public string WorktreeDialogName
    {
        get => _worktreeDialogName;
        set => Set(ref _worktreeDialogName, value);
    }

    public string WorktreeDialogBranch
    {
        get => _worktreeDialogBranch;
        set => Set(ref _worktreeDialogBranch, value);
    }

    public string WorktreeDialogPath
    {
        get => _worktreeDialogPath;
        set => Set(ref _worktreeDialogPath, value);
    }

    public string WorktreeDialogBase
    {
        get => _worktreeDialogBase;
        set => Set(ref _worktreeDialogBase, value);
    }

    // ========== Browser Evidence ==========
    public string EvidenceSelectedPhase
    {
        get => _evidenceSelectedPhase;
        // Each assignment, even of the same phase, starts an evidence reload without awaiting it.
        set { Set(ref _evidenceSelectedPhase, value); RefreshEvidenceAsync(); }
    }
    public string EvidenceScreenshotsText
    {
        get => _evidenceScreenshotsText;
        set => Set(ref _evidenceScreenshotsText, value);
    }
    public string EvidenceLogsText
    {
        get => _evidenceLogsText;
        set => Set(ref _evidenceLogsText, value);
    }
    public string EvidenceDecisionsText
    {
        get => _evidenceDecisionsText;
        set => Set(ref _evidenceDecisionsText, value);
    }

    // ========== Commands ==========
    public System.Windows.Input.ICommand GoHome { get; }
    public System.Windows.Input.ICommand GoWizard { get; }
    public System.Windows.Input.ICommand GoBrowser { get; }
    public System.Windows.Input.ICommand GoRunner { get; }
    public System.Windows.Input.ICommand GoAutomation { get; }
    public System.Windows.Input.ICommand GoSetup { get; }
    public System.Windows.Input.ICommand BrowseTargetPath { get; }
    public System.Windows.Input.ICommand RunNewProject { get; }
    public System.Windows.Input.ICommand LaunchClaudeNewProject { get; }
    public System.Windows.Input.ICommand BrowseProjectPath { get; }
    public System.Windows.Input.ICommand OpenInExplorer { get; }

    public event Action<string, string, string>? RunnerStartRequested;
    public event Action? RunnerStopRequested;

    public bool RunnerIsRunning
    {
        get => _runnerIsRunning;
        // Only on a real change are the runner command states and the project activity
        // notifications refreshed.
        private set { if (Set(ref _runnerIsRunning, value)) { RaiseRunnerCommandStates(); NotifyProjectActivityChanged(); } }
    }

    public System.Windows.Input.ICommand StartRunner { get; }
    public System.Windows.Input.ICommand StopRunner { get; }
    public System.Windows.Input.ICommand RestartRunner { get; }
    public System.Windows.Input.ICommand BrowserNavigate { get; }
    public System.Windows.Input.ICommand BrowserSnapshot { get; }
    public System.Windows.Input.ICommand BrowserScreenshot { get; }
    public System.Windows.Input.ICommand BrowserRunCommand { get; }
    public System.Windows.Input.ICommand BrowserQuickCommand { get; }
    public System.Windows.Input.ICommand BrowserStartViewer { get; }
    public System.Windows.Input.ICommand BrowserStopViewer { get; }
    public System.Windows.Input.ICommand BrowserStartDaemon { get; }
    public System.Windows.Input.ICommand BrowserStopDaemon { get; }
    public System.Windows.Input.ICommand BrowserSaveEvidence { get; }
    public System.Windows.Input.ICommand SetupRefresh { get; }
    public System.Windows.Input.ICommand SetupInstallGsdBrowser { get; }
    public System.Windows.Input.ICommand SetupInstallGsdCore { get; }
    public System.Windows.Input.ICommand SetupInstallGsdPi { get; }
    public System.Windows.Input.ICommand SetupInstallLhHarness { get; }
    public System.Windows.Input.ICommand GraphifyInstall { get; }
    public System.Windows.Input.ICommand GraphifyBuildGraph { get; }
    public System.Windows.Input.ICommand GraphifyOpenGraph { get; }
    public System.Windows.Input.ICommand SmartOpen { get; }
    public System.Windows.Input.ICommand SmartPrimaryAction { get; }
    public System.Windows.Input.ICommand SetupOpenNodePage { get; }
    public System.Windows.Input.ICommand OpenRecentProject { get; }
    public System.Windows.Input.ICommand RemoveRecentProject { get; }
    public System.Windows.Input.ICommand ClearRecentProjects { get; }
    public System.Windows.Input.ICommand GoPlans { get; }
    public System.Windows.Input.ICommand PlansRefresh { get; }
    public System.Windows.Input.ICommand TogglePlanCommand { get; }
    public System.Windows.Input.ICommand GoGuided { get; }
    public System.Windows.Input.ICommand GuidedStartStep { get; }
}
