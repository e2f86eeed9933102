namespace SydeTor.HarnessLearning;

/// <summary>
/// What a retained harness experiment shows: its trials, token use, scores per revision and the
/// selection decision drawn from comparing candidates with the baseline.
/// </summary>
/// <param name="Id">The report's id.</param>
/// <param name="Workload">The workload the experiment ran.</param>
/// <param name="StartedAt">When it started.</param>
/// <param name="Status">How it ended.</param>
/// <param name="Decision">The selection decision, in words.</param>
/// <param name="HasRecommendation">Whether it recommends a candidate revision.</param>
/// <param name="Revisions">Scores and usage per revision, baseline included.</param>
/// <param name="Comparisons">Each candidate compared with the baseline.</param>
public sealed record HarnessExperimentOverview(
    Guid Id,
    string Workload,
    DateTimeOffset StartedAt,
    string Status,
    string Decision,
    bool HasRecommendation,
    IReadOnlyList<HarnessRevisionOverview> Revisions,
    IReadOnlyList<HarnessComparisonOverview> Comparisons)
{
    /// <summary>All trials of all revisions.</summary>
    public int Trials => Revisions.Sum(revision => revision.Trials);

    /// <summary>Tokens reported by all trials.</summary>
    public long ReportedTokens => Revisions.Sum(revision => revision.ReportedTokens);

    /// <summary>Trials that reported no usage.</summary>
    public int UnknownUsageTrials => Revisions.Sum(revision => revision.UnknownUsageTrials);

    /// <summary>Says in a sentence why a comparison came out as it did.</summary>
    public static string Explain(HarnessComparisonReason reason) => reason switch
    {
        HarnessComparisonReason.Improved => "Improved beyond noise on both development and held-out checks.",
        HarnessComparisonReason.DevelopmentWithinNoise => "The development gain is within the noise floor.",
        HarnessComparisonReason.HeldOutWithinNoise => "The development gain did not hold on held-out checks.",
        _ => "Not enough trials to compare.",
    };
}

/// <summary>The verified score and usage of one revision.</summary>
/// <param name="RevisionId">The revision.</param>
/// <param name="Trials">Its trials.</param>
/// <param name="Score">Its mean verified score, 0 to 1.</param>
/// <param name="ReportedTokens">Tokens its trials reported.</param>
/// <param name="UnknownUsageTrials">Its trials that reported no usage.</param>
public sealed record HarnessRevisionOverview(string RevisionId, int Trials, double Score, long ReportedTokens, int UnknownUsageTrials);

/// <summary>One candidate revision compared with the baseline.</summary>
/// <param name="RevisionId">The candidate.</param>
/// <param name="DevelopmentGain">Its score gain on development checks.</param>
/// <param name="DevelopmentNoiseFloor">The gain below which development results are noise.</param>
/// <param name="HeldOutGain">Its score gain on held-out checks.</param>
/// <param name="HeldOutNoiseFloor">The gain below which held-out results are noise.</param>
/// <param name="Evaluated">Whether both sets had trials to compare.</param>
public sealed record HarnessComparisonOverview(
    string RevisionId,
    double DevelopmentGain,
    double DevelopmentNoiseFloor,
    double HeldOutGain,
    double HeldOutNoiseFloor,
    bool Evaluated = true)
{
    /// <summary>Why the comparison came out as it did.</summary>
    public HarnessComparisonReason Reason =>
        !Evaluated ? HarnessComparisonReason.NotEvaluated
        : DevelopmentGain <= DevelopmentNoiseFloor ? HarnessComparisonReason.DevelopmentWithinNoise
        : HeldOutGain <= HeldOutNoiseFloor ? HarnessComparisonReason.HeldOutWithinNoise
        : HarnessComparisonReason.Improved;
}

/// <summary>Why a candidate revision was or was not preferred to the baseline.</summary>
public enum HarnessComparisonReason
{
    NotEvaluated,
    DevelopmentWithinNoise,
    HeldOutWithinNoise,
    Improved
}
