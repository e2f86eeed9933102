/*
 * Checks the team map. With all false and a limit of one, it keeps the newest working agent,
 * counts the other as hidden, and adds that agent's idle starter as a context-only node with no
 * parent. A search over all agents matches task text regardless of case.
 */
using SydeTor.Coding.Agents;
using SydeTor.Coding.Observability;

namespace MileVan.Tests.Coding;

public sealed class TeamMapViewTests
{
    private static AgentRecord Agent(string id, string parent, AgentState state, int minutes) => new()
    {
        Id = id, ParentId = parent, RootId = "root", Title = id, Task = "task " + id, State = state,
        CreatedUtc = DateTime.UtcNow.AddMinutes(minutes), UpdatedUtc = DateTime.UtcNow.AddMinutes(minutes),
    };

    [Fact]
    public void Active_map_keeps_the_starters_of_working_agents_as_context_and_counts_what_the_limit_hides()
    {
        var agents = new[]
        {
            Agent("lead", "root", AgentState.Idle, 0),
            Agent("worker", "lead", AgentState.Running, 1),
            Agent("helper", "lead", AgentState.Queued, 2),
            Agent("done", "root", AgentState.Idle, 3),
        };

        // Worker and helper are the two working agents; the limit keeps helper, created later,
        // hides worker, and brings in lead as context.
        var map = TeamMapView.Build(agents, all: false, limit: 1, search: null);

        var nodes = map.Groups.Single().Nodes;
        Assert.Equal((2, 1), (map.Total, map.Hidden));
        Assert.Equal(["lead", "helper"], nodes.Select(n => n.Agent.Id));
        Assert.True(nodes[0].ContextOnly);
        Assert.Null(nodes[0].ParentAgentId);
        Assert.Equal("lead", nodes[1].ParentAgentId);
        // With all agents included, the search TASK DONE matches only the idle agent whose task is
        // task done.
        Assert.Equal(["done"], TeamMapView.Build(agents, all: true, limit: 10, search: "TASK DONE").Groups.Single().Nodes.Select(n => n.Agent.Id));
    }
}
