/*
 * Copies unsent attachments for a conversation, registers each copy with the draft store, and
 * hands back an Import whose disposal releases that registration. The store is given a release
 * callback that queues deletion of the copy on a background task. Those cleanups are tracked so
 * DrainCleanupAsync can wait for them and report their failures. A ten-minute timer sweeps the
 * store until disposal. Shutdown cancels the lifetime token, waits for the sweep and any in-flight
 * imports, disposes the store and outstanding holds, then seals cleanup so later releases are only
 * counted, and drains the queued cleanups.
 */
using Microsoft.Extensions.Logging;
using SydeTor.Coding.Files;

namespace MileVan.Hosting;

/// <summary>Owns draft reservations, imports, cleanup, and periodic sweeping as one component.</summary>
public sealed class SessionComposerDraftHost : IAsyncDisposable
{
    /// <summary>
    /// Cancelled by CloseAsync. It stops the sweep loop and is linked into every running import.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Guards the task sets, reservations, failure list and both flags.
    /// </summary>
    private readonly object gate = new();
    private readonly HashSet<Task> cleanups = [];
    private readonly HashSet<Task> imports = [];
    private readonly HashSet<ImportHold> reservations = [];
    private readonly List<Exception> cleanupFailures = [];
    private readonly MileVanDataPaths paths;
    private readonly ILogger logger;
    private readonly Task sweep;
    private bool closed;
    /// <summary>
    /// Set only after the remaining holds are disposed. Releases arriving afterwards are counted in
    /// LateReleaseAdoptions instead of being queued.
    /// </summary>
    private bool cleanupSealed;
    private Task? disposeTask;

    /// <summary>Registry that retains content authority by <c>(conversationId, blobSha256)</c>.</summary>
    public SessionComposerDraftStore Store { get; }

    /// <summary>Pending or running late-release cleanups not yet classified successful or failed.</summary>
    public int PendingCleanupCount { get { lock (gate) return cleanups.Count; } }

    /// <summary>Number of admitted releases whose owner proved cancellation late.</summary>
    public int LateReleaseAdoptions { get; private set; }

    /// <summary>Creates and starts the component's content policy sweep.</summary>
    public SessionComposerDraftHost(
        MileVanDataPaths paths,
        ILogger logger,
        SessionComposerDraftStore? store = null)
    {
        this.paths = paths;
        this.logger = logger;
        Store = store ?? new SessionComposerDraftStore(32);
        sweep = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(10));
            try
            {
                while (await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false)) Store.Sweep();
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        });
    }

    /// <summary>Materializes a draft copy and atomically retains it before the caller receives either value.</summary>
    /// <remarks>Cancellation is observed through upload, hashing/staging, and retention-permit admission.</remarks>
    public Task<Import> ImportAsync(
        string conversationId,
        string name,
        System.IO.Stream input,
        CodingAttachmentOptions? limits = null,
        CancellationToken ct = default)
    {
        lock (gate)
        {
            // Rejects imports after shutdown starts. The task is added to imports inside this
            // lock, so CloseAsync's snapshot of imports can see it.
            ObjectDisposedException.ThrowIf(closed, this);
            var task = Task.Run(async () =>
            {
                using var operation = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
                var file = await new AttachmentStore(paths, limits)
                    .ImportAsync(conversationId, name, input, operation.Token)
                    .ConfigureAwait(false);
                // If registration throws, this callback is invoked immediately so the copied file
                // is still queued for deletion before the exception propagates.
                var owner = () => QueueRelease(file);
                System.IDisposable registration;
                try { registration = Store.RegisterAttachment(conversationId, file, owner); }
                catch { owner(); throw; }
                var hold = new ImportHold(this, registration);
                lock (gate)
                {
                    // Closed is re-checked after the copy completes. If shutdown began meanwhile,
                    // the hold is disposed at once, which releases the registration, and the
                    // caller sees cancellation instead of an Import.
                    if (!closed)
                    {
                        reservations.Add(hold);
                        return new Import(file, hold);
                    }
                }
                hold.Dispose();
                throw new OperationCanceledException(lifetime.Token);
            });
            imports.Add(task);
            // Removes the finished task from imports whether it succeeded, failed or was
            // cancelled.
            task.ContinueWith(done => { lock (gate) imports.Remove(done); },
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return task;
        }
    }

    private void QueueRelease(CodingAttachment file)
    {
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (gate)
        {
            // After sealing, nothing deletes the copy; the release is only counted.
            if (cleanupSealed) { LateReleaseAdoptions++; return; }
            cleanups.Add(completion.Task);
        }
        _ = Task.Run(() =>
        {
            Exception? failure = null;
            try
            {
                var path = file.LocalPath;
                var directory = Path.GetDirectoryName(path)!;
                // Walks every ancestor directory up to the root and refuses to delete anything if
                // one of them is a link.
                for (var parent = new DirectoryInfo(directory); parent is not null; parent = parent.Parent)
                    if (parent.LinkTarget is not null)
                        throw new IOException("An unsent attachment path was replaced by a link.");
                if (File.Exists(path))
                {
                    if (new FileInfo(path).LinkTarget is not null)
                        throw new IOException("An unsent attachment was replaced by a link.");
                    // The file is checked with CodingAttachments.VerifyAsync, waited on
                    // synchronously on this pool thread, before it is deleted. A verification
                    // error is recorded as a cleanup failure.
                    CodingAttachments.VerifyAsync(file).GetAwaiter().GetResult();
                    File.Delete(path);
                }
                // Directory.Delete here is non-recursive, so a directory holding other files makes
                // this throw.
                if (Directory.Exists(directory)) Directory.Delete(directory);
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            finally
            {
                if (failure is not null)
                    try { logger.LogError(failure, "Could not clean an unsent attachment copy"); } catch { /* keep failure accounting */ }
                lock (gate)
                {
                    // At most 20 failures are kept; later ones are only logged. The completion is
                    // still set, so waiters are released either way.
                    if (failure is not null && cleanupFailures.Count < 20) cleanupFailures.Add(failure);
                    completion.TrySetResult();
                    cleanups.Remove(completion.Task);
                }
            }
        });
    }

    /// <summary>Waits until every currently queued and newly discovered cleanup has finished.</summary>
    public async Task DrainCleanupAsync()
    {
        // Each pass re-snapshots cleanups because new ones can be queued while the previous batch
        // is awaited. Recorded failures are never cleared, so every later call after a failure
        // throws.
        while (true)
        {
            Task[] pending;
            lock (gate)
            {
                pending = [.. cleanups];
                if (pending.Length == 0)
                {
                    if (cleanupFailures.Count > 0)
                        throw new AggregateException("Unsent attachment cleanup failed.", cleanupFailures);
                    break;
                }
            }
            await Task.WhenAll(pending).ConfigureAwait(false);
        }
    }

    /// <inheritdoc/>
    public ValueTask DisposeAsync()
    {
        // The first call's close task is cached, so repeated or concurrent disposal awaits the
        // same shutdown.
        lock (gate) return new ValueTask(disposeTask ??= CloseAsync());
    }

    private async Task CloseAsync()
    {
        closed = true;
        lifetime.Cancel();
        Task[] activeImports;
        lock (gate) activeImports = [.. imports];
        var failures = new List<Exception>();
        try
        {
            try { await sweep.ConfigureAwait(false); } catch (Exception ex) { failures.Add(ex); }
            // Import failures, including their cancellation, are ignored here.
            try { await Task.WhenAll(activeImports).ConfigureAwait(false); } catch { /* the import observed cancellation */ }
            try { Store.Dispose(); } catch (Exception ex) { failures.Add(ex); }
            ImportHold[] active;
            // A snapshot is needed because each hold.Dispose removes itself from reservations
            // under the gate.
            lock (gate) active = [.. reservations];
            foreach (var hold in active)
                try { hold.Dispose(); }
                catch (Exception ex) { failures.Add(ex); }
            // Sealing comes after the holds are disposed, so releases they trigger are still
            // queued and then drained below.
            lock (gate) cleanupSealed = true;
            try { await DrainCleanupAsync().ConfigureAwait(false); }
            catch (Exception ex) { failures.Add(ex); }
        }
        finally
        {
            lifetime.Dispose();
        }
        if (failures.Count > 0)
            throw new AggregateException("Draft host shutdown cleanup failed.", failures);
    }

    /// <summary>Materialized copy plus its owner; disposing it releases retention exactly once.</summary>
    public sealed record Import(CodingAttachment File, System.IDisposable Reservation) : System.IDisposable
    {
        /// <inheritdoc/>
        public void Dispose() => Reservation.Dispose();
    }

    private sealed class ImportHold(
        SessionComposerDraftHost owner,
        System.IDisposable reservation) : System.IDisposable
    {
        private System.IDisposable? _reservation = reservation;

        public void Dispose()
        {
            // Interlocked.Exchange lets only the first caller, even among concurrent ones, remove
            // the hold and dispose the registration.
            var value = Interlocked.Exchange(ref _reservation, null);
            if (value is null) return;
            lock (owner.gate) owner.reservations.Remove(this);
            value.Dispose();
        }
    }
}
