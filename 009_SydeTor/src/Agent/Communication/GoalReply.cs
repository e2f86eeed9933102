using System.Text.Json.Serialization;

namespace SydeTor.Agent.Communication;

/// <summary>Who wrote a reply in a goal thread.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<GoalReplyOrigin>))]
public enum GoalReplyOrigin
{
    /// <summary>The working goal's agent.</summary>
    Agent,
    /// <summary>An automatic status notice of the host.</summary>
    CodeStatus,
}

/// <summary>A reply in a goal thread, answering one message.</summary>
public sealed record GoalReply(
    string Id,
    Guid GoalId,
    long Sequence,
    string MessageId,
    string Text,
    GoalDeliveryState Disposition,
    GoalReplyOrigin Origin,
    DateTimeOffset CreatedUtc);
