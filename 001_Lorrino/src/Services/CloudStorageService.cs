/*
 * Keeps the cloud backup settings in a JSON file under the local application data folder, sealing
 * every secret field through SecretStore on save and opening it on load. The test methods make one
 * authenticated call per provider and return a ✓ or ✗ line instead of throwing. BackupAsync zips a
 * folder into the temp directory, picks an uploader by provider key and reports progress through
 * UploadProgress. Google Drive, OneDrive and Dropbox upload in pieces through ForEachChunkAsync,
 * while the S3-style providers and Azure hand the whole file to their SDK. Every raw HTTP call
 * goes through one shared HttpClient and SendOkAsync.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Azure;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Lorrino.Services.Platform;

namespace Lorrino.Services;

/// <summary>
/// Cloud backup targets: settings (secrets sealed with SecretStore), connection tests and folder backups.
/// Every provider's address can be replaced by env LORRINO_CLOUD_&lt;PROVIDER&gt;_URL (GOOGLEDRIVE, ONEDRIVE,
/// DROPBOX, S3, AZURE = the account's blob endpoint, B2); without it the real service is used.
/// </summary>
public static class CloudStorageService
{
    /// <summary>
    /// This is the key prefix for S3-style uploads and Azure uploads. Google Drive uploads use no
    /// folder, and OneDrive and Dropbox use /Lorrino instead.
    /// </summary>
    private const string BackupFolder = "lorrino-backups";
    // A multiple of 256 KiB (Google Drive) and of 320 KiB (OneDrive upload sessions).
    private const int ChunkSize = 10 * 1024 * 1024;

    /// <summary>
    /// One client serves every raw HTTP request. Its five-minute timeout applies to each request,
    /// so it limits each chunk, not a whole chunked upload.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// These are the properties sealed on save and opened on load. Each one is sealed under the
    /// purpose "cloud-" plus its property name, for example "cloud-S3SecretKey".
    /// </summary>
    private static readonly PropertyInfo[] SecretFields = new[]
    {
        nameof(CloudConfig.GoogleDriveToken), nameof(CloudConfig.OneDriveToken), nameof(CloudConfig.DropboxToken),
        nameof(CloudConfig.S3SecretKey), nameof(CloudConfig.AzureAccessKey), nameof(CloudConfig.BackblazeB2ApplicationKey),
        nameof(CloudConfig.CustomS3SecretKey)
    }.Select(name => typeof(CloudConfig).GetProperty(name)!).ToArray();

    private static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorrino", "cloud-storage.json");

    /// <summary>
    /// Trailing slashes are trimmed so that paths can be appended with a single slash. An unset or
    /// empty variable gives null, and the caller then uses the real service.
    /// </summary>
    private static string? Endpoint(string provider) =>
        Environment.GetEnvironmentVariable($"LORRINO_CLOUD_{provider}_URL") is { Length: > 0 } url ? url.TrimEnd('/') : null;

    private static string GoogleUrl => Endpoint("GOOGLEDRIVE") ?? "https://www.googleapis.com";
    private static string GraphUrl => Endpoint("ONEDRIVE") ?? "https://graph.microsoft.com";
    private static string DropboxApiUrl => Endpoint("DROPBOX") ?? "https://api.dropboxapi.com";
    /// <summary>
    /// Dropbox uses different hosts for API calls and for content calls, but one override replaces
    /// both.
    /// </summary>
    private static string DropboxContentUrl => Endpoint("DROPBOX") ?? "https://content.dropboxapi.com";

    /// <summary>
    /// A missing file gives default settings and no error. A secret that cannot be opened is
    /// blanked and reported through error, while the other fields still load. A read or parse
    /// failure gives default settings together with an error text.
    /// </summary>
    public static CloudConfig LoadConfig(out string? error)
    {
        error = null;
        try
        {
            if (!File.Exists(ConfigPath)) return new CloudConfig();
            var config = JsonSerializer.Deserialize<CloudConfig>(File.ReadAllText(ConfigPath), Json) ?? new CloudConfig();
            foreach (var field in SecretFields)
            {
                // Null or empty secrets are left as they are; only non-empty text is treated as
                // sealed.
                if (field.GetValue(config) is not string { Length: > 0 } sealedText) continue;
                var plain = SecretStore.Unprotect("cloud-" + field.Name, sealedText);
                if (plain is null) error = "✗ Uložené klíče cloudu nelze dešifrovat, zadejte je znovu.";
                field.SetValue(config, plain ?? "");
            }
            return config;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            error = $"✗ Nastavení cloudu nelze načíst: {ex.Message}";
            return new CloudConfig();
        }
    }

    /// <summary>
    /// Secrets are sealed on the object that Snapshot returns, and that object is then serialised
    /// through AtomicFile. A false result from the write becomes an IOException.
    /// </summary>
    public static void SaveConfig(CloudConfig config)
    {
        var stored = config.Snapshot();
        foreach (var field in SecretFields)
            if (field.GetValue(stored) is string { Length: > 0 } plain)
                field.SetValue(stored, SecretStore.Protect("cloud-" + field.Name, plain));
        if (!AtomicFile.WriteAllText(ConfigPath, JsonSerializer.Serialize(stored, Json)))
            throw new IOException($"Nastavení nelze zapsat do {ConfigPath}.");
    }

    /// <summary>
    /// Expects the lowercase key that ProviderId produces; any other key counts as not configured.
    /// A provider is configured only when every listed field has non-whitespace text.
    /// </summary>
    public static bool IsConfigured(CloudConfig c, string providerKey) => providerKey switch
    {
        "googledrive" => Filled(c.GoogleDriveToken),
        "onedrive" => Filled(c.OneDriveToken),
        "dropbox" => Filled(c.DropboxToken),
        "s3" => Filled(c.S3Bucket, c.S3AccessKey, c.S3SecretKey),
        "azure" => Filled(c.AzureAccount, c.AzureContainer, c.AzureAccessKey),
        "b2" => Filled(c.BackblazeB2KeyId, c.BackblazeB2ApplicationKey, c.BackblazeB2Bucket, c.BackblazeB2Region),
        "customs3" => Filled(c.CustomS3Endpoint, c.CustomS3Bucket, c.CustomS3AccessKey, c.CustomS3SecretKey),
        _ => false
    };

    private static bool Filled(params string[] values) => values.All(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>
    /// Turns input such as " S3 " into "s3", the form that IsConfigured and BackupAsync switch on.
    /// </summary>
    public static string ProviderId(string key) => key.Trim().ToLowerInvariant();

    /// <summary>
    /// Each token test reads one account property from the response to show who is signed in. A
    /// missing property throws inside TestTokenAsync and becomes a ✗ line.
    /// </summary>
    public static Task<string> TestGoogleDriveAsync(string token) =>
        TestTokenAsync("Google Drive", HttpMethod.Get, $"{GoogleUrl}/drive/v3/about?fields=user", token,
            json => json.GetProperty("user").GetProperty("emailAddress").GetString());

    public static Task<string> TestOneDriveAsync(string token) =>
        TestTokenAsync("OneDrive", HttpMethod.Get, $"{GraphUrl}/v1.0/me/drive", token,
            json => json.GetProperty("owner").GetProperty("user").GetProperty("displayName").GetString());

    public static Task<string> TestDropboxAsync(string token) =>
        TestTokenAsync("Dropbox", HttpMethod.Post, $"{DropboxApiUrl}/2/users/get_current_account", token,
            json => json.GetProperty("email").GetString());

    /// <summary>
    /// Without an S3 override, Endpoint returns null, so S3Client targets the regional AWS
    /// endpoint. B2 and custom S3 always pass a service URL.
    /// </summary>
    public static Task<string> TestS3Async(string accessKey, string secretKey, string region, string bucket) =>
        TestBucketAsync("AWS S3", () => S3Client(Endpoint("S3"), region, accessKey, secretKey), bucket);

    public static Task<string> TestBackblazeB2Async(string keyId, string appKey, string bucket, string region) =>
        TestBucketAsync("Backblaze B2", () => S3Client(B2Url(region), region, keyId, appKey), bucket);

    public static Task<string> TestCustomS3Async(string endpoint, string bucket, string region, string accessKey, string secretKey) =>
        TestBucketAsync("Vlastní S3", () => S3Client(endpoint, region, accessKey, secretKey), bucket);

    /// <summary>
    /// Reading the container's properties is the test. A failure shows the service error code, or
    /// the HTTP status when there is no code, followed by the first line of the message.
    /// </summary>
    public static async Task<string> TestAzureBlobAsync(string account, string container, string accessKey)
    {
        try
        {
            await AzureContainer(account, container, accessKey).GetPropertiesAsync();
            return $"✓ Azure Blob: kontejner {container} je dostupný";
        }
        catch (RequestFailedException ex) { return $"✗ Azure Blob: {ex.ErrorCode ?? ex.Status.ToString()} – {ex.Message.Split('\n')[0].Trim()}"; }
        catch (Exception ex) { return $"✗ Azure Blob: {ex.Message}"; }
    }

    /// <summary>
    /// Zips <paramref name="sourceDir"/> into the temp folder and uploads it to <paramref name="provider"/>.
    /// Throws on failure or cancellation; the temp zip is removed either way.
    /// </summary>
    public static async Task<string> BackupAsync(CloudConfig config, string provider, string sourceDir, string fileName,
        CancellationToken ct, IProgress<string> progress)
    {
        var zipPath = Path.Combine(Path.GetTempPath(), fileName);
        try
        {
            // Zipping runs on the thread pool. A cancellation during it throws out of the method,
            // and the finally block below still runs.
            await Task.Run(() => Zip(sourceDir, zipPath, progress, ct), ct);
            var size = new FileInfo(zipPath).Length;
            // Progress messages switch here from the file count to upload percentages. Report(0)
            // shows 0 % at once because the tracker starts at -1.
            var percent = new UploadProgress(size, progress);
            percent.Report(0);
            ct.ThrowIfCancellationRequested();
            // Each uploader returns a readable location, such as "bucket/lorrino-backups/name.zip"
            // for the S3 kinds, which ends up in the result line.
            var target = provider switch
            {
                "s3" => await UploadS3Async(S3Client(Endpoint("S3"), config.S3Region, config.S3AccessKey, config.S3SecretKey),
                    config.S3Bucket, zipPath, fileName, percent, ct),
                "b2" => await UploadS3Async(S3Client(B2Url(config.BackblazeB2Region), config.BackblazeB2Region, config.BackblazeB2KeyId,
                    config.BackblazeB2ApplicationKey), config.BackblazeB2Bucket, zipPath, fileName, percent, ct),
                "customs3" => await UploadS3Async(S3Client(config.CustomS3Endpoint, config.CustomS3Region, config.CustomS3AccessKey,
                    config.CustomS3SecretKey), config.CustomS3Bucket, zipPath, fileName, percent, ct),
                "azure" => await UploadAzureAsync(config, zipPath, fileName, percent, ct),
                "googledrive" => await UploadGoogleDriveAsync(config.GoogleDriveToken, zipPath, fileName, percent, ct),
                "onedrive" => await UploadOneDriveAsync(config.OneDriveToken, zipPath, fileName, percent, ct),
                "dropbox" => await UploadDropboxAsync(config.DropboxToken, zipPath, fileName, percent, ct),
                _ => throw new NotSupportedException($"Neznámé úložiště: {provider}")
            };
            return $"Záloha nahrána: {target} ({FormatSize(size)})";
        }
        finally
        {
            // Deleting a path that does not exist does not throw, so this also covers a failure
            // before the zip was created. Only IOException is swallowed here.
            try { File.Delete(zipPath); } catch (IOException) { }
        }
    }

    private static void Zip(string sourceDir, string zipPath, IProgress<string> progress, CancellationToken ct)
    {
        // The file list is taken once at the start, so files added later are not included, and
        // empty folders produce no entries.
        var files = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);
        progress.Report($"Komprimuji… {files.Length} souborů");
        using var archive = new ZipArchive(File.Create(zipPath), ZipArchiveMode.Create);
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            // Entry names are relative and use forward slashes. For sourceDir C:\data and file
            // C:\data\logs\a.txt, the entry is logs/a.txt.
            archive.CreateEntryFromFile(file, Path.GetRelativePath(sourceDir, file).Replace('\\', '/'));
        }
    }

    /// <summary>
    /// Never throws: request, HTTP and JSON failures, and a missing account property, all become a
    /// ✗ line with the exception message.
    /// </summary>
    private static async Task<string> TestTokenAsync(string name, HttpMethod method, string url, string token,
        Func<JsonElement, string?> account)
    {
        try
        {
            using var request = Bearer(method, url, token);
            using var response = await SendOkAsync(request, CancellationToken.None);
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return $"✓ {name}: připojeno jako {account(json.RootElement)}";
        }
        catch (Exception ex) { return $"✗ {name}: {ex.Message}"; }
    }

    private static async Task<string> TestBucketAsync(string name, Func<AmazonS3Client> connect, string bucket)
    {
        try
        {
            // Because the client is built inside the try, an exception from the SDK setup is also
            // returned as a ✗ line.
            using var client = connect();
            // Version 1 of the listing: s3rver cannot make a version 2 continuation token on newer Node.
            await client.ListObjectsAsync(new ListObjectsRequest { BucketName = bucket, MaxKeys = 1 });
            return $"✓ {name}: bucket {bucket} je dostupný";
        }
        catch (AmazonS3Exception ex) { return $"✗ {name}: {ex.ErrorCode} – {ex.Message}"; }
        catch (Exception ex) { return $"✗ {name}: {ex.Message}"; }
    }

    /// <summary>
    /// The trimmed region goes into the host name s3.&lt;region&gt;.backblazeb2.com unless
    /// LORRINO_CLOUD_B2_URL replaces the whole address.
    /// </summary>
    private static string B2Url(string region) => Endpoint("B2") ?? $"https://s3.{region.Trim()}.backblazeb2.com";

    private static AmazonS3Client S3Client(string? serviceUrl, string region, string accessKey, string secretKey)
    {
        // A blank region falls back to us-east-1. It is used both for the AWS endpoint and as the
        // signing region of a custom endpoint.
        region = string.IsNullOrWhiteSpace(region) ? "us-east-1" : region.Trim();
        var config = new AmazonS3Config();
        if (serviceUrl is null)
            config.RegionEndpoint = RegionEndpoint.GetBySystemName(region);
        else
        {
            // A custom endpoint uses path-style addressing, with the bucket in the path rather
            // than the host, and signs requests with the given region.
            config.ServiceURL = serviceUrl;
            config.AuthenticationRegion = region;
            config.ForcePathStyle = true;
            // Other S3 servers do not all accept the SDK's default integrity checksums.
            config.RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED;
            config.ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED;
        }
        return new AmazonS3Client(new BasicAWSCredentials(accessKey, secretKey), config);
    }

    private static async Task<string> UploadS3Async(AmazonS3Client client, string bucket, string zipPath, string fileName,
        UploadProgress percent, CancellationToken ct)
    {
        // The client passed in is owned here and disposed after the single PUT, whether that PUT
        // succeeds or throws.
        using (client)
        {
            // One PUT carries up to 5 GB. Chunk-signed bodies are not understood by every S3-compatible server.
            var request = new PutObjectRequest { BucketName = bucket, Key = $"{BackupFolder}/{fileName}", FilePath = zipPath, UseChunkEncoding = false };
            // The SDK reports the bytes transferred so far, and UploadProgress turns them into
            // whole percents.
            request.StreamTransferProgress += (_, e) => percent.Report(e.TransferredBytes);
            await client.PutObjectAsync(request, ct);
        }
        return $"{bucket}/{BackupFolder}/{fileName}";
    }

    /// <summary>
    /// The override replaces only the account's blob endpoint. The container is still appended, and
    /// the key always signs as the trimmed account name.
    /// </summary>
    private static BlobContainerClient AzureContainer(string account, string container, string accessKey) =>
        new(new Uri($"{Endpoint("AZURE") ?? $"https://{account.Trim()}.blob.core.windows.net"}/{container.Trim()}"),
            new StorageSharedKeyCredential(account.Trim(), accessKey.Trim()));

    private static async Task<string> UploadAzureAsync(CloudConfig config, string zipPath, string fileName, UploadProgress percent,
        CancellationToken ct)
    {
        var blob = AzureContainer(config.AzureAccount, config.AzureContainer, config.AzureAccessKey)
            .GetBlobClient($"{BackupFolder}/{fileName}");
        // UploadProgress also serves as the SDK's IProgress<long> of bytes sent.
        await blob.UploadAsync(zipPath, new BlobUploadOptions { ProgressHandler = percent }, ct);
        return $"{config.AzureContainer}/{BackupFolder}/{fileName}";
    }

    private static async Task<string> UploadGoogleDriveAsync(string token, string zipPath, string fileName, UploadProgress percent,
        CancellationToken ct)
    {
        // The first request opens a resumable session whose only metadata is the file name. The
        // session address comes back in the Location header.
        using var start = Bearer(HttpMethod.Post, $"{GoogleUrl}/upload/drive/v3/files?uploadType=resumable", token);
        start.Content = new StringContent(JsonSerializer.Serialize(new { name = fileName }), Encoding.UTF8, "application/json");
        Uri session;
        using (var started = await SendOkAsync(start, ct))
            session = started.Headers.Location ?? throw new HttpRequestException("Google Drive nevrátil adresu pro nahrání.");
        await ForEachChunkAsync(zipPath, percent, ct, async (offset, count, total, content) =>
        {
            // Content-Range is inclusive. For a 25 MiB file the first chunk is bytes
            // 0-10485759/26214400 and the last is 20971520-26214399/26214400.
            content.Headers.ContentRange = new ContentRangeHeaderValue(offset, offset + count - 1, total);
            using var request = new HttpRequestMessage(HttpMethod.Put, session) { Content = content };
            (await SendOkAsync(request, ct)).Dispose();
        });
        return $"Google Drive/{fileName}";
    }

    private static async Task<string> UploadOneDriveAsync(string token, string zipPath, string fileName, UploadProgress percent,
        CancellationToken ct)
    {
        // The item is addressed by path under /Lorrino, and the file name is escaped because it
        // becomes part of the URL path.
        var item = $"{GraphUrl}/v1.0/me/drive/root:/Lorrino/{Uri.EscapeDataString(fileName)}:";
        string? uploadUrl = null;
        await ForEachChunkAsync(zipPath, percent, ct, async (offset, count, total, content) =>
        {
            HttpRequestMessage request;
            // A file that fits in one chunk goes in a single bearer-authorised PUT to the item's
            // content. Only larger files open an upload session.
            if (count == total)
                request = Bearer(HttpMethod.Put, $"{item}/content", token);
            else
            {
                // The session is created on the first chunk and reused for the later chunks
                // through the captured variable.
                if (uploadUrl is null)
                {
                    using var create = Bearer(HttpMethod.Post, $"{item}/createUploadSession", token);
                    using var created = await SendOkAsync(create, ct);
                    uploadUrl = (await ReadJsonAsync(created, ct)).GetProperty("uploadUrl").GetString();
                }
                // The upload URL carries its own authorization; Graph refuses a bearer token on it.
                request = new HttpRequestMessage(HttpMethod.Put, uploadUrl);
                content.Headers.ContentRange = new ContentRangeHeaderValue(offset, offset + count - 1, total);
            }
            request.Content = content;
            // The request is disposed after its response. SendOkAsync throws on any refused chunk,
            // and that ends the whole upload.
            using (request)
                (await SendOkAsync(request, ct)).Dispose();
        });
        return $"OneDrive/Lorrino/{fileName}";
    }

    private static async Task<string> UploadDropboxAsync(string token, string zipPath, string fileName, UploadProgress percent,
        CancellationToken ct)
    {
        // The commit asks for mode add with autorename, so the path the service stores may differ
        // from the one returned below.
        var commit = new { path = $"/Lorrino/{fileName}", mode = "add", autorename = true };
        string? session = null;
        await ForEachChunkAsync(zipPath, percent, ct, async (offset, count, total, content) =>
        {
            var last = offset + count == total;
            // The endpoint follows the chunk's position, and each call carries its own bytes. A 25
            // MiB file uses start at offset 0, append_v2 at 10485760 and finish at 20971520. A
            // one-chunk file uses plain upload with the commit.
            var (endpoint, arg) = (offset, last) switch
            {
                (0, true) => ("upload", (object)commit),
                (0, false) => ("upload_session/start", new { close = false }),
                (_, false) => ("upload_session/append_v2", new { cursor = new { session_id = session, offset }, close = false }),
                _ => ("upload_session/finish", new { cursor = new { session_id = session, offset }, commit })
            };
            using var request = Bearer(HttpMethod.Post, $"{DropboxContentUrl}/2/files/{endpoint}", token);
            // The call's arguments travel as JSON in this header because the body holds the raw
            // file bytes.
            request.Headers.Add("Dropbox-API-Arg", JsonSerializer.Serialize(arg));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            request.Content = content;
            using var response = await SendOkAsync(request, ct);
            // Only start returns a session id. The append and finish calls that follow quote it in
            // their cursor.
            if (endpoint == "upload_session/start")
                session = (await ReadJsonAsync(response, ct)).GetProperty("session_id").GetString();
        });
        return $"Dropbox{commit.path}";
    }

    /// <summary>Sends the file in pieces of at most ChunkSize: (offset, count, total, content).</summary>
    private static async Task ForEachChunkAsync(string path, UploadProgress percent, CancellationToken ct,
        Func<long, int, long, HttpContent, Task> send)
    {
        await using var file = File.OpenRead(path);
        var total = file.Length;
        // The buffer is at most ChunkSize, which is 10 MiB: 40 × 256 KiB and 32 × 320 KiB. Every
        // chunk reuses it, and the next read overwrites it only after send has finished with the
        // previous content.
        var buffer = new byte[Math.Min(ChunkSize, total)];
        for (long offset = 0; offset < total;)
        {
            // With throwOnEndOfStream set, each read fills the full buffer or the file's
            // remainder. Every chunk except the last is therefore exactly the buffer size.
            var count = await file.ReadAtLeastAsync(buffer, (int)Math.Min(buffer.Length, total - offset), true, ct);
            await send(offset, count, total, new ByteArrayContent(buffer, 0, count));
            offset += count;
            // Progress is reported once per finished chunk, so these three providers advance in
            // steps of up to 10 MiB.
            percent.Report(offset);
        }
    }

    private static HttpRequestMessage Bearer(HttpMethod method, string url, string token)
    {
        var request = new HttpRequestMessage(method, url);
        // Tokens are trimmed, so whitespace pasted along with them does not end up in the header.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
        return request;
    }

    /// <summary>The response, or an HttpRequestException with the status and the service's error text. 308 is
    /// Google Drive's "send the next piece".</summary>
    private static async Task<HttpResponseMessage> SendOkAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var response = await Http.SendAsync(request, ct);
        // Success and 308 responses are returned undisposed, and the caller owns them.
        if (response.IsSuccessStatusCode || (int)response.StatusCode == 308) return response;
        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            string? reason = null;
            try
            {
                // Two error shapes are recognised. One is a top-level error_summary string. The
                // other is an error that is either an object with a message, or any other value
                // used as its raw JSON text.
                var root = JsonDocument.Parse(body).RootElement;
                if (root.TryGetProperty("error_summary", out var summary)) reason = summary.GetString();
                else if (root.TryGetProperty("error", out var error))
                    reason = error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var message)
                        ? message.GetString() : error.ToString();
            }
            catch (JsonException) { reason = body.Length < 200 ? body.Trim() : null; }
            // The status code travels on the exception, as in "HTTP 401 Unauthorized – reason". A
            // body that is not JSON serves as the reason only when it is under 200 characters.
            throw new HttpRequestException(
                $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}{(string.IsNullOrEmpty(reason) ? "" : " – " + reason)}",
                null, response.StatusCode);
        }
    }

    private static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage response, CancellationToken ct) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct)).RootElement;

    /// <summary>
    /// 1 &lt;&lt; 20 is 1048576, so 1572864 bytes shows as 1.5 MB and 512 bytes as 0.5 kB. The
    /// decimal separator follows the current culture.
    /// </summary>
    private static string FormatSize(long bytes) =>
        bytes >= 1 << 20 ? $"{bytes / 1048576.0:0.0} MB" : $"{bytes / 1024.0:0.0} kB";

    /// <summary>Turns bytes sent into "Nahrávám NN %", reported once per percent.</summary>
    private sealed class UploadProgress(long total, IProgress<string> progress) : IProgress<long>
    {
        private int _last = -1;

        public void Report(long sent)
        {
            // The percent is truncated and capped at 100, and an empty file reports 100. With a
            // total of 1000, 505 bytes sent gives 50.
            var value = total == 0 ? 100 : (int)Math.Min(100, sent * 100 / total);
            // Exchange stores the new value and returns the old one, so a message goes out only
            // when the percent changes, even with concurrent callers.
            if (Interlocked.Exchange(ref _last, value) != value) progress.Report($"Nahrávám {value} %");
        }
    }
}
