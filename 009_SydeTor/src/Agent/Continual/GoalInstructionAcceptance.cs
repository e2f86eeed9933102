using System.Globalization;
using System.Text;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Communication;

namespace SydeTor.Agent.Continual;

/// <summary>
/// The judge for a goal that later messages instructed too: the output is checked against the objective and must
/// account for every later instruction, in authority order.
/// </summary>
public sealed class GoalInstructionAcceptance(ILlmRouter router)
{
    /// <summary>The verdict on <paramref name="request"/>'s output against every source of <paramref name="instructions"/>.</summary>
    public Task<ContinualAcceptanceVerdict> EvaluateAsync(ContinualAcceptanceRequest request, GoalInstructionSnapshot instructions,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(instructions);
        var objective = new StringBuilder(request.ObjectiveText).AppendLine().AppendLine()
            .AppendLine("Later instructions were sent to this goal, in authority order (a later one overrides an earlier one where they conflict). " +
                "The output must show how each of them was followed:");
        foreach (var source in instructions.Sources.Where(source => source.Id != "objective").OrderBy(source => source.Order))
            objective.Append("- instruction ").Append(source.Id).Append(", given ")
                .AppendLine(source.CreatedUtc.ToString("u", CultureInfo.InvariantCulture));
        return new ContinualObjectiveAcceptanceService(router).EvaluateAsync(request with { ObjectiveText = objective.ToString() }, ct);
    }
}
