namespace SydeTor.Agent.Continual;

/// <summary>What an acceptance check concluded about an objective's output.</summary>
public enum ContinualAcceptanceOutcome
{
    /// <summary>The output meets the objective.</summary>
    Complete,
    /// <summary>More work is needed before the objective is met.</summary>
    NeedsMore,
    /// <summary>No judge could evaluate the output; the output stays saved.</summary>
    EvaluationUnavailable,
}

/// <summary>An acceptance check's conclusion and its reason, which becomes the next attempt's guidance.</summary>
/// <param name="Outcome">What it concluded.</param>
/// <param name="Reason">Why.</param>
public sealed record ContinualAcceptanceVerdict(ContinualAcceptanceOutcome Outcome, string Reason)
{
    /// <summary>Whether no judge could evaluate the output.</summary>
    public bool EvaluationUnavailable { get; init; }
}

/// <summary>An objective's output, to be checked against the objective.</summary>
/// <param name="ObjectiveId">The objective.</param>
/// <param name="ObjectiveText">The objective in full.</param>
/// <param name="FinalOutput">The output to check.</param>
/// <param name="Provider">The provider the judge should use.</param>
/// <param name="Model">The model the judge should use.</param>
public sealed record ContinualAcceptanceRequest(Guid ObjectiveId, string ObjectiveText, string FinalOutput, string? Provider = null, string? Model = null)
{
    /// <summary>The objective as saved, when the caller holds it.</summary>
    public ContinualObjectiveSnapshot? Objective { get; init; }

    /// <summary>Whether the judge must use exactly <see cref="Provider"/> and <see cref="Model"/>.</summary>
    public bool RequireExactRoute { get; init; }

    /// <summary>Why the route is pinned, recorded with the verdict.</summary>
    public string? ExactRouteProvenance { get; init; }

    /// <summary>Whether the judge's calls count against the provider's invocation budget.</summary>
    public bool UseProviderInvocationBudget { get; init; }
}

/// <summary>Decides whether an objective's output completes it.</summary>
public interface IContinualObjectiveAcceptanceService
{
    /// <summary>The verdict on <paramref name="request"/>'s output.</summary>
    Task<ContinualAcceptanceVerdict> EvaluateAsync(ContinualAcceptanceRequest request, CancellationToken ct = default);
}
