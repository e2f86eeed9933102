/*
 * Holds per-conversation workspace replacements in a thread-safe map keyed by exact,
 * case-sensitive conversation id; Set overwrites any earlier entry and TryGet returns null when
 * none exists.
 */
using System.Collections.Concurrent;
using SydeTor.Coding;

namespace MileVan.Hosting.Improvement;

public sealed class SessionWorkspaceOverrides
{
    private readonly ConcurrentDictionary<string, CodingWorkspace> _overrides =
        new(StringComparer.Ordinal);
    public void Set(string conversationId, CodingWorkspace workspace)
        => _overrides[conversationId] = workspace;
    public bool Remove(string conversationId) => _overrides.TryRemove(conversationId, out _);
    public CodingWorkspace? TryGet(string conversationId)
        => _overrides.GetValueOrDefault(conversationId);
    public int Count => _overrides.Count;
}
