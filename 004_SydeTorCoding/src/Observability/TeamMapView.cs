using SydeTor.Coding.Agents;
using SydeTor.Coding.Routing;

namespace SydeTor.Coding.Observability;

/// <summary>
/// One agent on the team map: the agent, the agent on the map that started it (null for a team's first agents and
/// for one whose starter is not shown), and whether it is shown only as the context of a matching agent below it.
/// </summary>
public sealed record TeamMapNode(AgentRecord Agent, string? ParentAgentId, bool ContextOnly);

/// <summary>One team on the map: the agents under one root conversation, oldest first.</summary>
public sealed record TeamMapGroup(string RootId, IReadOnlyList<TeamMapNode> Nodes);

/// <summary>
/// The team map: the agents that match, clustered by the conversation they work for, with the agents above each
/// match as context. <see cref="Total"/> counts every matching agent, <see cref="Hidden"/> those left out by the
/// limit.
/// </summary>
public sealed record TeamMapView(IReadOnlyList<TeamMapGroup> Groups, int Total, int Hidden)
{
    /// <summary>
    /// The map of <paramref name="agents"/>: all of them, or only those still at work or waiting on the person
    /// (<paramref name="all"/> false); only those whose title, task, role, lane, model or activity holds
    /// <paramref name="search"/>; the <paramref name="limit"/> most recently updated.
    /// </summary>
    public static TeamMapView Build(IReadOnlyList<AgentRecord> agents, bool all, int limit, string? search)
    {
        var byId = new Dictionary<string, AgentRecord>(StringComparer.Ordinal);
        foreach (var agent in agents) byId.TryAdd(agent.Id, agent);
        var words = search?.Trim() ?? "";
        var matches = byId.Values
            .Where(a => all || !a.IsTerminal || Tone(a) == "attention")
            .Where(a => words.Length == 0 || Matches(a, words))
            .OrderByDescending(a => a.UpdatedUtc)
            .ToList();
        var shown = matches.Take(Math.Max(0, limit)).ToList();
        var nodes = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var agent in shown) nodes[agent.Id] = false;
        foreach (var agent in shown)
        {
            // The agents that started a match stay on the map as its context, up to the root conversation.
            var seen = new HashSet<string>(StringComparer.Ordinal) { agent.Id };
            for (var parent = agent.ParentId; byId.TryGetValue(parent, out var starter) && seen.Add(parent); parent = starter.ParentId)
                nodes.TryAdd(parent, true);
        }
        var groups = nodes
            .Select(n => byId[n.Key])
            .GroupBy(a => a.RootId, StringComparer.Ordinal)
            .Select(g => new TeamMapGroup(g.Key, g
                .OrderBy(a => a.CreatedUtc).ThenBy(a => a.Id, StringComparer.Ordinal)
                .Select(a => new TeamMapNode(a, nodes.ContainsKey(a.ParentId) && a.ParentId != a.Id ? a.ParentId : null, nodes[a.Id]))
                .ToList()))
            .OrderByDescending(g => g.Nodes.Max(n => n.Agent.UpdatedUtc))
            .ToList();
        return new TeamMapView(groups, matches.Count, matches.Count - shown.Count);
    }

    /// <summary>The agent's tone on the map: "working", "attention", "failed", "stopped" or "finished".</summary>
    public static string Tone(AgentRecord agent)
    {
        if (agent.Handoff?.State is AgentHandoffState.NeedsUserInput or AgentHandoffState.Blocked)
            return "attention";
        return agent.State switch
        {
            AgentState.Queued or AgentState.Running => "working",
            AgentState.Failed or AgentState.Interrupted => "failed",
            AgentState.Cancelled => "stopped",
            _ => agent.Handoff?.State is AgentHandoffState.Failed ? "attention" : "finished",
        };
    }

    /// <summary>The agent's state in a few words, e.g. "Working: reading files".</summary>
    public static string Status(AgentRecord agent)
    {
        if (agent.Handoff?.State is AgentHandoffState.NeedsUserInput or AgentHandoffState.Blocked)
            return "Needs you" + (agent.Handoff.Attention is { Length: > 0 } attention ? ": " + attention : "");
        return agent.State switch
        {
            AgentState.Queued => "Waiting to start",
            AgentState.Running => agent.Activity is { Length: > 0 } activity ? "Working: " + activity : "Working",
            AgentState.Failed => agent.Error is { Length: > 0 } error ? "Failed: " + error : "Failed",
            AgentState.Interrupted => "Interrupted",
            AgentState.Cancelled => "Stopped",
            _ => agent.Handoff?.State is AgentHandoffState.Failed ? "Finished; the result was not handed back" : "Finished",
        };
    }

    /// <summary>Where a model runs, in words.</summary>
    public static string LocationLabel(CodingModelLocation location) => location switch
    {
        CodingModelLocation.ThisComputer => "This computer",
        CodingModelLocation.SelfOwned => "Your server",
        CodingModelLocation.ExternalService => "Cloud",
        CodingModelLocation.BuiltIn => "Provider's service",
        _ => "Location unknown",
    };

    private static bool Matches(AgentRecord agent, string words) =>
        new[] { agent.Title, agent.Task, agent.Agent, agent.Lane, agent.Model, agent.Activity }
            .Any(text => text?.Contains(words, StringComparison.OrdinalIgnoreCase) == true);
}
