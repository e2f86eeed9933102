namespace SydeTor.Coding.Planning;

/// <summary>The wire names of plan statuses and the rules every stored or proposed plan is brought to.</summary>
public static class ConversationPlanRules
{
    /// <summary>The wire name of <paramref name="status"/>: pending, in_progress or completed.</summary>
    public static string Format(PlanItemStatus status) => status switch
    {
        PlanItemStatus.InProgress => "in_progress",
        PlanItemStatus.Completed => "completed",
        _ => "pending",
    };

    /// <summary>
    /// Trims each step and reads its status. A blank step or an unknown status is an error when
    /// <paramref name="strict"/>; otherwise the blank step is dropped and the unknown status reads as pending.
    /// </summary>
    /// <returns>The steps, or null with the reason when a strict read fails.</returns>
    public static (IReadOnlyList<PlanItem>? Items, string? Error) Normalize(
        IEnumerable<(string Content, string Status)> items, bool strict)
    {
        var result = new List<PlanItem>();
        foreach (var (content, status) in items)
        {
            var text = content?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                if (strict) return (null, "Every plan step needs text.");
                continue;
            }

            var parsed = Parse(status);
            if (parsed is null && strict) return (null, $"Unknown plan status '{status}'. Use pending, in_progress or completed.");
            result.Add(new PlanItem(text, parsed ?? PlanItemStatus.Pending));
        }

        return (result, null);
    }

    private static PlanItemStatus? Parse(string? status) => status?.Trim().ToLowerInvariant() switch
    {
        "pending" => PlanItemStatus.Pending,
        "in_progress" => PlanItemStatus.InProgress,
        "completed" => PlanItemStatus.Completed,
        _ => null,
    };
}
