/*
 * Connects a project to the gsd-browser MCP server and builds the director prompt and arguments
 * for the pi runner. BrowserSession turns the project root into a stable session name.
 * ConfigureBrowserMcp writes that name into the agent's MCP config together with a per-project
 * artifacts folder. The config step adds only its own lorrino_gsd_browser entry: an identical
 * entry makes it a no-op, and a differing one makes it throw. Any existing file is backed up
 * before new content is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Lorrino.Models;
using Lorrino.Services.Platform;

namespace Lorrino.Services;

internal static class GsdProjectIntegration
{
    /// <summary>
    /// The same root always gives the same session. The full path is trimmed of trailing separators
    /// and, on Windows, upper-cased so that paths differing only in case match. It is then hashed
    /// with SHA-256 and cut to 16 lowercase hex characters, giving lorrino- plus 16 characters.
    /// </summary>
    internal static string BrowserSession(string root)
    {
        var normalized = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (OperatingSystem.IsWindows()) normalized = normalized.ToUpperInvariant();
        return "lorrino-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)))[..16].ToLowerInvariant();
    }

    internal static string PiArguments(RunnerMode mode, string language)
    {
        // Modes other than Orchestrated and Autonomous get no prefix, which leaves only the
        // appended system prompt.
        var prefix = mode switch { RunnerMode.Orchestrated => "headless --supervised auto ", RunnerMode.Autonomous => "auto ", _ => "" };
        // The prompt contains spaces and punctuation, so it is quoted to pass as a single
        // argument.
        return prefix + "--append-system-prompt " + CommandLine.QuoteArgument(DirectorPrompt(language));
    }

    /// <summary>
    /// Starts with the instruction LanguageService gives for the language, then a blank line, then
    /// the fixed director text.
    /// </summary>
    internal static string DirectorPrompt(string language) => LanguageService.InstructionFor(language) + "\n\nYou are the Lorrino GSD director. Before changing files, load project context from .gsd/STATE.md, .gsd/ROADMAP.md, .planning/STATE.md, .planning/ROADMAP.md and any continue-here checkpoint. For every unit follow Discuss, Plan, Execute, Verify, then Ship: inspect the code, update the plan, make the smallest complete change, run relevant tests and record evidence and the next step in project state. Resume unfinished work instead of duplicating it. Use Browser MCP, Graph and Loop when relevant. Never claim an unrun check. Ask before destructive operations, publishing, production changes or ambiguous requirements. Keep user-facing replies in the requested language.";

    internal static string ConfigureBrowserMcp(string root, string agent)
    {
        // Throws before touching any file when the root is missing or the agent is not codex,
        // claude or cursor.
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Nejprve otevři existující projekt.");
        var relative = agent switch { "codex" => Path.Combine(".codex", "config.toml"), "claude" => ".mcp.json", "cursor" => Path.Combine(".cursor", "mcp.json"), _ => throw new InvalidOperationException("Automatické připojení je ověřené pro Codex, Claude Code a Cursor. Pro ostatní hosty použij dokumentaci MCP.") };
        var path = Path.Combine(root, relative);
        var args = new List<string>();
        var windows = OperatingSystem.IsWindows();
        var command = windows ? "cmd.exe" : "gsd-browser";
        // On Windows the session arguments follow cmd.exe /d /c gsd-browser; elsewhere gsd-browser
        // is the command itself.
        if (windows) args.AddRange(["/d", "/c", "gsd-browser"]);
        args.AddRange(["--session", BrowserSession(root), "mcp"]);
        var artifacts = Path.Combine(root, ".lorrino", "browser-artifacts");
        var current = File.Exists(path) ? File.ReadAllText(path) : "";
        // JsonSerializer.Serialize produces the quoted strings and the bracketed args array
        // written into the TOML text.
        var content = agent == "codex"
            ? $"[mcp_servers.lorrino_gsd_browser]\ncommand = {JsonSerializer.Serialize(command)}\nargs = {JsonSerializer.Serialize(args)}\n[mcp_servers.lorrino_gsd_browser.env]\nGSD_BROWSER_ARTIFACTS_DIR = {JsonSerializer.Serialize(artifacts)}\n"
            : null;
        if (agent == "codex")
        {
            // Line endings are normalized to LF before matching, so a file saved with CRLF still
            // counts as already configured, and nothing is written.
            if (current.Replace("\r\n", "\n").Contains(content!, StringComparison.Ordinal)) return path;
            if (current.Contains("lorrino_gsd_browser", StringComparison.Ordinal))
                throw new InvalidOperationException("Konfigurace již obsahuje lorrino_gsd_browser. Uprav ji ručně; vlastní nastavení nebylo přepsáno.");
            // The new entry goes after the existing text, with trailing whitespace trimmed, under
            // a marker comment.
            content = current.TrimEnd() + "\n\n# Lorrino: GSD Browser — project session\n" + content;
        }
        else
        {
            // Trailing commas and comments are tolerated when reading. An empty or whitespace-only
            // file starts from an empty object, while a root that is not an object throws.
            var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
            var node = !string.IsNullOrWhiteSpace(current)
                ? JsonNode.Parse(current, documentOptions: options) as JsonObject ?? throw new JsonException("Konfigurace MCP musí být JSON objekt.")
                : new JsonObject();
            // Creates mcpServers when it is absent or null; any other non-object value throws on
            // the next line.
            node["mcpServers"] ??= new JsonObject();
            var servers = node["mcpServers"] as JsonObject ?? throw new JsonException("mcpServers musí být objekt.");
            // Preserve all existing servers; only touch our own server. If an identical one already exists
            // this is a no-op, otherwise reconcile ours in place without disturbing anything else.
            var desired = new JsonObject { ["command"] = command, ["args"] = JsonSerializer.SerializeToNode(args), ["env"] = new JsonObject { ["GSD_BROWSER_ARTIFACTS_DIR"] = artifacts } };
            var existing = servers["lorrino_gsd_browser"];
            if (existing is not null)
            {
                if (JsonNode.DeepEquals(existing, desired)) return path;
                throw new InvalidOperationException("Konfigurace již obsahuje lorrino_gsd_browser. Vlastní nastavení nebylo přepsáno.");
            }
            servers["lorrino_gsd_browser"] = desired;
            content = node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n";
        }
        // Creates the parent folder, such as .codex or .cursor, when the project lacks it.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // An existing file is first copied to a sibling whose name adds .lorrino-, a UTC timestamp
        // to the millisecond and .bak.
        if (File.Exists(path)) File.Copy(path, path + ".lorrino-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".bak");
        AtomicFile.WriteAllText(path, content); return path;
    }
}
