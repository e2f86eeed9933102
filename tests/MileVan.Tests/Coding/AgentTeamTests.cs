/*
 * Tests AgentTeam against an in-memory store and a host that records each started turn and accepts
 * or refuses hand-backs on demand. Each test spawns agents under one parent session with only one
 * allowed to run at a time, then reports their turns finished by hand. The tests check that extra
 * agents queue and that results reach the parent together once its children are done. They also
 * check that a refused hand-back leaves the agent blocked, and how spawning and running agents
 * interact with RuntimeWorkAdmission changes.
 */
using SydeTor.Coding;
using SydeTor.Coding.Agents;

namespace MileVan.Tests.Coding;

public sealed class AgentTeamTests
{
    /// <summary>
    /// Conversation ids come from a counter, so the first agent is agent-1 and the second agent-2;
    /// every turn start succeeds.
    /// </summary>
    private sealed class Host : IAgentTeamHost
    {
        private int _next;
        public List<(string Id, string Message)> Started { get; } = [];
        public List<(string Id, string Message)> Delivered { get; } = [];
        /// <summary>
        /// Set to false to make DeliverAsync report the hand-back as refused.
        /// </summary>
        public bool AcceptDelivery { get; set; } = true;

        public Task<AgentConversation> CreateAgentConversationAsync(AgentConversationRequest request, CancellationToken ct) =>
            Task.FromResult(new AgentConversation("agent-" + Interlocked.Increment(ref _next)));

        public Task<bool> StartTurnAsync(string conversationId, string message, string? lane, string? model, CancellationToken ct)
        {
            lock (Started) Started.Add((conversationId, message));
            return Task.FromResult(true);
        }

        public void Cancel(string conversationId) { }

        public bool IsBusy(string conversationId) => false;

        public Task<bool> DeliverAsync(string conversationId, string message, CancellationToken ct)
        {
            Delivered.Add((conversationId, message));
            return Task.FromResult(AcceptDelivery);
        }
    }

    private static AgentTeam Team(Host host, RuntimeWorkAdmission? work = null)
    {
        // MaxRunning of 1 is what makes a second spawn under the same parent queue instead of run.
        var team = new AgentTeam(new InMemoryAgentTeamStore(), () => new AgentTeamOptions { MaxRunning = 1 },
            null, null, null, work);
        // The host is attached before any spawn, since a spawn creates the agent's conversation
        // and starts its turn through it.
        team.AttachHost(host);
        return team;
    }

    [Fact]
    public async Task Extra_agents_queue_and_finished_results_are_handed_back_to_the_parent_at_once()
    {
        var host = new Host();
        await using var team = Team(host);

        var first = await team.SpawnAsync("session-1", new AgentSpawnRequest { Task = "Check the parser" });
        var second = await team.SpawnAsync("session-1", new AgentSpawnRequest { Task = "Check the lexer" });
        Assert.Equal(AgentState.Running, first.State);
        Assert.Equal(AgentState.Queued, second.State);
        Assert.Contains("Check the parser", host.Started.Single().Message);

        // Finishing the first agent frees the single slot, so the queued one starts; nothing
        // reaches the parent while a sibling is still running.
        await team.ReportTurnFinishedAsync(first.Id, new AgentTurnOutcome(true, false, FinalText: "parser ok"));
        Assert.Equal(AgentState.Running, team.Get(second.Id)!.State);
        Assert.Empty(host.Delivered);

        await team.ReportTurnFinishedAsync(second.Id, new AgentTurnOutcome(true, false, FinalText: "lexer ok"));
        // Once the last child finishes, both results arrive in one message to session-1 and every
        // child is marked delivered.
        var (parent, message) = Assert.Single(host.Delivered);
        Assert.Equal("session-1", parent);
        Assert.Contains("parser ok", message);
        Assert.Contains("lexer ok", message);
        Assert.All(team.Children("session-1"), agent => Assert.True(agent.ResultDelivered));
    }

    [Fact]
    public async Task A_refused_hand_back_keeps_the_result_and_reports_the_agent_blocked()
    {
        var host = new Host { AcceptDelivery = false };
        await using var team = Team(host);
        var blocked = new List<AgentRecord>();
        // The handler collects the records that the team reports when the parent refuses a
        // hand-back.
        team.HandoffBlocked += record => { blocked.Add(record); return Task.CompletedTask; };

        var agent = await team.SpawnAsync("session-1", new AgentSpawnRequest { Task = "Summarise the logs" });
        await team.ReportTurnFinishedAsync(agent.Id, new AgentTurnOutcome(true, false, FinalText: "done"));

        var record = Assert.Single(blocked);
        // The blocked record carries a handoff state, and the result stays undelivered, so it is
        // kept rather than lost.
        Assert.Equal(AgentHandoffState.Blocked, record.Handoff!.State);
        Assert.False(team.Get(agent.Id)!.ResultDelivered);
    }

    [Fact]
    public async Task A_committed_change_holds_queued_agents_and_a_running_agent_holds_off_changes()
    {
        var work = new RuntimeWorkAdmission();
        var host = new Host();
        await using var team = Team(host, work);

        // A change begun at the current revision and committed holds new agents back, so this
        // spawn only queues.
        using (var change = work.TryBeginChange(work.Revision))
        {
            Assert.NotNull(change);
            Assert.True(change!.TryCommit());
            var queued = await team.SpawnAsync("session-1", new AgentSpawnRequest { Task = "Wait for me" });
            Assert.Equal(AgentState.Queued, queued.State);
        }

        // The 200 ms wait gives the queued agent time to start on its own once the change is
        // disposed.
        await Task.Delay(200);
        var running = Assert.Single(team.Snapshot());
        Assert.Equal(AgentState.Running, running.State);
        // While an agent runs, no change can begin; finishing its turn lets a change begin again.
        Assert.Null(work.TryBeginChange(work.Revision));

        await team.ReportTurnFinishedAsync(running.Id, new AgentTurnOutcome(true, false));
        Assert.NotNull(work.TryBeginChange(work.Revision));
    }
}
