/*
 * Turns the agent team into six tools a conversation can call, each a descriptor whose handler
 * forwards its input to one AgentTeam method. The calling conversation becomes the parent of the
 * agents these tools start or query. Its id is fetched from the supplied delegate each time a
 * handler runs, not when the descriptors are built, so one set of descriptors serves whichever
 * conversation's turn is active. Create is an iterator, so the descriptors are only built as the
 * caller enumerates them.
 */
using SydeTor.Agent.Catalog;

namespace SydeTor.Coding.Agents;

/// <summary>
/// The agents tools: <c>agents.spawn</c>, <c>agents.wait</c>, <c>agents.status</c>, <c>agents.send</c>,
/// <c>agents.cancel</c> and <c>agents.list</c>, over the <see cref="AgentTeam"/>. The calling conversation
/// is the agents' parent, read from <paramref name="conversationId"/> at call time.
/// </summary>
public static class AgentTool
{
    /// <summary>agents.wait: the agents to wait for (none: this conversation's unfinished ones), all or the first.</summary>
    public sealed record WaitInput(IReadOnlyList<string>? AgentIds = null, bool All = true, int TimeoutSeconds = 0);

    /// <summary>agents.status and agents.cancel: one agent.</summary>
    public sealed record AgentInput(string AgentId);

    /// <summary>agents.send: a follow-up for one agent.</summary>
    public sealed record SendInput(string AgentId, string Message);

    /// <summary>agents.list: this conversation's agents.</summary>
    public sealed record ListInput;

    public static IEnumerable<ToolDescriptor> Create(AgentTeam team, Func<string?> conversationId)
    {
        // Runs inside each handler before any team call, so a tool invoked outside a turn, when
        // the delegate yields null, throws ToolCallNotDispatchedException and never reaches the
        // team.
        string Conversation() => conversationId()
            ?? throw new ToolCallNotDispatchedException("Agents can be started and controlled only during a conversation turn.");

        // Spawn is classed Delegated and as an agent state change because it starts a new agent
        // whose work runs outside this call.
        yield return ToolDescriptor.Create<AgentSpawnRequest, AgentRecord>(
            "agents.spawn", "agents",
            "Start an agent: a full coding agent in its own session that works on a complete, self-contained task and returns at once with its id. Optional: agent (a role), title, lane, model, isolation \"worktree\" (its own git worktree and branch), independent (follow-up work not handed back).",
            ToolCostClass.Delegated, ToolSideEffect.AgentStateChange,
            (input, ct) => team.SpawnAsync(Conversation(), input, ct),
            ["agents", "spawn", "delegate", "subagent"]);

        // A missing agentIds list is passed as an empty list, which WaitInput documents as meaning
        // this conversation's unfinished agents. TimeoutSeconds is converted directly, so the
        // default 0 becomes TimeSpan.Zero. Marked longRunning because the call may block until
        // agents finish.
        yield return ToolDescriptor.Create<WaitInput, IReadOnlyList<AgentRecord>>(
            "agents.wait", "agents",
            "Wait until the agents this conversation started finish (agentIds, or all unfinished ones; all=false returns when the first does) or timeoutSeconds pass, and return their results.",
            ToolCostClass.Free, ToolSideEffect.ReadOnly,
            (input, ct) => team.WaitAsync(Conversation(), input.AgentIds ?? [], input.All, TimeSpan.FromSeconds(input.TimeoutSeconds), ct),
            ["agents", "wait", "result"], longRunning: true);

        // Status is synchronous, so its result is wrapped in Task.FromResult and the cancellation
        // token is discarded.
        yield return ToolDescriptor.Create<AgentInput, AgentRecord>(
            "agents.status", "agents",
            "Show one agent this conversation started: its state, activity, result or error.",
            ToolCostClass.Free, ToolSideEffect.ReadOnly,
            (input, _) => Task.FromResult(team.Status(Conversation(), input.AgentId)),
            ["agents", "status"]);

        // Delegated like spawn, since a finished agent answers the message in a new turn.
        yield return ToolDescriptor.Create<SendInput, AgentRecord>(
            "agents.send", "agents",
            "Send a follow-up message to an agent this conversation started; a running agent takes it at its next step, a finished one answers in a new turn.",
            ToolCostClass.Delegated, ToolSideEffect.AgentStateChange,
            (input, ct) => team.SendAsync(Conversation(), input.AgentId, input.Message, ct),
            ["agents", "send", "message"]);

        // Cancel changes agent state yet is costed Free; stopping the agent's own descendants is
        // left to the team.
        yield return ToolDescriptor.Create<AgentInput, AgentRecord>(
            "agents.cancel", "agents",
            "Stop an agent this conversation started, and the agents it started.",
            ToolCostClass.Free, ToolSideEffect.AgentStateChange,
            (input, ct) => team.CancelAsync(Conversation(), input.AgentId, ct),
            ["agents", "cancel", "stop"]);

        // The only descriptor marked idempotent; Children is synchronous, so its list is wrapped
        // in a completed task.
        yield return ToolDescriptor.Create<ListInput, IReadOnlyList<AgentRecord>>(
            "agents.list", "agents",
            "List the agents this conversation started, newest first, with their state.",
            ToolCostClass.Free, ToolSideEffect.ReadOnly,
            (_, _) => Task.FromResult(team.Children(Conversation())),
            ["agents", "list"], idempotent: true);
    }
}
