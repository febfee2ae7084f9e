/*
 * The low four bits of the hash's last byte choose where four bytes are read. With the sign bit
 * cleared, that number modulo 1,000,000 is left-padded with zeros to DigitCount.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Lorrino.Services;

public static partial class TotpService
{
    /// <summary>RFC 4226 HOTP: HMAC-SHA1 over the big-endian counter, dynamically truncated.</summary>
    internal static string ComputeForCounter(byte[] key, long counter)
    {
        var message = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(message, counter);
        var hash = HMACSHA1.HashData(key, message);
        var offset = hash[^1] & 0x0F;
        var binary = BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(offset)) & 0x7FFFFFFF;
        return (binary % 1_000_000).ToString().PadLeft(DigitCount, '0');
    }
}
