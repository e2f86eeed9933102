/*
 * Runs browser previews of a task's checkout. Each open preview is an Entry that holds a launched
 * preview process, a browser, an input-ownership controller and a cancellation lifetime, and
 * entries are keyed by task id with at most eight open at once. OpenAsync reviews the task binding
 * and launch plan, launches the process, opens the browser, registers the entry and starts a
 * watcher that closes the entry when the process ends or a liveness check fails. Most operations
 * resolve the entry with Require and then run CheckLiveAsync, which rebinds the task to its
 * checkout and checks the process and browser, so any drift surfaces as an exception. Human and
 * agent input runs under epoch-based leases from the ownership controller, while opening, capture,
 * diagnostics, stopping and closing are serialized by one semaphore.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using SydeTor.Abstractions.Computer;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Procedures;
using SydeTor.Coding.Computer;
using SydeTor.Coding.Ide;
using SydeTor.Coding.Projects;

namespace MileVan.Hosting.Projects;

public sealed class TaskPreviewService : ITaskPreviewChecks, ITaskPreviewControl, ITaskPreviewAgent, ITaskPreviewService, IAsyncDisposable
{
    /// <summary>
    /// Single-slot gate. Open, current, capture, validate, diagnostics, stop, dispose and the
    /// watcher's close take it; check execution, control transfer, observation and input do not.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1);
    /// <summary>
    /// Keyed by task id. AgentEntry looks entries up with a conversation id, so agent calls find an
    /// entry only when that id equals the task id.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _active = new();
    private readonly TaskPreviewCheckProcedure _checks;
    private readonly IdeCompanionTasks _tasks;
    /// <summary>
    /// Launches a preview process from a project, the approved plan text and a re-approval callback
    /// that OpenAsync passes as CheckApprovalAsync.
    /// </summary>
    private readonly Func<CodingAppProject, string, Func<CancellationToken, Task>, CancellationToken, Task<CodingAppRuntime.PreviewProcess>> _launch;
    private readonly Func<ITaskPreviewBrowser> _browser;
    /// <summary>
    /// Read again on every liveness and input check, so turning browser access off makes the next
    /// check throw.
    /// </summary>
    private readonly Func<bool> _computerEnabled;
    /// <summary>
    /// Set only under the gate in DisposeAsync; after that OpenAsync throws
    /// ObjectDisposedException.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// Checks liveness before listing, so a drifted checkout or a dead process fails instead of
    /// returning saved checks.
    /// </summary>
    public async Task<IReadOnlyList<TaskPreviewSavedCheck>> ListAsync(TaskPreviewRun run, CancellationToken ct)
    {
        var entry = Require(run);
        await CheckLiveAsync(entry, ct).ConfigureAwait(false);
        return await _checks.ListAsync(run, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A new definition is verified and saved with no overrides; RunAsync instead runs an existing
    /// check with overrides and no definition.
    /// </summary>
    public Task<TaskPreviewCheckReceipt> VerifyAndSaveAsync(TaskPreviewRun run, long humanEpoch, Guid checkId, long expectedVersion, TaskPreviewCheckDefinition definition, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return ExecuteCheckAsync(run, humanEpoch, checkId, expectedVersion, definition, null, ct);
    }

    public Task<TaskPreviewCheckReceipt> RunAsync(TaskPreviewRun run, long humanEpoch, Guid checkId, long expectedVersion, TaskPreviewCheckOverrides inputs, CancellationToken ct)
        => ExecuteCheckAsync(run, humanEpoch, checkId, expectedVersion, null, inputs, ct);

    /// <summary>
    /// Holds a human lease for the given epoch while the check runs. The lease is taken before the
    /// try, so if Begin throws there is nothing to dispose.
    /// </summary>
    private async Task<TaskPreviewCheckReceipt> ExecuteCheckAsync(
        TaskPreviewRun run, long epoch, Guid id, long version, TaskPreviewCheckDefinition? definition, TaskPreviewCheckOverrides? inputs, CancellationToken ct)
    {
        var entry = Require(run);
        var lease = entry.Control.Begin(TaskPreviewOwner.Human, epoch);
        try
        {
            // Linked to the entry lifetime, so CloseAsync cancelling that lifetime cancels an
            // in-flight check.
            using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct, entry.Lifetime.Token);
            var browser = entry.Browser as ITaskPreviewCheckBrowser
                ?? throw new InvalidOperationException("This preview cannot run browser checks.");
            // Revalidates input ownership, binding and process, then re-reads the launch plan and
            // compares its serialized text with the one the preview was opened with. It ends with
            // a lease check because the awaits above may change ownership.
            async Task IdentityAsync(CancellationToken token)
            {
                await CheckInputAsync(entry, lease, token).ConfigureAwait(false);
                var review = await ReviewAsync(run.Binding.TaskId, run.Binding.WorkingRoot, token).ConfigureAwait(false);
                if (review.ApprovedPlan != entry.ApprovedPlan) throw new InvalidOperationException("The launch plan changed. Reopen the preview before checking it.");
                lease.Check();
            }

            await IdentityAsync(lifetime.Token).ConfigureAwait(false);
            // ExecuteAsync receives a hash of the approved plan, an assertion callback and a
            // post-validation callback; both callbacks run under the linked token.
            return await _checks.ExecuteAsync(
                    run, id, version, definition, inputs, TaskPreviewCheckProcedure.Hash(entry.ApprovedPlan),
                    async (assertion, token) =>
                    {
                        var observed = await browser.AssertAsync(run, assertion, IdentityAsync, token).ConfigureAwait(false);
                        // Remembers the assertion viewport so a later agent observation without a
                        // viewport reuses it.
                        entry.InputViewport = assertion.Viewport;
                        return observed;
                    },
                    async (observed, token) =>
                    {
                        await browser.ValidateDocumentAsync(run, observed, token).ConfigureAwait(false);
                        // Identity is checked again after document validation, because validation
                        // awaits the browser.
                        await IdentityAsync(token).ConfigureAwait(false);
                    },
                    lifetime.Token)
                .ConfigureAwait(false);
        }
        finally
        {
            lease?.Dispose();
        }
    }

    public async Task RollbackAsync(TaskPreviewRun run, long humanEpoch, Guid checkId, long expectedVersion, Guid revisionId, CancellationToken ct)
    {
        var entry = Require(run);
        // The lease spans the liveness check and the rollback; the lease check after the await
        // catches a control change during it.
        using var lease = entry.Control.Begin(TaskPreviewOwner.Human, humanEpoch);
        await CheckLiveAsync(entry, ct).ConfigureAwait(false);
        lease.Check();
        await _checks.RollbackAsync(run, checkId, expectedVersion, revisionId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Require throws when the run is not the active one for its task.
    /// </summary>
    public Task<TaskPreviewControlState> StateAsync(TaskPreviewRun run, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(Require(run).Control.State);
    }

    /// <summary>
    /// TakeAsync passes Agent and ReturnAsync passes Human as the from argument of TransferAsync.
    /// </summary>
    public Task<TaskPreviewControlState> TakeAsync(TaskPreviewRun run, long epoch, CancellationToken ct)
        => TransferAsync(run, TaskPreviewOwner.Agent, epoch, ct);

    public Task<TaskPreviewControlState> ReturnAsync(TaskPreviewRun run, long epoch, CancellationToken ct)
        => TransferAsync(run, TaskPreviewOwner.Human, epoch, ct);

    private async Task<TaskPreviewControlState> TransferAsync(
        TaskPreviewRun run, TaskPreviewOwner from, long epoch, CancellationToken ct)
    {
        var entry = Require(run);
        await entry.Control.TransferAsync(from, epoch, ct).ConfigureAwait(false);
        await CheckLiveAsync(entry, ct).ConfigureAwait(false);
        // The run is required again after the awaits, so a preview closed during the transfer
        // throws here instead of returning stale state.
        return Require(run).Control.State;
    }

    public Task<ComputerObservation> ObserveHumanAsync(
        TaskPreviewRun run, long epoch, TaskPreviewViewport viewport, CancellationToken ct)
        => ObserveOwnedAsync(Require(run), TaskPreviewOwner.Human, epoch, viewport, ct);

    /// <summary>
    /// A refused result with zero completed actions, marked as having done nothing to the page.
    /// </summary>
    private static ComputerActionResult Held(string reason)
        => new(false, 0, null, reason) { NoPhysicalAction = true };

    public Task<ComputerActionResult> ActHumanAsync(
        TaskPreviewRun run, long epoch, string observationId,
        IReadOnlyList<ComputerAction> actions, CancellationToken ct)
        => ActOwnedAsync(Require(run), TaskPreviewOwner.Human, epoch, observationId, actions, ct);

    /// <summary>
    /// The entry must also belong to the same working root, so an agent in another checkout gets
    /// ToolCallNotDispatchedException.
    /// </summary>
    private TaskPreviewService.Entry AgentEntry(string conversationId, string workingRoot)
    {
        if (!_active.TryGetValue(conversationId, out var entry) || !CodingAppPaths.Same(workingRoot, entry.Run.Binding.WorkingRoot))
            throw new ToolCallNotDispatchedException("There is no open preview for the current task checkout.");
        return entry;
    }

    async Task<TaskPreviewAgentObservation> ITaskPreviewAgent.ObserveAsync(
        string conversationId, string workingRoot, TaskPreviewViewport? viewport, CancellationToken ct,
        TaskPreviewWaitProgress? waitProgress)
    {
        var entry = AgentEntry(conversationId, workingRoot);
        // Waits until the agent owns input; the returned epoch scopes the lease taken next.
        var epoch = await entry.Control.WaitForAgentAsync(ct, waitProgress).ConfigureAwait(false);
        // Without a viewport this uses the last one recorded by a capture, observation or check
        // assertion, starting with Desktop.
        var observation = await ObserveOwnedAsync(entry, TaskPreviewOwner.Agent, epoch, viewport ?? entry.InputViewport, ct).ConfigureAwait(false);
        return new TaskPreviewAgentObservation(entry.Run.RunId, epoch, observation);
    }
    Task<ComputerActionResult> ITaskPreviewAgent.ActAsync(string conversationId, string workingRoot, TaskPreviewAgentAction action, CancellationToken ct)
    {
        var entry = AgentEntry(conversationId, workingRoot);
        // A stale run id yields a Held result instead of an exception, so the agent is told to
        // observe again.
        return entry.Run.RunId != action.RunId
            ? Task.FromResult(Held("The preview run changed. Observe this task's preview again."))
            : ActOwnedAsync(entry, TaskPreviewOwner.Agent, action.Epoch, action.ObservationId, action.Actions, ct);
    }

    /// <summary>
    /// Lighter than CheckLiveAsync because it skips the browser check, which suits its use as a
    /// callback inside browser operations. The lease is checked before and after the awaits.
    /// </summary>
    private async Task CheckInputAsync(Entry entry, TaskPreviewInputOwnership.Lease lease, CancellationToken ct)
    {
        lease.Check();
        if (!_computerEnabled() || await BindAsync(entry.Run.Binding.TaskId, entry.Run.Binding.WorkingRoot, ct).ConfigureAwait(false) != entry.Run.Binding)
            throw new InvalidOperationException("This preview no longer matches the task checkout.");
        entry.Process.Check();
        lease.Check();
    }

    private async Task<ComputerObservation> ObserveOwnedAsync(
        Entry entry, TaskPreviewOwner owner, long epoch, TaskPreviewViewport viewport, CancellationToken ct)
    {
        using var lease = entry.Control.Begin(owner, epoch);
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct, entry.Lifetime.Token);
        var browser = entry.Browser as ITaskPreviewInputBrowser ?? throw new InvalidOperationException("Preview input is unavailable.");
        // The browser gets the check as a callback for use during observation, and the check runs
        // once more afterwards.
        var observation = await browser.ObserveInputAsync(entry.Run, viewport, token => CheckInputAsync(entry, lease, token), lifetime.Token).ConfigureAwait(false);
        await CheckInputAsync(entry, lease, lifetime.Token).ConfigureAwait(false);
        entry.InputViewport = viewport;
        // Completes the lease with this observation. ActOwnedAsync later begins a lease with an
        // observation id and reads its Previous size and ids.
        lease.Complete(observation);
        return observation;
    }

    private async Task<ComputerActionResult> ActOwnedAsync(
        Entry entry, TaskPreviewOwner owner, long epoch, string observationId,
        IReadOnlyList<ComputerAction> actions, CancellationToken ct)
    {
        // Malformed requests return Held instead of throwing, so the caller always gets an action
        // result here.
        if (string.IsNullOrEmpty(observationId) || actions is null || actions.Count is < 1 or > 16)
            return Held("Use a fresh observation and one to sixteen preview actions.");
        TaskPreviewInputOwnership.Lease lease;
        // Only InvalidOperationException from Begin becomes a Held result; other exceptions
        // propagate.
        try { lease = entry.Control.Begin(owner, epoch, observationId); }
        catch (InvalidOperationException e) { return Held(e.Message); }
        using (lease)
        {
            var seen = lease.Previous;
            // Half-open bounds: with Width 1280, x = 1279.5 passes and x = 1280 fails. NaN and
            // infinity fail.
            bool InputBounds(double x, double y)
                => double.IsFinite(x) && x >= 0 && x < seen.Width && double.IsFinite(y) && y >= 0 && y < seen.Height;
            // Limits per action: at most 256 path points inside the viewport, at most 16 keys of 1
            // to 24 characters, text up to 16000 characters, and scroll up to four viewport sizes
            // (height 800 allows |ScrollY| ≤ 3200). If X or Y is set, both must be set and in
            // bounds.
            if (actions.Any(a => a is null || a.Path is null || a.Keys is null || a.Path.Count > 256 ||
                    a.Keys.Count > 16 || a.Keys.Any(key => string.IsNullOrEmpty(key) || key.Length > 24) || a.Text?.Length > 16000 ||
                    a.Path.Any(p => p is null || !InputBounds(p.X, p.Y)) || !double.IsFinite(a.ScrollX) ||
                    !double.IsFinite(a.ScrollY) || Math.Abs(a.ScrollX) > seen.Width * 4 || Math.Abs(a.ScrollY) > seen.Height * 4 ||
                    ((a.X.HasValue || a.Y.HasValue) && !(a.X is { } x && a.Y is { } y && InputBounds(x, y)))))
                return Held("Preview input exceeds the observed viewport or action limits.");
            // Becomes true once the per-action callback passes for an action other than wait or
            // screenshot, meaning input may have reached the page.
            bool posted = false;
            ComputerActionResult? result = null;
            try
            {
                using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct, entry.Lifetime.Token);
                await CheckInputAsync(entry, lease, lifetime.Token).ConfigureAwait(false);
                result = await (entry.Browser as ITaskPreviewInputBrowser ?? throw new InvalidOperationException("Preview input is unavailable."))
                    .ActInputAsync(
                        entry.Run,
                        new ComputerActionBatch(seen.SessionId, seen.SurfaceId, seen.ObservationId, actions),
                        token => CheckInputAsync(entry, lease, token),
                        action =>
                        {
                            // Runs before each action. It recaptures the checkout identity
                            // directly and checks the process and lease; a throw stops the rest of
                            // the batch.
                            if (!_computerEnabled() ||
                                TaskCreationIdentity.Capture(new[] { entry.Run.Binding.WorkingRoot }) != entry.Run.Binding.CheckoutIdentity)
                                throw new InvalidOperationException("The task checkout or browser access changed.");
                            entry.Process.Check();
                            lease.Check();
                            if (action.Type is not "wait" and not "screenshot") posted = true;
                        },
                        lifetime.Token)
                    .ConfigureAwait(false);
                // The returned observation is only trusted after another input check.
                if (result.Observation is not null) await CheckInputAsync(entry, lease, lifetime.Token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Every exception is absorbed into a result. With no result yet, the error depends
                // on posted: uncertain if input may have been sent, held otherwise. With a result,
                // a failed post-check turns it into a failure without an observation.
                result = result is null
                    ? new ComputerActionResult(false, 0, null, posted
                        ? "The input outcome could not be confirmed. Observe before continuing."
                        : "Preview input was held before dispatch.") { OutcomeUncertain = posted }
                    : result with { Succeeded = false, Observation = null, Error = "Preview ownership or identity changed after the action." };
            }
            // NoPhysicalAction comes only from posted, whatever the browser reported.
            result = result with { NoPhysicalAction = !posted };
            // Only a successful result passes its observation on; the receipt records the outcome
            // either way.
            lease.Complete(result.Succeeded ? result.Observation : null, new TaskPreviewActionReceipt(result.Succeeded, result.CompletedActions, result.OutcomeUncertain, result.Error));
            return result;
        }
    }

    /// <summary>
    /// Launches through the runtime and creates a new Playwright browser for each preview.
    /// </summary>
    public TaskPreviewService(CodingAppRuntime runtime, WorkspaceSessionCatalog sessions, MileVanDataPaths paths, Func<bool> computerEnabled)
        : this(sessions, paths, computerEnabled, runtime.LaunchPreviewAsync, () => new PlaywrightTaskPreviewBrowser()) { }

    internal TaskPreviewService(
        WorkspaceSessionCatalog sessions, MileVanDataPaths paths, Func<bool> computerEnabled,
        Func<CodingAppProject, string, Func<CancellationToken, Task>, CancellationToken, Task<CodingAppRuntime.PreviewProcess>> launch,
        Func<ITaskPreviewBrowser> browser)
    {
        _tasks = new(sessions, paths, _ => null!);
        _checks = new(new FileAppProcedureStore(paths));
        _computerEnabled = computerEnabled;
        _launch = launch;
        _browser = browser;
    }
    /// <summary>
    /// Captures the identity of the requested root, finds the saved task, and requires the task's
    /// own root to capture the same identity.
    /// </summary>
    private async Task<TaskPreviewBinding> BindAsync(string taskId, string root, CancellationToken ct)
    {
        var identity = TaskCreationIdentity.Capture(new[] { root });
        var task = await _tasks.FindAsync(root, taskId, ct).ConfigureAwait(false) ?? throw new InvalidOperationException("The saved task does not match this checkout.");
        if (TaskCreationIdentity.Capture(new[] { task.WorkingRoot }) != identity) throw new InvalidOperationException("The task checkout changed.");
        return new(_tasks.ProfileId, task.Id, task.BindingId, task.WorkingRoot, identity);
    }

    /// <summary>
    /// A missing plan yields a null approved plan. A present plan must be ready over HTTP, and its
    /// serialized JSON becomes the text compared later by string equality.
    /// </summary>
    public async Task<TaskPreviewPlan> ReviewAsync(string taskId, string workingRoot, CancellationToken ct)
    {
        var binding = await BindAsync(taskId, workingRoot, ct).ConfigureAwait(false);
        var plan = CodingAppLaunchFile.Read(binding.WorkingRoot);
        if (plan is not null && plan.ReadyWhen != "http") throw new InvalidOperationException("The task launch plan needs an HTTP preview address.");
        return new(binding, plan is null ? null : JsonSerializer.Serialize(plan, CodingAppLaunchFile.Json));
    }

    public async Task<TaskPreviewRun> OpenAsync(TaskPreviewPlan plan, Func<CancellationToken, Task> authorize, CancellationToken ct)
    {
        // The gate makes the lookup, the cap check and TryAdd one step against other open calls.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            var binding = plan.Binding;
            if (plan.ApprovedPlan is null) throw new InvalidOperationException("Set up an HTTP launch plan in this task first.");
            // Also handed to the launcher, so approval can be rechecked during launch. Any change
            // in access, binding or serialized plan aborts.
            async Task CheckApprovalAsync(CancellationToken token)
            {
                if (!_computerEnabled()) throw new InvalidOperationException("Enable browser access to open a preview.");
                if (await ReviewAsync(binding.TaskId, binding.WorkingRoot, token).ConfigureAwait(false) != plan)
                    throw new InvalidOperationException("The task or launch plan changed. Review it again.");
                await authorize(token).ConfigureAwait(false);
            }

            await CheckApprovalAsync(ct).ConfigureAwait(false);
            // Reopening the same task with the same binding and plan returns the running preview
            // after a liveness check.
            if (_active.TryGetValue(binding.TaskId, out var running))
            {
                if (binding != running.Run.Binding) throw new InvalidOperationException("A different checkout owns this task preview.");
                if (plan.ApprovedPlan != running.ApprovedPlan)
                    throw new InvalidOperationException("The launch command changed. Stop the running preview before launching the reviewed command.");
                await CheckLiveAsync(running, ct).ConfigureAwait(false);
                return running.Run;
            }
            if (_active.Count >= 8) throw new InvalidOperationException("Stop an open preview before opening another.");
            // The project id is the first 16 bytes of SHA-256 over the serialized binding as an
            // "N"-format Guid, so equal bindings give equal ids.
            var project = new CodingAppProject(new Guid(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(binding)).AsSpan(0, 16)).ToString("N"), "Task preview", "", binding.WorkingRoot, DateTime.UnixEpoch, CodingProjectKind.Web);
            var process = await _launch(project, plan.ApprovedPlan, CheckApprovalAsync, ct).ConfigureAwait(false);
            ITaskPreviewBrowser? browser = null;
            try
            {
                process.Check();
                browser = _browser();
                var document = await browser.OpenAsync(process.Url, ct).ConfigureAwait(false);
                var run = new TaskPreviewRun(binding, process.Invocation, process.ProcessId, process.ProcessStartedUtc, process.Url.GetLeftPart(UriPartial.Authority), document)
                {
                    ListenerId = process.ListenerId, ListenerStartedUtc = process.ListenerStartedUtc
                };
                var entry = new Entry(run, plan.ApprovedPlan, process, browser);
                await CheckLiveAsync(entry, ct).ConfigureAwait(false);
                // A failed add after launch falls into the catch, which disposes the browser and
                // stops the process.
                if (!_active.TryAdd(binding.TaskId, entry)) throw new InvalidOperationException("A task preview is already open.");
                // Not awaited; the watcher runs for the entry's life.
                _ = WatchAsync(entry);
                return run;
            }
            catch
            {
                // Disposes the browser, then stops the process even if disposal throws, then
                // rethrows the original error.
                try { if (browser is not null) await browser.DisposeAsync().ConfigureAwait(false); }
                finally { await process.StopAsync().ConfigureAwait(false); }
                throw;
            }
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// The process is checked before and after the browser check because that check awaits.
    /// </summary>
    private async Task CheckLiveAsync(Entry entry, CancellationToken ct)
    {
        var run = entry.Run;
        if (!_computerEnabled() || await BindAsync(run.Binding.TaskId, run.Binding.WorkingRoot, ct).ConfigureAwait(false) != run.Binding)
            throw new InvalidOperationException("The preview no longer has access to this task checkout.");
        entry.Process.Check();
        await entry.Browser.CheckAsync(run, ct).ConfigureAwait(false);
        entry.Process.Check();
    }
    private Entry Require(TaskPreviewRun run)
    {
        // Matching on the run value as well as the task id rejects a run from an earlier open of
        // the same task.
        if (!_active.TryGetValue(run.Binding.TaskId, out var entry) || entry.Run != run) throw new InvalidOperationException("This preview run is no longer active.");
        return entry;
    }
    /// <summary>
    /// Returns null when no preview exists or its binding differs; a failed liveness check throws
    /// instead.
    /// </summary>
    public async Task<TaskPreviewRun?> CurrentAsync(TaskPreviewBinding binding, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!_active.TryGetValue(binding.TaskId, out var entry) || entry.Run.Binding != binding) return null;
            await CheckLiveAsync(entry, ct).ConfigureAwait(false);
            return entry.Run;
        }
        finally { _gate.Release(); }
    }
    public async Task<TaskPreviewFrame> CaptureAsync(TaskPreviewRun run, TaskPreviewViewport viewport, TaskPreviewPoint? point, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var entry = Require(run);
            await CheckLiveAsync(entry, ct).ConfigureAwait(false);
            // A point selection needs the last frame's observation id and the same viewport;
            // otherwise the user must capture again.
            if (point is not null && (entry.Frame?.ObservationId != point.ObservationId || entry.Frame.Viewport != viewport)) throw new InvalidOperationException("Refresh the preview and select the element again.");
            var frame = await entry.Browser.CaptureAsync(run, viewport, point, entry.Frame, ct).ConfigureAwait(false);
            await CheckLiveAsync(entry, ct).ConfigureAwait(false);
            entry.Frame = frame;
            entry.InputViewport = viewport;
            // The digest lets ValidateAsync detect changes to the PNG bytes after capture.
            entry.Digest = SHA256.HashData(frame.Png);
            return frame;
        }
        finally { _gate.Release(); }
    }
    public async Task ValidateAsync(TaskPreviewFrame frame, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var entry = Require(frame.Run);
            // The frame must be the stored one and its PNG must still hash to the stored digest.
            if (entry.Frame != frame || entry.Digest is null || !SHA256.HashData(frame.Png).SequenceEqual(entry.Digest)) throw new InvalidOperationException("The preview capture changed. Refresh before attaching it.");
            await CheckLiveAsync(entry, ct).ConfigureAwait(false);
            await entry.Browser.CheckObservationAsync(frame, ct).ConfigureAwait(false);
            if (await BindAsync(frame.Run.Binding.TaskId, frame.Run.Binding.WorkingRoot, ct).ConfigureAwait(false) != frame.Run.Binding) throw new InvalidOperationException("The preview task checkout changed.");
            entry.Process.Check();
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Wakes when the process completes or every 5 seconds. It stops when its entry has been
    /// removed or replaced, keeps looping while the process runs and liveness passes, and otherwise
    /// closes the entry.
    /// </summary>
    private async Task WatchAsync(Entry entry)
    {
        while (true)
        {
            await Task.WhenAny(entry.Process.Completion, Task.Delay(TimeSpan.FromSeconds(5))).ConfigureAwait(false);
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_active.GetValueOrDefault(entry.Run.Binding.TaskId) != entry) break;
                if (!entry.Process.Completion.IsCompleted)
                {
                    // The continue leaves the try, so the finally still releases the gate before
                    // the next wait.
                    try { await CheckLiveAsync(entry, CancellationToken.None).ConfigureAwait(false); continue; }
                    catch { }
                }
                await CloseAsync(entry).ConfigureAwait(false);
            }
            finally { _gate.Release(); }
            break;
        }
    }
    private async Task CloseAsync(Entry entry)
    {
        // Removed first, so Require fails for new calls while shutdown proceeds.
        _active.TryRemove(entry.Run.Binding.TaskId, out _);
        var drained = entry.Control.Close();
        try
        {
            // Cancelling the lifetime cancels in-flight operations linked to it; the drain from
            // Close is awaited before the browser is torn down.
            await entry.Lifetime.CancelAsync().ConfigureAwait(false);
            await drained.ConfigureAwait(false);
        }
        finally
        {
            // Nested finally blocks make the lifetime disposal and the process stop run even if
            // browser disposal throws.
            try { await entry.Browser.DisposeAsync().ConfigureAwait(false); }
            finally
            {
                entry.Lifetime.Dispose();
                await entry.Process.StopAsync().ConfigureAwait(false);
            }
        }
    }
    public async Task StopAsync(TaskPreviewRun run, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        // If the task has a different active run, Require throws instead of closing it.
        try { if (_active.ContainsKey(run.Binding.TaskId)) await CloseAsync(Require(run)).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }
    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        // The values are copied to an array before closing, because CloseAsync removes entries
        // from the dictionary.
        try { _closed = true; await Task.WhenAll(_active.Values.ToArray().Select(CloseAsync)).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }
    public Task<TaskPreviewDiagnosticsSnapshot> ReadDiagnosticsAsync(TaskPreviewRun run, CancellationToken ct)
        => WithDiagnosticsAsync(run, (browser, token) => browser.ReadDiagnosticsAsync(run, token), ct);

    public Task ClearDiagnosticsAsync(TaskPreviewRun run, CancellationToken ct)
        => WithDiagnosticsAsync(run, async (browser, token) =>
            {
                await browser.ClearDiagnosticsAsync(run, token).ConfigureAwait(false);
                return true;
            }, ct);

    public Task<TaskPreviewDiagnostic> SelectDiagnosticAsync(TaskPreviewRun run, long sequence, CancellationToken ct)
        => WithDiagnosticsAsync(run, async (browser, token) =>
        {
            var snapshot = await browser.ReadDiagnosticsAsync(run, token).ConfigureAwait(false);
            // SingleOrDefault also throws if two entries share a sequence. This read skips the
            // liveness recheck afterwards.
            return snapshot.Entries.SingleOrDefault(entry => entry.Sequence == sequence)
                ?? throw new InvalidOperationException("This diagnostic is no longer available. Refresh the preview diagnostics.");
        }, ct, false);

    /// <summary>
    /// Runs under the gate with a liveness check before the read and, by default, after it. A
    /// browser without diagnostics gives NotSupportedException.
    /// </summary>
    private async Task<T> WithDiagnosticsAsync<T>(
        TaskPreviewRun run,
        Func<ITaskPreviewDiagnosticsBrowser, CancellationToken, Task<T>> read,
        CancellationToken ct,
        bool recheckAfter = true)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var entry = Require(run);
            await CheckLiveAsync(entry, ct).ConfigureAwait(false);
            var browser = entry.Browser as ITaskPreviewDiagnosticsBrowser
                ?? throw new NotSupportedException("Preview diagnostics are unavailable.");
            var result = await read(browser, ct).ConfigureAwait(false);
            if (recheckAfter) await CheckLiveAsync(entry, ct).ConfigureAwait(false);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Per-preview state. Run, plan, process, browser and control are fixed at open; Frame, Digest
    /// and InputViewport change over the preview's life.
    /// </summary>
    private sealed class Entry
    {
        public Entry(TaskPreviewRun run, string approvedPlan, CodingAppRuntime.PreviewProcess process, ITaskPreviewBrowser browser)
            => (Run, ApprovedPlan, Process, Browser, Control) = (run, approvedPlan,
                process, browser, new TaskPreviewInputOwnership(run));
        public TaskPreviewRun Run { get; }
        public string ApprovedPlan { get; }
        public CodingAppRuntime.PreviewProcess Process { get; }
        public ITaskPreviewBrowser Browser { get; }
        public TaskPreviewInputOwnership Control { get; }
        /// <summary>
        /// Cancelled and disposed by CloseAsync; operations link their tokens to it.
        /// </summary>
        public CancellationTokenSource Lifetime { get; } = new();
        /// <summary>
        /// Written together with Digest under the gate in CaptureAsync.
        /// </summary>
        public TaskPreviewFrame? Frame;
        public byte[]? Digest;
        public TaskPreviewViewport InputViewport { get; set; } = TaskPreviewViewport.Desktop;
    }
}
