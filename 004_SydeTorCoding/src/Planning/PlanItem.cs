namespace SydeTor.Coding.Planning;

/// <summary>One step of a conversation's plan.</summary>
public sealed record PlanItem(string Content, PlanItemStatus Status);
