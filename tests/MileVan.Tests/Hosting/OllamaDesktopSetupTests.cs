/*
 * Tests OllamaDesktopSetup.StartAsync. Against a running server it reads the version and the model
 * list. Against an unreachable address off the local default port it throws a message telling the
 * user to start the server.
 */
using System.Net;
using System.Net.Sockets;
using MileVan.Hosting;
using MileVan.Tests.LlmRouting;
using SydeTor.LlmRouting.LocalRuntime;

namespace MileVan.Tests.Hosting;

public sealed class OllamaDesktopSetupTests
{
    [Fact]
    public async Task A_running_server_is_read_and_nothing_is_started()
    {
        using var server = new LoopbackServer((path, _) => path switch
        {
            "/api/version" => """{"version":"0.9.0"}""",
            "/api/tags" => """{"models":[{"name":"qwen3:8b","digest":"abc","size":5}]}""",
            _ => """{"capabilities":["completion","tools"]}""",
        });

        var inventory = await OllamaDesktopSetup.StartAsync(new OllamaSetupClient(), server.Endpoint);

        Assert.Equal("0.9.0", inventory.Version);
        // The capability answer lists tools, so the single model is expected to support them.
        Assert.True(Assert.Single(inventory.Models).SupportsTools);
    }

    [Fact]
    public async Task An_unreachable_server_off_the_local_default_port_is_left_to_the_user()
    {
        // Binding to port 0 gets a free port from the OS. Stopping the listener leaves that port
        // closed, so connections to it fail.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            OllamaDesktopSetup.StartAsync(new OllamaSetupClient(), $"http://127.0.0.1:{port}"));
        // The message is expected to direct the user to the configured server instead of starting
        // one.
        Assert.Contains("Start Ollama on the configured server", error.Message);
    }
}
