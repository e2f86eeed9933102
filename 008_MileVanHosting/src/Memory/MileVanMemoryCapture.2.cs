using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SydeTor.PersonalMemory;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MileVan.Hosting.Memory;

/// <summary>
/// Captures what a finished conversation turn says about its user and remembers what the reply did — the second
/// half of the memory loop, the mirror of the per-turn context the turn started with.
/// </summary>
/// <remarks>
/// <para>
/// Capture runs <em>after</em> the reply is on its way and must not add to its latency. So <see cref="Schedule"/>
/// is fire-and-forget: the work runs in the background, <see cref="DrainAsync"/> waits for what is still pending,
/// and a capture that faults is logged and dropped.
/// </para>
/// <para>
/// Capture holds its own lifetime source, so disposing it cancels work that is still running; a capture that
/// finds the store disposed or the lifetime cancelled is dropped without a log line.
/// </para>
/// </remarks>
public sealed class MileVanMemoryCapture : IDisposable
{
    private readonly IServiceScopeFactory _scopes;
    private readonly MileVanMemoryTurns _turns;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly ConcurrentDictionary<Task, byte> _pending = new();
    private readonly ILogger _logger;
    private int _disposed;

    public MileVanMemoryCapture(
        IServiceScopeFactory scopes,
        MileVanMemoryTurns turns,
        ILogger<MileVanMemoryCapture>? logger = null)
    {
        _scopes = scopes;
        _turns = turns;
        _logger = logger ?? NullLogger<MileVanMemoryCapture>.Instance;
    }

    /// <summary>
    /// Starts capturing <paramref name="turn"/> in the background and returns the work it started. Incognito turns,
    /// turns without a user message, and a capture already shutting down return an already-completed task. Synchronously
    /// waiting on the returned task would reintroduce the latency this type exists to remove.
    /// </summary>
    public Task Schedule(MemoryTurnContext turn)
    {
        // Each of these skips the background work entirely; the caller still gets a task it can
        // await or ignore.
        if (turn.Incognito
            || string.IsNullOrWhiteSpace(turn.AuthenticatedUserMessage)
            || _lifetime.IsCancellationRequested)
        {
            return Task.CompletedTask;
        }

        // Task.Run keeps even the synchronous start of capture, scope creation included, off the
        // caller's thread.
        var work = Task.Run(async () =>
        {
            try
            {
                // A fresh scope per capture, so scoped services never outlive or cross between
                // concurrent captures.
                using var scope = _scopes.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<PersonalMemoryService>();
                var results = await service.CaptureTurnAsync(turn, _lifetime.Token).ConfigureAwait(false);

                // Only a capture that stored something new leaves work for consolidation.
                var dirty = results.Any(r => r.Captured && !r.Duplicate);

                // The conversation summarizer, when registered, observes the turn as well.
                var summarizer = scope.ServiceProvider.GetService<MemoryConversationSummarizer>();
                if (summarizer is not null)
                {
                    // The summarizer is given the same service instance, so both writes go through
                    // one scope.
                    var observed = await summarizer.ObserveTurnAsync(service, turn, _lifetime.Token).ConfigureAwait(false);
                    if (observed is { Captured: true, Duplicate: false })
                    {
                        dirty = true;
                    }
                }

                if (dirty)
                {
                    // Marking dirty is what lets consolidation's IsDue see new work; a
                    // duplicate-only turn leaves it untouched.
                    _turns.MarkDirty();
                }
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
                // Shutdown — the capture is dropped.
            }
            catch (ObjectDisposedException) when (_lifetime.IsCancellationRequested)
            {
                // The store closed under this capture during shutdown; do not log a faulted task at exit.
            }
            catch (Exception exception)
            {
                // Only the exception type is logged, so turn content never reaches the log.
                _logger.LogWarning(
                    "Personal memory capture failed ({Error}); the turn is unaffected.",
                    exception.GetType().Name);
            }
        });

        // Registered before the continuation is attached; if the work has already finished, the
        // continuation still runs and removes it.
        _pending[work] = 0;
        // Self-removal keeps the set bounded to captures still running.
        _ = work.ContinueWith(
            t => _pending.TryRemove(t, out _),
            TaskScheduler.Default);
        return work;
    }

    /// <summary>
    /// Returns when every scheduled capture has settled. A failed capture is already logged inside its own work,
    /// so waiting cannot observe it; the drain only has to survive captures removing themselves from the set as they settle.
    /// </summary>
    public Task DrainAsync() => Task.WhenAll(_pending.Keys.ToArray());

    public void Dispose()
    {
        // Interlocked exchange makes a second Dispose a no-op instead of cancelling a disposed
        // source.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Cancel before Dispose so running captures observe the cancellation and take the silent
        // drop path.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
