using System.Collections.Concurrent;
using SydeTor.Coding.Permissions;

namespace SydeTor.Coding;

/// <summary>
/// The permission policy of each in-flight turn, by conversation, so the profile resolver and the
/// tools see the turn's own rules instead of the configured ones.
/// </summary>
public sealed class ActiveCodingPermissions
{
    private readonly ConcurrentDictionary<string, CodingPermissionPolicy> _active = new(StringComparer.Ordinal);

    /// <summary>The policy of the conversation's running turn, or null outside one.</summary>
    public CodingPermissionPolicy? Get(string conversationId) =>
        _active.TryGetValue(conversationId, out var policy) ? policy : null;

    /// <summary>
    /// Binds <paramref name="policy"/> to the conversation until the handle is disposed; a later
    /// Enter replaces it, and the older handle then removes nothing.
    /// </summary>
    public IDisposable Enter(string conversationId, CodingPermissionPolicy policy)
    {
        _active[conversationId] = policy;
        return new Exit(this, conversationId, policy);
    }

    private sealed class Exit(ActiveCodingPermissions owner, string conversationId, CodingPermissionPolicy policy) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                owner._active.TryRemove(new KeyValuePair<string, CodingPermissionPolicy>(conversationId, policy));
        }
    }
}
