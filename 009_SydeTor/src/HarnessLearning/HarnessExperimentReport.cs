namespace SydeTor.HarnessLearning;

/// <summary>
/// A saved harness experiment: the workload it ran, the baseline revision and every trial of the baseline and the
/// candidate revisions on development and held-out checks.
/// </summary>
/// <param name="Id">The report's id.</param>
/// <param name="Workload">The workload the experiment ran (for example <c>code</c>).</param>
/// <param name="StartedAt">When it started.</param>
/// <param name="Status">How it ended (for example <c>completed</c>).</param>
/// <param name="BaselineRevisionId">The revision the candidates are compared with.</param>
/// <param name="Trials">Its trials.</param>
public sealed record HarnessExperimentReport(
    Guid Id,
    string Workload,
    DateTimeOffset StartedAt,
    string Status,
    string BaselineRevisionId,
    IReadOnlyList<HarnessTrial> Trials);

/// <summary>One verified trial of a revision.</summary>
/// <param name="RevisionId">The revision tried.</param>
/// <param name="HeldOut">Whether it ran a held-out check (else a development check).</param>
/// <param name="Score">Its verified score, 0 to 1.</param>
/// <param name="Tokens">The tokens it reported, or null when it reported no usage.</param>
public sealed record HarnessTrial(string RevisionId, bool HeldOut, double Score, long? Tokens);
