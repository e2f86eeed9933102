/*
 * Checks which delegation candidates count as local workers. A loopback server stands in for
 * Ollama: it returns a version, three installed models, and capabilities for any other request.
 * Tools are included except when the request mentions "plain". Only a candidate on an Ollama lane,
 * whose model is installed, supports tools and whose lane is healthy, is offered.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using MileVan.Commands;
using MileVan.Hosting;
using MileVan.Tests.LlmRouting;
using SydeTor.Abstractions.LlmRouting.Decisions;
using SydeTor.Coding.Routing;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.LocalRuntime;

namespace MileVan.Tests.Hosting;

public sealed class DelegatedModelInventoryTests
{
    [Fact]
    public async Task Only_installed_tool_models_on_healthy_ollama_lanes_are_offered_as_local_workers()
    {
        using var profile = new TempProfile();
        using var server = new LoopbackServer((path, body) => path switch
        {
            "/api/version" => """{"version":"0.9.0"}""",
            "/api/tags" => """{"models":[{"name":"qwen3:8b","digest":"d1","size":5},{"name":"plain:1b","digest":"d2","size":5},{"name":"gemma:2b","digest":"d3","size":5}]}""",
            _ => body?.ToJsonString().Contains("plain") == true ? """{"capabilities":["completion"]}""" : """{"capabilities":["completion","tools"]}""",
        });
        var ollama = Options.Create(new OllamaProviderOptions { Endpoint = server.Endpoint });
        var sources = new ModelSourcesStore(profile.Paths);
        var lanes = new OllamaCodingLaneSource(Options.Create(new CodingLaneOptions()), ollama, sources, new OllamaSetupClient(), NullLogger<OllamaCodingLaneSource>.Instance);
        var health = new LaneHealthTracker();
        // Marks the gemma lane unhealthy, so its candidate is dropped.
        health.Report("ollama-gemma-2b", "connection refused");
        var inventory = new DelegatedModelInventory(lanes, new OllamaSetupClient(), ollama, sources, health);

        // b lacks the tools capability, c is unhealthy, and d uses the installed model but on the
        // "cloud" lane, so only a remains.
        var eligible = await inventory.GetEligibleAsync("c1", "task", [
            new ModelDecisionCandidate("a", "ollama-qwen3-8b", "qwen3:8b", "Qwen."),
            new ModelDecisionCandidate("b", "ollama-plain-1b", "plain:1b", "Plain."),
            new ModelDecisionCandidate("c", "ollama-gemma-2b", "gemma:2b", "Gemma."),
            new ModelDecisionCandidate("d", "cloud", "qwen3:8b", "Cloud.")], CancellationToken.None);

        var offered = Assert.Single(eligible);
        Assert.Equal("a", offered.Id);
        // The candidate's own description is kept at the end, after the local-worker wording.
        Assert.EndsWith("local worker candidate. Qwen.", offered.Description);
    }
}
