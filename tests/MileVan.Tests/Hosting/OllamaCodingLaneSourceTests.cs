/*
 * Tests how configured coding lanes are combined with models found on an Ollama server. A loopback
 * HTTP server answers the version, tags and per-model capability requests. Installed models are
 * added after the configured lanes, under names built from the model name. The abliterated model
 * is marked preferred on decline and becomes the refusal fallback when hand-off is enabled. When
 * the server cannot be reached, configured lanes remain but lose that preference.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using MileVan.Hosting;
using MileVan.Tests.LlmRouting;
using SydeTor.Coding.Routing;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.LocalRuntime;

namespace MileVan.Tests.Hosting;

public sealed class OllamaCodingLaneSourceTests
{
    /// <summary>
    /// Builds a lane source from the given lanes and endpoint. Its model-sources store lives in the
    /// temporary profile.
    /// </summary>
    private static OllamaCodingLaneSource Source(TempProfile profile, string endpoint, params CodingLane[] lanes) => new(
        Options.Create(new CodingLaneOptions { Lanes = [.. lanes] }),
        Options.Create(new OllamaProviderOptions { Endpoint = endpoint }),
        new ModelSourcesStore(profile.Paths),
        new OllamaSetupClient(),
        NullLogger<OllamaCodingLaneSource>.Instance);

    [Fact]
    public async Task Installed_models_become_lanes_and_an_abliterated_one_is_the_refusal_fallback()
    {
        using var profile = new TempProfile();
        // Any path other than version and tags is answered with completion and tools capabilities,
        // so both models are expected to qualify as lanes.
        using var server = new LoopbackServer((path, _) => path switch
        {
            "/api/version" => """{"version":"0.9.0"}""",
            "/api/tags" => """{"models":[{"name":"qwen3:8b","digest":"d1","size":5},{"name":"qwen3-abliterated:8b","digest":"d2","size":5}]}""",
            _ => """{"capabilities":["completion","tools"]}""",
        });
        var source = Source(profile, server.Endpoint, new CodingLane("cloud", "OpenAI", "gpt") { Priority = 1 });

        var lanes = await source.GetLanesAsync("c1");

        // Discovered lanes follow the configured one. qwen3:8b becomes ollama-qwen3-8b, with the
        // colon turned into a hyphen.
        Assert.Equal(["cloud", "ollama-qwen3-8b", "ollama-qwen3-abliterated-8b"], lanes.Lanes.Select(l => l.Name));
        var local = lanes.Find("ollama-qwen3-abliterated-8b")!;
        Assert.True(local.PreferOnDecline);
        // The lane is bound to the digest that the tags response gave for that model.
        Assert.Equal("d2", local.ArtifactBinding!.Digest);
        // With hand-off enabled, the fallback is expected to be Configured and to point at the
        // discovered abliterated lane.
        var (_, fallback) = source.ReadRouteOptions("cloud", "", handOffEnabled: true);
        Assert.Equal(CodingRefusalFallbackState.Configured, fallback.State);
        Assert.Equal(local, fallback.Lane);
        Assert.Equal(CodingRefusalFallbackState.Off, source.ReadRouteOptions("cloud", "", handOffEnabled: false).Fallback.State);
    }

    [Fact]
    public async Task An_unreachable_server_keeps_configured_ollama_lanes_without_preferring_them()
    {
        using var profile = new TempProfile();
        string endpoint;
        // The server is disposed at once, so its endpoint names a port where nothing listens.
        using (var gone = new LoopbackServer((_, _) => "{}")) endpoint = gone.Endpoint;
        var source = Source(profile, endpoint, new CodingLane("local", "Ollama", "qwen3-abliterated:8b") { PreferOnDecline = true });

        var lane = Assert.Single((await source.GetLanesAsync("c1")).Lanes);

        // Without a reachable server, the configured PreferOnDecline is dropped and the fallback
        // reports Unavailable.
        Assert.False(lane.PreferOnDecline);
        Assert.Equal(CodingRefusalFallbackState.Unavailable, source.ReadRouteOptions("local", "", true).Fallback.State);
    }
}
