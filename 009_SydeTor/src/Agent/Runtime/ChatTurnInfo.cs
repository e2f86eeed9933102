using System.Text.Json.Serialization;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// One exchange of a stored conversation: the person's prompt (or a continuation) and, once the turn
/// completes, the assistant's reply.
/// </summary>
public sealed record ChatTurnInfo
{
    [JsonConstructor]
    public ChatTurnInfo(
        Guid id, string conversationId, int sequence, string userText, string? assistantText,
        Guid? profileId, string? reasoningContent, DateTime createdUtc, DateTime? completedUtc,
        string? metadataJson, string? imagesJson, string? filesJson, string? usageJson,
        IReadOnlyList<TurnImageAttachment>? images, IReadOnlyList<TurnFileAttachment>? files,
        bool isContinuation)
    {
        Id = id;
        ConversationId = conversationId;
        Sequence = sequence;
        UserText = userText;
        AssistantText = assistantText;
        ProfileId = profileId;
        ReasoningContent = reasoningContent;
        CreatedUtc = createdUtc;
        CompletedUtc = completedUtc;
        MetadataJson = metadataJson;
        ImagesJson = imagesJson;
        FilesJson = filesJson;
        UsageJson = usageJson;
        Images = images;
        Files = files;
        IsContinuation = isContinuation;
    }

    public Guid Id { get; init; }
    public string ConversationId { get; init; }

    /// <summary>Zero-based position of the turn in its conversation.</summary>
    public int Sequence { get; init; }

    public string UserText { get; init; }

    /// <summary>The reply; null until the turn completes.</summary>
    public string? AssistantText { get; init; }

    public Guid? ProfileId { get; init; }
    public string? ReasoningContent { get; init; }
    public DateTime CreatedUtc { get; init; }
    public DateTime? CompletedUtc { get; init; }
    public string? MetadataJson { get; init; }
    public string? ImagesJson { get; init; }
    public string? FilesJson { get; init; }
    public string? UsageJson { get; init; }
    public IReadOnlyList<TurnImageAttachment>? Images { get; init; }
    public IReadOnlyList<TurnFileAttachment>? Files { get; init; }

    /// <summary>Whether the turn continued earlier work rather than carrying a new prompt.</summary>
    public bool IsContinuation { get; init; }
}
