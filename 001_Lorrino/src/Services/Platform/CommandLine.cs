/*
 * Builds and parses process command lines for Windows and POSIX. ParseWindows splits a Windows
 * command line back into arguments. QuoteWindows and QuotePosix each quote one value, and
 * QuoteArgument picks between them by the running OS. When cmd.exe runs a .cmd or .bat script,
 * BuildWindows and CmdScriptArguments add caret escaping. WindowsPtyLauncher wraps the finished
 * command line in a PowerShell -EncodedCommand that starts the process and reports its exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Text.Json;

namespace Lorrino.Services.Platform;

/// <summary>
/// Spolehlivě skládá argumenty procesů pro Windows i POSIX. Používá Windowsí escapování,
/// aby znaky ^ &amp; | &lt; &gt; uvnitř cest nebo textu zůstaly v jednom argumentu.
/// </summary>
internal static class CommandLine
{
    /// <summary>
    /// Rozdělí argumenty podle pravidel Windows API (včetně lomítek a uvozovek).
    /// </summary>
    internal static string[] ParseWindows(string arguments)
    {
        var values = new List<string>();
        var index = 0;
        while (index < arguments.Length)
        {
            while (index < arguments.Length && char.IsWhiteSpace(arguments[index])) index++;
            if (index == arguments.Length) break;

            var value = new StringBuilder();
            var quoted = false;
            // Inside quotes whitespace is kept, so an argument ends only at the first unquoted
            // whitespace.
            while (index < arguments.Length && (quoted || !char.IsWhiteSpace(arguments[index])))
            {
                // Backslashes are counted first because their meaning depends on whether a quote
                // follows them.
                var slashes = 0;
                while (index < arguments.Length && arguments[index] == '\\') { slashes++; index++; }
                if (index < arguments.Length && arguments[index] == '"')
                {
                    // Before a quote, each pair of backslashes becomes one backslash and an odd
                    // leftover makes the quote literal. For example, three backslashes and a quote
                    // give one backslash and a quote. With an even count, a doubled "" inside
                    // quotes gives one literal quote, and otherwise the quote toggles quoting.
                    value.Append('\\', slashes / 2);
                    if (slashes % 2 != 0) value.Append('"');
                    else if (quoted && index + 1 < arguments.Length && arguments[index + 1] == '"') { value.Append('"'); index++; }
                    else quoted = !quoted;
                    index++;
                }
                else
                {
                    // Backslashes not followed by a quote are kept as written.
                    value.Append('\\', slashes);
                    if (index < arguments.Length && (quoted || !char.IsWhiteSpace(arguments[index]))) value.Append(arguments[index++]);
                }
            }
            // An unterminated quote throws instead of returning a partial argument.
            if (quoted) throw new FormatException("V argumentech chybí koncová uvozovka.");
            // A bare "" pair adds an empty string as an argument.
            values.Add(value.ToString());
        }
        return values.ToArray();
    }

    /// <summary>
    /// Quotes one value only when required with CreateProcess escaping semantics.
    /// </summary>
    internal static string QuoteWindows(string value, bool force = false)
    {
        // Empty values are always quoted, so they still count as an argument.
        if (!force && value.Length > 0 && !value.Any(c => char.IsWhiteSpace(c) || "\"&|<>^()%!".Contains(c))) return value;
        var result = new StringBuilder("\"");
        var slashes = 0;
        foreach (var character in value)
        {
            if (character == '\\') slashes++;
            else
            {
                // Backslashes before a quote are doubled plus one so the quote stays literal. For
                // example, a\" becomes a\\\".
                result.Append('\\', character == '"' ? slashes * 2 + 1 : slashes);
                result.Append(character);
                slashes = 0;
            }
        }
        // Trailing backslashes are doubled so they don't escape the closing quote. For example,
        // C:\dir\ becomes "C:\dir\\".
        return result.Append('\\', slashes * 2).Append('"').ToString();
    }

    /// <summary>
    /// Quotes one POSIX argument that may contain spaces or shell metacharacters.
    /// </summary>
    internal static string QuotePosix(string value) => value.Length > 0 && value.All(c => char.IsAsciiLetterOrDigit(c) || "_./:@+-=".Contains(c))
        ? value
        : "'" + value.Replace("'", "'\"'\"'") + "'";

    /// <summary>
    /// On POSIX, values with characters other than ASCII letters, digits or _./:@+-= are wrapped in
    /// single quotes, and each ' is written as '"'"'.
    /// </summary>
    internal static string QuoteArgument(string value) => OperatingSystem.IsWindows() ? QuoteWindows(value) : QuotePosix(value);

    internal static string BuildWindows(string executable, params string[] arguments)
    {
        var commandIndex = Array.FindIndex(arguments, a => a.Equals("/c", StringComparison.OrdinalIgnoreCase));
        // The script path applies only when the file name is cmd.exe and /c has a value after it.
        if (Path.GetFileName(executable).Equals("cmd.exe", StringComparison.OrdinalIgnoreCase) && commandIndex >= 0 && commandIndex + 1 < arguments.Length)
        {
            var script = arguments[commandIndex + 1];
            // For .cmd or .bat scripts, arguments before /c are dropped and replaced by the fixed
            // switches from CmdScriptArguments.
            if (Path.GetExtension(script).Equals(".cmd", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(script).Equals(".bat", StringComparison.OrdinalIgnoreCase))
                return QuoteWindows(executable) + " " + CmdScriptArguments(script, arguments.Skip(commandIndex + 2).ToArray());
            return QuoteWindows(executable) + " " + string.Join(" ", arguments.Select(a => QuoteWindows(a)));
        }
        // Non-cmd executables are quoted the same way as their arguments.
        return string.Join(" ", new[] { executable }.Concat(arguments).Select(a => QuoteWindows(a)));
    }

    internal static string CmdScriptArguments(string script, params string[] arguments)
    {
        var quotedScript = EscapeCmdCommand(script);
        // Each argument is force-quoted and then caret-escaped twice. For example, & becomes
        // ^^^"^^^&^^^".
        var quotedArguments = arguments.Select(a => EscapeCmdCommand(EscapeCmdCommand(QuoteWindows(a, force: true))));
        // /d skips AutoRun commands, /v:off turns off delayed expansion, and /s strips only the
        // outer quotes.
        return "/d /v:off /s /c \"" + string.Join(" ", new[] { quotedScript }.Concat(quotedArguments)) + "\"";
    }

    /// <summary>
    /// Wraps the command in a PowerShell launcher that starts the process, waits for it
    /// and returns its exit code (or keeps the console open when requested).
    /// </summary>
    internal static (string File, string[] Arguments) WindowsPtyLauncher(string executable, string[] arguments, bool keepOpen = false)
    {
        var extension = Path.GetExtension(executable);
        string commandLine;
        if (extension.Equals(".cmd", StringComparison.OrdinalIgnoreCase) || extension.Equals(".bat", StringComparison.OrdinalIgnoreCase))
        {
            commandLine = CmdScriptArguments(executable, arguments);
            executable = "cmd.exe";
        }
        else if (Path.GetFileName(executable).Equals("cmd.exe", StringComparison.OrdinalIgnoreCase))
        {
            // Drops the quoted executable and its following space from BuildWindows' result,
            // leaving only the arguments.
            commandLine = BuildWindows(executable, arguments)[(QuoteWindows(executable).Length + 1)..];
        }
        else
        {
            commandLine = string.Join(" ", arguments.Select(a => QuoteWindows(a)));
        }

        // JSON plus base64 carries the executable and command line into the script without quoting
        // them inside PowerShell text.
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { executable, arguments = commandLine })));
        // Any failure is printed and treated as exit code 1. With keepOpen the code is printed
        // instead of being returned.
        var script = "$ErrorActionPreference='Stop'; " +
            "try { $v=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('" + encoded + "')) | ConvertFrom-Json; " +
            "$p=New-Object Diagnostics.Process; $p.StartInfo.FileName=$v.executable; $p.StartInfo.Arguments=$v.arguments; " +
            "$p.StartInfo.UseShellExecute=$false; [void]$p.Start(); $p.WaitForExit(); $result=$p.ExitCode; $p.Dispose(); " +
            "} catch { [Console]::Error.WriteLine($_.Exception.Message); $result=1; }; " +
            (keepOpen ? "Write-Host ('Process exited: '+$result)" : "exit $result");
        var powershell = new List<string> { "-NoLogo", "-NoProfile" };
        if (keepOpen) powershell.Add("-NoExit");
        powershell.Add("-EncodedCommand");
        // -EncodedCommand takes base64 of UTF-16LE text, hence Encoding.Unicode.
        powershell.Add(Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));
        var shell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
        return (shell, powershell.ToArray());
    }

    /// <summary>
    /// Only /bin/zsh is given -l for a login shell.
    /// </summary>
    internal static string[] ShellArguments(string shell, string command)
        => shell == "/bin/zsh" ? new[] { "-l", "-c", command } : new[] { "-c", command };

    internal static string EscapeCmdCommand(string value)
    {
        var escaped = new StringBuilder();
        foreach (var character in value)
        {
            // Each listed cmd metacharacter and the backtick get a caret in front of them.
            if ("()[]%!^\"<>&|;, *?".Contains(character) || character == '`') escaped.Append('^');
            escaped.Append(character);
        }
        return escaped.ToString();
    }
}
