/*
 * Checks that the checkout preparation planner asks the coding orchestrator for a command list and
 * keeps only names from the offered choices. It also records both the route it asked for and the
 * route the orchestrator reports using. The fake orchestrator is resolved from a service provider
 * and remembers the request it received. It announces a lane, then answers with one text chunk per
 * pipe-separated segment.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Commands;
using SydeTor.Coding.Projects;
using SydeTor.Coding.Routing;

namespace MileVan.Tests.Coding;

public sealed class CheckoutPreparationPlannerTests
{
    /// <summary>
    /// The answer uses '|' as a line separator, so one constructor argument can script a multi-line
    /// model reply.
    /// </summary>
    private sealed class Answering(string answer) : ICodingTurnOrchestrator
    {
        public IReadOnlyList<CodingLane> Lanes => [];
        public CodingLane ResolveLane(string name) => throw new InvalidOperationException();
        public CodingTurnRequest? Seen { get; private set; }

        public async IAsyncEnumerable<TurnEvent> RunAsync(CodingTurnRequest request, [EnumeratorCancellation] CancellationToken ct = default)
        {
            Seen = request;
            // Announcing a "backup" lane makes the actual route differ from the starting "main"
            // route, so the test can tell the two apart.
            yield return new CodingLaneSelected("t", new CodingLane("backup", "Venice", "m2"), 1);
            foreach (var line in answer.Split('|'))
                yield return new TextChunk("t", line + "\n");
            await Task.CompletedTask;
        }
    }

    private static readonly CheckoutPreparationChoice[] Choices =
    [
        new("restore", "app.csproj", ProjectCommandPurpose.Build, ProjectCommandExpectedEvidence.ProcessExit),
        new("tests", "tests.csproj", ProjectCommandPurpose.Test, ProjectCommandExpectedEvidence.Trx),
    ];

    /// <summary>
    /// The route callback is the only source of the lane "main" and model "m1" that the planning
    /// request is expected to carry.
    /// </summary>
    private static Task<CheckoutPreparationPlan> PlanAsync(Answering model) => CheckoutPreparationPlanner.PlanAsync(
        new ServiceCollection().AddSingleton<ICodingTurnOrchestrator>(model).BuildServiceProvider(),
        new CodingTurnRequest { ConversationId = "t", UserMessage = "Prepare checkout" }, Choices,
        _ => Task.FromResult(new InlineGenerationPlan(new CodingLane("main", "Venice", "m1"), null, true, 1, 2, false)),
        CancellationToken.None);

    [Fact]
    public async Task The_plan_keeps_only_listed_commands_in_the_models_order_on_the_planning_route()
    {
        // Traced: the backticked first line yields restore. The unlisted shell line is dropped,
        // the repeated restore is not added again, and tests comes last, giving restore, tests.
        var model = new Answering("1. `restore`|- rm -rf /|* restore|tests");
        var plan = await PlanAsync(model);

        Assert.Equal(["restore", "tests"], plan.Commands);
        // The planning request must carry the planned lane and model, with local inference only
        // and host tools withheld.
        Assert.Equal(("main", "m1", true, true), (model.Seen!.LaneName, model.Seen.ModelOverride, model.Seen.LocalInferenceOnly, model.Seen.HostToolsWithheld));
        Assert.Equal(("main", "backup"), (plan.StartingRoute!.Lane, plan.ActualRoute!.Lane));
        // A reply naming only one of the two offered choices is refused with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => PlanAsync(new Answering("restore")));
    }
}
