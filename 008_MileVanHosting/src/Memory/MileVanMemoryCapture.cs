using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SydeTor.Abstractions.Budgets;
using SydeTor.PersonalMemory;

namespace MileVan.Hosting.Memory;

/// <summary>
/// Learns from a finished agent turn — kicked off and forgotten. The operator's words are the
/// record (read from the turn context, never from the agent's reply), the extraction runs after
/// the user has their answer, and a failure is logged but never surfaces as a failed turn.
/// </summary>
/// <remarks>
/// Runs under its own service scope inside the conversation's model-task budget scope; a capped
/// budget skips the extraction. Explicit captures go through <see cref="PersonalMemoryService.CaptureTurnAsync"/>;
/// the turn is also offered to the <see cref="MemoryConversationSummarizer">rolling summarizer</see>
/// when one is registered.
/// </remarks>
public sealed class MileVanMemoryCapture : IDisposable
{
    private readonly IServiceScopeFactory _scopes;
    private readonly MileVanMemoryTurns _turns;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Used as a concurrent set of in-flight tasks; the byte value is ignored. DrainAsync waits on
    /// a snapshot of the keys.
    /// </summary>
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
    /// Schedule the turn for learning. Never throws, never blocks the caller: an incognito
    /// turn, an empty message, or a shut-down capture simply records nothing.
    /// </summary>
    public Task Schedule(MemoryTurnContext turn)
    {
        // All three checks run before Task.Run, so a skipped turn costs no thread-pool work. The
        // completed task it returns is still safe to drain or await.
        if (turn.Incognito
            || string.IsNullOrWhiteSpace(turn.AuthenticatedUserMessage)
            || _lifetime.IsCancellationRequested)
        {
            return Task.CompletedTask;
        }

        var work = Task.Run(async () =>
        {
            try
            {
                using var scope = _scopes.CreateScope();
                // The budget scope is entered before IsCappedAsync so that the cap check applies
                // to this conversation's budget.
                using var budget = TaskModelBudgetScope.Enter(
                    scope.ServiceProvider.GetService<ITaskModelBudgetStore>(),
                    turn.ConversationId);
                if (await TaskModelBudgetScope.IsCappedAsync(_lifetime.Token).ConfigureAwait(false))
                {
                    return;
                }

                var service = scope.ServiceProvider.GetRequiredService<PersonalMemoryService>();
                var extractions = await service.CaptureTurnAsync(turn, _lifetime.Token).ConfigureAwait(false);
                // Only a new, non-duplicate capture counts. A turn that only re-finds existing
                // memories does not make maintenance consolidate again.
                var dirty = extractions.Any(r => r.Captured && !r.Duplicate);

                var summarizer = scope.ServiceProvider.GetService<MemoryConversationSummarizer>();
                if (summarizer is not null)
                {
                    var observation = await summarizer.ObserveTurnAsync(service, turn, _lifetime.Token)
                        .ConfigureAwait(false);
                    if (observation is { Captured: true, Duplicate: false })
                    {
                        dirty = true;
                    }
                }

                if (dirty)
                {
                    // Maintenance compares DirtyGeneration against the generation it last
                    // consolidated, so this is what makes a later pass due.
                    _turns.MarkDirty();
                }
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
                // Shutting down.
            }
            catch (ObjectDisposedException) when (_lifetime.IsCancellationRequested)
            {
                // The host tore down the root scope mid-extraction; nothing to record.
            }
            catch (Exception ex)
            {
                // Capture problems never reach the user's turn.
                _logger.LogWarning(
                    "Personal memory capture failed ({Error}); the turn is unaffected.",
                    ex.GetType().Name);
            }
        });
        // The task is added before its continuation is attached. Even a task that has already
        // finished is removed again, because ContinueWith still runs on a completed task.
        _pending[work] = 0;
        work.ContinueWith(t => _pending.TryRemove(t, out _), TaskScheduler.Default);
        return work;
    }

    /// <summary>Outstanding capture work — host shutdown and tests drain against this.</summary>
    public Task DrainAsync() => Task.WhenAll(_pending.Keys.ToArray());

    public void Dispose()
    {
        // Only the first call cancels and disposes; a second Cancel on a disposed source would
        // throw.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Cancel comes before Dispose so in-flight work sees IsCancellationRequested and takes the
        // quiet shutdown catches.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
