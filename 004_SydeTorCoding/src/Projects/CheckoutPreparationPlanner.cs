using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Agent.Procedures;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Commands;
using SydeTor.Coding.Routing;

namespace SydeTor.Coding.Projects;

/// <summary>
/// Plans a checkout preparation with a model: the task's planning route is read, the saved commands are listed
/// for the model, and its answer (candidate ids, one a line, in order) becomes the plan. Only listed commands
/// can be planned, and a plan leaves out no test command when one is listed.
/// </summary>
public static partial class CheckoutPreparationPlanner
{
    /// <summary>
    /// Plans which of <paramref name="choices"/> to run, in order, through the turn orchestrator of
    /// <paramref name="services"/>, with <paramref name="request"/>'s permissions and workspace, on the route
    /// <paramref name="route"/> gives; no host tool runs in the planning turn.
    /// </summary>
    public static async Task<CheckoutPreparationPlan> PlanAsync(
        IServiceProvider services,
        CodingTurnRequest request,
        IReadOnlyList<CheckoutPreparationChoice> choices,
        Func<CancellationToken, Task<InlineGenerationPlan>> route,
        CancellationToken ct)
    {
        if (choices.Count == 0)
            throw new InvalidOperationException("Save a reviewed build or test command before preparing this checkout.");
        var orchestrator = services.GetService<ICodingTurnOrchestrator>()
            ?? throw new InvalidOperationException("No model is available to plan this preparation.");
        var plan = await route(ct).ConfigureAwait(false);
        var turn = request with
        {
            UserMessage = Prompt(choices),
            AuthenticatedOriginalUserMessage = null,
            LaneName = plan.Lane.Name,
            ModelOverride = plan.Lane.Model,
            RouteProvider = plan.Lane.Provider,
            RouteModel = plan.Lane.Model,
            LocalInferenceOnly = plan.LocalInferenceOnly,
            AllowHandOff = plan.HandOffOnRefusal && plan.Fallback is not null,
            DisableRouteFallback = !plan.HandOffOnRefusal,
            HostToolsWithheld = true,
            RememberModelResponses = false,
        };
        var answer = new StringBuilder();
        CodingLane? actual = null;
        await foreach (var item in orchestrator.RunAsync(turn, ct).ConfigureAwait(false))
        {
            switch (item)
            {
                case CodingLaneSelected selected:
                    // A new attempt starts its answer afresh.
                    actual = selected.Lane;
                    answer.Clear();
                    break;
                case CodingLaneHandOff handOff:
                    actual = handOff.To;
                    answer.Clear();
                    break;
                case TextChunk chunk:
                    answer.Append(chunk.Delta);
                    break;
                case TurnErrored error:
                    throw new InvalidOperationException("The planning model failed: " + error.Message);
                case CodingLanesExhausted exhausted:
                    throw new InvalidOperationException("No planning model answered: " + exhausted.Reason);
            }
        }
        var commands = Parse(answer.ToString(), choices);
        if (commands.Count == 0)
            throw new InvalidOperationException("The planning model proposed no saved command.");
        if (choices.Any(c => c.Purpose == ProjectCommandPurpose.Test) &&
            !commands.Any(id => choices.First(c => c.CandidateId == id).Purpose == ProjectCommandPurpose.Test))
            throw new InvalidOperationException("The planning model left out the test command.");
        var starting = new AgentProcedurePlannerRoute(plan.Lane.Name, plan.Lane.Provider, plan.Lane.Model);
        return new CheckoutPreparationPlan(commands, starting,
            actual is null ? starting : new AgentProcedurePlannerRoute(actual.Name, actual.Provider, actual.Model));
    }

    private static string Prompt(IReadOnlyList<CheckoutPreparationChoice> choices)
    {
        var text = new StringBuilder()
            .AppendLine("Plan how to prepare this checkout for work: which of these saved commands to run, in order, so")
            .AppendLine("its dependencies are restored, it builds and its tests run. Use only these commands.")
            .AppendLine("Answer with the ids of the commands to run, one per line, and nothing else.")
            .AppendLine();
        foreach (var choice in choices)
            text.AppendLine($"- {choice.CandidateId} ({choice.Purpose}, from {choice.SourcePath}, evidence {choice.ExpectedEvidence})");
        return text.ToString();
    }

    /// <summary>The listed ids the answer names, one a line (list marks and quotes aside), first mention kept.</summary>
    private static IReadOnlyList<string> Parse(string answer, IReadOnlyList<CheckoutPreparationChoice> choices)
    {
        var ids = choices.Select(c => c.CandidateId).ToHashSet(StringComparer.Ordinal);
        var result = new List<string>();
        foreach (var line in answer.Split('\n'))
        {
            var id = ListMark().Replace(line.Trim(), "").Trim('`', '"', '\'', ' ');
            if (ids.Contains(id) && !result.Contains(id))
                result.Add(id);
        }
        return result;
    }

    [GeneratedRegex(@"^(?:[-*]|\d+[.)])\s+")]
    private static partial Regex ListMark();
}
