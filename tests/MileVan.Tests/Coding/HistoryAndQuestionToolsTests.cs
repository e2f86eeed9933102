/*
 * Builds a minimal container with a real capability catalog and an AsyncLocal turn-context
 * accessor, then adds the history or user-question services. StartAsync starts every hosted
 * service before returning, so whatever they register is in place before Call looks up tools by id
 * and invokes them with typed input. The history test checks that summaries cover only the period
 * named in plain words. The question test checks that an unattended turn gets the fixed no-one
 * answer instead of reaching the broker.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.History;
using SydeTor.Coding.Interaction;

namespace MileVan.Tests.Coding;

public sealed class HistoryAndQuestionToolsTests
{
    /// <summary>
    /// Returns only the sessions that the scope covers by project and by time, so period filtering
    /// is decided by HistoryScope.Covers.
    /// </summary>
    private sealed class Sessions(params HistorySessionDocument[] sessions) : IConversationHistorySource
    {
        public Task<IReadOnlyList<HistorySessionDocument>> LoadAsync(HistoryScope scope, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<HistorySessionDocument>>(
                [.. sessions.Where(s => scope.Covers(s.Project, s.CreatedUtc, s.LastActivityUtc))]);
    }

    private sealed class Answers : IUserQuestionBroker
    {
        /// <summary>
        /// Echoes the conversation id and the question, so the answer shows that the broker was
        /// reached and which turn context it saw.
        /// </summary>
        public Task<UserAnswer> AskAsync(UserQuestionRequest request, CancellationToken ct) =>
            Task.FromResult(UserAnswer.From(request.ConversationId + ":" + request.Question, null));
    }

    private static async Task<ServiceProvider> StartAsync(Action<IServiceCollection> add)
    {
        var services = new ServiceCollection();
        services.AddSingleton<ICapabilityCatalog, CapabilityCatalog>();
        services.AddSingleton<ICurrentTurnContextAccessor, AsyncLocalCurrentTurnContextAccessor>();
        add(services);
        var provider = services.BuildServiceProvider();
        foreach (var hosted in provider.GetServices<IHostedService>()) await hosted.StartAsync(default);
        return provider;
    }

    /// <summary>
    /// Single throws unless exactly one catalog entry has the id, so a missing or duplicated tool
    /// fails the test.
    /// </summary>
    private static async Task<object?> Call(ServiceProvider provider, string id, object input) =>
        await provider.GetRequiredService<ICapabilityCatalog>().All().Single(t => t.ToolId == id).Invoke(input, default);

    [Fact]
    public async Task History_tools_search_and_summarize_the_period_asked_for()
    {
        var now = DateTime.UtcNow;
        // Each session has one turn dated at its own instant. Session a is two days old and
        // session b is forty days old.
        HistorySessionDocument Session(string id, string ask, DateTime at) =>
            new(id, "Task " + id, "/repo", at, at, [new HistoryTurn(Guid.NewGuid(), ask, "done", at, at, false)]);
        await using var provider = await StartAsync(s => s
            .AddSingleton<IConversationHistorySource>(new Sessions(Session("a", "fix the parser", now.AddDays(-2)), Session("b", "old work", now.AddDays(-40))))
            .AddSydeTorConversationHistory());

        Assert.Contains("Task a", (string)(await Call(provider, "history.search", new HistorySearchInput("parser")))!);
        // "past week" covers a but not b. "last 2 months" with Digest set reaches back far enough
        // to include b.
        var week = (string)(await Call(provider, "history.summary", new HistorySummaryInput("past week")))!;
        Assert.Contains("fix the parser", week);
        Assert.DoesNotContain("old work", week);
        Assert.Contains("old work", (string)(await Call(provider, "history.summary", new HistorySummaryInput("last 2 months", Digest: true)))!);
    }

    [Fact]
    public async Task User_ask_reaches_the_broker_only_in_a_watched_turn()
    {
        await using var provider = await StartAsync(s => s.AddSingleton<IUserQuestionBroker, Answers>().AddSydeTorUserQuestions());
        var turns = provider.GetRequiredService<ICurrentTurnContextAccessor>();

        // The question tool takes the conversation id from the current turn context, as the echoed
        // "c1:" prefix shows.
        turns.Current = new CurrentTurnContext { ConversationId = "c1" };
        Assert.Equal("c1:Tabs?", ((UserAnswer)(await Call(provider, "user.ask", new UserAskInput("Tabs?")))!).Text);
        // In an unattended turn the tool returns the UserAnswer.NoOne instance itself, not an
        // echoed answer from the broker.
        turns.Current = new CurrentTurnContext { ConversationId = "c1", IsUnattended = true };
        Assert.Same(UserAnswer.NoOne, await Call(provider, "user.ask", new UserAskInput("Tabs?")));
    }
}
