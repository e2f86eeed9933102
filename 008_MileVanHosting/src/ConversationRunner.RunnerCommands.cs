/*
 * Gives one conversation task controlled access to background shell commands, interactive
 * terminals, project command discovery and storage, and checkout preparation planning, all through
 * its owning ConversationRunner. Most entry points first take the runner's _gate to check that the
 * task is still open, and then bind a task owner for the length of the call. Anything that
 * launches work goes through StartBoundAsync. It counts in-flight starts, waits for runtime
 * admission and gives the launcher a validate callback that re-resolves the checkout and rejects a
 * changed binding. OwnerStore applies the same admission and checkout checks to procedure history
 * commits. Close must run before AdmissionsDrained, since cancelling a disposed
 * CancellationTokenSource throws.
 */
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Agent.Procedures;
using SydeTor.Coding;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Tools.BackgroundShell;
using SydeTor.Coding.Commands;
using SydeTor.Coding.Projects;
using MileVan.Hosting.Projects;

namespace MileVan.Hosting;

public sealed partial class ConversationRunner : IDisposable, IAsyncDisposable
{
private sealed partial class RunnerCommands
    : ITaskCheckoutPreparation, ITaskCommandControl, ITaskProjectCommandControl, ITaskTerminalControl
{
    /// <summary>
    /// Snapshot of what a checkout preparation was planned against. OwnerStore compares a fresh
    /// snapshot with this baseline and refuses a commit when the key, compatibility, authority or
    /// directory differs.
    /// </summary>
    private sealed record Inputs(
        AgentProcedureKey Key,
        string Compatibility,
        string Authority,
        string Directory,
        IReadOnlyList<TaskProjectCommandRevision> Commands)
    {
        // The key is a digest of the commands, so the list itself (compared by reference) is left out.
        public bool Equals(Inputs? other) => other is not null && Key == other.Key &&
            Compatibility == other.Compatibility && Authority == other.Authority && Directory == other.Directory;

        /// <summary>
        /// Hashes exactly the fields Equals compares, so two snapshots with equal keys but
        /// different command list instances hash alike.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Key, Compatibility, Authority, Directory);
    }

    /// <summary>
    /// Builds a checkout preparation plan inside a fresh DI scope. It binds a synthetic "Prepare
    /// checkout" turn with the session's permission mode and applies the app turn policy. The
    /// planner then calls back for the generation lane. The scope stays alive until planning
    /// completes, because the planner and its callback both use its service provider.
    /// </summary>
    private async Task<CheckoutPreparationPlan> PlanPreparationAsync(
        TaskCommandBinding binding,
        Inputs baseline,
        IReadOnlyList<CheckoutPreparationChoice> choices,
        CancellationToken ct)
    {
        using var scope = _runner._services.CreateScope();
        var resolution = (await ResolveAsync(ct).ConfigureAwait(false)).Session;
        var preferences = new AppPreferencesStore(_paths).ReadForTaskControl();
        var request = await MileVanPermissions.BindTaskTurnAsync(
            new CodingTurnRequest
            {
                ConversationId = TaskId,
                UserMessage = "Prepare checkout",
                Workspace = new CodingWorkspace
                {
                    RepositoryRoot = binding.WorkingDirectory,
                    TaskWorktree = binding.Worktree,
                },
            },
            MileVanPermissions.ForSession(preferences.Mode, resolution),
            scope.ServiceProvider,
            scope.ServiceProvider.GetService<ICodingWorkspaceResolver>(),
            null,
            resolution,
            ct).ConfigureAwait(false);
        return await CheckoutPreparationPlanner.PlanAsync(
            scope.ServiceProvider,
            MileVanTurnPolicy.Apply(request, request.Permissions, "milevan-app"),
            choices,
            async token =>
            {
                // The callback first re-checks the preparation against the baseline and
                // re-resolves the checkout, so planning fails if the binding differs from the one
                // it began with.
                await CheckPreparationAsync(binding, baseline, false, null, token).ConfigureAwait(false);
                var (current, currentBinding) = await ResolveAsync(token).ConfigureAwait(false);
                if (binding != currentBinding)
                    throw new InvalidOperationException("The planning checkout changed.");
                // Preferences are read again at callback time, so a change made between binding
                // the turn and choosing the lane is seen.
                var planning = new AppPreferencesStore(_paths).ReadForTaskControl();
                // An explicit selection wins, e.g. Route "x" with Model "m" gives lane "x" and
                // model "m". With no selection, the session's lane name is used and its model
                // comes from ModelChoices, or is null if there is no lane name or no entry.
                var laneName = current.Selection?.Route ?? current.LaneName;
                var model = current.Selection?.Model
                    ?? (laneName is null ? null : current.ModelChoices.GetValueOrDefault(laneName));
                var status = _runner.ReadRouteStatus(laneName, model, planning.HandOffOnRefusal);
                var start = status.StartingLane;
                var selectedModel = start is null ? null : status.StartingModel;
                if (start is null || selectedModel is null)
                    throw new InvalidOperationException("Choose a planning model for this task.");
                // Prefers an offered option with the same provider and model that has a local
                // inference route. Otherwise the starting lane is reused with only its model
                // swapped, and either way the result keeps the starting lane's name.
                var lane = status.Options.FirstOrDefault(l =>
                    l.Provider == start.Provider && l.Model == selectedModel && l.LocalInferenceRoute is not null);
                lane ??= start with { Model = selectedModel };
                // A fallback lane is passed only when hand-off on refusal is enabled and the
                // fallback state is Configured; otherwise it is null.
                return new InlineGenerationPlan(
                    lane with { Name = start.Name },
                    planning.HandOffOnRefusal && status.Fallback.State == CodingRefusalFallbackState.Configured
                        ? status.Fallback.Lane
                        : null,
                    current.LocalInferenceOnly,
                    current.StartingPreferenceRevision,
                    current.DestinationRevision,
                    planning.HandOffOnRefusal);
            },
            ct).ConfigureAwait(false);
    }

    private readonly CheckoutPreparationRuns _preparations = new();
    /// <summary>
    /// Cancelled by Close to abandon admission waits in StartBoundAsync, and disposed by
    /// AdmissionsDrained.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// One discovery instance shared by DiscoverAsync, LoadAsync and SaveAsync.
    /// </summary>
    private readonly ProjectCommandDiscovery _discovery = new();

    public RunnerCommands(
        ConversationRunner runner,
        BackgroundShellManager shells,
        WorkspaceSessionCatalog catalog,
        MileVanDataPaths paths)
    {
        _runner = runner;
        _shells = shells;
        _catalog = catalog;
        _paths = paths;
        // Removed again in Close. Until then, every shell change passes through OnChange.
        _shells.Changed += OnChange;
    }

    public string TaskId => _runner.ConversationId;
    public event Action<BackgroundShellChange>? Changed;

    public void Close()
    {
        _shells.Changed -= OnChange;
        _closing.Cancel();
    }

    public void AdmissionsDrained() => _closing.Dispose();

    private void OnChange(BackgroundShellChange change)
    {
        // The shell manager serves other owners too, so only changes whose owner equals this task
        // id are forwarded.
        if (change.Owner == TaskId) Changed?.Invoke(change);
    }

    /// <summary>
    /// Under the runner gate, checks that the task is open (and ready, when start is true) and
    /// returns the disposable owner binding. Callers hold it in a using block for the whole
    /// operation.
    /// </summary>
    private IDisposable EnterOwner(bool start = false)
    {
        lock (_runner._gate)
        {
            if (_runner._disposed) throw new InvalidOperationException("This task owner closed. Reopen the task.");
            if (start && !_runner._taskReady)
                throw new InvalidOperationException("Finish opening or recovering this task to run a command.");
            return _runner.BindTaskOwner();
        }
    }

    /// <summary>
    /// Runs on the thread pool and, like a command start, requires a ready task before resolving
    /// the current binding.
    /// </summary>
    public Task<TaskCommandBinding> ReadBindingAsync(CancellationToken ct = default)
        => Task.Run(async () =>
        {
            using var owner = EnterOwner(start: true);
            return (await ResolveAsync(ct).ConfigureAwait(false)).Binding;
        }, ct);

    public Task<BackgroundShellInfo> StartAsync(
        TaskCommandBinding expected, string command, CancellationToken ct = default)
        => StartBoundAsync(expected, validate => _shells.StartUserAsync(
            TaskId, command, expected.WorkingDirectory, validate, ct), ct);

    public Task<BackgroundShellInfo> StartTerminalAsync(
        TaskCommandBinding expected, int columns, int rows, CancellationToken ct = default)
        => StartBoundAsync(expected, validate => _shells.StartTerminalAsync(
            expected, columns, rows, validate, resume =>
            {
                // Terminal startup hands this callback a resume action. Resume runs while the gate
                // is held, so it cannot interleave with runner disposal, and it is skipped with an
                // exception if the runner was disposed or ct was cancelled first.
                lock (_runner._gate)
                {
                    if (_runner._disposed) throw new InvalidOperationException("The task owner closed during terminal startup.");
                    ct.ThrowIfCancellationRequested();
                    resume();
                }
            }, ct), ct);

    /// <summary>
    /// Shared path for anything that launches work: admit it, run the launcher off-thread with a
    /// checkout validator, and keep _commandStarts accurate. The launcher decides whether and when
    /// to call the validator.
    /// </summary>
    private async Task<T> StartBoundAsync<T>(
        TaskCommandBinding expected, Func<Func<CancellationToken, Task>, Task<T>> launch, CancellationToken ct)
    {
        lock (_runner._gate)
        {
            if (_runner._disposed || !_runner._taskReady) throw new InvalidOperationException("Reopen this task before starting a command.");
            // The first of several overlapping starts creates a fresh completion source. E.g. two
            // concurrent starts move the count from 0 to 1 (new source) and from 1 to 2, and only
            // the decrement back to 0 in finally completes it.
            if (_runner._commandStarts++ == 0)
                _runner._commandsAdmitted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        try
        {
            // Close cancels _closing, which abandons a start still waiting for runtime admission.
            // The launch itself observes only ct.
            using var waiting = CancellationTokenSource.CreateLinkedTokenSource(ct, _closing.Token);
            // Admission is optional. Without RuntimeWork the launch proceeds directly; with it,
            // the admission handle is held until the launch finishes.
            using var admission = _runner.RuntimeWork is { } work
                ? await work.EnterAsync(waiting.Token).ConfigureAwait(false)
                : null;
            return await Task.Run(() => launch(async validateToken =>
            {
                // Re-resolves the checkout, applies the checkout guardrails and throws when the
                // binding no longer matches the one the caller prepared against.
                var (current, currentBinding) = await ResolveAsync(validateToken).ConfigureAwait(false);
                CheckoutGuardrails.Require(current);
                if (expected != currentBinding)
                    throw new InvalidOperationException("The active checkout changed after this command was prepared.");
            }), ct).ConfigureAwait(false);
        }
        finally
        {
            // Runs whether the launch succeeds, throws or is cancelled, so the count returns to
            // zero and waiters on _commandsAdmitted are released.
            lock (_runner._gate)
                if (--_runner._commandStarts == 0) _runner._commandsAdmitted!.TrySetResult();
        }
    }

    /// <summary>
    /// Listing, reading, stopping and removing shells need only an open task, not a ready one, and
    /// reach only shells owned by this task id.
    /// </summary>
    public IReadOnlyList<BackgroundShellInfo> List()
    {
        using var owner = EnterOwner();
        return _shells.ListForTask(TaskId);
    }

    public async Task<TaskCommandOutput> ReadOutputAsync(
        string id, string? search = null, CancellationToken ct = default)
    {
        using var owner = EnterOwner();
        return await _shells.InspectForTaskAsync(TaskId, id, search, ct).ConfigureAwait(false);
    }

    public BackgroundShellInfo Stop(string id)
    {
        using var owner = EnterOwner();
        return _shells.StopForTask(TaskId, id);
    }

    public bool Remove(string id)
    {
        using var owner = EnterOwner();
        return _shells.ForgetForTask(TaskId, id);
    }

    private IDisposable EnterTerminalOwner(TaskCommandBinding expected)
    {
        lock (_runner._gate)
        {
            // Rejects a binding from another task or from an earlier owner generation, so a
            // terminal handle obtained before a reopen cannot reach the new owner's terminals.
            // Calling EnterOwner inside this lock works because C# locks are reentrant on the same
            // thread.
            if (expected.TaskId != TaskId || expected.OwnerGeneration != _runner._taskOwner?.Generation)
                throw new InvalidOperationException("This terminal belongs to a different task owner.");
            return EnterOwner();
        }
    }

    public IReadOnlyList<BackgroundShellInfo> ListTerminals(TaskCommandBinding expected)
    {
        using var owner = EnterTerminalOwner(expected);
        return _shells.ListTerminals(expected);
    }

    public IReadOnlyList<(TaskCommandBinding Binding, BackgroundShellInfo Terminal)> ListTerminals()
    {
        using var owner = EnterOwner();
        // Returns each terminal of the current owner generation with its binding, for callers that
        // do not yet hold one.
        return _shells.ListTerminals(TaskId, _runner._taskOwner!.Generation);
    }

    public TaskTerminalOutput ReadTerminal(TaskCommandBinding expected, string id, long cursor)
    {
        using var owner = EnterTerminalOwner(expected);
        return _shells.ReadTerminal(expected, id, cursor);
    }

    public async Task WriteTerminalAsync(
        TaskCommandBinding expected, string id, byte[] data, CancellationToken ct = default)
    {
        using var owner = EnterTerminalOwner(expected);
        await _shells.WriteTerminalAsync(expected, id, data, ct).ConfigureAwait(false);
    }

    public async Task ResizeTerminalAsync(
        TaskCommandBinding expected, string id, int columns, int rows, CancellationToken ct = default)
    {
        using var owner = EnterTerminalOwner(expected);
        await _shells.ResizeTerminalAsync(expected, id, columns, rows, ct).ConfigureAwait(false);
    }

    public async Task<BackgroundShellInfo> StopTerminalAsync(
        TaskCommandBinding expected, string id, CancellationToken ct = default)
    {
        using var owner = EnterTerminalOwner(expected);
        return await _shells.StopTerminalAsync(expected, id, ct).ConfigureAwait(false);
    }

    public bool RemoveTerminal(TaskCommandBinding expected, string id)
    {
        using var owner = EnterTerminalOwner(expected);
        return _shells.RemoveTerminal(expected, id);
    }

    /// <summary>
    /// Uses StartBoundAsync for gating, start counting and admission but ignores the validator, so
    /// discovery runs in the binding's directory without a checkout check.
    /// </summary>
    public Task<ProjectCommandDiscoveryResult> DiscoverAsync(
        TaskCommandBinding binding, string relativeDirectory = ".", CancellationToken ct = default)
        => StartBoundAsync(binding, _ => _discovery.DiscoverAsync(
            binding.WorkingDirectory, relativeDirectory, ct), ct);

    /// <summary>
    /// Requires the candidate to still match what discovery finds now before loading its stored
    /// revision. The checkout validator is not called.
    /// </summary>
    public Task<TaskProjectCommandRevision> LoadAsync(
        TaskCommandBinding binding, ProjectCommandCandidate candidate, CancellationToken ct = default)
        => StartBoundAsync(binding, async _ =>
        {
            var store = new TaskProjectCommandStore(_paths, binding);
            var current = await _discovery.RequireCurrentCandidateAsync(
                binding.WorkingDirectory, candidate, ct).ConfigureAwait(false);
            return store.Load(current);
        }, ct);

    public Task<TaskProjectCommandRevision> SaveAsync(
        TaskCommandBinding binding,
        TaskProjectCommandRevision expected,
        TaskProjectCommandDefinition definition,
        CancellationToken ct = default)
        => StartBoundAsync(binding, async validate =>
        {
            // The order is: candidate still current, then checkout still the expected binding,
            // then the save under the gate, so it cannot race with runner disposal.
            var current = await _discovery.RequireCurrentCandidateAsync(
                binding.WorkingDirectory, expected.Candidate, ct).ConfigureAwait(false);
            await validate(ct).ConfigureAwait(false);
            lock (_runner._gate)
            {
                if (_runner._disposed) throw new InvalidOperationException("The task closed before saving.");
                return new TaskProjectCommandStore(_paths, binding).Save(expected, current, definition);
            }
        }, ct);

    public Task<BackgroundShellInfo> RunAsync(
        TaskCommandBinding binding,
        TaskProjectCommandRevision expected,
        CancellationToken ct = default)
    {
        return StartProjectAsync(binding, expected, null, ct);
    }

    private sealed partial class OwnerStore(
        RunnerCommands commands,
        TaskCommandBinding binding,
        Inputs baseline,
        bool agent = false,
        Func<bool>? grant = null)
        : ICheckoutPreparationCommitStore, IAgentProcedureStore
    {
        /// <summary>
        /// Commit store for one checkout preparation, tied to the binding and baseline snapshot it
        /// was planned with. Reads and writes go to the task's file-based procedure store.
        /// </summary>
        private RunnerCommands _commands = commands;
        private TaskCommandBinding _binding = binding;
        private Inputs _baseline = baseline;
        private bool _agent = agent;
        private Func<bool> _grant = grant;
        private readonly RunnerCommands _procedure = commands;
        private readonly TaskCommandBinding _workspace = binding;
        private readonly Inputs _guard = baseline;
        private readonly bool _compatibility = agent;
        private readonly Func<bool>? _factCheck = grant;
        private readonly FileAppProcedureStore _files =
            FileAppProcedureStore.ForTask(commands._paths, binding.TaskId);

        /// <summary>
        /// Only the baseline key is readable; any other key means the request belongs to a
        /// different preparation.
        /// </summary>
        public Task<AgentProcedureHistory> GetAsync(AgentProcedureKey key, CancellationToken ct = default)
        {
            if (key != _baseline.Key) throw new InvalidOperationException("The preparation belongs to another task.");
            return _files.GetAsync(key, ct);
        }

        public Task<IReadOnlyList<AgentProcedureHistory>> ListAsync(
            string profileId, string agentId, CancellationToken ct = default) => throw new NotSupportedException();

        /// <summary>
        /// The unchecked exchange is the checked one with a check that always passes.
        /// </summary>
        public Task<bool> CompareExchangeAsync(
            AgentProcedureKey key, long version, AgentProcedureHistory replacement,
            CancellationToken ct = default)
            => CompareExchangeCheckedAsync(key, version, replacement, _ => Task.FromResult(true), ct);

        /// <summary>
        /// Commits only when the key matches the baseline, the caller's check passes, the checkout
        /// binding is unchanged and a fresh input snapshot equals the baseline. It runs as a bound
        /// start, so it waits for admission and counts toward _commandStarts.
        /// </summary>
        public Task<bool> CompareExchangeCheckedAsync(
            AgentProcedureKey key, long version, AgentProcedureHistory replacement,
            Func<CancellationToken, Task<bool>> check, CancellationToken ct)
            => _commands.StartBoundAsync(_binding, async validate =>
            {
                // A wrong key or a failed check returns false, while a changed checkout throws
                // from validate. Once admitted, the steps use CancellationToken.None, so ct
                // affects only admission and scheduling.
                if (key != _baseline.Key || !await check(CancellationToken.None).ConfigureAwait(false))
                    return false;
                await validate(CancellationToken.None).ConfigureAwait(false);
                var inputs = SnapshotAsync(CancellationToken.None).GetAwaiter().GetResult();
                // Inputs equality ignores the command list and relies on the key digest, so
                // changed commands show up through a different key.
                if (inputs != _baseline) return false;
                await _files.CompareExchangeAsync(key, version, replacement, CancellationToken.None).ConfigureAwait(false);
                var result = await _files.GetAsync(key, CancellationToken.None).ConfigureAwait(false);
                // Success is judged by rereading the history. E.g. when exchanging at version 4,
                // the stored history must now be version 5 and hold exactly the replacement's
                // revisions.
                return result?.Version == version + 1 &&
                    result.Revisions.SequenceEqual(replacement.Revisions);
            }, ct);
    }
}
}
