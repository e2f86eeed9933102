/*
 * Holds the live state of one coding task and serves the desktop's change review, checkout
 * preparation, Context preview and context-filtered send, and editor hook hand-over. Shared fields
 * are read and changed under `_gate`, while slow work such as scans, catalog reads and applying
 * reviewed changes runs outside the lock. A Context send needs an earlier preview:
 * `ReadContextDraftAsync` snapshots the draft version, turn and stop counters, scans the checkout,
 * and stores a `DraftReceipt` only if none of them moved. `TrySendWithContextAsync` then sends
 * only when that receipt still matches the draft, the text hash and the counters. Applying a
 * reviewed change raises `_undoing` for its duration and afterwards starts any queued input.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using SydeTor.Abstractions.Collaboration;
using SydeTor.Abstractions.Tools;
using SydeTor.Agent.Context;
using SydeTor.Agent.Continual;
using SydeTor.Agent.Runtime;
using SydeTor.Coding;
using MileVan.Hosting.Secrets;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Context;
using SydeTor.Coding.Files;
using SydeTor.Coding.Ide;
using SydeTor.Coding.Planning;
using SydeTor.Coding.Projects;
using SydeTor.Coding.Prompting;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Tools;
using SydeTor.Coding.TaskControl;
using SydeTor.Coding.Review;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Tools.BackgroundShell;
using SydeTor.PersonalMemory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;

namespace MileVan.Hosting;

/// <summary>
/// Runs the multi-agent coding loop in the desktop chat. Held across turns: the coding thread,
/// shell, and memory survive; input while a turn runs queues and drains in order;
/// <see cref="Events"/> is the live transcript; <see cref="StopAsync"/> cancels the in-flight turn.
/// </summary>
public sealed partial class ConversationRunner : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Created lazily by `CommandControl` under `_gate` and reused for later reads.
    /// </summary>
    private RunnerCommands? _commands;
    private int _commandStarts;
    private TaskCompletionSource? _commandsAdmitted;
    /// <summary>
    /// The receipt of the latest finished preview; a new preview, a successful context send and
    /// `ClearContextHistoryUnlocked` each reset it to null.
    /// </summary>
    private DraftReceipt? _contextDraft;
    /// <summary>
    /// Raised by every preview and every context-history clear; a preview whose number is no longer
    /// current when its scan ends is rejected.
    /// </summary>
    private long _contextVersion;
    private const string InterruptedNotice = "Work was interrupted. Saved receipts are shown below; actions with no result have an unknown outcome. Continue to inspect the workspace before taking further action.";
    private readonly IServiceProvider _services;
    private readonly ILogger<ConversationRunner> _logger;
    private readonly UiPermissionBroker _broker;
    private readonly UiUserQuestionBroker _questions;
    private readonly SecretIntake _secrets;
    private readonly FileConversationJobStore _jobs;
    private readonly FileTranscriptJournal _journal;
    private readonly IDisposable _brokerSubscription;
    private readonly FileTaskOwnership _ownership;
    private bool _taskReady;
    private readonly bool _allowInstalledRepair;
    /// <summary>
    /// Captured by `RetireEditorRuntime` together with `_pendingSessionContext` and put back by
    /// `RestoreEditorHookSession`.
    /// </summary>
    private bool _hookSessionOpened;
    private bool _replacingEditorRuntime;
    private readonly bool _hasSavedExecution;
    /// <summary>
    /// When null, `BindTaskOwner` returns null, `CommandControl` returns null and
    /// `ApplyChangeReviewAsync` throws.
    /// </summary>
    private readonly CodingTaskOwner? _taskOwner;
    private readonly BackgroundShellManager? _ownedShells;
    private readonly IDisposable _questionSubscription;
    private CancellationTokenSource? _turnCts;
    private bool _completionCommitted;
    private Task? _turnTask;
    private AssistantEntry? _streaming;
    private long _producedEvents;
    private long _clearedThroughEvent;
    private bool _applyingClearedEvent;
    private string? _jobRequest;
    private TurnAssistanceOptions? _jobAssistance;
    private bool _jobLocalInferenceOnly;
    private bool _jobOpinionsObtained;
    private CodingContinuationContext? _jobContinuation;
    private DateTime? _jobStarted;
    private bool _queuePaused;
    private TimeSpan _elapsed;
    private int _completedToolCalls;
    private long? _reportedTokens;
    private decimal? _reportedCost;
    private CodingAcceptanceResult? _acceptance;
    private string? _phase;
    private string? _phaseModel;
    private string? _liveFocus;
    private string? _activeWorkspaceRoot;
    private int _queueMutations;
    private bool _resumeSteering;
    /// <summary>
    /// Each Context draft records this value and `_turnSequence`; a change in either between
    /// preview and send makes the send return false.
    /// </summary>
    private int _stopGeneration;
    private long _turnSequence;
    /// <summary>
    /// Raised while a reviewed change is being applied and lowered in that method's finally block.
    /// </summary>
    private bool _undoing;
    private bool _forking;
    /// <summary>
    /// A context send is refused while this is set.
    /// </summary>
    private bool _clearing;
    private string? _checkpointNotice;
    private readonly IConversationPlanStore? _plans;
    private bool _planMode;
    private bool _planProposed;
    private long _planRevision;
    private string? _proposalId;
    private string? _proposalText;
    private DateTime _proposalPlanUpdatedUtc;
    private Guid? _lastPlanCommand;
    private bool _savingPlan;
    private Task? _planSave;
    private readonly ConversationRunAdmission _runAdmission;
    private readonly RuntimeWorkAdmission? _runtimeWork;
    private bool _compactNextTurn;
    private volatile bool _running;
    private bool _disposed;
    private string? _chatLane;
    private string? _chatModel;
    private string? _pendingSessionContext;
    private Task? _sessionEnd;
    private OwnedTaskControl? _debuggerOwner;
    private EditActivity? _editActivity;
    private ContinualObjectiveSnapshot? _goal;
    private readonly SydeTor.Coding.Goals.ICodingGoalStore? _goals;
    private bool _runningGoal;
    private bool _jobIsGoal;
    private const string HostContinuationMetadata = "milevan.host-continuation";
    private HostContinuationAdmission? _hostContinuation;
    private bool _runtimeHandoffEligible;
    private long _runtimeHandoffGeneration;
    private CodingAcceptanceResult? _projectCommandAcceptance;
    private string? _selectedRouteExecutionId;
    private AgentModelRoute? _lastProviderReportedRoute;
    private AgentRouteSwitch? _activeRouteSwitch;
    private string? _savedRouteSwitchTurnId;
    private LocalTaskControlServer? _desktopEndpoint;
    private OwnedTaskControl? _desktopControl;

    /// <summary>
    /// Runs on the thread pool and only reads the diff; unlike the apply path it binds no task
    /// owner and raises no flag.
    /// </summary>
    public Task<GitChangeReview> ReadChangeReviewAsync(
        string path,
        string originalPath,
        CancellationToken ct = default)
        => Task.Run(async () =>
        {
            var (_, _, workspace, review) = await ResolveChangeReviewAsync(ct).ConfigureAwait(false);
            return await review.ReadAsync(workspace, path, originalPath, ct).ConfigureAwait(false);
        }, ct);

    /// <summary>
    /// Order matters: bind the task owner, enter runtime work admission if it exists, then check
    /// and raise `_undoing`, so the flag is only raised once both scopes are held.
    /// </summary>
    public Task<GitReviewOutcome> ApplyChangeReviewAsync(GitReviewCommand command, CancellationToken ct = default)
        => Task.Run(async () =>
        {
            using var owner = BindTaskOwner()
                ?? throw new InvalidOperationException("Open this task as the execution owner before changing its files.");
            // `using` accepts the null admission used when no runtime work gate exists.
            using var admission = RuntimeWork is null ? null : await RuntimeWork.EnterAsync(ct).ConfigureAwait(false);
            lock (_gate)
            {
                // The refusal and the raising of `_undoing` happen in a single hold of `_gate`, so
                // the checked state is the one in which the flag goes up.
                if (_disposed || AwaitingSavedHistory || HasActiveOrQueuedWork)
                    throw new InvalidOperationException(
                        "Wait for this task's running or queued work before applying a reviewed change.");
                _undoing = true;
            }
            try
            {
                var (catalog, session, workspace, review) =
                    await ResolveChangeReviewAsync(ct).ConfigureAwait(false);
                // `MatchesReviewWorkspace` accepts an override's worktree, but applying also
                // requires the saved session's worktree, so a workspace redirected by an override
                // is refused here.
                if (workspace.TaskWorktree != session.TaskWorktree)
                    throw new InvalidOperationException(
                        "This workspace cannot apply changes to the saved task worktree.");
                return await catalog.RunSessionWorkspaceActionAsync(
                    session,
                    workspace.FullRoot,
                    () => review.ApplyAsync(workspace, command, ct),
                    ct).ConfigureAwait(false);
            }
            finally
            {
                // Runs even when resolving or applying throws, so the flag is always lowered,
                // listeners refresh, and input queued behind the apply gets started.
                lock (_gate) _undoing = false;
                Changed?.Invoke();
                StartNextQueued();
            }
        }, ct);
    /// <summary>
    /// Reads the session before and after resolving the workspace and throws
    /// `TaskWorktreeUnavailableException` if its creation time, roots or worktree differ between
    /// the reads or the workspace does not match. The review service stores its data under the host
    /// data root in "change-review".
    /// </summary>
    private async Task<(WorkspaceSessionCatalog Catalog,
        WorkspaceSessionInfo Session,
        CodingWorkspace Workspace,
        GitChangeReviewService Service)> ResolveChangeReviewAsync(
        CancellationToken ct)
    {
        lock (_gate)
        {
            if (_disposed)
                throw new InvalidOperationException("Open this task before reviewing changes.");
        }
        var catalog = _services.GetService<WorkspaceSessionCatalog>()
            ?? throw new InvalidOperationException("Change review is unavailable in this host.");
        var paths = _services.GetService<MileVanDataPaths>()
            ?? throw new InvalidOperationException("The task's review folder is unavailable.");
        var session = await catalog.ObserveAsync(ConversationId, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("This task was deleted.");
        var workspace = await ResolveSessionWorkspaceAsync(ct).ConfigureAwait(false);
        var current = await catalog.ObserveAsync(ConversationId, ct).ConfigureAwait(false);
        if (workspace is null || current is null
            || current.CreatedUtc != session.CreatedUtc
            || current.RepositoryRoot != session.RepositoryRoot
            || current.WorkingRoot != session.WorkingRoot
            || current.TaskWorktree != session.TaskWorktree
            || !MatchesReviewWorkspace(session, workspace))
        {
            throw new TaskWorktreeUnavailableException(
                "The task's working folder changed or is unavailable.");
        }
        return (catalog, session, workspace,
            new GitChangeReviewService(Path.Combine(paths.RootDirectory, "change-review")));
    }

    /// <summary>
    /// Expected root falls back in order: override `FullRoot`, the session worktree's working root,
    /// `WorkingRoot`, then `RepositoryRoot`. For example, with no override and a session that has a
    /// worktree, the workspace must sit at that worktree's working root and carry the session's
    /// worktree.
    /// </summary>
    private bool MatchesReviewWorkspace(WorkspaceSessionInfo session, CodingWorkspace workspace)
    {
        var current = _services.GetService<MileVan.Hosting.Improvement.SessionWorkspaceOverrides>()
            ?.TryGet(ConversationId);
        var expected = current?.FullRoot
            ?? session.TaskWorktree?.Worktree.WorkingRoot
            ?? session.WorkingRoot ?? session.RepositoryRoot;
        return SameTaskPath(workspace.FullRoot, expected) &&
            workspace.TaskWorktree == (current is null ? session.TaskWorktree : current.TaskWorktree);
    }

    /// <summary>
    /// `grant` is checked before and again after the awaited binding read, so a grant revoked
    /// during the read fails; the binding's working directory must also still be the requested
    /// checkout.
    /// </summary>
    private async Task<(RunnerCommands Commands, TaskCommandBinding Owner)> PreparationOwnerAsync(
        string checkout,
        Func<bool> grant,
        CancellationToken ct)
    {
        if (!grant() || CommandControl is not RunnerCommands commands)
            throw new InvalidOperationException("The checkout preparation owner is unavailable.");
        var owner = await commands.ReadBindingAsync(ct).ConfigureAwait(false);
        if (!grant() || !SameTaskPath(owner.WorkingDirectory, checkout))
            throw new InvalidOperationException("The active task checkout changed.");
        return (commands, owner);
    }

    /// <summary>
    /// Reads the agent's preparation view for a directory after the same owner and checkout checks
    /// as a run.
    /// </summary>
    internal async Task<CheckoutPreparationAgentView> ReadAgentPreparationAsync(
        string checkout,
        string directory,
        Func<bool> grant,
        CancellationToken ct)
    {
        var (commands, owner) = await PreparationOwnerAsync(checkout, grant, ct).ConfigureAwait(false);
        return await commands.ReadAgentAsync(owner, directory, grant, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts the run and waits for its completion; the start receipt is not used, and the
    /// selection is copied to an array first.
    /// </summary>
    internal async Task<CheckoutPreparationResult> RunAgentPreparationAsync(
        string checkout,
        string directory,
        long version,
        IReadOnlyList<string> selected,
        Func<bool> grant,
        CancellationToken ct)
    {
        var (commands, owner) = await PreparationOwnerAsync(checkout, grant, ct).ConfigureAwait(false);
        var (receipt, completion) = await commands.StartPreparationRunAsync(
            owner, directory, version, selected.ToArray(), grant, ct).ConfigureAwait(false);
        return await completion.ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null after disposal even if a command object was already built, and also when there
    /// is no task owner or the shells, session catalog or data paths are missing.
    /// </summary>
    public ITaskCommandControl? CommandControl
    {
        get
        {
            lock (_gate)
            {
                if (_disposed || _taskOwner is null)
                    return null;
                if (_commands is not null)
                    return _commands;
                if (_ownedShells is not { } shells
                    || _services.GetService<WorkspaceSessionCatalog>() is not { } catalog
                    || _services.GetService<MileVanDataPaths>() is not { } paths)
                    return null;
                return _commands = new RunnerCommands(this, shells, catalog, paths);
            }
        }
    }

    /// <summary>
    /// The methods below assign `_contextAttempts` a new list instead of editing it, so a caller
    /// keeps the list as it was at the read.
    /// </summary>
    public IReadOnlyList<ContextAttemptView> ContextAttempts
    {
        get { lock (_gate) return _contextAttempts; }
    }

    /// <summary>Scan and render one complete Context draft before its immutable view can be used.
    /// Leaving an unsent preview discards its scan and changes no task turn, history, or data.</summary>
    public async Task<ContextDraftView> ReadContextDraftAsync(
        string text,
        CancellationToken ct = default)
    {
        // Receives the checkout-changed message, if any, from the second checkout check.
        string? hold = null;
        ContextDraftView view; DraftReceipt receipt;
        long version, turn, stop;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Raising the version and dropping the old receipt at once makes any earlier preview
            // unusable for sending, even if this preview later fails.
            version = ++_contextVersion;
            _contextDraft = null;
            turn = _turnSequence;
            stop = _stopGeneration;
        }
        // Keeps the task owner bound while the checkout is read and files are scanned.
        using var scope = BindTaskOwner();
        var checkout = await ReadContextCheckoutAsync(ct).ConfigureAwait(false);
        var preview = await FileMentions.ExpandAsync(text, checkout?.Root, cancellationToken: ct)
            .ConfigureAwait(false);
        // Reads the checkout again after the scan; if it no longer equals the one scanned, the
        // preview fails with that message.
        if ((checkout is not null && (hold = await CheckContextCheckoutAsync(checkout, ct).ConfigureAwait(false)) is not null))
            throw new InvalidOperationException(hold);
        view = new ContextDraftView(Guid.NewGuid(), ConversationId, version,
            [.. preview.Sources]);
        // The receipt keeps a hash of the text rather than the text, plus the checkout and the
        // turn and stop counters seen at the start.
        receipt = new DraftReceipt(view, TextHash(text), checkout, turn, stop);
        lock (_gate)
        {
            // Cancellation is checked inside the final lock so a cancelled preview never installs
            // its receipt.
            ct.ThrowIfCancellationRequested();
            // Any newer preview, started turn or stop during the scan rejects this preview.
            if (_disposed || version != _contextVersion || turn != _turnSequence
                || stop != _stopGeneration)
                throw new InvalidOperationException("The task or draft changed. Refresh the context.");
            _contextDraft = receipt;
            return view;
        }
    }

    /// <summary>The only path that can exclude previewed Project/File context. If the exact
    /// current preview is absent, task turns, chat history, and task data are unchanged.
    /// The returned task finishes only when this turn's history is durably committed.</summary>
    public Task<bool> TrySendWithContextAsync(
        ContextDraftView draft,
        IReadOnlyCollection<string> excludedKeys,
        string text,
        string laneName,
        CodingPermissionMode permissionMode = CodingPermissionMode.Default,
        bool? allowHandOff = null,
        string? modelOverride = null,
        IReadOnlyList<CodingAttachment>? attachments = null)
    {
        // More than ten exclusions are refused before any state is read.
        if (excludedKeys.Count > 10) return Task.FromResult(false);
        var exclusions = excludedKeys.ToImmutableHashSet(StringComparer.Ordinal);
        var hash = TextHash(text);
        var send = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            var validated = _contextDraft;
            // Every exclusion must be a keyed source of the stored preview; for example, with
            // preview keys {a, b}, excluding {c} returns false, while excluding {a} passes.
            if (validated is null || validated.View.Id != draft.Id || validated.View.Version != draft.Version
                || draft.TaskId != ConversationId || validated.TextHash != hash
                || validated.Turn != _turnSequence || validated.Stop != _stopGeneration || _disposed || _clearing
                || !exclusions.IsSubsetOf(validated.View.Sources
                    .Where(s => s.Key is not null).Select(s => s.Key!)))
                return Task.FromResult(false);
            // Every keyed source of the preview is allowed; sources without a key are left out of
            // both sets.
            var allowed = validated.View.Sources
                .Where(s => s.Key is not null).Select(s => s.Key!)
                .ToImmutableHashSet(StringComparer.Ordinal);
            var selection = new ContextSelection(
                validated.Checkout, exclusions, allowed);
            // The send is queued while `_gate` is still held, so no turn or stop can slip in
            // between validation and the send.
            if (!TrySendCore(text, laneName, permissionMode, allowHandOff, modelOverride,
                isContinuation: false, attachments, origin: null, reportIntake: send,
                contextSelection: selection))
                return Task.FromResult(false);
            // The receipt is consumed only after a successful send, so one preview backs at most
            // one send.
            _contextDraft = null;
        }
        // An `IOException` from the history commit yields false; any other failure is rethrown to
        // the caller.
        return SendCompletedAfterHistoryCommitAsync();

        async Task<bool> SendCompletedAfterHistoryCommitAsync()
        {
            try { await send.Task.ConfigureAwait(false); return true; }
            catch (IOException) { return false; }
        }
    }

    /// <summary>
    /// Upper-case hex SHA-256 of the UTF-8 text, used to prove the sent text equals the previewed
    /// text without storing it.
    /// </summary>
    private static string TextHash(string text)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(text)));

    /// <summary>Resolve the repository that normal Code chat would select for this task.
    /// Context preview, send validation, settings, and map refresh use the same checkout;
    /// a target without an unambiguous durable binding returns no checkout.</summary>
    private async Task<ContextCheckout?> ReadContextCheckoutAsync(CancellationToken ct)
    {
        // Fails when a catalog exists but the task is gone, when a resolver exists but finds
        // nothing, or when the resolved checkout differs from the task's expected root or
        // worktree. Options' `RepositoryRoot` is used only when neither service is registered, and
        // a blank or missing directory gives null.
        ct.ThrowIfCancellationRequested();
        var catalog = _services.GetService<WorkspaceSessionCatalog>();
        var task = catalog is null ? null : await catalog.ObserveAsync(ConversationId, ct).ConfigureAwait(false);
        if (catalog is not null && task is null)
            throw new InvalidOperationException("This task no longer exists.");
        var resolver = _services.GetService<ICodingWorkspaceResolver>();
        var resolved = resolver is null ? null
            : await resolver.ResolveAsync(ConversationId, ct).ConfigureAwait(false);
        if (resolver is not null && resolved is null)
            throw new InvalidOperationException("The task checkout is unavailable.");
        var current = _services.GetService<MileVan.Hosting.Improvement.SessionWorkspaceOverrides>()
            ?.TryGet(ConversationId);
        var expected = current?.FullRoot
            ?? task?.TaskWorktree?.Worktree.WorkingRoot ?? task?.WorkingRoot ?? task?.RepositoryRoot;
        if (task is not null
            && (resolved is null || expected is null || !SameTaskPath(resolved.FullRoot, expected)
                || resolved.TaskWorktree != (current is null ? task.TaskWorktree : current.TaskWorktree)))
            throw new InvalidOperationException(
                "The resolver and task disagree about the current checkout.");
        var root = resolved?.FullRoot
            ?? (catalog is null && resolver is null
                ? _services.GetService<IOptions<CodingOptions>>()?.Value.RepositoryRoot : null);
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return null;
        // Normalised to a full path without a trailing separator so the equality check in
        // `CheckContextCheckoutAsync` compares like forms.
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        return new ContextCheckout(root,
            TaskCreationIdentity.Capture([root]), resolved?.TaskWorktree);
    }

    /// <summary>
    /// Compares with a fresh read by record equality; any failure other than cancellation or
    /// out-of-memory is reported as a changed checkout, and cancellation propagates.
    /// </summary>
    private async Task<string?> CheckContextCheckoutAsync(ContextCheckout expected, CancellationToken ct)
    {
        try
        {
            lock (_gate) { if (_disposed) return "The task is closed."; }
            if (expected == await ReadContextCheckoutAsync(ct).ConfigureAwait(false))
                return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException) { }
        return "The task checkout changed. Refresh the context and send again.";
    }

    /// <summary>
    /// The callback ignores views after disposal, while no turn runs, once the turn has moved on,
    /// or for turns at or below the last clear. A new view goes first, replacing any with the same
    /// `Id`, and at most seven older ones are kept, so the list holds at most eight.
    /// </summary>
    private ContextAttemptObservation CreateContextObservation()
    {
        long turn;
        lock (_gate) turn = _turnSequence;
        return new ContextAttemptObservation(ConversationId, turn, view =>
        {
            lock (_gate)
            {
                if (_disposed || !_running || turn != _turnSequence || turn <= _clearContextThroughTurn)
                    return;
                _contextAttempts = [view, .. _contextAttempts.Where(previous => previous.Id != view.Id).Take(7)];
            }
            Changed?.Invoke();
        });
    }

    /// <summary>
    /// Reads and writes `_contextAttempts` without taking `_gate`; only the newest attempt is
    /// relabelled, and only if it belongs to the current turn.
    /// </summary>
    private void FinishContextAttemptUnlocked(string state)
    {
        var current = _contextAttempts.FirstOrDefault();
        if (current is not null && current.Turn == _turnSequence)
            _contextAttempts = [current with { State = state }, .. _contextAttempts.Skip(1)];
    }

    /// <summary>Drop all visible context seams, including one rejected after revealing its scan,
    /// and make any in-flight inclusive attempt inert. Chat and task state are unchanged.</summary>
    private void ClearContextHistoryUnlocked()
    {
        // Bumping the version makes a preview in flight fail its final check, and setting the
        // cleared turn to the current one turns this turn's observation callbacks into no-ops.
        _contextDraft = null;
        _contextVersion++;
        _clearContextThroughTurn = _turnSequence;
        _contextAttempts = [];
    }

    internal bool RequireOpenedHookSession { get; init; }

    /// <summary>Take this open transcript's exact transient editor hook state, then revoke the
    /// VS Code-shaped runtime. Saved execution and its handle are deliberately untouched.
    /// The authority must restore this state if its replacement does not survive final commit.</summary>
    internal EditorHookSession RetireEditorRuntime()
    {
        // The hook state and the replacing flag are set in one lock, then `Dispose` runs outside
        // it.
        EditorHookSession session;
        lock (_gate)
        {
            session = new EditorHookSession(_hookSessionOpened, _pendingSessionContext);
            _replacingEditorRuntime = true;
        }
        Dispose();
        return session;
    }

    internal void RestoreEditorHookSession(EditorHookSession? hooks)
    {
        // A null argument leaves the current hook state as it is.
        if (hooks is null) return;
        lock (_gate)
        {
            _hookSessionOpened = hooks.Opened;
            _pendingSessionContext = hooks.PendingContext;
        }
    }

    /// <summary>A persisted task cannot contact project or agent effects until its startup
    /// transcript and completed exchanges occupy the live execution exactly once.</summary>
    private bool AwaitingSavedHistory => _hasSavedExecution && !_taskReady;

    /// <summary>Default tools, installed-plugin seams, and judged QA each retain the execution
    /// owner with the call itself; an outer legacy adapter cannot outlive its scope.</summary>
    private IDisposable? BindTaskOwner()
        => _taskOwner is null ? null : _ownership.Bind(_taskOwner);

    /// <summary>Suspend the exclusive task-file owner while its durable snapshot/native history
    /// changes under a host adapter. An active owner fails closed; open, read, or scan.</summary>
    public IDisposable? BeginTaskMaintenance() => _ownership.BeginMaintenance(_taskOwner);

    /// <summary>
    /// Returns a copy of the queue taken under `_gate`, so later queue changes do not show in it.
    /// </summary>
    public IReadOnlyList<QueuedTurn> QueuedMessages
    {
        get { lock (_gate) return _queue.ToList(); }
    }
    /// <summary>
    /// Without a local runtime manager, a fixed empty snapshot is returned instead of failing.
    /// </summary>
    public Task<LocalLlmRuntimeQueueSnapshot> ReadLocalRuntimeQueueAsync(CancellationToken ct)
        => _services.GetService<ILocalLlmRuntimeManager>()?.GetQueueSnapshotAsync(ct)
            ?? Task.FromResult(new LocalLlmRuntimeQueueSnapshot([], true));
}
