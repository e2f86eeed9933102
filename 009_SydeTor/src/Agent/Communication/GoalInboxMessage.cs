namespace SydeTor.Agent.Communication;

/// <summary>A message saved in a goal's inbox, with its delivery state.</summary>
public sealed record GoalInboxMessage(
    string Id,
    Guid GoalId,
    long Sequence,
    GoalMessageKind Kind,
    string Text,
    GoalMessageOrigin Origin,
    DateTimeOffset CreatedUtc,
    GoalDeliveryState State)
{
    /// <summary>The delivery that handed it to the working goal, once delivered.</summary>
    public string? DeliveryId { get; init; }

    /// <summary>A note on the delivery (for example why it waits).</summary>
    public string? DeliveryDetail { get; init; }

    /// <summary>Why an attachment could not be delivered, when one could not.</summary>
    public string? AttachmentIssue { get; init; }

    /// <summary>The files attached, or <c>null</c>.</summary>
    public IReadOnlyList<GoalMessageAttachment>? Attachments { get; init; }
}
