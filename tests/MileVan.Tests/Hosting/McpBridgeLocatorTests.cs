using MileVan.Hosting.Mcp;

namespace MileVan.Tests.Hosting;

public sealed class McpBridgeLocatorTests
{
    [Fact]
    public void The_console_in_the_profile_bin_becomes_the_native_agents_vault_bridge()
    {
        using var profile = new TempProfile();
        var empty = Directory.CreateDirectory(Path.Combine(profile.Paths.RootDirectory, "app")).FullName;
        var overrides = new Dictionary<string, string>();
        // With no bridge binary in the app folder or profile bin, a reason the bridge is
        // unavailable is written instead.
        McpBridgeLocator.AddOverrides(overrides, profile.Paths, McpBridgeLocator.Resolve(profile.Paths, empty, null, windows: false));
        Assert.Equal(McpBridgeLocator.BridgeUnavailableReason, overrides["Coding:NativeAgents:McpServerUnavailableReason"]);

        var bin = Directory.CreateDirectory(Path.Combine(profile.Paths.RootDirectory, "bin")).FullName;
        // An empty file named "milevan" in the profile bin is enough to be found.
        File.WriteAllText(Path.Combine(bin, "milevan"), "");
        overrides.Clear();
        McpBridgeLocator.AddOverrides(overrides, profile.Paths, McpBridgeLocator.Resolve(profile.Paths, empty, null, windows: false));

        Assert.Equal(Path.Combine(bin, "milevan"), overrides["Coding:NativeAgents:McpServer:Command"]);
        Assert.Equal("--mcp-server", overrides["Coding:NativeAgents:McpServer:Arguments:0"]);
        // The bridge is started with "--mcp-server" and MILEVAN_HOME set to the profile root.
        Assert.Equal(profile.Paths.RootDirectory, overrides["Coding:NativeAgents:McpServer:Environment:MILEVAN_HOME"]);
    }
}
