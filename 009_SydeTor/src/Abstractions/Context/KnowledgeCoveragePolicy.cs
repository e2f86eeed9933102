namespace SydeTor.Abstractions.Context;

/// <summary>Judges how completely retrieval covered a request.</summary>
public static class KnowledgeCoveragePolicy
{
    /// <summary>Tag prefix by which an item fills a claim slot of the plan.</summary>
    public const string ClaimSlotTagPrefix = "claim-slot:";

    /// <summary>
    /// Coverage status: <c>empty</c> without items, <c>contested</c> when an item is contested,
    /// <c>partial</c> when the budget cut items or a lane or collection fell short, else
    /// <c>complete</c>. The stop reason names the first shortfall; each shortfall is a gap.
    /// </summary>
    public static (string Status, string? StopReason, IReadOnlyList<string> Gaps) Assess(
        int itemCount,
        bool contestedObservedPresent,
        bool budgetLimited,
        IEnumerable<string> attemptStatuses,
        IEnumerable<string> collectionStatuses)
    {
        var gaps = new List<string>();
        foreach (var status in attemptStatuses)
        {
            var gap = status switch
            {
                "completed" or "empty" => null,
                "partial" => "lane-partial",
                "timed-out" => "lane-timed-out",
                _ => "lane-failed"
            };
            if (gap is not null && !gaps.Contains(gap))
                gaps.Add(gap);
        }
        foreach (var status in collectionStatuses)
        {
            if (status != "current" && !gaps.Contains("collection-" + status))
                gaps.Add("collection-" + status);
        }
        if (budgetLimited)
            gaps.Insert(0, "budget-limited");

        var stopReason = gaps.Count > 0 ? gaps[0] : null;
        var result = itemCount == 0 ? "empty"
            : contestedObservedPresent ? "contested"
            : gaps.Count > 0 ? "partial"
            : "complete";
        return (result, stopReason, gaps);
    }

    /// <summary>Claim slots of the plan that no item fills, as <c>missing-claim-slot:NAME</c>.</summary>
    public static IEnumerable<string> MissingClaimSlots(ContextQueryPlan plan, IEnumerable<ContextItem> items)
    {
        var filled = items
            .SelectMany(static item => item.Tags)
            .Where(static tag => tag.StartsWith(ClaimSlotTagPrefix, StringComparison.OrdinalIgnoreCase))
            .Select(static tag => tag[ClaimSlotTagPrefix.Length..])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return plan.ClaimSlots
            .Where(slot => !string.IsNullOrWhiteSpace(slot) && !filled.Contains(slot))
            .Select(static slot => "missing-claim-slot:" + slot);
    }
}
