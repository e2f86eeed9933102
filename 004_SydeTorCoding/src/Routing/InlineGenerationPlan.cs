namespace SydeTor.Coding.Routing;

/// <summary>
/// The route one inline generation (an editor completion or a preparation plan) runs on, read from the task
/// when it starts: the lane and model to start on, the fallback lane used when that model refuses (only when
/// hand-off is on), whether only local models may run, and the task's route revisions it was read at.
/// </summary>
/// <param name="Lane">The starting lane, carrying the chosen model.</param>
/// <param name="Fallback">The lane a refusal hands off to, or null when there is none.</param>
/// <param name="LocalInferenceOnly">Whether the task allows only local models.</param>
/// <param name="StartingPreferenceRevision">The task's starting-route preference revision.</param>
/// <param name="DestinationRevision">The task's destination revision.</param>
/// <param name="HandOffOnRefusal">Whether a refusal may hand off to <paramref name="Fallback"/>.</param>
public sealed record InlineGenerationPlan(
    CodingLane Lane,
    CodingLane? Fallback,
    bool LocalInferenceOnly,
    long StartingPreferenceRevision,
    long DestinationRevision,
    bool HandOffOnRefusal);
