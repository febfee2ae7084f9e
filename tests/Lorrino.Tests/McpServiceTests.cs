/*
 * Checks McpService.LoadServers collecting MCP servers from a global desktop config under
 * ApplicationData, a project .mcp.json and a graphify-out folder. It also checks SetEnabled, which
 * turns a server off and on and activates Graphify. Dispose deletes the global file as well, since
 * it lies outside the temporary folder.
 */
using System.Text.Json.Nodes;
using Lorrino.Services;

namespace Lorrino.Tests;

public class McpServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lorrino-mcp-").FullName;
    /// <summary>
    /// This path is in the user's real ApplicationData folder, not under the temporary root.
    /// </summary>
    private readonly string _global = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "claude", "claude_desktop_config.json");

    public void Dispose()
    {
        Directory.Delete(_root, recursive: true);
        if (File.Exists(_global)) File.Delete(_global);
    }

    [Fact]
    public void ServersFromThreePlacesAndToggleOffAndOn()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_global)!);
        File.WriteAllText(_global, """{ "mcpServers": { "files": { "command": "npx", "args": ["-y", "server-files", "/tmp"] } } }""");
        var projectFile = Path.Combine(_root, ".mcp.json");
        // The hand-written project file has a comment and trailing commas, so loading must accept
        // both.
        File.WriteAllText(projectFile, """
            {
              // written by hand
              "mcpServers": {
                "docs": { "type": "sse", "url": "http://127.0.0.1:9/sse" },
                "lorrino_gsd_browser": { "command": "gsd-browser", "args": ["mcp"], },
              }
            }
            """);
        // An empty graphify-out folder is enough for a Graphify entry to appear, disabled until
        // turned on.
        Directory.CreateDirectory(Path.Combine(_root, "graphify-out"));
        var service = new McpService();

        var servers = service.LoadServers(_root).ToList();
        // The global server comes first, then the two project servers in file order, then
        // Graphify.
        Assert.Equal(["Globální", "Projekt", "Projekt", "Graphify"], servers.Select(s => s.Scope));
        // For a command server the command and its arguments are joined with spaces; for the sse
        // server the transport is sse and Command holds its url.
        Assert.Equal("npx -y server-files /tmp", servers[0].Command);
        Assert.Equal(("sse", "http://127.0.0.1:9/sse"), (servers[1].Transport, servers[1].Command));
        Assert.Equal(projectFile, servers[2].SourcePath);
        Assert.All(servers.Take(3), s => Assert.True(s.IsEnabled));

        // Turning a server off writes "disabled": true into its entry in the project file; turning
        // it on removes the key instead of writing false, which is why the next parse expects
        // null.
        service.SetEnabled(servers[2], false);
        Assert.Equal(true, (bool?)JsonNode.Parse(File.ReadAllText(projectFile))!["mcpServers"]!["lorrino_gsd_browser"]!["disabled"]);
        Assert.False(service.LoadServers(_root).Single(s => s.Name == "lorrino_gsd_browser").IsEnabled);

        service.SetEnabled(servers[2], true);
        Assert.Null(JsonNode.Parse(File.ReadAllText(projectFile))!["mcpServers"]!["lorrino_gsd_browser"]!["disabled"]);
        Assert.True(service.LoadServers(_root).Single(s => s.Name == "lorrino_gsd_browser").IsEnabled);

        var graphify = servers[3];
        Assert.False(graphify.IsEnabled);
        // Enabling Graphify turns it into a project-scope server, enabled, whose command ends with
        // the graphify-out/graph.json path.
        service.SetEnabled(graphify, true);
        var registered = service.LoadServers(_root).Single(s => s.Name == "graphify");
        Assert.Equal(("Projekt", true), (registered.Scope, registered.IsEnabled));
        Assert.EndsWith(Path.Combine("graphify-out", "graph.json"), registered.Command);
    }

    [Fact]
    public void BrokenProjectFileIsSkippedAndNoProjectGivesOnlyGlobal()
    {
        // The project file is not valid JSON, so its servers must be left out without the load
        // throwing.
        File.WriteAllText(Path.Combine(_root, ".mcp.json"), "{ not json");
        var service = new McpService();

        Assert.DoesNotContain(service.LoadServers(_root), s => s.Scope == "Projekt");
        // With no project root, only global servers may appear.
        Assert.DoesNotContain(service.LoadServers(null), s => s.Scope != "Globální");
    }
}
