namespace SydeTor.Agent.Runtime;

/// <summary>The person-facing record of conversations: headers, turns and per-conversation state.</summary>
public interface IConversationStore
{
    Task<ChatConversationInfo> CreateAsync(Guid? profileId = null, CancellationToken ct = default);

    /// <summary>The conversation with this id, created with <paramref name="title"/> when it does not exist yet.</summary>
    Task<ChatConversationInfo> GetOrCreateAsync(string conversationId, string title, Guid? profileId = null, CancellationToken ct = default);

    Task<ChatConversationInfo?> GetAsync(string conversationId, CancellationToken ct = default);

    /// <summary>The most recently active conversations, newest first.</summary>
    Task<IReadOnlyList<ChatConversationInfo>> ListRecentAsync(int take = 25, CancellationToken ct = default);

    /// <summary>The id of the most recently active conversation; null when there is none.</summary>
    Task<string?> GetLatestIdAsync(CancellationToken ct = default);

    Task<IReadOnlyList<ChatConversationSearchResult>> SearchAsync(string query, int take = 50, CancellationToken ct = default);

    /// <summary>The conversation's turns in order.</summary>
    Task<IReadOnlyList<ChatTurnInfo>> LoadTurnsAsync(string conversationId, CancellationToken ct = default);

    Task<ChatTurnInfo> AppendUserTurnAsync(string conversationId, string userText,
        IReadOnlyList<TurnImageAttachment>? images = null,
        IReadOnlyList<TurnFileAttachment>? files = null,
        CancellationToken ct = default);

    /// <summary>Appends a turn that continues the work without a new prompt from the person.</summary>
    Task<ChatTurnInfo> AppendContinuationTurnAsync(string conversationId, string continuationPrompt, CancellationToken ct = default);

    Task CompleteAssistantTurnAsync(Guid turnId,
        string? assistantText, Guid? profileId, TimeSpan duration, string? reasoningContent = null,
        CancellationToken ct = default, string? metadataJson = null);

    Task DeleteAsync(string conversationId, CancellationToken ct = default);
    Task RenameAsync(string conversationId, string title, CancellationToken ct = default);
    Task SetPinnedAsync(string conversationId, bool isPinned, CancellationToken ct = default);

    /// <summary>Patch semantics: a null value deletes its key, other values replace.</summary>
    Task UpdateStateAsync(string conversationId, IReadOnlyDictionary<string, object?> stateUpdates, CancellationToken ct = default);

    Task<IReadOnlyDictionary<string, object?>> GetStateAsync(string conversationId, CancellationToken ct = default);
}
