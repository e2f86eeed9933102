using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using MileVan.Hosting;
using MileVan.Hosting.Agents;
using SydeTor.Agent.Runtime;
using SydeTor.Coding;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Routing;

namespace MileVan.Tests.Hosting;

public sealed class AgentHostTests
{
    /// <summary>
    /// Returns the same one-lane set for every call, with or without a conversation id, so lane
    /// choice never varies here.
    /// </summary>
    private sealed class Lanes : ICodingLaneSource
    {
        /// <summary>
        /// The set holds one lane named "local", and "local" is passed again as the second
        /// argument; the tests send their turns to that name.
        /// </summary>
        private static readonly CodingLaneSet Set = new([new CodingLane("local", "Ollama", "small")], "local");
        public CodingLaneSet GetLanes() => Set;
        public ValueTask<CodingLaneSet> GetAdmissionLanesAsync(string conversationId, CancellationToken ct = default) => ValueTask.FromResult(Set);
        public ValueTask<CodingLaneSet> GetLanesAsync(string conversationId, CancellationToken ct = default) => ValueTask.FromResult(Set);
    }

    /// <summary>Holds each turn until released and records the prompts in the order the turns ran.</summary>
    private sealed class Gated : ICodingTurnOrchestrator
    {
        /// <summary>
        /// Records the prompts in the order turns reached the model. A concurrent queue is used
        /// because turns may run on different threads.
        /// </summary>
        public readonly ConcurrentQueue<string> Prompts = new();
        /// <summary>
        /// Continuations run asynchronously so that SetResult on the test thread does not run the
        /// held turn inline.
        /// </summary>
        public readonly TaskCompletionSource Release = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public IReadOnlyList<CodingLane> Lanes => new Lanes().GetLanes().Lanes;
        /// <summary>
        /// Every name resolves to the only lane.
        /// </summary>
        public CodingLane ResolveLane(string name) => Lanes[0];
        public async IAsyncEnumerable<TurnEvent> RunAsync(CodingTurnRequest request, [EnumeratorCancellation] CancellationToken ct = default)
        {
            // The prompt is recorded before the wait, so it shows up as soon as the turn starts,
            // even while the turn is held.
            Prompts.Enqueue(request.UserMessage);
            // Waiting with ct lets a cancelled turn stop waiting instead of hanging on Release.
            await Release.Task.WaitAsync(ct);
            yield return new CodingLaneSelected("t", Lanes[0], 1);
            yield return new TurnCompleted("t") { FinalText = "done" };
        }
    }

    /// <summary>The user presses Stop while the turn looks up its workspace, just before it reads the session.</summary>
    private sealed class StopOnResolve(string repo, Func<ConversationRunner> runner) : ICodingWorkspaceResolver
    {
        public Task<CodingWorkspace> ResolveAsync(string conversationId, CancellationToken ct = default)
        {
            // Cancelling here puts Stop between the workspace lookup and the session read.
            // runner() is called only now because the runner is created after the provider is
            // built.
            runner().Cancel();
            return Task.FromResult(new CodingWorkspace { RepositoryRoot = repo });
        }
    }

    [Fact]
    public async Task A_turn_sent_to_a_busy_agent_is_queued_on_its_runner_and_runs_after_the_first()
    {
        using var profile = new TempProfile();
        var repo = Directory.CreateDirectory(Path.Combine(profile.Paths.RootDirectory, "repo")).FullName;
        Directory.CreateDirectory(profile.Paths.SessionsDirectory);
        var catalog = new WorkspaceSessionCatalog(profile.Paths);
        var parent = await catalog.CreateAsync(repo);
        var model = new Gated();
        // The Gated instance itself is registered, so the test keeps a handle on it and can
        // release it.
        await using var services = new ServiceCollection().AddLogging().AddSingleton(profile.Paths).AddSingleton(catalog)
            .AddSingleton(new FileTaskOwnership(profile.Paths)).AddSingleton<IConversationStore, FileConversationStore>().AddSingleton<ICodingLaneSource, Lanes>()
            .AddSingleton<ICodingTurnOrchestrator>(model).BuildServiceProvider();
        await using var pool = new ConversationRunnerPool(services);
        var team = new AgentTeam(new JsonFileAgentTeamStore(profile.Paths.AgentsDirectory), () => new AgentTeamOptions());
        var host = new MileVanAgentHost(team, catalog, new AppPreferencesStore(profile.Paths), pool,
            Options.Create(new CodingOptions()), profile.Paths);
        var agent = await host.CreateConversationAsync(parent.Id, "Agent", "local", null, default);

        Assert.True(await host.StartTurnAsync(agent, "first", null, null, default));
        // The second turn is accepted while the first is held at Release.
        Assert.True(await host.StartTurnAsync(agent, "second", null, null, default));
        Assert.True(host.IsBusy(agent));
        // Exactly one message waits behind the held turn.
        Assert.Single(pool.TryGetRunner(agent)!.QueuedMessages);

        // Release stays completed once set, so this one call also lets the queued second turn
        // through.
        model.Release.SetResult();
        // Polls up to 250 times at 20 ms, about 5 seconds, until both prompts are seen and the
        // host is idle.
        for (var i = 0; (model.Prompts.Count < 2 || host.IsBusy(agent)) && i < 250; i++) await Task.Delay(20);
        Assert.Equal(["first", "second"], model.Prompts);
        Assert.False(host.IsBusy(agent));
    }

    [Fact]
    public async Task A_turn_stopped_before_its_session_is_read_ends_as_stopped_and_frees_the_runner()
    {
        using var profile = new TempProfile();
        var repo = Directory.CreateDirectory(Path.Combine(profile.Paths.RootDirectory, "repo")).FullName;
        Directory.CreateDirectory(profile.Paths.SessionsDirectory);
        var catalog = new WorkspaceSessionCatalog(profile.Paths);
        var session = await catalog.CreateAsync(repo);
        // Starts as null. The resolver's closure reads it only when a turn resolves its workspace,
        // and by then it has been assigned.
        ConversationRunner? runner = null;
        await using var services = new ServiceCollection().AddLogging().AddSingleton(profile.Paths).AddSingleton(catalog)
            .AddSingleton(new FileTaskOwnership(profile.Paths)).AddSingleton<ICodingLaneSource, Lanes>()
            .AddSingleton<ICodingTurnOrchestrator>(new Gated())
            .AddSingleton<ICodingWorkspaceResolver>(new StopOnResolve(repo, () => runner!)).BuildServiceProvider();
        // Assigning to both names lets the closure see the runner and lets await using dispose it.
        await using var _runner = runner = new ConversationRunner(services, session.Id);

        Assert.True(runner.TrySend("carry on", "local", isContinuation: true));
        for (var i = 0; runner.IsRunning && i < 250; i++) await Task.Delay(20);

        Assert.Equal((false, "Stopped"), (runner.IsRunning, runner.JobState));
    }
}
