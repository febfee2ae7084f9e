/*
 * Checks TotpService against RFC 6238 SHA-1 test vectors, and how Verify treats time skew, a
 * spaced code and a malformed secret.
 */
using Lorrino.Services;

namespace Lorrino.Tests;

public class TotpTests
{
    // RFC 6238 appendix B, SHA-1 key "12345678901234567890"; the app shows the last six digits.
    private const string Secret = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ";

    /// <summary>
    /// The last vector exceeds the int range, which is why the parameter is long.
    /// </summary>
    [Theory]
    [InlineData(59, "287082")]
    [InlineData(1111111109, "081804")]
    [InlineData(1111111111, "050471")]
    [InlineData(1234567890, "005924")]
    [InlineData(2000000000, "279037")]
    [InlineData(20000000000, "353130")]
    public void CodesMatchRfcVectorsAndVerify(long unixSeconds, string expected)
    {
        var when = DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
        Assert.Equal(expected, TotpService.Compute(Secret, when));
        Assert.True(TotpService.Verify(Secret, expected, when));
    }

    [Fact]
    public void VerifyAcceptsOneStepOfSkewOnly()
    {
        var now = DateTimeOffset.FromUnixTimeSeconds(1234567890);
        var code = TotpService.Compute(Secret, now);
        // A space inside the code and a time one 30-second step later still verify.
        Assert.True(TotpService.Verify(Secret, code[..3] + " " + code[3..], now.AddSeconds(30)));
        // Ninety seconds is three steps ahead, beyond the single step Verify accepts.
        Assert.False(TotpService.Verify(Secret, code, now.AddSeconds(90)));
        Assert.False(TotpService.Verify("not base32!", code, now));
    }
}
