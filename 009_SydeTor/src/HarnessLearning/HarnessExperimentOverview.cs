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

    /// <summary>
    /// The overviews of <paramref name="reports"/>, newest first, one per report id: each revision's trials, mean score and
    /// usage, each candidate compared with the baseline, and the decision (the candidate with the largest held-out gain
    /// among those that improved beyond noise, else the baseline).
    /// </summary>
    public static IReadOnlyList<HarnessExperimentOverview> From(IEnumerable<HarnessExperimentReport> reports) =>
        reports.DistinctBy(report => report.Id).OrderByDescending(report => report.StartedAt).Select(From).ToList();

    private static HarnessExperimentOverview From(HarnessExperimentReport report)
    {
        var revisions = report.Trials.GroupBy(trial => trial.RevisionId)
            .OrderBy(group => group.Key == report.BaselineRevisionId ? 0 : 1)
            .Select(group => new HarnessRevisionOverview(
                group.Key,
                group.Count(),
                group.Average(trial => trial.Score),
                group.Sum(trial => trial.Tokens ?? 0),
                group.Count(trial => trial.Tokens is null)))
            .ToList();
        var baseline = report.Trials.Where(trial => trial.RevisionId == report.BaselineRevisionId).ToList();
        var comparisons = revisions.Where(revision => revision.RevisionId != report.BaselineRevisionId)
            .Select(revision => Compare(revision.RevisionId, report.Trials.Where(trial => trial.RevisionId == revision.RevisionId).ToList(), baseline))
            .ToList();
        var best = comparisons.Where(comparison => comparison.Reason == HarnessComparisonReason.Improved)
            .OrderByDescending(comparison => comparison.HeldOutGain).FirstOrDefault();
        return new HarnessExperimentOverview(
            report.Id,
            report.Workload,
            report.StartedAt,
            report.Status,
            best is null
                ? $"Keep the baseline {report.BaselineRevisionId}: no candidate improved beyond noise."
                : $"Recommend {best.RevisionId}: it improved beyond noise on development and held-out checks.",
            best is not null,
            revisions,
            comparisons);
    }

    // Gain of the candidate's mean score over the baseline's on each set; the noise floor is two standard errors of
    // that difference. A set without trials of both leaves the comparison not evaluated.
    private static HarnessComparisonOverview Compare(string revisionId, List<HarnessTrial> candidate, List<HarnessTrial> baseline)
    {
        (double Gain, double Floor, bool Evaluated) Set(bool heldOut)
        {
            var c = candidate.Where(trial => trial.HeldOut == heldOut).Select(trial => trial.Score).ToList();
            var b = baseline.Where(trial => trial.HeldOut == heldOut).Select(trial => trial.Score).ToList();
            if (c.Count == 0 || b.Count == 0)
                return (0, 0, false);
            static double Variance(List<double> scores)
            {
                var mean = scores.Average();
                return scores.Count < 2 ? 0 : scores.Sum(score => (score - mean) * (score - mean)) / (scores.Count - 1);
            }
            return (c.Average() - b.Average(), 2 * Math.Sqrt(Variance(c) / c.Count + Variance(b) / b.Count), true);
        }

        var development = Set(false);
        var heldOut = Set(true);
        return new HarnessComparisonOverview(revisionId, development.Gain, development.Floor, heldOut.Gain, heldOut.Floor,
            development.Evaluated && heldOut.Evaluated);
    }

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
