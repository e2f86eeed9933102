/*
 * Keeps one ConversationRunner per conversation id, created on first request and shared by all
 * later callers. Each entry is a lazily started task that builds the runner and loads its history,
 * so concurrent GetRunnerAsync calls for the same id await the same load. A failed load is evicted
 * so the next call starts a new one. TryGetRunner and both dispose methods only touch runners
 * whose load has already finished successfully.
 */
using System.Collections.Concurrent;
using SydeTor.Coding;

namespace MileVan.Hosting.Agents;

public sealed class ConversationRunnerPool : IConversationRunnerSource, IAsyncDisposable, IDisposable
{
    private IServiceProvider services;
    /// <summary>
    /// ConcurrentDictionary.GetOrAdd may run its factory more than once under contention, but only
    /// one Lazy is stored and its body runs only when Value is first read, so each id starts at
    /// most one load per stored entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<ConversationRunner>>> _runners = new(StringComparer.Ordinal);
    public ConversationRunnerPool(IServiceProvider services)
    {
        this.services = services;
    }

    public void Dispose()
    {
        foreach (Lazy<Task<ConversationRunner>> lazy in _runners.Values)
        {
            // Checking IsValueCreated first avoids starting a load just to dispose it; loads still
            // running or faulted are skipped.
            if (lazy.IsValueCreated && lazy.Value.IsCompletedSuccessfully)
            {
                lazy.Value.Result.Dispose();
            }
        }
        _runners.Clear();
    }

    public async Task<ConversationRunner> GetRunnerAsync(string conversationId, CancellationToken ct = default)
    {
        Lazy<Task<ConversationRunner>> lazy = _runners.GetOrAdd(conversationId, id =>
            new Lazy<Task<ConversationRunner>>(async () =>
            {
                ConversationRunner runner = new ConversationRunner(services, id);
                // The load is shared by every waiter, so it ignores the caller's token; one caller
                // giving up must not fail the load for the others, and each caller's own
                // cancellation is applied by WaitAsync below.
                await runner.LoadHistoryAsync(CancellationToken.None).ConfigureAwait(false);
                return runner;
            }));
        try
        {
            return await lazy.Value.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Removes the entry only if it is still this same Lazy, so an entry added by another
            // caller after the failure is kept. Failures seen after the caller's own token was
            // cancelled skip this, since the shared load may still succeed.
            _runners.TryRemove(new KeyValuePair<string, Lazy<Task<ConversationRunner>>>(conversationId, lazy));
            throw;
        }
    }

    public ConversationRunner? TryGetRunner(string conversationId)
    {
        if (!_runners.TryGetValue(conversationId, out Lazy<Task<ConversationRunner>>? lazy)
            || !lazy.IsValueCreated || !lazy.Value.IsCompletedSuccessfully)
        {
            return null;
        }
        return lazy.Value.Result;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (Lazy<Task<ConversationRunner>> lazy in _runners.Values)
        {
            if (lazy.IsValueCreated && lazy.Value.IsCompletedSuccessfully)
            {
                await lazy.Value.Result.DisposeAsync().ConfigureAwait(false);
            }
        }
        _runners.Clear();
    }
}
