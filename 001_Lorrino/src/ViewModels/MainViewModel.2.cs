/*
 * Holds the bindable state behind several screens: automation, environment setup, security
 * settings, plans, guided progress, shipping, licence and the idle lock. The security toggles
 * write all flags through the settings service and then push them into the audit, security-policy,
 * auth and idle-lock services. Two-factor enrolment, removal and per-action verification share one
 * set of dialog properties and a pending secret across BeginTwoFactorSetup, ConfirmTwoFactor and
 * CloseTwoFactor. RequireTwoFactorAsync waits on a TaskCompletionSource that only CloseTwoFactor
 * completes. A restored or new session goes through OnAuthenticated, which fills the profile
 * fields, sets License and starts the account refreshes.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Controls;
using Avalonia.Threading;
using Lorrino.Dialogs;
using Lorrino.Models;
using Lorrino.Services;
using Lorrino.Services.Platform;
using Lorrino.Views;

namespace Lorrino.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{

    // ============ Automation ============

    public string AutomationProjectInfo =>
        CurrentProject?.HasPlanning == true
            ? $"Projekt: {CurrentProject.Name}\nCesta: {CurrentProject.RootPath}\nEvidence složka: {Path.Combine(CurrentProject.RootPath, ".planning", "evidence")}"
            : "Nejprve v Prohlížeči otevři projekt s .planning/ (pro evidence ukládání).";
    public string SetupTerminalOutput { get => _setupTerminalOutput; set => Set(ref _setupTerminalOutput, value); }
    public string SetupOverallStatus { get => _setupOverallStatus; set => Set(ref _setupOverallStatus, value); }
    /// <summary>
    /// True only when none of the seven tracked tools is flagged missing. Graphify's flag is not
    /// part of this check.
    /// </summary>
    public bool SetupOverallOk => !NodeMissing && !NpmMissing && !GsdBrowserMissing && !GsdCoreMissing && !GsdPiMissing && !DevinMissing && !LhHarnessMissing;

    // ============ Zabezpečení ============

    /// <summary>Druhý faktor: vyžaduje kód i při klikání ve vlastních dialozích.</summary>
    public bool TwoFactorEnabled
    {
        get => _twoFactorEnabled;
        set
        {
            // Returning early when the value is unchanged stops a binding that writes the same
            // value back from reopening the dialog.
            if (value == _twoFactorEnabled) return;
            // The backing field is not changed here. Only ConfirmTwoFactor writes
            // _twoFactorEnabled, after a valid code. Raising the notification with the old value
            // makes the bound switch fall back to its stored state until then.
            if (value)
            {
                // Zapínání: rovnou zapsat autentikátor.
                BeginTwoFactorSetup(disabling: false);
                // Přepínač se nezmění hned — až při úspěšném potvrzení (kód + autentikátor), jinak zůstane Off.
                Raise(nameof(TwoFactorEnabled));
            }
            else
            {
                // Vypínání: 2FA zůstává ZAPNUTÉ, dokud není ověřen platný kód.
                BeginTwoFactorSetup(disabling: true);
                // As with enabling, raising with the unchanged value returns the switch to On. It
                // stays on unless the Disable dialog accepts a code.
                Raise(nameof(TwoFactorEnabled));
            }
        }
    }

    /// <summary>
    /// Each plain security toggle below saves and re-applies the whole settings set only when Set
    /// reports a real change. Writing the same value again costs nothing.
    /// </summary>
    public bool LockOnInactivityEnabled
    {
        get => _lockOnInactivityEnabled;
        set { if (Set(ref _lockOnInactivityEnabled, value)) SaveSecuritySettings(); }
    }

    public bool AgentSandboxEnabled
    {
        get => _agentSandboxEnabled;
        set { if (Set(ref _agentSandboxEnabled, value)) SaveSecuritySettings(); }
    }

    public bool DestructiveConfirmEnabled
    {
        get => _destructiveConfirmEnabled;
        set { if (Set(ref _destructiveConfirmEnabled, value)) SaveSecuritySettings(); }
    }

    public bool AuditLogEnabled
    {
        get => _auditLogEnabled;
        set { if (Set(ref _auditLogEnabled, value)) SaveSecuritySettings(); }
    }

    public bool MaskSensitiveDataEnabled
    {
        get => _maskSensitiveDataEnabled;
        set { if (Set(ref _maskSensitiveDataEnabled, value)) SaveSecuritySettings(); }
    }

    public bool HermesRemoteEnabled
    {
        get => _hermesRemoteEnabled;
        set
        {
            // Besides saving, this notifies IsRemoteHermesMode and asks RemoteHermesSend to
            // re-query CanExecute. Controls bound to either then pick up the new mode.
            if (Set(ref _hermesRemoteEnabled, value))
            {
                SaveSecuritySettings();
                Raise(nameof(IsRemoteHermesMode));
                (RemoteHermesSend as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public bool AutoLogoutTokensEnabled
    {
        get => _autoLogoutTokensEnabled;
        set { if (Set(ref _autoLogoutTokensEnabled, value)) SaveSecuritySettings(); }
    }

    /// <summary>
    /// Writes the backing fields directly instead of going through the setters. Loading therefore
    /// triggers no save and no two-factor dialog, and raises no change notifications.
    /// ApplySecuritySettings then pushes the loaded values into the live services.
    /// </summary>
    private void LoadSecuritySettings()
    {
        var s = _settingsService.Load();
        _twoFactorEnabled = s.TwoFactorEnabled;
        _lockOnInactivityEnabled = s.LockOnInactivityEnabled;
        _agentSandboxEnabled = s.AgentSandboxEnabled;
        _destructiveConfirmEnabled = s.DestructiveConfirmEnabled;
        _auditLogEnabled = s.AuditLogEnabled;
        _maskSensitiveDataEnabled = s.MaskSensitiveDataEnabled;
        _autoLogoutTokensEnabled = s.AutoLogoutTokensEnabled;
        _hermesRemoteEnabled = s.HermesRemoteEnabled;
        ApplySecuritySettings();
    }

    /// <summary>
    /// Copies the current flags into the services that enforce them. When auto-logout is off, the
    /// token lifetime is set to null rather than to the policy constant.
    /// </summary>
    private void ApplySecuritySettings()
    {
        _audit.Enabled = _auditLogEnabled;
        _audit.MaskSensitive = _maskSensitiveDataEnabled;
        _security.SandboxEnabled = _agentSandboxEnabled;
        _security.DestructiveConfirmEnabled = _destructiveConfirmEnabled;
        _security.TokenExpiryEnabled = _autoLogoutTokensEnabled;
        _authService.TokenLifetime = _autoLogoutTokensEnabled ? SecurityPolicyService.TokenLifetime : null;
        _idleLock.Enabled = _lockOnInactivityEnabled;
    }

    /// <summary>
    /// The eight flags are passed positionally, so their order must match the SecuritySettings
    /// record. Applying right after saving keeps the services in step with what was written.
    /// </summary>
    private void SaveSecuritySettings()
    {
        _settingsService.Save(new Services.SettingsService.SecuritySettings(
            _twoFactorEnabled, _lockOnInactivityEnabled, _agentSandboxEnabled, _destructiveConfirmEnabled, _auditLogEnabled,
            _maskSensitiveDataEnabled, _autoLogoutTokensEnabled, _hermesRemoteEnabled));
        ApplySecuritySettings();
    }
    public string NodeStatusText { get => _nodeStatusText; set => Set(ref _nodeStatusText, value); }
    public string NodePathText { get => _nodePathText; set => Set(ref _nodePathText, value); }
    public bool NodeMissing { get => _nodeMissing; set => Set(ref _nodeMissing, value); }
    public string NpmStatusText { get => _npmStatusText; set => Set(ref _npmStatusText, value); }
    public string NpmPathText { get => _npmPathText; set => Set(ref _npmPathText, value); }
    public bool NpmMissing { get => _npmMissing; set => Set(ref _npmMissing, value); }
    public string GsdBrowserStatusText { get => _gsdBrowserStatusText; set => Set(ref _gsdBrowserStatusText, value); }
    public string GsdBrowserPathText { get => _gsdBrowserPathText; set => Set(ref _gsdBrowserPathText, value); }
    public bool GsdBrowserMissing { get => _gsdBrowserMissing; set => Set(ref _gsdBrowserMissing, value); }
    public string GsdCoreStatusText { get => _gsdCoreStatusText; set => Set(ref _gsdCoreStatusText, value); }
    public bool GsdCoreMissing { get => _gsdCoreMissing; set => Set(ref _gsdCoreMissing, value); }
    public string GsdCorePathText { get => _gsdCorePathText; set => Set(ref _gsdCorePathText, value); }
    public bool GsdCanInstall => !_gsdInstalling;

    /// <summary>
    /// Reads the installation state for the current target path, install scope and runtime. It
    /// builds the status from that plus the last known npm version. For example, installed "1.2.0"
    /// with latest "1.3.0" gives "Nainstalováno: 1.2.0 · npm: 1.3.0". An empty latest version gives
    /// the "npm nelze ověřit" suffix instead.
    /// </summary>
    private void RefreshGsdStatus()
    {
        var s = GsdInstallation.Read(Config.TargetPath, Config.GlobalInstall, RuntimeNumber, _gsdLatestVersion);
        GsdCoreStatusText = (s.Installed ? "Nainstalováno: " + s.Version : "Nenainstalováno pro tento výběr")
                          + (_gsdLatestVersion.Length > 0 ? " · npm: " + _gsdLatestVersion : " · npm nelze ověřit");
        GsdCorePathText = s.Path;
        GsdCoreMissing = s.IsMissing;
    }
    public string GsdPiStatusText { get => _gsdPiStatusText; set => Set(ref _gsdPiStatusText, value); }
    public string GsdPiPathText { get => _gsdPiPathText; set => Set(ref _gsdPiPathText, value); }
    public bool GsdPiMissing { get => _gsdPiMissing; set => Set(ref _gsdPiMissing, value); }
    // ---- Graphify ----
    public string GraphifyStatusText { get => _graphifyStatusText; set => Set(ref _graphifyStatusText, value); }
    public string GraphifyPathText { get => _graphifyPathText; set => Set(ref _graphifyPathText, value); }
    /// <summary>
    /// The Set result is ignored, so GraphifyInstalled is raised on every assignment, even an
    /// unchanged one.
    /// </summary>
    public bool GraphifyMissing { get => _graphifyMissing; set { Set(ref _graphifyMissing, value); Raise(nameof(GraphifyInstalled)); } }
    public bool GraphifyInstalled => !_graphifyMissing;

    /// <summary>
    /// Only node and npm count here. The GSD, Devin and harness flags do not affect EnvReady.
    /// </summary>
    public bool EnvReady => !NodeMissing && !NpmMissing;
    public bool SmartVisible { get => _smartVisible; set => Set(ref _smartVisible, value); }
    public string SmartIcon { get => _smartIcon; set => Set(ref _smartIcon, value); }
    public string SmartName { get => _smartName; set => Set(ref _smartName, value); }
    public string SmartHeadline { get => _smartHeadline; set => Set(ref _smartHeadline, value); }
    public string SmartSubText { get => _smartSubText; set => Set(ref _smartSubText, value); }
    public string SmartPrimaryLabel { get => _smartPrimaryLabel; set => Set(ref _smartPrimaryLabel, value); }
    public string DevinStatusText { get => _devinStatusText; set => Set(ref _devinStatusText, value); }
    public string DevinPathText { get => _devinPathText; set => Set(ref _devinPathText, value); }
    public bool DevinMissing { get => _devinMissing; set => Set(ref _devinMissing, value); }
    public string LhHarnessStatusText { get => _lhHarnessStatusText; set => Set(ref _lhHarnessStatusText, value); }
    public string LhHarnessPathText { get => _lhHarnessPathText; set => Set(ref _lhHarnessPathText, value); }
    public bool LhHarnessMissing { get => _lhHarnessMissing; set => Set(ref _lhHarnessMissing, value); }

    // ============ Plány ============

    public string PlansSelectedFilter
    {
        get => _plansSelectedFilter;
        // The filter is re-applied on every assignment, including one with the same value.
        set { Set(ref _plansSelectedFilter, value); ApplyPlansFilter(); }
    }

    public string PlansOverallProgress
    {
        get
        {
            // An empty phase list yields an empty string. Otherwise the done and total counts are
            // summed across all phases. For example, phases at 3/5 and 2/5 give 5/10, shown as
            // "(50%)" because F0 rounds to whole percent. Phases whose totals are all zero also
            // yield an empty string, which avoids dividing by zero.
            if (AllPhases.Count == 0) return "";
            int total = 0, done = 0;
            foreach (var p in AllPhases) { total += p.TotalCount; done += p.DoneCount; }
            return total > 0 ? $"Celkem: {done}/{total} plánů hotových ({100.0 * done / total:F0}%)" : "";
        }
    }

    // ============ Průvodce ============
    public int GuidedProgressPercent { get => _guidedProgressPercent; set => Set(ref _guidedProgressPercent, value); }
    public string GuidedProgressText { get => _guidedProgressText; set => Set(ref _guidedProgressText, value); }
    public string GuidedCurrentPhase { get => _guidedCurrentPhase; set => Set(ref _guidedCurrentPhase, value); }

    // ============ Ship ============
    public string ShipSelectedPhase { get => _shipSelectedPhase; set { Set(ref _shipSelectedPhase, value); UpdateShipDefaults(); } }
    public string ShipPrTitle { get => _shipPrTitle; set => Set(ref _shipPrTitle, value); }
    public string ShipBaseBranch { get => _shipBaseBranch; set => Set(ref _shipBaseBranch, value); }
    public bool ShipDraft { get => _shipDraft; set => Set(ref _shipDraft, value); }
    public string ShipPrBody { get => _shipPrBody; set => Set(ref _shipPrBody, value); }
    public string ShipOutput { get => _shipOutput; set => Set(ref _shipOutput, value); }
    /// <summary>
    /// HasShipPrUrl is derived from this value, so it is raised only when the URL actually changes.
    /// </summary>
    public string ShipPrUrl { get => _shipPrUrl; set { if (Set(ref _shipPrUrl, value)) Raise(nameof(HasShipPrUrl)); } }
    public bool HasShipPrUrl => !string.IsNullOrWhiteSpace(ShipPrUrl);

    public PostPhaseRitualViewModel PostPhaseRitualVm { get; }

    public CloudStorageViewModel CloudStorageVm { get; }

    // ============ Login / verze ============

    /// <summary>Verze aplikace (z UpdateService.DisplayVersion).</summary>
    public string AppVersion => "v" + UpdateService.DisplayVersion;

    public LoginViewModel LoginVm { get; }

    // ============ Zámek aplikace (neaktivita) ============

    private bool _isLocked;
    /// <summary>
    /// Only this class can lock or unlock. IsNotLocked is derived from the same field, so it is
    /// raised alongside.
    /// </summary>
    public bool IsLocked { get => _isLocked; private set { if (Set(ref _isLocked, value)) Raise(nameof(IsNotLocked)); } }
    public bool IsNotLocked => !_isLocked;

    private string _unlockPassword = "";
    public string UnlockPassword { get => _unlockPassword; set => Set(ref _unlockPassword, value); }

    private string _unlockError = "";
    public string UnlockError { get => _unlockError; set => Set(ref _unlockError, value); }

    private bool _unlockBusy;
    public bool UnlockBusy { get => _unlockBusy; set => Set(ref _unlockBusy, value); }

    /// <summary>Je-li přihlášen, ukáže se e-mail.</summary>
    public string LockedAsText => License?.Email is { Length: > 0 } e ? e : "přihlášený uživatel";

    public System.Windows.Input.ICommand UnlockCommand { get; private set; }

    /// <summary>Režim dialogu druhého faktoru.</summary>
    public enum TwoFactorMode { Enroll, Disable, Verify }

    private TwoFactorMode _twoFactorMode;
    public TwoFactorMode CurrentTwoFactorMode
    {
        get => _twoFactorMode;
        // The secret visibility, title and hint all switch on the mode, so each is raised when the
        // mode changes.
        private set { if (Set(ref _twoFactorMode, value)) { Raise(nameof(TwoFactorShowsSecret)); Raise(nameof(TwoFactorDialogTitle)); Raise(nameof(TwoFactorDialogHint)); } }
    }

    private bool _twoFactorDialogVisible;

    public bool TwoFactorDialogVisible
    {
        get => _twoFactorDialogVisible;
        private set => Set(ref _twoFactorDialogVisible, value);
    }

    public bool TwoFactorShowsSecret => _twoFactorMode == TwoFactorMode.Enroll;

    public string TwoFactorDialogTitle => _twoFactorMode switch
    {
        TwoFactorMode.Enroll => "Zapsat autentikátor",
        TwoFactorMode.Disable => "Zrušit druhý faktor",
        _ => "Potvrzení druhým faktorem",
    };

    public string TwoFactorDialogHint => _twoFactorMode switch
    {
        TwoFactorMode.Enroll => "Naskenuj odkaz nebo opiš klíč do autentikátoru a potvrď prvním kódem.",
        TwoFactorMode.Disable => "Zadej platný kód. Bez něj druhý faktor zrušit nejde.",
        _ => "Odesíláš kód ven — zadej kód z autentikátoru.",
    };

    /// <summary>
    /// Holds the grouped display form of the key. The raw key lives in _pendingTotpSecret.
    /// </summary>
    private string _twoFactorSecret = "";
    /// <summary>Klíč pro ruční zápis.</summary>
    public string TwoFactorSecret { get => _twoFactorSecret; private set => Set(ref _twoFactorSecret, value); }

    private string _twoFactorUri = "";
    public string TwoFactorUri { get => _twoFactorUri; private set => Set(ref _twoFactorUri, value); }

    private string _twoFactorCode = "";
    public string TwoFactorCode { get => _twoFactorCode; set => Set(ref _twoFactorCode, value); }

    private string _twoFactorError = "";
    public string TwoFactorError { get => _twoFactorError; private set => Set(ref _twoFactorError, value); }

    public System.Windows.Input.ICommand TwoFactorConfirmCommand { get; private set; }
    public System.Windows.Input.ICommand TwoFactorCancelCommand { get; private set; }

    /// <summary>
    /// Prepares the shared dialog for enrolling or removing the authenticator and clears any
    /// previous code and error. It does not create _twoFactorPrompt, so confirming or cancelling
    /// here completes no waiting action. Removal clears the pending key, because the code is
    /// checked against the stored secret instead.
    /// </summary>
    private void BeginTwoFactorSetup(bool disabling)
    {
        CurrentTwoFactorMode = disabling ? TwoFactorMode.Disable : TwoFactorMode.Enroll;
        TwoFactorCode = "";
        TwoFactorError = "";
        if (disabling)
        {
            _pendingTotpSecret = null;
            TwoFactorSecret = "";
            TwoFactorUri = "";
        }
        else
        {
            // Nový klíč při každém otevření; uloží se až po ověření prvního kódu (viz ConfirmTwoFactor).
            _pendingTotpSecret = TotpService.NewSecret();
            // Enrolment creates a fresh key on every opening. Cancelling and reopening means a key
            // scanned earlier will no longer verify. The grouped form is for reading only; the URI
            // and verification use the raw key.
            TwoFactorSecret = GroupSecret(_pendingTotpSecret);
            // The URI label falls back to "lorrino" when no licence e-mail is known.
            TwoFactorUri = TotpService.BuildUri(_pendingTotpSecret, License?.Email ?? "lorrino", "Lorrino");
        }
        TwoFactorDialogVisible = true;
    }

    /// <summary>Klíč po čtyřech znacích pro snazší opsání.</summary>
    internal static string GroupSecret(string secret)
    {
        // Splits the key into groups of four separated by single spaces. For example, "ABCDEFGHIJ"
        // becomes "ABCD EFGH IJ", and an empty key gives an empty string.
        var sb = new StringBuilder();
        for (var i = 0; i < secret.Length; i += 4)
        {
            if (i > 0) sb.Append(' ');
            // Math.Min trims the final chunk. At i = 8 with length 10, only 2 characters are
            // taken.
            sb.Append(secret.AsSpan(i, Math.Min(4, secret.Length - i)));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Acts on the code according to the dialog's current mode. On a wrong code the dialog stays
    /// open with an error so the user can retry. Only a valid code, or a missing pending key during
    /// enrolment, closes it.
    /// </summary>
    private void ConfirmTwoFactor()
    {
        switch (CurrentTwoFactorMode)
        {
            case TwoFactorMode.Enroll:
                // With no pending key there is nothing to verify, so the dialog closes as not
                // confirmed.
                if (_pendingTotpSecret == null) { CloseTwoFactor(false); return; }
                // The code is checked against the key shown in the dialog, using the current UTC
                // time. The error text hints at clock drift because the check depends on time.
                if (!TotpService.Verify(_pendingTotpSecret, TwoFactorCode, DateTimeOffset.UtcNow))
                {
                    TwoFactorError = "Kód nesedí. Zkontroluj, že má telefon správný čas.";
                    return;
                }
                // The secret is stored before the flag is set and persisted, so the enabled flag
                // is written only after a secret exists.
                _twoFactor.SaveSecret(_pendingTotpSecret);
                _twoFactorEnabled = true;
                Raise(nameof(TwoFactorEnabled));
                SaveSecuritySettings();
                _audit.Security("2fa.enable", "druhý faktor zapsán", "ok");
                StatusMessage = "Druhý faktor je zapnutý — ship se teď ptá na kód.";
                CloseTwoFactor(true);
                break;

            case TwoFactorMode.Disable:
                // Removal verifies against the already stored secret through _twoFactor, not a
                // pending key. Unlike a failed enrolment, a failed removal is audited as blocked.
                if (!_twoFactor.Verify(TwoFactorCode))
                {
                    TwoFactorError = "Kód nesedí.";
                    _audit.Blocked("2fa.disable", "neplatný kód při rušení druhého faktoru");
                    return;
                }
                // The stored secret is cleared first, then the flag is turned off and persisted.
                _twoFactor.Clear();
                _twoFactorEnabled = false;
                Raise(nameof(TwoFactorEnabled));
                SaveSecuritySettings();
                _audit.Security("2fa.disable", "druhý faktor zrušen", "ok");
                StatusMessage = "Druhý faktor zrušen.";
                CloseTwoFactor(true);
                break;

            // Covers Verify mode. It only checks the code and changes no settings. Closing with
            // true completes the prompt that RequireTwoFactorAsync is awaiting.
            default:
                if (!_twoFactor.Verify(TwoFactorCode))
                {
                    TwoFactorError = "Kód nesedí.";
                    return;
                }
                CloseTwoFactor(true);
                break;
        }
    }

    /// <summary>
    /// Resets every dialog field and drops the pending key whether or not the user confirmed. The
    /// prompt is moved to a local and the field is nulled before completion. A continuation that
    /// opens a new prompt therefore cannot have its new source overwritten. When no prompt is
    /// pending, as during enrolment or removal, nothing is completed.
    /// </summary>
    private void CloseTwoFactor(bool confirmed)
    {
        TwoFactorDialogVisible = false;
        TwoFactorCode = "";
        TwoFactorError = "";
        TwoFactorSecret = "";
        TwoFactorUri = "";
        _pendingTotpSecret = null;
        var tcs = _twoFactorPrompt;
        _twoFactorPrompt = null;
        tcs?.TrySetResult(confirmed);
    }

    /// <summary>
    /// Brána pro akci s dopadem ven. Čeká na potvrzení, pokud je 2FA zapnuté.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> RequireTwoFactorAsync(string action)
    {
        // With two-factor off, the gate passes at once without prompting or auditing.
        if (!_twoFactorEnabled) return true;

        // The flag is on but this machine has no enrolled authenticator. The action is blocked and
        // audited, not allowed through.
        if (!_twoFactor.IsEnrolled)
        {
            _audit.Blocked(action, "druhý faktor je zapnutý, ale autentikátor na tomhle stroji chybí");
            MessageBoxHelper.Show(
                "Druhý faktor je zapnutý, ale na tomhle stroji není zapsaný autentikátor.\n\n" +
                "Zapiš ho v Nastavení → Zabezpečení, nebo druhý faktor vypni.",
                "Chybí autentikátor", MessageBoxHelper.MessageBoxButton.OK, MessageBoxHelper.MessageBoxImage.Warning);
            return false;
        }

        // Kód se řeší v dialogu aplikace, ne v nativním okně.
        CurrentTwoFactorMode = TwoFactorMode.Verify;
        TwoFactorCode = "";
        TwoFactorError = "";
        TwoFactorSecret = "";
        TwoFactorUri = "";
        // RunContinuationsAsynchronously keeps the code after the await from running inline inside
        // CloseTwoFactor's TrySetResult call.
        _twoFactorPrompt = new System.Threading.Tasks.TaskCompletionSource<bool>(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        TwoFactorDialogVisible = true;
        // Suspends the calling action until CloseTwoFactor completes the prompt. Until the dialog
        // is confirmed or closed, the action does not proceed.
        var confirmed = await _twoFactorPrompt.Task;
        // Both outcomes are written to the audit log under the caller's action name.
        if (!confirmed) _audit.Blocked(action, "odesílání zastaveno — druhý faktor nepotvrzen");
        else _audit.Security(action, "ověřeno druhým faktorem", "ok");
        return confirmed;
    }

    /// <summary>Aktivita uživatele posune časovač zámku.</summary>
    public void NotifyUserActivity() => _idleLock.Notify();

    /// <summary>
    /// Locking twice has no effect. The password and error from any earlier unlock attempt are
    /// cleared before the lock screen shows.
    /// </summary>
    private void LockNow()
    {
        if (_isLocked) return;

        UnlockPassword = "";
        UnlockError = "";
        IsLocked = true;
        // Raised so the lock screen shows the e-mail of the current licence.
        Raise(nameof(LockedAsText));
        _audit.Security("lock", "aplikace zamčena po nečinnosti", "ok");
    }

    /// <summary>
    /// The busy flag prevents a second unlock attempt while a login call is still running.
    /// </summary>
    private async System.Threading.Tasks.Task UnlockAsync()
    {
        if (_unlockBusy) return;

        var email = License?.Email;
        // With no known e-mail there is no account to check against, so the app unlocks without a
        // password and the idle lock is told it is unlocked.
        if (string.IsNullOrWhiteSpace(email)) { IsLocked = false; _idleLock.Unlocked(); return; }
        // An empty password is rejected locally, without calling the auth service.
        if (string.IsNullOrWhiteSpace(UnlockPassword)) { UnlockError = "Zadej heslo."; return; }

        UnlockBusy = true;
        UnlockError = "";
        try
        {
            // A successful login replaces License, which raises every licence-derived property.
            // The password field is cleared only on success.
            License = await _authService.LoginAsync(email, UnlockPassword);
            UnlockPassword = "";
            IsLocked = false;
            _idleLock.Unlocked();
            _audit.Security("unlock", "odemčeno (" + email + ")", "ok");
        }
        catch (Exception ex)
        {
            // The exception message is shown as is and audited together with the e-mail. The busy
            // flag is reset in finally either way.
            UnlockError = ex.Message;
            _audit.Blocked("unlock.failed", "neúspěšné odemčení (" + email + "): " + ex.Message);
        }
        finally { UnlockBusy = false; }
    }

    public LicenseInfo? License
    {
        get => _license;
        private set
        {
            // All dependent properties are raised on every assignment, whether or not Set reports
            // a change.
            Set(ref _license, value);
            Raise(nameof(IsAuthenticated));
            Raise(nameof(IsPremiumLocked));
            Raise(nameof(LicenseTierDisplay));
            Raise(nameof(LicenseExpiryDisplay));
            Raise(nameof(CanManageBilling));
            Raise(nameof(LicenseStatusDisplay));
            Raise(nameof(LockedAsText));
            Raise(nameof(CanManageWorkspaces));
            Raise(nameof(HermesLicenseDisplay));
            Raise(nameof(MyPlanSummary));
        }
    }

    public bool IsAuthenticated => License != null;
    /// <summary>
    /// True both when there is no licence and when the licence is not premium.
    /// </summary>
    public bool IsPremiumLocked => License?.IsPremium != true;
    /// <summary>
    /// Unknown or missing tiers display as a dash.
    /// </summary>
    public string LicenseTierDisplay => License?.Tier switch
    {
        "premium_1m" => "Premium (1 měsíc)",
        "premium_6m" => "Premium (6 měsíců)",
        "premium_1y" => "Premium (1 rok)",
        "fulltime" => "Fulltime",
        "free" => "Free",
        _ => "—",
    };
    /// <summary>
    /// Converted to local time and shown day.month.year without leading zeros. A missing expiry
    /// shows a dash.
    /// </summary>
    public string LicenseExpiryDisplay => License?.ExpiresAt is { } t ? t.ToLocalTime().ToString("d.M.yyyy") : "—";
    /// <summary>
    /// Unknown statuses are shown raw. A missing licence or status shows a dash.
    /// </summary>
    public string LicenseStatusDisplay => License?.Status switch
    {
        "active" => "Aktivní",
        "suspended" => "Pozastavená",
        "canceled" => "Zrušená",
        "expired" => "Vypršela",
        _ => License?.Status ?? "—",
    };
    /// <summary>
    /// Any licence whose tier is not exactly "free" counts, including tiers the display mapping
    /// does not know.
    /// </summary>
    public bool CanManageBilling => License != null && License.Tier != "free";

    public AccountPricesInfo? AccountPrices
    {
        get => _accountPrices;
        private set => Set(ref _accountPrices, value);
    }

    public string? AccountStatusMessage
    {
        get => _accountStatusMessage;
        set
        {
            if (Set(ref _accountStatusMessage, value))
                Raise(nameof(HasAccountStatusMessage));
        }
    }
    public bool HasAccountStatusMessage => !string.IsNullOrWhiteSpace(_accountStatusMessage);
    public bool BillingBusy { get => _billingBusy; set => Set(ref _billingBusy, value); }
    public string UserName { get => _userName; set => Set(ref _userName, value); }
    public string UserOrganization { get => _userOrganization; set => Set(ref _userOrganization, value); }
    public string UserRole { get => _userRole; set => Set(ref _userRole, value); }

    public System.Windows.Input.ICommand LogoutCommand { get; }
    public System.Windows.Input.ICommand StartCheckoutCommand { get; }
    public System.Windows.Input.ICommand OpenBillingPortalCommand { get; }
    public System.Windows.Input.ICommand RefreshLicenseCommand { get; }
    public System.Windows.Input.ICommand SaveProfileCommand { get; }
    public System.Windows.Input.ICommand RefreshMyDevicesCommand { get; }
    public System.Windows.Input.ICommand DeleteMyDeviceCommand { get; }
    public System.Windows.Input.ICommand RefreshMyRunnersCommand { get; }
    public System.Windows.Input.ICommand DeleteMyRunnerCommand { get; }

    /// <summary>
    /// Nothing happens without a persisted token. Any failure while fetching the account clears the
    /// token, so the next start does not retry it.
    /// </summary>
    private async System.Threading.Tasks.Task RestoreSessionAsync()
    {
        var token = _authService.LoadPersistedToken();
        if (token == null) return;

        try
        {
            var license = await _authService.GetMeAsync(token);
            // Posting keeps OnAuthenticated on the UI thread, whatever thread the await resumes
            // on.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => OnAuthenticated(license));
        }
        catch
        {
            _authService.ClearPersistedToken();
        }
    }

    /// <summary>
    /// Skipped during shutdown. Otherwise the profile fields are filled and License is set before
    /// the refreshes are called. The account timer starts last.
    /// </summary>
    private void OnAuthenticated(LicenseInfo license)
    {
        if (_shuttingDown) return;

        // Registrace spouštění aplikace při startu počítače.
        StartupRegistrationService.EnsureRegistered();

        UserName = license.Name;
        UserOrganization = license.Organization;
        UserRole = license.Role;
        License = license;
        RefreshUpdateChannelAsync();

        RefreshFeatureGatesAsync();
        RefreshGlobalFeaturesAsync();
        RefreshEntitlementsAsync();
        ReportDeviceAsync();
        RegisterMachineAsync();
        RefreshMyDevicesAsync();
        RefreshMyRunnersAsync();
        _accountTimer.Start();
    }

    private async Task OpenDashboardOnceAsync(string sessionToken)
    {
        // Atomically moves the state from 0 to 1. Only the caller that wins the swap opens the
        // dashboard; concurrent or later callers return at once.
        if (Interlocked.CompareExchange(ref _dashboardOpenState, 1, 0) != 0) return;
        // On success the state stays 1, so the dashboard opens only once. An exception is
        // swallowed and the state reset to 0, so a later call can try again.
        try { await OpenDashboardAsync(sessionToken); }
        catch { Interlocked.Exchange(ref _dashboardOpenState, 0); }
    }
}
