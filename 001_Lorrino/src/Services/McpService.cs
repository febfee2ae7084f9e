using System.Text.Json;
using System.Text.Json.Nodes;
using Lorrino.Models;

namespace Lorrino.Services;

/// <summary>
/// MCP servers configured for agents: the global Claude desktop config, the project's <c>.mcp.json</c>
/// and a Graphify knowledge graph found in the project. Only files are read; no server is started.
/// </summary>
public sealed class McpService
{
    private const string ConfigName = "claude_desktop_config.json";
    private static readonly JsonDocumentOptions ReadOptions = new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip, AllowDuplicateProperties = false };

    public IEnumerable<McpServer> LoadServers(string? projectRoot)
    {
        var list = new List<McpServer>();
        if (GlobalConfigPath() is { } global) list.AddRange(ReadFile(global, "Globální"));
        if (string.IsNullOrEmpty(projectRoot)) return list;

        var projectFile = Path.Combine(projectRoot, ".mcp.json");
        var project = File.Exists(projectFile) ? ReadFile(projectFile, "Projekt").ToList() : new List<McpServer>();
        list.AddRange(project);

        // Once a "graphify" entry is registered in .mcp.json it is listed (and toggled) from there.
        if (GraphFolder(projectRoot) is { } graph && project.All(s => s.Name != "graphify"))
            list.Add(new McpServer
            {
                Name = "graphify",
                Transport = "stdio",
                Scope = "Graphify",
                Command = string.Join(' ', GraphifyCommand(graph)),
                SourcePath = graph,
                IsEnabled = false,
            });
        return list;
    }

    /// <summary>
    /// Switching a server off writes <c>"disabled": true</c> into its entry of the source file, on again removes it.
    /// A detected Graphify graph is registered in the project's .mcp.json.
    /// </summary>
    public void SetEnabled(McpServer server, bool enabled)
    {
        bool graphify = server.Scope == "Graphify" && Directory.Exists(server.SourcePath);
        var file = graphify ? Path.Combine(ProjectRootOf(server.SourcePath), ".mcp.json") : server.SourcePath;
        var current = File.Exists(file) ? File.ReadAllText(file) : "";
        var root = string.IsNullOrWhiteSpace(current)
            ? new JsonObject()
            : JsonNode.Parse(current, documentOptions: ReadOptions) as JsonObject ?? throw new JsonException("Konfigurace MCP musí být JSON objekt.");
        root["mcpServers"] ??= new JsonObject();
        var servers = root["mcpServers"] as JsonObject ?? throw new JsonException("mcpServers musí být objekt.");

        if (graphify && servers[server.Name] is null)
        {
            var cmd = GraphifyCommand(server.SourcePath);
            servers[server.Name] = new JsonObject { ["command"] = cmd[0], ["args"] = JsonSerializer.SerializeToNode(cmd[1..]) };
        }
        if (servers[server.Name] is not JsonObject entry) return;
        if (enabled) entry.Remove("disabled");
        else entry["disabled"] = true;

        if (File.Exists(file)) File.Copy(file, file + ".lorrino-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".bak");
        if (!AtomicFile.WriteAllText(file, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n"))
            throw new IOException("Nelze zapsat " + file);
        server.IsEnabled = enabled;
    }

    private static string? GlobalConfigPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] candidates =
        [
            Path.Combine(appData, "claude", ConfigName),
            Path.Combine(appData, "Claude", ConfigName),
            Path.Combine(home, "Library", "Application Support", "Claude", ConfigName),
        ];
        return candidates.FirstOrDefault(File.Exists);
    }

    private static IEnumerable<McpServer> ReadFile(string path, string scope)
    {
        JsonObject? servers;
        try
        {
            servers = JsonNode.Parse(File.ReadAllText(path), documentOptions: ReadOptions)?["mcpServers"] as JsonObject;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            yield break;
        }
        if (servers is null) yield break;

        foreach (var (name, node) in servers)
        {
            if (node is not JsonObject entry) continue;
            var url = Text(entry["url"]);
            var type = Text(entry["type"]);
            var command = Text(entry["command"]);
            var args = entry["args"] is JsonArray a ? a.Select(Text).Where(x => x is not null) : [];
            yield return new McpServer
            {
                Name = name,
                Transport = type ?? (url is null ? "stdio" : url.TrimEnd('/').EndsWith("/sse") ? "sse" : "http"),
                Scope = scope,
                Command = url ?? string.Join(' ', new[] { command }.Concat(args).Where(x => !string.IsNullOrEmpty(x))),
                SourcePath = path,
                IsEnabled = !(entry["disabled"] is JsonValue v && v.TryGetValue<bool>(out var d) && d),
            };
        }
    }

    private static string? Text(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static string? GraphFolder(string root) =>
        new[] { Path.Combine(root, "graphify-out"), Path.Combine(root, ".planning", "graphs") }.FirstOrDefault(Directory.Exists);

    private static string ProjectRootOf(string graphFolder)
    {
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(graphFolder))!;
        return Path.GetFileName(graphFolder.TrimEnd('/', '\\')) == "graphs" && Path.GetFileName(parent) == ".planning"
            ? Path.GetDirectoryName(parent)!
            : parent;
    }

    private static string[] GraphifyCommand(string graphFolder) =>
        [OperatingSystem.IsWindows() ? "python" : "python3", "-m", "graphify.serve", Path.Combine(graphFolder, "graph.json")];
}
