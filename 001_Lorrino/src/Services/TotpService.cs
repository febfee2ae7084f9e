using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Lorrino.Services;

/// <summary>
/// RFC&#160;6238 time-based one-time passwords — the codes Google Authenticator, Authy
/// and every password manager produce. Used to gate the cloud backup so a stolen
/// account token alone cannot read (or clobber) another machine's credentials.
///
/// Pure and deterministic about its inputs: the clock is a parameter, so the whole
/// thing is testable without sleeping/flaking on real time.
/// </summary>
public static partial class TotpService
{
    private static readonly TimeSpan Step = TimeSpan.FromSeconds(30);
    private const int DigitCount = 6;

    /// <summary>
    /// Accepted clock skew, in TOTP steps either side of "now". One step (±30 s)
    /// absorbs a laptop woken out of sleep or a few seconds of NTP rounding, and —
    /// unlike 2FA apps run on a phone that may genuinely be minutes off — does not
    /// leave the cloud admin credentials guessable for a two-minute window.
    /// </summary>
    private const int Drift = 1;

    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>A fresh secret: 160 bits, the RFC's recommended HOTP key length.</summary>
    public static string NewSecret() => Base32Encode(RandomNumberGenerator.GetBytes(20));

    /// <summary>
    /// The <c>otpauth://</c> URI a QR code is drawn from. It carries the secret in
    /// the clear, so this exists *to be scanned, not to be logged or displayed* —
    /// it is never shown next to the code it unlocks.
    /// </summary>
    public static string BuildUri(string secret, string account, string issuer = "Lorrino")
    {
        var label = Uri.EscapeDataString(issuer) + ":" + Uri.EscapeDataString(account);
        return $"otpauth://totp/{label}"
            + $"?secret={secret}&issuer={Uri.EscapeDataString(issuer)}"
            + $"&algorithm=SHA1&digits={DigitCount}&period={(int)Step.TotalSeconds}";
    }

    /// <summary>The code <paramref name="secret"/> yields at <paramref name="when"/> (RFC&#160;4226).</summary>
    public static string Compute(string secret, DateTimeOffset when)
    {
        // Counter is whole 30-second steps since the Unix epoch: at 1000 s past the epoch it is
        // 33.
        var counter = when.ToUnixTimeSeconds() / (long)Step.TotalSeconds;
        return ComputeForCounter(Base32Decode(secret), counter);
    }

    /// <summary>
    /// Whether <paramref name="code"/> matches <paramref name="secret"/> within the
    /// clock-skew window. A malformed secret or code is a plain <c>false</c>, not an
    /// exception, so a corrupt store cannot crash the sign-in path.
    /// </summary>
    public static bool Verify(string secret, string code, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(secret) || string.IsNullOrWhiteSpace(code))
            return false;
        // Spaces are removed so "123 456" is accepted as the six-digit "123456".
        var candidate = code.Trim().Replace(" ", "");
        if (candidate.Length != DigitCount)
            return false;

        byte[] key;
        try { key = Base32Decode(secret); }
        catch (FormatException) { return false; }
        // A secret made only of padding or spaces decodes to no bytes and is rejected rather than
        // used as an empty key.
        if (key.Length == 0)
            return false;

        var counter = now.ToUnixTimeSeconds() / (long)Step.TotalSeconds;
        // Checks the previous, current and next step, three codes in all; a match in any one is
        // accepted.
        for (var drift = -Drift; drift <= Drift; drift++)
        {
            var expected = ComputeForCounter(key, counter + drift);
            // Constant time, so the compare does not hand a caller a way to learn the
            // real code a digit at a time.
            if (CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(candidate)))
                return true;
        }
        return false;
    }

    /// <summary>RFC&#160;4648 Base32, padded on output, tolerant of padding/whitespace on input.</summary>
    internal static string Base32Encode(byte[] data)
    {
        // Room for 8 characters per started 5-byte block: 20 bytes give 32 characters, 21 bytes
        // give 40.
        var sb = new StringBuilder((data.Length + 4) / 5 * 8);
        for (var i = 0; i < data.Length; i += 5)
        {
            var chunk = new byte[5];
            var remaining = Math.Min(5, data.Length - i);
            Array.Copy(data, i, chunk, 0, remaining);

            ulong buffer = 0;
            // Five bytes make a 40-bit value; characters take 5 bits each from the top, which is
            // why the shift starts at 35.
            for (var j = 0; j < 5; j++) buffer = (buffer << 8) | chunk[j];

            // A short final block fills 2, 4, 5 or 7 characters for 1 to 4 bytes; the rest of its
            // 8 are '=' padding.
            var groups = remaining switch { 1 => 2, 2 => 4, 3 => 5, 4 => 7, _ => 8 };
            for (var j = 0; j < 8; j++)
                sb.Append(j < groups ? Base32Alphabet[(int)((buffer >> (35 - j * 5)) & 0x1F)] : '=');
        }
        return sb.ToString();
    }

    internal static byte[] Base32Decode(string input)
    {
        // Padding, spaces and case are dropped before decoding, so a lower-case secret with spaces
        // decodes like the canonical one.
        var clean = input.Trim().TrimEnd('=').Replace(" ", "").ToUpperInvariant();
        if (clean.Length == 0)
            return [];

        var bits = 0;
        var value = 0;
        // Every 8 bits collected emit one byte; leftover bits under 8 at the end are discarded, as
        // RFC 4648 padding implies.
        var output = new List<byte>(clean.Length * 5 / 8);
        foreach (var c in clean)
        {
            var index = Base32Alphabet.IndexOf(c);
            if (index < 0)
                throw new FormatException($"„{c}“ není platný znak Base32.");
            value = (value << 5) | index;
            bits += 5;
            if (bits >= 8)
            {
                // Only the top 8 collected bits are emitted; the lower leftover bits stay in value
                // for the next byte.
                output.Add((byte)((value >> (bits - 8)) & 0xFF));
                bits -= 8;
            }
        }
        return [.. output];
    }
}
