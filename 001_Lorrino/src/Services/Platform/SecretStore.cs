using System.Security.Cryptography;
using System.Text;

namespace Lorrino.Services.Platform;

/// <summary>
/// Seals secrets at rest with AES-GCM under a per-user key file (0600) in the local app-data folder.
/// Sealed text is "v2:" + base64(nonce ‖ tag ‖ cipher); the key name is bound in as associated data.
/// </summary>
public static class SecretStore
{
    private const string Prefix = "v2:";
    private static readonly string KeyPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorrino", "secret.key");

    public static string Protect(string key, string plain)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var data = Encoding.UTF8.GetBytes(plain);
        var cipher = new byte[data.Length];
        using (var aes = new AesGcm(LoadKey(create: true)!, 16))
            aes.Encrypt(nonce, data, cipher, tag, Encoding.UTF8.GetBytes(key));
        return Prefix + Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    /// <summary>The plain text, or null when it cannot be unsealed. Text from before sealing is returned as it is.</summary>
    public static string? Unprotect(string key, string sealedText)
    {
        if (string.IsNullOrEmpty(sealedText)) return null;
        if (!sealedText.StartsWith(Prefix, StringComparison.Ordinal)) return sealedText;
        try
        {
            var raw = Convert.FromBase64String(sealedText[Prefix.Length..]);
            var keyBytes = LoadKey(create: false);
            if (keyBytes is null || raw.Length < 28) return null;
            var plain = new byte[raw.Length - 28];
            using var aes = new AesGcm(keyBytes, 16);
            aes.Decrypt(raw.AsSpan(0, 12), raw.AsSpan(28), raw.AsSpan(12, 16), plain, Encoding.UTF8.GetBytes(key));
            return Encoding.UTF8.GetString(plain);
        }
        catch { return null; }
    }

    public static bool NeedsUpgrade(string sealedText) =>
        !string.IsNullOrEmpty(sealedText) && !sealedText.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>The file scheme keeps nothing per key, so there is nothing to forget.</summary>
    public static void Forget(string key, string sealedText) { }

    private static byte[]? LoadKey(bool create)
    {
        if (File.Exists(KeyPath))
            return File.ReadAllBytes(KeyPath);
        if (!create) return null;
        Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
        var keyBytes = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(KeyPath, keyBytes);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(KeyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return keyBytes;
    }
}
