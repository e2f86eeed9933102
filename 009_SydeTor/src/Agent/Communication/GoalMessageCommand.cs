namespace SydeTor.Agent.Communication;

/// <summary>A message to send to a goal. Sending the same <paramref name="Id"/> again returns the saved message.</summary>
/// <param name="Id">The command id (32 hex digits), the key that makes a retried send idempotent.</param>
/// <param name="Text">The message, 1 to 8000 characters.</param>
/// <param name="Kind">What the message asks of the goal.</param>
/// <param name="Origin">Where it came from.</param>
public sealed record GoalMessageCommand(string Id, string Text, GoalMessageKind Kind, GoalMessageOrigin Origin)
{
    /// <summary>Files attached to the message; <c>null</c> or empty for a text-only message.</summary>
    public IReadOnlyList<GoalMessageAttachment>? Attachments { get; init; }
}
