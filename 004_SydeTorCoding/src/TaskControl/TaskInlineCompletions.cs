namespace SydeTor.Coding.TaskControl;

/// <summary>
/// The inline completions in flight for one task endpoint. A new request cancels the one before it (the
/// editor moved on), each is cut off after the timeout, and closing cancels and waits for all.
/// </summary>
public sealed class TaskInlineCompletions
{
    private readonly object _gate = new();
    private readonly TimeSpan _timeout;
    private readonly HashSet<Task> _running = [];
    private CancellationTokenSource? _latest;
    private bool _closed;

    /// <param name="timeout">How long one completion may take; 30 seconds when null.</param>
    public TaskInlineCompletions(TimeSpan? timeout) => _timeout = timeout ?? TimeSpan.FromSeconds(30);

    /// <summary>Runs <paramref name="generate"/> as the current completion.</summary>
    public async Task<InlineOutcome> RunAsync(Func<CancellationToken, Task<InlineOutcome>> generate, CancellationToken ct)
    {
        var cancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cancel.CancelAfter(_timeout);
        Task<InlineOutcome> task;
        lock (_gate)
        {
            if (_closed)
            {
                cancel.Dispose();
                return new InlineOutcome("held", null, null, false, "The task endpoint closed.");
            }
            _latest?.Cancel();
            _latest = cancel;
            task = Task.Run(() => generate(cancel.Token), CancellationToken.None);
            _running.Add(task);
        }
        try
        {
            return await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            return new InlineOutcome("cancelled", null, null, false, "A newer request replaced this completion or it timed out.");
        }
        finally
        {
            lock (_gate)
            {
                _running.Remove(task);
                if (ReferenceEquals(_latest, cancel)) _latest = null;
            }
            cancel.Dispose();
        }
    }

    /// <summary>Refuses new completions, cancels the current one and waits for every one in flight.</summary>
    public async Task CloseAsync()
    {
        Task[] running;
        lock (_gate)
        {
            _closed = true;
            _latest?.Cancel();
            running = [.. _running];
        }
        try { await Task.WhenAll(running).ConfigureAwait(false); }
        catch (Exception) { /* each caller already received its own outcome */ }
    }
}
