namespace SydeTor.Abstractions.Collaboration;

/// <summary>
/// Optional help for a conversation's turns: opinions from other models before the work starts,
/// and a read-only review before the final answer.
/// </summary>
public sealed record TurnAssistanceOptions
{
    /// <summary>The most opinions one turn asks for.</summary>
    public const int MaxOpinions = 4;

    /// <summary>Ask other models for approaches before work starts.</summary>
    public bool GetOpinionsFirst { get; set; }

    /// <summary>Let the host pick the opinion models instead of <see cref="OpinionModels"/>.</summary>
    public bool RecommendOpinionModels { get; set; } = true;

    /// <summary>How many opinions the host picks when it recommends them.</summary>
    public int OpinionCount { get; set; } = 1;

    /// <summary>The pinned opinion models.</summary>
    public IReadOnlyList<AssistanceModelChoice> OpinionModels { get; set; } = [];

    /// <summary>Have a fresh agent review the work read-only before the final answer.</summary>
    public bool ReviewBeforeFinishing { get; set; }

    /// <summary>Let the host pick the reviewer instead of <see cref="Reviewer"/>.</summary>
    public bool RecommendReviewer { get; set; } = true;

    /// <summary>The pinned reviewer.</summary>
    public AssistanceModelChoice? Reviewer { get; set; }

    /// <summary>Whether any help is on.</summary>
    public bool Enabled => GetOpinionsFirst || ReviewBeforeFinishing;

    /// <summary>A short description of the help that is on, e.g. "2 opinions · Review (auto)".</summary>
    public string Summary
    {
        get
        {
            var parts = new List<string>();
            if (GetOpinionsFirst)
            {
                var count = RecommendOpinionModels ? OpinionCount : OpinionModels.Count;
                parts.Add((count == 1 ? "1 opinion" : $"{count} opinions") + (RecommendOpinionModels ? " (auto)" : ""));
            }
            if (ReviewBeforeFinishing)
                parts.Add(RecommendReviewer || Reviewer is null ? "Review (auto)" : $"Review by {Reviewer.Model}");
            return parts.Count == 0 ? "Off" : string.Join(" · ", parts);
        }
    }

    /// <summary>The problem that keeps these options from being used, or null when they are valid.</summary>
    public string? Validate()
    {
        if (GetOpinionsFirst)
        {
            if (RecommendOpinionModels && (OpinionCount < 1 || OpinionCount > MaxOpinions))
                return $"Choose between 1 and {MaxOpinions} opinions.";
            if (!RecommendOpinionModels && OpinionModels.Count == 0)
                return "Pick at least one opinion model, or choose Recommended.";
            if (!RecommendOpinionModels && OpinionModels.Count > MaxOpinions)
                return $"Pick up to {MaxOpinions} opinion models.";
        }
        if (ReviewBeforeFinishing && !RecommendReviewer && Reviewer is null)
            return "Pick a review model, or choose Auto.";
        return null;
    }
}
