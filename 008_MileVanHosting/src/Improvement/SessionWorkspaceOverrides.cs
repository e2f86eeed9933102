using System.Collections.Concurrent;
using SydeTor.Coding;

namespace MileVan.Hosting.Improvement;
/// <summary>
/// Per-session working-directory overrides keyed by conversation id, for the "work in this
/// folder" flow. It does NOT touch the session or the bound project, only where the next
/// run runs. An override is per-conversation.
/// </summary>
public sealed class SessionWorkspaceOverrides
{
    /// <summary>
    /// Conversation ids are compared ordinally and case-sensitively, so ids that differ only in
    /// case hold separate overrides.
    /// </summary>
    private readonly ConcurrentDictionary<string, CodingWorkspace> _overrides = new(StringComparer.Ordinal);

    /// <summary>Points the session at the given (already-resolved) workspace.</summary>
    public void Set(string conversationId, CodingWorkspace workspace) =>
        _overrides[conversationId] = workspace;

    /// <summary>Clears the override; the session reverts to its bound-project workspace.</summary>
    public bool Remove(string conversationId) => _overrides.TryRemove(conversationId, out _);

    /// <summary>The override for the conversation, or <c>null</c> when it uses the project.</summary>
    public CodingWorkspace? TryGet(string conversationId) =>
        _overrides.GetValueOrDefault(conversationId);

    public int Count => _overrides.Count;
}
