namespace SydeTor.Coding.Projects;

/// <summary>
/// The one preparation run a task owner may have at a time, with its latest activity. A run stops when
/// <see cref="Stop"/> names it or when the owner's closing token fires.
/// </summary>
public sealed class CheckoutPreparationRuns
{
    private readonly object _gate = new();
    private (Guid Id, CancellationTokenSource Cancel)? _current;
    private CheckoutPreparationActivity? _activity;

    /// <summary>The current run's latest step, or how the last run ended.</summary>
    public CheckoutPreparationActivity? Activity
    {
        get { lock (_gate) return _activity; }
    }

    /// <summary>
    /// Starts <paramref name="run"/> for <paramref name="directory"/>. It reports steps through the publish
    /// callback (run id and folder are filled in) and stops on the token it is given.
    /// </summary>
    public (Guid RunId, Task<CheckoutPreparationResult> Result) Start(
        string directory,
        CancellationToken closing,
        Func<Action<CheckoutPreparationActivity>, CancellationToken, Task<CheckoutPreparationResult>> run)
    {
        var id = Guid.NewGuid();
        var cancel = CancellationTokenSource.CreateLinkedTokenSource(closing);
        lock (_gate)
        {
            if (_current is not null)
            {
                cancel.Dispose();
                throw new InvalidOperationException("A preparation is already running for this task.");
            }
            _current = (id, cancel);
            _activity = new CheckoutPreparationActivity(id, directory, "starting", 0, 0, "Starting preparation.", null);
        }
        void Publish(CheckoutPreparationActivity activity)
        {
            lock (_gate)
                if (_current?.Id == id) _activity = activity with { RunId = id, RelativeDirectory = directory };
        }
        async Task<CheckoutPreparationResult> RunAsync()
        {
            try
            {
                var result = await run(Publish, cancel.Token).ConfigureAwait(false);
                End(new CheckoutPreparationActivity(id, directory, "completed", _activity!.TotalSteps, _activity.TotalSteps,
                    result.Replayed ? "The verified setup was reused." : "The checkout is prepared.", result));
                return result;
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                End(new CheckoutPreparationActivity(id, directory, "stopped", _activity!.Step, _activity.TotalSteps, "The preparation was stopped.", null));
                throw;
            }
            catch (Exception ex)
            {
                End(new CheckoutPreparationActivity(id, directory, "failed", _activity!.Step, _activity.TotalSteps, ex.Message, null));
                throw;
            }
            finally
            {
                cancel.Dispose();
            }
        }
        void End(CheckoutPreparationActivity last)
        {
            lock (_gate)
            {
                _activity = last;
                _current = null;
            }
        }
        return (id, Task.Run(RunAsync, CancellationToken.None));
    }

    /// <summary>Stops the run <paramref name="runId"/>; a run that is not the current one is refused.</summary>
    public void Stop(Guid runId)
    {
        lock (_gate)
        {
            if (_current is not { } current || current.Id != runId)
                throw new InvalidOperationException("That preparation is not running.");
            current.Cancel.Cancel();
        }
    }
}
