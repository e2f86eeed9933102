/*
 * Checks that the default lane seeder fills an empty lane list in a set order. CLI lanes come
 * first, then one API lane per provider that has a key, then the Venice fallback and tool lanes. A
 * list that already has lanes is left alone.
 */
using MileVan.Hosting;
using SydeTor.Coding.Routing;
using SydeTor.LlmRouting.Configuration;

namespace MileVan.Tests.Hosting;

public sealed class DefaultLaneSeederTests
{
    /// <summary>
    /// Reports a key, and has-key, only for the provider names it was given.
    /// </summary>
    private sealed class Keys(params string[] providers) : ILlmApiKeyProvider
    {
        public Task<string?> GetApiKeyAsync(string providerName) => Task.FromResult(providers.Contains(providerName) ? "key" : null);
        public Task SetApiKeyAsync(string providerName, string apiKey) => Task.CompletedTask;
        public Task<bool> HasApiKeyAsync(string providerName) => Task.FromResult(providers.Contains(providerName));
    }

    private static LlmProvidersOptions Providers() => new()
    {
        Claude = { DefaultModel = "claude-sonnet" },
        Venice = { DefaultModel = "qwen3", DeclineFallbackModel = " venice-uncensored-model " },
        OpenAI = { DefaultModel = "gpt" },
    };

    [Fact]
    public void Seeds_cli_lanes_then_a_lane_per_keyed_provider_then_the_venice_fallback_and_tool_lanes()
    {
        var options = new CodingLaneOptions();
        // Only Claude and Venice have keys, so OpenAI gets no lane. The CLI check is true only for
        // "ClaudeCode", which yields the "claude" lane.
        new DefaultLaneSeeder(new Keys("Claude", "Venice"), Providers(), provider => provider == "ClaudeCode")
            .PostConfigure(null!, options);

        Assert.True(options.AutoSeeded);
        Assert.Equal(["claude", "anthropic", "venice", "venice-uncensored", "claude-tools"], options.Lanes.Select(l => l.Name));
        var api = options.Lanes.Single(l => l.Name == "anthropic");
        // The API lane has priority 10, and the fallback below has 12.
        Assert.Equal(("Claude API", 10, CodingModelLocation.ExternalService), (api.SelectionGroup, api.Priority, api.ModelLocation));
        var fallback = options.Lanes.Single(l => l.Name == DefaultLaneSeeder.DeclineFallbackLaneName);
        Assert.True(fallback.PreferOnDecline && fallback.ReducedRefusal);
        Assert.Equal(("venice-uncensored-model", 12), (fallback.Model, fallback.Priority));
    }

    [Fact]
    public void Configured_lanes_are_never_replaced()
    {
        var options = new CodingLaneOptions { Lanes = [new CodingLane("mine", "Ollama", "llama")] };
        // Existing lanes stay as they are, and AutoSeeded stays false even though every CLI is
        // reported present.
        new DefaultLaneSeeder(new Keys("Claude"), Providers(), _ => true).PostConfigure(null!, options);

        Assert.Equal("mine", Assert.Single(options.Lanes).Name);
        Assert.False(options.AutoSeeded);
    }
}
