using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lorrino.Services.Platform;

namespace Lorrino.Services;

/// <summary>
/// The device's own TOTP secret — the thing that unlocks the cloud backup.
///
/// Three deliberate properties:
///
/// 1. <b>The secret is the encrypted thing, not a flag</b>, and it lives where
///    nothing of the cloud session lives. Clearing cloud data deletes it, which is
///    exactly what gives the user a way out when they lose the authenticator: clear
///    the data, sign in, enrol afresh. Any hash of the secret would have to be cleared
///    too, and would buy nothing.
/// 2. <b>The secret is sealed with the same OS-bound protection as the API keys</b>
///    (<see cref="SecretStore"/>), so a copied <c>totp.json</c> is worthless away from
///    this login — the 2FA gate is not undone by stealing it on its own.
/// 3. <b>Dumb storage with predefined errors.</b> This type never shows UI and never
///    distinguishes "you mistyped it" from "the vault is corrupt": both are "no secret
///    here", which is what lets the first sign-on create one without special-casing a
///    missing file. It is persisted per-device — each machine has its own
///    authenticator, so syncing one would be wrong.
/// </summary>
public sealed class TwoFactorService
{
    private static readonly string AppDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Lorrino");

    private readonly string _path;

    private const string SecretKey = "totp-secret";

    /// <param name="path">
    /// Defaults to <c>%LOCALAPPDATA%\Lorrino\totp.json</c>. A seam, not a setting —
    /// this is the seam the unit tests use.
    /// </param>
    public TwoFactorService(string? path = null)
    {
        // A null path means the default per-user file under LocalApplicationData.
        _path = path ?? Path.Combine(AppDir, "totp.json");
    }

    /// <summary>Whether a secret is on file. False on first sign-on, and again after <see cref="Clear"/>.</summary>
    public bool IsEnrolled => !string.IsNullOrEmpty(LoadSecret());

    /// <summary>The decrypted secret, or <c>null</c> when there is none to use.</summary>
    /// <returns>
    /// <c>null</c> for every "cannot use it" case — no file, unreadable file, or sealed
    /// under another login (<see cref="SecretStore"/> returns nothing when it cannot
    /// unseal). Each of those is a state the caller handles identically: show the
    /// re-pair prompt. Distinguishing them would invite exactly the wrong reaction,
    /// deleting a file that may still be mid-sync on the other machine.
    /// </returns>
    public string? LoadSecret()
    {
        try
        {
            if (!File.Exists(_path))
                return null;

            // A file holding the JSON literal null deserialises to null and reads as "no secret",
            // not as an error.
            var stored = JsonSerializer.Deserialize<StoredTotp>(File.ReadAllText(_path));
            if (stored is null || string.IsNullOrEmpty(stored.Secret))
                return null;

            var secret = SecretStore.Unprotect(SecretKey, stored.Secret);
            // An empty unseal result is reported as null so callers have a single "no secret"
            // value.
            return string.IsNullOrEmpty(secret) ? null : secret;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Sealed and written atomically (<see cref="AtomicFile"/>): a crash mid-write
    /// must never leave a half-file that reads back as "not enrolled", because that
    /// state is indistinguishable from "lose your authenticator and clear the data
    /// to recover" and would silently eject the user from an account that still
    /// holds their credentials.
    /// </summary>
    public void SaveSecret(string secret)
    {
        // Always creates the default app folder, even when a custom path was given to the
        // constructor.
        Directory.CreateDirectory(AppDir);
        // EnrolledAt uses local time with its offset; it is stored in the clear beside the sealed
        // secret.
        var stored = new StoredTotp(SecretStore.Protect(SecretKey, secret), DateTimeOffset.Now);
        AtomicFile.WriteAllText(_path,
            JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Removes the secret and asks the secret store to forget it. This is the
    /// recovery path when the authenticator is gone, so it must not be the first
    /// thing to stop working if the secret store is refusing something.
    /// </summary>
    public void Clear()
    {
        try
        {
            if (!File.Exists(_path))
                return;

            // The file is read again only to tell SecretStore which sealed value to forget before
            // the file is deleted.
            var stored = JsonSerializer.Deserialize<StoredTotp>(File.ReadAllText(_path));
            // File.Delete still runs when the file held JSON null, so an empty or odd file never
            // blocks recovery.
            if (stored is not null)
                SecretStore.Forget(SecretKey, stored.Secret);

            File.Delete(_path);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Whether <paramref name="code"/> is the current code for the stored secret,
    /// inside the skew window. False when there is no secret to check against — an
    /// unenrolled device cannot verify, and must not be treated as having done so.
    /// </summary>
    public bool Verify(string? code) =>
        TotpService.Verify(LoadSecret(), code, DateTimeOffset.UtcNow);

    /// <summary>
    /// What the file actually contains: the secret is sealed before it reaches here,
    /// and <see cref="EnrolledAt"/> is plain — it is not secret, and keeping it clear
    /// lets "when was this device paired" be answered without an unseal.
    /// </summary>
    private sealed record StoredTotp(
        [property: JsonPropertyName("secret")] string Secret,
        [property: JsonPropertyName("enrolled_at")] DateTimeOffset EnrolledAt);
}
