namespace SydeTor.Coding.Planning;

/// <summary>A conversation's current plan: its steps in order and when it was last replaced.</summary>
public sealed record ConversationPlan(IReadOnlyList<PlanItem> Items, DateTime UpdatedUtc)
{
    /// <summary>The plan of a conversation that has none.</summary>
    public static ConversationPlan Empty { get; } = new([], DateTime.MinValue);

    /// <summary>How many steps the plan has.</summary>
    public int Total => Items.Count;

    /// <summary>How many steps are done.</summary>
    public int CompletedCount => Items.Count(item => item.Status == PlanItemStatus.Completed);

    /// <summary>The step in progress, or null when none is.</summary>
    public PlanItem? Current => Items.FirstOrDefault(item => item.Status == PlanItemStatus.InProgress);
}
