namespace SydeTor.Coding.Planning;

/// <summary>Where one step of a conversation's plan stands.</summary>
public enum PlanItemStatus
{
    Pending,
    InProgress,
    Completed,
}
