/*
 * Backs a cloud backup settings screen by loading a CloudConfig, mirroring each credential field
 * into a bindable property, and writing every edit straight back into the config it holds while
 * re-flagging which provider rows count as configured. Edits reach storage only when
 * SaveCloudConfigCommand runs SaveConfig; until then they just mark the status as unsaved. The
 * test commands and the backup command hand values to the static CloudStorageService and report
 * its answer or exception message through CloudStatus, with CloudBusy set around the call. A
 * running backup publishes its CancellationTokenSource in _backupCancellation, which
 * CancelBackupCommand and the progress callback both consult.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Lorrino.Services;
using CommunityToolkit.Mvvm.Input;

namespace Lorrino.ViewModels;

public sealed class CloudStorageViewModel : ObservableObject
{
    /// <summary>
    /// Every credential setter writes into this object, and SaveConfig, IsConfigured and
    /// BackupAsync read it, so it holds the latest edits whether or not they have been saved.
    /// </summary>
    private readonly CloudConfig _config;
    private string _cloudStatus = "";
    private string _backupSourcePath = "";
    private CloudProviderRow? _selectedProvider;
    private string _googleDriveToken = "";
    private string _oneDriveToken = "";
    private string _dropboxToken = "";
    private string _s3Bucket = "";
    private string _s3Region = "";
    private string _s3AccessKey = "";
    private string _s3SecretKey = "";
    private string _azureAccount = "";
    private string _azureContainer = "";
    private string _azureAccessKey = "";
    private string _backblazeB2KeyId = "";
    private string _backblazeB2ApplicationKey = "";
    private string _backblazeB2Bucket = "";
    private string _backblazeB2Region = "";
    private string _customS3Endpoint = "";
    private string _customS3Bucket = "";
    private string _customS3Region = "";
    private string _customS3AccessKey = "";
    private string _customS3SecretKey = "";
    private bool _cloudBusy;
    /// <summary>
    /// Non-null only while BackupAsync is running; it is what CancelBackupCommand cancels and the
    /// identity the progress callback compares against.
    /// </summary>
    private CancellationTokenSource? _backupCancellation;

    /// <summary>
    /// Reads the stored config through the service and carries any load error along as status text
    /// instead of failing construction.
    /// </summary>
    public CloudStorageViewModel() : this(LoadSettings())
    {
    }

    private static (CloudConfig Config, string? Error) LoadSettings()
    {
        var config = CloudStorageService.LoadConfig(out var error);
        return (config, error);
    }

    /// <summary>
    /// Takes a config that is already built, so there is no load error to show.
    /// </summary>
    internal CloudStorageViewModel(CloudConfig config) : this((config, null))
    {
    }

    /// <summary>
    /// Both other constructors funnel into this one, so all setup happens in one place.
    /// </summary>
    private CloudStorageViewModel((CloudConfig Config, string? Error) settings)
    {
        // The result of Snapshot, not the passed object, is what this view model edits and saves.
        _config = settings.Config.Snapshot();
        var loadError = settings.Error;

        // Backing fields are assigned directly rather than through the properties, so construction
        // does not write back into _config, re-flag rows once per field or set the unsaved-changes
        // status.
        _googleDriveToken = _config.GoogleDriveToken;
        _oneDriveToken = _config.OneDriveToken;
        _dropboxToken = _config.DropboxToken;
        _s3Bucket = _config.S3Bucket;
        _s3Region = _config.S3Region;
        _s3AccessKey = _config.S3AccessKey;
        _s3SecretKey = _config.S3SecretKey;
        _azureAccount = _config.AzureAccount;
        _azureContainer = _config.AzureContainer;
        _azureAccessKey = _config.AzureAccessKey;
        _backblazeB2KeyId = _config.BackblazeB2KeyId;
        _backblazeB2ApplicationKey = _config.BackblazeB2ApplicationKey;
        _backblazeB2Bucket = _config.BackblazeB2Bucket;
        _backblazeB2Region = _config.BackblazeB2Region;
        _customS3Endpoint = _config.CustomS3Endpoint;
        _customS3Bucket = _config.CustomS3Bucket;
        _customS3Region = _config.CustomS3Region;
        _customS3AccessKey = _config.CustomS3AccessKey;
        _customS3SecretKey = _config.CustomS3SecretKey;

        SaveCloudConfigCommand = new RelayCommand(SaveConfig);
        TestGoogleDriveCommand = new AsyncRelayCommand(TestGoogleDriveAsync);
        TestOneDriveCommand = new AsyncRelayCommand(TestOneDriveAsync);
        TestDropboxCommand = new AsyncRelayCommand(TestDropboxAsync);
        TestS3Command = new AsyncRelayCommand(TestS3Async);
        TestAzureCommand = new AsyncRelayCommand(TestAzureAsync);
        TestBackblazeCommand = new AsyncRelayCommand(TestBackblazeAsync);
        TestCustomS3Command = new AsyncRelayCommand(TestCustomS3Async);
        BackupCommand = new AsyncRelayCommand(BackupAsync);
        // With no backup running the field is null and the command does nothing.
        CancelBackupCommand = new RelayCommand(() => _backupCancellation?.Cancel());
        BrowseBackupSourceCommand = new AsyncRelayCommand(BrowseBackupSourceAsync);
        // The Providers initializer has already run here, so every row is flagged before the first
        // selection is made.
        RefreshProviderStates();
        // With the seven rows defined below, this selects the Google Drive row.
        SelectedProvider = Providers.Count > 0 ? Providers[0] : null;
        // Runs last so the load error, if any, is what the user sees first; otherwise the status
        // starts empty.
        CloudStatus = loadError ?? "";
    }

    public CloudProviderRow? SelectedProvider
    {
        get => _selectedProvider;
        set
        {
            // Set reports whether the value changed; the derived key and name are only
            // re-announced when it did.
            if (!Set(ref _selectedProvider, value)) return;
            Raise(nameof(SelectedProviderKey));
            Raise(nameof(SelectedProviderName));
        }
    }

    /// <summary>
    /// Empty when nothing is selected; DetermineProvider passes this on to the service.
    /// </summary>
    public string SelectedProviderKey => _selectedProvider?.Key ?? "";
    public string SelectedProviderName => _selectedProvider?.Name ?? "";

    /// <summary>
    /// Recomputes Configured for every row from _config, so one edited field can flip any row, not
    /// just its own provider.
    /// </summary>
    private void RefreshProviderStates()
    {
        foreach (var provider in Providers)
            provider.Configured = CloudStorageService.IsConfigured(_config, provider.Key);
    }

    public string CloudStatus
    {
        get => _cloudStatus;
        set => Set(ref _cloudStatus, value);
    }
    public bool CloudBusy
    {
        get => _cloudBusy;
        // IsNotCloudBusy has no field of its own, so its change must be raised here whenever
        // CloudBusy actually changes.
        set { if (Set(ref _cloudBusy, value)) Raise(nameof(IsNotCloudBusy)); }
    }
    public bool IsNotCloudBusy => !_cloudBusy;

    public string BackupSourcePath
    {
        get => _backupSourcePath;
        set => Set(ref _backupSourcePath, value);
    }

    public string GoogleDriveToken
    {
        get => _googleDriveToken;
        // Every credential setter follows this pattern: on a real change it updates _config at
        // once, re-flags all rows and marks the status as unsaved; assigning the same value does
        // none of this.
        set { if (Set(ref _googleDriveToken, value)) { _config.GoogleDriveToken = value; RefreshProviderStates(); CloudStatus = "Neuložené změny."; } }
    }

    public string OneDriveToken
    {
        get => _oneDriveToken;
        set { if (Set(ref _oneDriveToken, value)) { _config.OneDriveToken = value; RefreshProviderStates(); CloudStatus = "Neuložené změny."; } }
    }

    public string DropboxToken
    {
        get => _dropboxToken;
        set { if (Set(ref _dropboxToken, value)) { _config.DropboxToken = value; RefreshProviderStates(); CloudStatus = "Neuložené změny."; } }
    }

    public string S3Bucket
    {
        get => _s3Bucket;
        set { if (Set(ref _s3Bucket, value)) { _config.S3Bucket = value; RefreshProviderStates(); CloudStatus = "Neuložené změny."; } }
    }

    public string S3Region
    {
        get => _s3Region;
        set { if (Set(ref _s3Region, value)) { _config.S3Region = value; RefreshProviderStates(); CloudStatus = "Neuložené změny."; } }
    }

    public string S3AccessKey
    {
        get => _s3AccessKey;
        set { if (Set(ref _s3AccessKey, value)) { _config.S3AccessKey = value; RefreshProviderStates(); CloudStatus = "Neuložené změny."; } }
    }

    public string S3SecretKey
    {
        get => _s3SecretKey;
        set { if (Set(ref _s3SecretKey, value)) { _config.S3SecretKey = value; RefreshProviderStates(); CloudStatus = "Neuložené změny."; } }
    }

    public string AzureAccount
    {
        get => _azureAccount;
        set { if (Set(ref _azureAccount, value)) { _config.AzureAccount = value; RefreshProviderStates(); CloudStatus = "Neuložené změny."; } }
    }

    public string AzureContainer
    {
        get => _azureContainer;
        set { if (Set(ref _azureContainer, value)) { _config.AzureContainer = value; RefreshProviderStates(); CloudStatus = "Neuložené změny."; } }
    }

    public string AzureAccessKey
    {
        get => _azureAccessKey;
        set { if (Set(ref _azureAccessKey, value)) { _config.AzureAccessKey = value; RefreshProviderStates(); CloudStatus = "Neuložené změny."; } }
    }

    public string BackblazeB2KeyId
    {
        get => _backblazeB2KeyId;
        set { if (Set(ref _backblazeB2KeyId, value)) { _config.BackblazeB2KeyId = value; RefreshProviderStates(); CloudStatus = "Neuložené změny."; } }
    }

    public string BackblazeB2ApplicationKey
    {
        get => _backblazeB2ApplicationKey;
        set { if (Set(ref _backblazeB2ApplicationKey, value)) { _config.BackblazeB2ApplicationKey = value; RefreshProviderStates(); CloudStatus = "Neuložené změny."; } }
    }

    public string BackblazeB2Bucket
    {
        get => _backblazeB2Bucket;
        set { if (Set(ref _backblazeB2Bucket, value)) { _config.BackblazeB2Bucket = value; RefreshProviderStates(); CloudStatus = "Neuložené změny."; } }
    }

    public string BackblazeB2Region
    {
        get => _backblazeB2Region;
        set { if (Set(ref _backblazeB2Region, value)) { _config.BackblazeB2Region = value; RefreshProviderStates(); CloudStatus = "Neuložené změny."; } }
    }

    public string CustomS3Endpoint
    {
        get => _customS3Endpoint;
        set { if (Set(ref _customS3Endpoint, value)) { _config.CustomS3Endpoint = value; RefreshProviderStates(); CloudStatus = "Neuložené změny."; } }
    }

    public string CustomS3Bucket
    {
        get => _customS3Bucket;
        set { if (Set(ref _customS3Bucket, value)) { _config.CustomS3Bucket = value; RefreshProviderStates(); CloudStatus = "Neuložené změny."; } }
    }

    public string CustomS3Region
    {
        get => _customS3Region;
        set { if (Set(ref _customS3Region, value)) { _config.CustomS3Region = value; RefreshProviderStates(); CloudStatus = "Neuložené změny."; } }
    }

    public string CustomS3AccessKey
    {
        get => _customS3AccessKey;
        set { if (Set(ref _customS3AccessKey, value)) { _config.CustomS3AccessKey = value; RefreshProviderStates(); CloudStatus = "Neuložené změny."; } }
    }

    public string CustomS3SecretKey
    {
        get => _customS3SecretKey;
        set { if (Set(ref _customS3SecretKey, value)) { _config.CustomS3SecretKey = value; RefreshProviderStates(); CloudStatus = "Neuložené změny."; } }
    }

    /// <summary>
    /// The keys are what IsConfigured and ProviderId receive, and the order sets the default
    /// selection.
    /// </summary>
    public ObservableCollection<CloudProviderRow> Providers { get; } = new()
    {
        new("googledrive", "Google Drive", "G", "Chybí token"),
        new("onedrive", "OneDrive", "O", "Chybí token"),
        new("dropbox", "Dropbox", "D", "Chybí token"),
        new("s3", "AWS S3", "S3", "Chybí bucket a klíče"),
        new("azure", "Azure Blob", "Az", "Chybí účet a klíč"),
        new("b2", "Backblaze B2", "B2", "Chybí klíče a bucket"),
        new("customs3", "Vlastní S3", "S3", "Chybí endpoint a klíče")
    };

    public ICommand SaveCloudConfigCommand { get; }
    public ICommand TestGoogleDriveCommand { get; }
    public ICommand TestOneDriveCommand { get; }
    public ICommand TestDropboxCommand { get; }
    public ICommand TestS3Command { get; }
    public ICommand TestAzureCommand { get; }
    public ICommand TestBackblazeCommand { get; }
    public ICommand TestCustomS3Command { get; }
    public ICommand BackupCommand { get; }
    public ICommand CancelBackupCommand { get; }
    /// <summary>
    /// Computed from the field with no notification of its own, so BackupAsync raises its change by
    /// hand when the field is set and cleared.
    /// </summary>
    public bool IsBackingUp => _backupCancellation is not null;
    public ICommand BrowseBackupSourceCommand { get; }

    /// <summary>
    /// Writes _config through the service and shows either a success mark or the exception message.
    /// </summary>
    private void SaveConfig()
    {
        try
        {
            CloudStorageService.SaveConfig(_config);
            CloudStatus = "✓ Nastavení uloženo.";
        }
        catch (Exception ex)
        {
            CloudStatus = $"✗ {ex.Message}";
        }
        // Runs after both success and failure, so row flags match _config either way.
        RefreshProviderStates();
    }

    /// <summary>
    /// Each test method sets CloudBusy, shows a progress message, and replaces it with the
    /// service's returned text or the exception message; finally always clears CloudBusy.
    /// </summary>
    private async Task TestGoogleDriveAsync()
    {
        CloudBusy = true;
        CloudStatus = "Testuji Google Drive…";
        // The property mirrors _config, so the test uses the current, possibly unsaved, value.
        try { CloudStatus = await CloudStorageService.TestGoogleDriveAsync(GoogleDriveToken); }
        catch (Exception ex) { CloudStatus = $"✗ {ex.Message}"; }
        finally { CloudBusy = false; }
    }

    private async Task TestOneDriveAsync()
    {
        CloudBusy = true;
        CloudStatus = "Testuji OneDrive…";
        try { CloudStatus = await CloudStorageService.TestOneDriveAsync(OneDriveToken); }
        catch (Exception ex) { CloudStatus = $"✗ {ex.Message}"; }
        finally { CloudBusy = false; }
    }

    private async Task TestDropboxAsync()
    {
        CloudBusy = true;
        CloudStatus = "Testuji Dropbox…";
        try { CloudStatus = await CloudStorageService.TestDropboxAsync(DropboxToken); }
        catch (Exception ex) { CloudStatus = $"✗ {ex.Message}"; }
        finally { CloudBusy = false; }
    }

    private async Task TestS3Async()
    {
        CloudBusy = true;
        CloudStatus = "Testuji AWS S3…";
        try { CloudStatus = await CloudStorageService.TestS3Async(S3AccessKey, S3SecretKey, S3Region, S3Bucket); }
        catch (Exception ex) { CloudStatus = $"✗ {ex.Message}"; }
        finally { CloudBusy = false; }
    }

    private async Task TestAzureAsync()
    {
        CloudBusy = true;
        CloudStatus = "Testuji Azure Blob Storage…";
        try { CloudStatus = await CloudStorageService.TestAzureBlobAsync(AzureAccount, AzureContainer, AzureAccessKey); }
        catch (Exception ex) { CloudStatus = $"✗ {ex.Message}"; }
        finally { CloudBusy = false; }
    }

    private async Task TestBackblazeAsync()
    {
        CloudBusy = true;
        CloudStatus = "Testuji Backblaze B2…";
        try { CloudStatus = await CloudStorageService.TestBackblazeB2Async(BackblazeB2KeyId, BackblazeB2ApplicationKey, BackblazeB2Bucket, BackblazeB2Region); }
        catch (Exception ex) { CloudStatus = $"✗ {ex.Message}"; }
        finally { CloudBusy = false; }
    }

    private async Task TestCustomS3Async()
    {
        CloudBusy = true;
        CloudStatus = "Testuji vlastní S3 endpoint…";
        try { CloudStatus = await CloudStorageService.TestCustomS3Async(CustomS3Endpoint, CustomS3Bucket, CustomS3Region, CustomS3AccessKey, CustomS3SecretKey); }
        catch (Exception ex) { CloudStatus = $"✗ {ex.Message}"; }
        finally { CloudBusy = false; }
    }

    /// <summary>
    /// Maps the selected row's key to the service's provider id; with no selection it passes an
    /// empty string.
    /// </summary>
    internal string DetermineProvider() => CloudStorageService.ProviderId(SelectedProviderKey);

    private async Task BackupAsync()
    {
        // Both checks run before CloudBusy is set, so these early returns leave nothing to reset.
        if (string.IsNullOrWhiteSpace(BackupSourcePath) || !Directory.Exists(BackupSourcePath))
        {
            CloudStatus = "✗ Záloha potřebuje cestu k projektu.";
            return;
        }

        var provider = DetermineProvider();
        if (!CloudStorageService.IsConfigured(_config, provider))
        {
            CloudStatus = "✗ Vybranému úložišti chybí přihlašovací údaje.";
            return;
        }

        CloudBusy = true;
        // Captured before any await so all messages keep the name of the provider the backup
        // started with, even if the selection changes meanwhile.
        var providerName = SelectedProviderName;
        CloudStatus = $"Vytvářím zálohu pro {providerName}…";

        // The source is disposed when the method ends, after the finally block has cleared the
        // field, so the cancel command never reaches a disposed source through it.
        using var cancellation = new CancellationTokenSource();
        _backupCancellation = cancellation;
        Raise(nameof(IsBackingUp));
        try
        {
            // Local time down to the second, e.g. "lorrino-backup-2024-03-05-141502.zip"; two
            // backups started in the same second get the same name.
            var fileName = $"lorrino-backup-{DateTime.Now:yyyy-MM-dd-HHmmss}.zip";
            // Progress raises its callback asynchronously, so reports can arrive after this backup
            // has moved on; the check below filters those out.
            var progress = new Progress<string>(message =>
            {
                // Accepts a report only while this backup's source is still the published one.
                if (ReferenceEquals(_backupCancellation, cancellation))
                    CloudStatus = $"{providerName}: {message}";
            });
            var result = await CloudStorageService.BackupAsync(_config, provider, BackupSourcePath, fileName, cancellation.Token, progress);
            // Cleared before the success status is set so any report still queued fails the check
            // and cannot overwrite the final message.
            _backupCancellation = null;
            CloudStatus = $"✓ {providerName}: {result}";
        }
        catch (Exception ex)
        {
            // Any exception from the service, including one raised because the token was
            // cancelled, ends as the failure status.
            CloudStatus = $"✗ {ex.Message}";
        }
        finally
        {
            // Clears the field on every path and announces IsBackingUp so bindings see the backup
            // has ended.
            _backupCancellation = null;
            Raise(nameof(IsBackingUp));
            CloudBusy = false;
        }
    }

    private async Task BrowseBackupSourceAsync()
    {
        // The picker's result replaces the path only when it is neither null nor empty; otherwise
        // the current path stays.
        var result = await Lorrino.Services.Platform.FolderPickerService.PickFolderAsync("Vyberte složku k záloze");
        if (!string.IsNullOrEmpty(result)) BackupSourcePath = result;
    }
}
