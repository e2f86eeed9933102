/*
 * Creates, caches and shuts down one ConversationRunner per conversation id, loading each runner's
 * history once and sharing that one task with all concurrent callers. GetRunnerAsync and
 * DisposeAsync coordinate through a single lock, so no runner is handed out after shutdown has
 * begun. A failed creation is evicted, so a later call can try again.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;

namespace MileVan.Hosting.Agents;

/// <summary>
/// Shared runners for the long-lived code-agent instances, one per conversation id.
/// </summary>
public sealed class ConversationRunnerPool(IServiceProvider services) : IConversationRunnerSource
{
    /// <summary>
    /// Wrapping in Lazy keeps creation single: if GetOrAdd runs its factory twice in a race, only
    /// the stored Lazy is ever evaluated, so each id has one load task.
    /// </summary>
    private readonly ConcurrentDictionary<
        string,
        Lazy<Task<ConversationRunner>>> _runners = new(StringComparer.Ordinal);
    private readonly object _lifetime = new();
    private Task? _shutdown;

    public void Dispose() => _ = DisposeAsync();

    public async Task<ConversationRunner> GetRunnerAsync(
        string conversationId, CancellationToken ct = default)
    {
        Task<ConversationRunner> pending;
        Lazy<Task<ConversationRunner>> lazy;
        lock (_lifetime)
        {
            ObjectDisposedException.ThrowIf(_shutdown is not null, this);
            lazy = _runners.GetOrAdd(conversationId, id => new Lazy<Task<ConversationRunner>>(() =>
                Task.Run(async () =>
                {
                    var runner = new ConversationRunner(services, id);
                    try
                    {
                        // History loads with CancellationToken.None because the task is shared,
                        // and one caller giving up must not fail it for the others.
                        await runner.LoadHistoryAsync(CancellationToken.None).ConfigureAwait(false);
                        return runner;
                    }
                    catch
                    {
                        await runner.DisposeAsync().ConfigureAwait(false);
                        throw;
                    }
                })));
            pending = lazy.Value;
        }

        // Removal uses the key-and-value overload, so only this exact Lazy is evicted, and a newer
        // entry another caller added after the failure stays in place.
        try
        {
            // WaitAsync only stops this caller's wait when ct fires; creation goes on for everyone
            // else.
            var runner = await pending.WaitAsync(ct).ConfigureAwait(false);
            lock (_lifetime)
            {
                // Shutdown may win while the creator is finishing. No
                // worker/channel starts after DisposeAsync has started.
                ObjectDisposedException.ThrowIf(_shutdown is not null, this);
            }
            return runner;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // A poisoned creation is cached by design, but it must not
            // permanently disable this agent identity.
            _runners.TryRemove(
                new KeyValuePair<string, Lazy<Task<ConversationRunner>>>(conversationId, lazy));
            throw;
        }
    }

    public ConversationRunner? TryGetRunner(string conversationId)
    {
        // Checking IsValueCreated first keeps this lookup from starting a creation; only a fully
        // loaded runner is returned, otherwise null.
        if (_runners.TryGetValue(conversationId, out var lazy)
            && lazy.IsValueCreated
            && lazy.Value.IsCompletedSuccessfully)
        {
            return lazy.Value.Result;
        }
        return null;
    }

    public ValueTask DisposeAsync()
    {
        lock (_lifetime)
        {
            // The ??= makes repeated calls share one shutdown task, and a creation that failed has
            // already disposed its own runner.
            _shutdown ??= Task.WhenAll(_runners.Values.Select(static lazy =>
                ShutdownPendingAsync(lazy.Value)));
            _runners.Clear();
            return new ValueTask(_shutdown);
        }
    }

    internal static async Task ShutdownPendingAsync(Task<ConversationRunner> pending)
    {
        ConversationRunner runner;
        try { runner = await pending.ConfigureAwait(false); }
        catch { return; }
        await runner.DisposeAsync().ConfigureAwait(false);
    }
}
