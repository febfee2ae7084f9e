/*
 * Drives the update panel as a small state machine over UpdateState. A check goes from Checking to
 * Available with UpdateInfo stored, back to Idle when there is nothing new or the channel is
 * empty, or to Error. A download goes from Downloading to Ready, back to Available on
 * cancellation, or to Error. Restart hands the stored UpdateInfo to the service. UpdateService
 * does the real work, and this class only orders the calls and turns their results into progress,
 * status and error text. Download and restart return early without UpdateInfo, so a successful
 * check has to come first.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Lorrino.Services;
using Lorrino.Dialogs;
using Velopack;

namespace Lorrino.ViewModels;

public sealed class UpdateViewModel : ObservableObject
{
    private readonly UpdateService _service;

    public UpdateViewModel(UpdateService service)
    {
        _service = service;
        // UI commands pass silent=false so the user always gets a result message; silent checks
        // happen only when CheckForUpdatesAsync is called directly.
        CheckForUpdatesCommand = new RelayCommand(async () => await CheckForUpdatesAsync(false));
        DownloadAndInstallCommand = new RelayCommand(async () => await DownloadAndInstallAsync());
        RestartToApplyCommand = new RelayCommand(() => RestartToApply());
        DismissCommand = new RelayCommand(() => Dismiss());
    }

    // --- State ---
    private UpdateState _state = UpdateState.Idle;

    public UpdateState State
    {
        get => _state;
        private set
        {
            // CanCheck, CanDownload, CanRestart, IsBusy and HasUpdate have no backing fields and
            // are computed from State, so they have to be re-announced here or bindings would show
            // stale values.
            Set(ref _state, value);
            Raise(nameof(CanCheck));
            Raise(nameof(CanDownload));
            Raise(nameof(CanRestart));
            Raise(nameof(IsBusy));
            Raise(nameof(HasUpdate));
        }
    }

    private UpdateInfo? _updateInfo;

    public UpdateInfo? UpdateInfo
    {
        get => _updateInfo;
        private set
        {
            // HasUpdate depends on both UpdateInfo and State, which is why both setters raise it.
            Set(ref _updateInfo, value);
            Raise(nameof(HasUpdate));
            Raise(nameof(UpdateVersionText));
            Raise(nameof(ReleaseNotes));
        }
    }

    private int _progressPercent;
    public int ProgressPercent
    {
        get => _progressPercent;
        private set => Set(ref _progressPercent, value);
    }

    private string _statusText = "";
    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }

    private string _errorText = "";
    public string ErrorText
    {
        get => _errorText;
        private set
        {
            // HasError is re-raised only when Set reports that the text actually changed.
            if (Set(ref _errorText, value))
                Raise(nameof(HasError));
        }
    }

    // --- Properties ---
    public bool HasUpdate => UpdateInfo != null && State == UpdateState.Available;
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorText);
    /// <summary>
    /// IsConfigured is read live, but CanCheck is re-announced only when State changes.
    /// </summary>
    public bool CanCheck => !IsBusy && _service.IsConfigured;
    public bool CanDownload => State == UpdateState.Available;
    public bool CanRestart => State == UpdateState.Ready;
    public bool IsBusy => State is UpdateState.Checking or UpdateState.Downloading;
    public bool IsUpdateSourceConfigured => _service.IsConfigured;

    public string UpdateVersionText =>
        UpdateInfo != null ? $"Nová verze: {UpdateInfo.TargetFullRelease.Version}" : "";

    public string ReleaseNotes => UpdateInfo?.TargetFullRelease.NotesMarkdown ?? "";

    public string CurrentVersionText => "Aktuální verze: " + UpdateService.DisplayVersion +
        (UpdateService.IsPrerelease ? "  ·  předběžné vydání" : "");

    /// <summary>Popisek aktualizačního kanálu ze služby aktualizací (+#13a.5).</summary>
    public string UpdateChannel => _service.ChannelLabel;
    public string UpdateChannelText => $"Aktualizační kanál: {_service.ChannelLabel}";

    // --- Commands ---
    public System.Windows.Input.ICommand CheckForUpdatesCommand { get; }
    public System.Windows.Input.ICommand DownloadAndInstallCommand { get; }
    public System.Windows.Input.ICommand RestartToApplyCommand { get; }
    public System.Windows.Input.ICommand DismissCommand { get; }

    public async Task CheckForUpdatesAsync(bool silent = false)
    {
        // Blocks overlap: while Checking or Downloading, a second call returns at once.
        if (IsBusy) return;

        // Kanál je jen informativní — znovu ho nahlásit, kdyby se změnil
        // až po konstrukci ViewModelu.
        Raise(nameof(UpdateChannel));
        Raise(nameof(UpdateChannelText));

        // State is set before the first await, so IsBusy is already true and a repeated call is
        // rejected; clearing ErrorText removes an earlier error from view.
        State = UpdateState.Checking;
        StatusText = $"Kontroluji aktualizace ({UpdateChannel})...";
        ErrorText = "";

        try
        {
            var info = await _service.CheckForUpdatesAsync();
            // A null result from the service means no newer release, which counts as success
            // rather than as an error.
            if (info == null)
            {
                State = UpdateState.Idle;
                StatusText = silent ? "" : "Máte nejnovější verzi.";
            }
            else
            {
                UpdateInfo = info;
                State = UpdateState.Available;
                StatusText = $"Nová verze {info.TargetFullRelease.Version} je dostupná.";
            }
        }
        catch (Exception ex) when (IsEmptyFeed(ex))
        {
            // Kanál nemá žádné vydání (HTTP 404) — nejde o chybu, jen se to
            // uživateli oznámí.
            State = UpdateState.Idle;
            // This filtered catch is tried before the general one, so a 404 leaves the panel Idle
            // instead of Error.
            ErrorText = "";
            StatusText = silent ? "" : $"V kanálu {UpdateChannel} zatím žádné vydání není.";
        }
        catch (Exception ex)
        {
            State = UpdateState.Error;
            ErrorText = Explain(ex);
            StatusText = silent ? "" : "Chyba při kontrole aktualizací.";
        }
    }

    /// <summary>Je chyba způsobena tím, že v kanálu nejsou žádná vydání?</summary>
    private static bool IsEmptyFeed(Exception ex)
    {
        // Walks the whole InnerException chain, because the 404 may be wrapped; for example, an
        // outer exception whose inner HttpRequestException has status NotFound returns true.
        for (Exception? e = ex; e != null; e = e.InnerException)
            if (e is System.Net.Http.HttpRequestException hre && hre.StatusCode == System.Net.HttpStatusCode.NotFound)
                return true;
        return false;
    }

    /// <summary>Přeloží technickou chybu Velopacku do češtiny pro uživatele.</summary>
    private static string Explain(Exception ex)
    {
        // Only these two message fragments are recognized; any other message is returned
        // unchanged.
        var msg = ex.Message;
        if (msg.Contains("not installed", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("IsInstalled", StringComparison.OrdinalIgnoreCase))
        {
            return "Tahle kopie není nainstalovaná přes instalátor, takže se sama aktualizovat neumí. Stáhni si instalátor ze stránek.";
        }
        return msg;
    }

    public async Task DownloadAndInstallAsync()
    {
        // Needs UpdateInfo from an earlier successful check, and does nothing while another
        // operation is running.
        if (UpdateInfo == null || IsBusy) return;

        State = UpdateState.Downloading;
        StatusText = "Stahuji aktualizaci...";
        ProgressPercent = 0;
        ErrorText = "";

        try
        {
            // The progress callback writes each reported value into ProgressPercent, which raises
            // a change only when the value differs.
            await _service.DownloadUpdatesAsync(UpdateInfo, p => ProgressPercent = p);
            State = UpdateState.Ready;
            StatusText = "Aktualizace stažena. Klikněte 'Restartovat a nainstalovat'.";
        }
        catch (OperationCanceledException)
        {
            // Cancellation goes back to Available and keeps UpdateInfo, so the download can be
            // started again.
            State = UpdateState.Available;
            StatusText = "Stahování zrušeno.";
        }
        catch (Exception ex)
        {
            State = UpdateState.Error;
            ErrorText = ex.Message;
            StatusText = "Chyba při stahování: " + ex.Message;
            // Unlike check failures, download failures also open a modal box showing the message
            // and stack trace, besides the inline texts.
            MessageBoxHelper.Show(
                "Chyba při stahování aktualizace:\n\n" + ex.Message + "\n\n" + ex.StackTrace,
                "Aktualizace — chyba",
                MessageBoxHelper.MessageBoxButton.OK,
                MessageBoxHelper.MessageBoxImage.Error);
        }
    }

    public void RestartToApply()
    {
        // Only UpdateInfo is checked here, not State.
        if (UpdateInfo == null) return;
        try
        {
            // Only failures change state here; when the call returns normally, State and the texts
            // stay as they were.
            _service.ApplyUpdatesAndRestart(UpdateInfo);
        }
        catch (Exception ex)
        {
            State = UpdateState.Error;
            ErrorText = ex.Message;
            StatusText = "Chyba při aplikování aktualizace.";
        }
    }

    public void Dismiss()
    {
        // Resets everything to the start; clearing UpdateInfo last makes its setter re-raise
        // HasUpdate, UpdateVersionText and ReleaseNotes.
        State = UpdateState.Idle;
        StatusText = "";
        ErrorText = "";
        UpdateInfo = null;
    }
}
