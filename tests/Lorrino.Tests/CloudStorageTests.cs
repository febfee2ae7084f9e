using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Windows.Input;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Azure.Storage;
using Azure.Storage.Blobs;
using CommunityToolkit.Mvvm.Input;
using Lorrino.Services;
using Lorrino.ViewModels;

namespace Lorrino.Tests;

public sealed class CloudStorageTests(CloudServers servers) : IClassFixture<CloudServers>
{
    private static readonly string ConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorrino", "cloud-storage.json");

    private static Task Run(ICommand command) => ((IAsyncRelayCommand)command).ExecuteAsync(null);

    private static string SourceFolder()
    {
        var dir = Directory.CreateTempSubdirectory("lorrino-src-").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "a.txt"), "první");
        File.WriteAllText(Path.Combine(dir, "sub", "b.txt"), "druhý");
        return dir;
    }

    private static void AssertBackupZip(Stream zip)
    {
        using var archive = new ZipArchive(zip);
        Assert.Equal(["a.txt", "sub/b.txt"], archive.Entries.Select(e => e.FullName).Order());
        using var reader = new StreamReader(archive.GetEntry("sub/b.txt")!.Open());
        Assert.Equal("druhý", reader.ReadToEnd());
    }

    [Fact]
    public void SavedSettingsLoadBackWithSecretsSealed()
    {
        var vm = new CloudStorageViewModel(new CloudConfig())
        {
            DropboxToken = "dbx-token-1", S3Bucket = "zalohy", S3Region = "eu-central-1",
            S3AccessKey = "AKIAEXAMPLE", S3SecretKey = "tajny-klic", AzureAccessKey = "azure-klic"
        };

        vm.SaveCloudConfigCommand.Execute(null);

        Assert.Equal("✓ Nastavení uloženo.", vm.CloudStatus);
        var text = File.ReadAllText(ConfigPath);
        Assert.Contains("AKIAEXAMPLE", text);
        Assert.DoesNotContain("tajny-klic", text);
        Assert.DoesNotContain("dbx-token-1", text);
        var loaded = new CloudStorageViewModel();
        Assert.Equal("", loaded.CloudStatus);
        Assert.Equal(("dbx-token-1", "zalohy", "eu-central-1", "AKIAEXAMPLE", "tajny-klic", "azure-klic"),
            (loaded.DropboxToken, loaded.S3Bucket, loaded.S3Region, loaded.S3AccessKey, loaded.S3SecretKey, loaded.AzureAccessKey));
        Assert.True(loaded.Providers.Single(p => p.Key == "s3").Configured);
        Assert.False(loaded.Providers.Single(p => p.Key == "azure").Configured);
    }

    [Fact]
    public void UnreadableSettingsGiveEmptySettingsAndAnError()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, "{ není json");

        var vm = new CloudStorageViewModel();

        Assert.StartsWith("✗", vm.CloudStatus);
        Assert.Equal("", vm.S3Bucket);
    }

    [Fact]
    public async Task S3ConnectionTestGivesTheReason()
    {
        var url = await servers.S3Async();
        var bucket = await servers.NewBucketAsync();
        var vm = new CloudStorageViewModel(new CloudConfig())
        {
            S3AccessKey = "S3RVER", S3SecretKey = "S3RVER", S3Region = "eu-central-1", S3Bucket = bucket
        };

        await Run(vm.TestS3Command);
        Assert.StartsWith($"✓ AWS S3: bucket {bucket}", vm.CloudStatus);

        vm.S3AccessKey = "SPATNY";
        await Run(vm.TestS3Command);
        Assert.StartsWith("✗ AWS S3: InvalidAccessKeyId", vm.CloudStatus);

        vm.S3AccessKey = "S3RVER";
        vm.S3Bucket = "neexistuje";
        await Run(vm.TestS3Command);
        Assert.StartsWith("✗ AWS S3: NoSuchBucket", vm.CloudStatus);

        // The custom endpoint takes its arguments in another order than AWS S3.
        vm.CustomS3Endpoint = url;
        vm.CustomS3Bucket = bucket;
        vm.CustomS3AccessKey = "S3RVER";
        vm.CustomS3SecretKey = "S3RVER";
        await Run(vm.TestCustomS3Command);
        Assert.StartsWith($"✓ Vlastní S3: bucket {bucket}", vm.CloudStatus);
    }

    [Fact]
    public async Task AzureConnectionTestGivesTheReason()
    {
        var container = await servers.NewContainerAsync();
        var vm = new CloudStorageViewModel(new CloudConfig())
        {
            AzureAccount = CloudServers.AzureAccount, AzureContainer = container, AzureAccessKey = CloudServers.AzureKey
        };

        await Run(vm.TestAzureCommand);
        Assert.StartsWith($"✓ Azure Blob: kontejner {container}", vm.CloudStatus);

        vm.AzureAccessKey = Convert.ToBase64String(new byte[64]);
        await Run(vm.TestAzureCommand);
        Assert.StartsWith("✗ Azure Blob: AuthorizationFailure", vm.CloudStatus);

        vm.AzureAccessKey = CloudServers.AzureKey;
        vm.AzureContainer = "neexistuje";
        await Run(vm.TestAzureCommand);
        Assert.StartsWith("✗ Azure Blob: ContainerNotFound", vm.CloudStatus);
    }

    [Fact]
    public async Task TokenConnectionTestGivesTheAccountOrTheReason()
    {
        await servers.TokenServerAsync();
        var vm = new CloudStorageViewModel(new CloudConfig()) { GoogleDriveToken = CloudServers.Token };

        await Run(vm.TestGoogleDriveCommand);
        Assert.Equal("✓ Google Drive: připojeno jako lorrino@localhost", vm.CloudStatus);

        vm.GoogleDriveToken = "propadly-token";
        await Run(vm.TestGoogleDriveCommand);
        Assert.Equal("✗ Google Drive: HTTP 401 Unauthorized – Request had invalid authentication credentials.", vm.CloudStatus);
    }

    [Fact]
    public async Task BackupZipReachesTheS3Bucket()
    {
        await servers.S3Async();
        var bucket = await servers.NewBucketAsync();
        var config = new CloudConfig { S3Bucket = bucket, S3AccessKey = "S3RVER", S3SecretKey = "S3RVER" };
        var vm = new CloudStorageViewModel(config) { BackupSourcePath = SourceFolder() };
        vm.SelectedProvider = vm.Providers.Single(p => p.Key == "s3");

        await Run(vm.BackupCommand);

        Assert.StartsWith("✓ AWS S3: Záloha nahrána: " + bucket + "/lorrino-backups/lorrino-backup-", vm.CloudStatus);
        using var s3 = servers.S3Client();
        var key = Assert.Single((await s3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucket }, TestContext.Current.CancellationToken)).S3Objects).Key;
        Assert.Matches(@"^lorrino-backups/lorrino-backup-\d{4}-\d\d-\d\d-\d{6}\.zip$", key);
        using var zip = await s3.GetObjectAsync(bucket, key, TestContext.Current.CancellationToken);
        var copy = new MemoryStream();
        await zip.ResponseStream.CopyToAsync(copy, TestContext.Current.CancellationToken);
        copy.Position = 0;
        AssertBackupZip(copy);
    }

    [Fact]
    public async Task BackupReachesATokenProviderWithProgress()
    {
        await servers.TokenServerAsync();
        var fileName = $"zaloha-{Guid.NewGuid():N}.zip";
        var messages = new List<string>();

        var result = await CloudStorageService.BackupAsync(new CloudConfig { DropboxToken = CloudServers.Token }, "dropbox",
            SourceFolder(), fileName, CancellationToken.None, new SyncProgress(messages.Add));

        Assert.StartsWith($"Záloha nahrána: Dropbox/Lorrino/{fileName} (", result);
        Assert.Equal(["Komprimuji… 2 souborů", "Nahrávám 0 %", "Nahrávám 100 %"], messages);
        using (var zip = File.OpenRead(Path.Combine(servers.DataDir, "tokens", "dropbox", "Lorrino", fileName)))
            AssertBackupZip(zip);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), fileName)));
    }

    [Fact]
    public async Task CancelledBackupLeavesNoUpload()
    {
        await servers.S3Async();
        var bucket = await servers.NewBucketAsync();
        var fileName = $"zaloha-{Guid.NewGuid():N}.zip";
        using var cancellation = new CancellationTokenSource();
        var progress = new SyncProgress(m => { if (m.StartsWith("Nahrávám")) cancellation.Cancel(); });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => CloudStorageService.BackupAsync(
            new CloudConfig { S3Bucket = bucket, S3AccessKey = "S3RVER", S3SecretKey = "S3RVER" }, "s3",
            SourceFolder(), fileName, cancellation.Token, progress));

        using var s3 = servers.S3Client();
        Assert.Empty((await s3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucket }, TestContext.Current.CancellationToken)).S3Objects ?? []);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), fileName)));
    }

    private sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}

/// <summary>s3rver, azurite and stubs/cloud/server.py on free loopback ports, each started on first use and
/// stopped with the test class; the program is pointed at them through LORRINO_CLOUD_*_URL.</summary>
public sealed class CloudServers : IAsyncDisposable
{
    public const string AzureAccount = "devstoreaccount1";
    // Azurite's published development key.
    public const string AzureKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
    public const string Token = "dobry-token";

    private static readonly string CloudDir = Path.Combine(SampleProject.RepoRoot, "stubs", "cloud");
    private readonly List<Process> _processes = [];
    private Task<string>? _s3, _azure, _tokens;

    public string DataDir { get; } = Directory.CreateTempSubdirectory("lorrino-cloud-").FullName;

    public Task<string> S3Async() => _s3 ??= StartAsync("LORRINO_CLOUD_S3_URL", "",
        Path.Combine(CloudDir, "node_modules", ".bin", "s3rver"),
        port => ["-d", Folder("s3"), "-a", "127.0.0.1", "-p", port, "--silent"]);

    public Task<string> AzureAsync() => _azure ??= StartAsync("LORRINO_CLOUD_AZURE_URL", "/" + AzureAccount,
        Path.Combine(CloudDir, "node_modules", ".bin", "azurite-blob"),
        port => ["--blobHost", "127.0.0.1", "--blobPort", port, "--location", Folder("azure"), "--silent",
            "--skipApiVersionCheck", "--disableTelemetry"]);

    public async Task TokenServerAsync()
    {
        var url = await (_tokens ??= StartAsync("LORRINO_CLOUD_GOOGLEDRIVE_URL", "", "python3",
            port => [Path.Combine(CloudDir, "server.py"), port, "--data", Folder("tokens"), "--token", Token]));
        Environment.SetEnvironmentVariable("LORRINO_CLOUD_ONEDRIVE_URL", url);
        Environment.SetEnvironmentVariable("LORRINO_CLOUD_DROPBOX_URL", url);
    }

    public AmazonS3Client S3Client() => new(new BasicAWSCredentials("S3RVER", "S3RVER"),
        new AmazonS3Config { ServiceURL = _s3!.Result, ForcePathStyle = true, AuthenticationRegion = "us-east-1" });

    public async Task<string> NewBucketAsync()
    {
        var name = "b" + Guid.NewGuid().ToString("N")[..12];
        using var s3 = S3Client();
        await s3.PutBucketAsync(name);
        return name;
    }

    public async Task<string> NewContainerAsync()
    {
        var name = "c" + Guid.NewGuid().ToString("N")[..12];
        await new BlobContainerClient(new Uri($"{await AzureAsync()}/{name}"), new StorageSharedKeyCredential(AzureAccount, AzureKey))
            .CreateAsync();
        return name;
    }

    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(DataDir, name)).FullName;

    private async Task<string> StartAsync(string envVar, string path, string file, Func<string, string[]> args)
    {
        var port = Wait.FreePort();
        var process = Process.Start(new ProcessStartInfo(file, args(port.ToString()))
        {
            RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        _processes.Add(process);
        var errors = new System.Text.StringBuilder();
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, e) => errors.AppendLine(e.Data);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(100))
        {
            if (process.HasExited || DateTime.UtcNow > deadline)
                throw new InvalidOperationException($"{file} did not start: {errors}");
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port);
                break;
            }
            catch (SocketException) { }
        }
        var url = $"http://127.0.0.1:{port}{path}";
        Environment.SetEnvironmentVariable(envVar, url);
        return url;
    }



    public ValueTask DisposeAsync()
    {
        foreach (var process in _processes)
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            process.WaitForExit(5000);
            process.Dispose();
        }
        foreach (var name in new[] { "LORRINO_CLOUD_S3_URL", "LORRINO_CLOUD_AZURE_URL", "LORRINO_CLOUD_GOOGLEDRIVE_URL",
                     "LORRINO_CLOUD_ONEDRIVE_URL", "LORRINO_CLOUD_DROPBOX_URL" })
            Environment.SetEnvironmentVariable(name, null);
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { }
        return ValueTask.CompletedTask;
    }
}
