/*
 * Mask runs five regex replacements in a fixed order: whole private-key blocks, then bare token
 * shapes, then the value after Bearer, then the value after a password-like key followed by = or
 * :, and last the user:password part of a URL. The last three keep the captured prefix and replace
 * only the secret.
 */
using System.Text.RegularExpressions;

namespace Lorrino.Services;

/// <summary>Replaces secrets (API keys, tokens, passwords, private keys) in text with ***.</summary>
public static partial class SensitiveDataMasker
{
    private const string Hidden = "***";

    [GeneratedRegex(@"-----BEGIN [A-Z ]*PRIVATE KEY-----[\s\S]*?-----END [A-Z ]*PRIVATE KEY-----")]
    private static partial Regex PrivateKey();

    [GeneratedRegex(@"\b(?:sk-[A-Za-z0-9_\-]{16,}|ghp_[A-Za-z0-9]{20,}|github_pat_[A-Za-z0-9_]{20,}|AKIA[0-9A-Z]{16}|xox[abprs]-[A-Za-z0-9\-]{10,}|eyJ[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+)")]
    private static partial Regex Token();

    [GeneratedRegex(@"(?i)\b(Bearer\s+)[A-Za-z0-9._~+/=\-]+")]
    private static partial Regex Bearer();

    [GeneratedRegex(@"(?i)\b((?:password|passwd|pwd|token|api[_-]?key|secret|access[_-]?key)\s*[=:]\s*)[^\s&""']+")]
    private static partial Regex Assignment();

    [GeneratedRegex(@"(?i)\b([a-z][a-z0-9+.\-]*://)[^/\s:@]+:[^/\s@]+@")]
    private static partial Regex UserInfo();

    public static string Mask(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        text = PrivateKey().Replace(text, Hidden);
        text = Token().Replace(text, Hidden);
        text = Bearer().Replace(text, "$1" + Hidden);
        text = Assignment().Replace(text, "$1" + Hidden);
        return UserInfo().Replace(text, "$1" + Hidden + "@");
    }

    public static string MaskIf(bool enabled, string text) => enabled ? Mask(text) : text;
}
