using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting;
using SydeTor.LlmRouting.Configuration;

namespace MileVan.Tests.LlmRouting;

public sealed class RoutingRegistrationTests
{
    private sealed class Usage : ILlmUsageTracker
    {
        public List<LlmUsageRecord> Records { get; } = [];
        public Task TrackUsageAsync(LlmUsageRecord record) { Records.Add(record); return Task.CompletedTask; }
        public Task<List<LlmUsageRecord>> GetRecentUsageAsync(string? functionType = null, int limit = 100) => Task.FromResult(Records);
        public Task<LlmCostSummary> GetCostSummaryAsync(string? functionType = null, DateTime? startDate = null, DateTime? endDate = null) => Task.FromResult(new LlmCostSummary());
        public Task<List<LlmCostBreakdown>> GetCostBreakdownAsync(TimeSpan period, string groupBy = "function") => Task.FromResult(new List<LlmCostBreakdown>());
        public Task<List<LlmCostBreakdown>> GetCostBreakdownAsync(DateTime startDate, DateTime endDate, string groupBy = "function") => Task.FromResult(new List<LlmCostBreakdown>());
    }

    [Fact]
    public async Task TheOllamaAddressSettingLeadsTheRoutedTurnToThatServer()
    {
        using var server = new LoopbackServer((path, _) => path switch
        {
            "/api/tags" => """{"models":[{"name":"stub:latest","digest":"sha256:1","size":1}]}""",
            _ => """{"model":"stub:latest","message":{"role":"assistant","content":"You said: hi"},"done":true,"prompt_eval_count":1,"eval_count":3}""",
        });
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["LlmProviders:Ollama:Endpoint"] = server.Endpoint })
            .Build();
        var usage = new Usage();
        var services = new ServiceCollection();
        services.AddLogging();
        // The Ollama endpoint comes only from configuration, so the stub address must be the one
        // used.
        services.Configure<OllamaProviderOptions>(configuration.GetSection("LlmProviders:Ollama"));
        services.AddSydeTorLlmRouting(o =>
        {
            o.UseUsageTracker(_ => usage);
            o.Ollama = OllamaRegistration.NativeToolsAndAdvisor;
            // Ollama is the only provider registered here.
            o.IncludeToolUseProviders = true;
        });
        await using var provider = services.BuildServiceProvider();

        var ollama = Assert.Single(provider.GetRequiredService<ILlmProviderRegistry>().GetAllProviders());
        Assert.Equal(["stub:latest"], await ollama.GetAvailableModelsAsync());
        using var scope = provider.CreateScope();
        var answer = await scope.ServiceProvider.GetRequiredService<ILlmRouter>().ChatWithToolsAsync("coding-assistant", new ChatToolUseRequest
        {
            Options = new LlmRouterOptions { OverrideProvider = "ollama", OverrideModel = "stub" },
            Messages = [ChatMessage.Text(ChatRole.User, "hi")],
        });

        Assert.Equal("You said: hi", answer.Text);
        var record = Assert.Single(usage.Records);
        // Total tokens are 1 prompt + 3 generated = 4. The record carries the provider's own name,
        // even though the override gave it in lower case.
        Assert.Equal(("coding-assistant", "Ollama", 4), (record.FunctionType, record.Provider, record.TotalTokens));
        // The model is sent as given, without ":latest" appended.
        Assert.Equal("stub", (string?)server.Requests.Single(r => r.Path == "/api/chat").Body!["model"]);
    }
}
