/*
 * Runs a console coding turn, or starts or resumes a goal, for the selected task, and keeps that
 * task's workspace matching what was recorded when the task was selected. Almost every step that
 * touches the task first calls ReadSelectedWorkspaceAsync. That method resolves the checkout
 * again, compares it with the stored SelectedTask snapshot and throws
 * TaskWorktreeUnavailableException if anything has drifted. RunCoreAsync chains those checks with
 * secret scrubbing, prompt hooks, file mentions, permission policy, lane decisions, checkpoints
 * and the orchestrator's event stream. Its finally block then runs stop hooks, checkpoint
 * completion and conversation recording. Checkpoints that changed files are kept in memory per
 * conversation for the undo methods, and disposal releases the task owner after stopping its
 * background shells.
 */
using SydeTor.Abstractions.Budgets;
using SydeTor.Agent.Continual;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Checkpoints;
using SydeTor.Coding.Extensions;
using SydeTor.Coding.Goals;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Prompting;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Tools.BackgroundShell;
using MileVan.Hosting;
using MileVan.Hosting.Agents;
using MileVan.Hosting.Extensions;
using MileVan.Hosting.Memory;
using MileVan.Hosting.Secrets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace MileVan.Ui;

public sealed partial class TurnRunner : IDisposable
{
    /// <summary>
    /// Owner handed to FileTaskOwnership.Bind around hook and turn work. Dispose swaps it out with
    /// Interlocked.Exchange, so calling Dispose again finds null and releases nothing twice.
    /// </summary>
    private CodingTaskOwner _taskOwner;
    /// <summary>
    /// Holds the open task's id, the SessionIdentity recorded for its catalog session (null while
    /// it has none) and the workspace it resolved to. Methods copy it to a local before awaiting
    /// and compare references afterwards, which is how a selection swapped mid-call is caught.
    /// </summary>
    private SelectedTask _selectedTask;

    /// <summary>
    /// Succeeds only when id is the selected task and a fresh resolution still agrees with the
    /// recorded workspace. It returns the recorded Workspace object, not the freshly resolved one,
    /// so every caller within a turn sees the same instance.
    /// </summary>
    public async Task<CodingWorkspace> ReadSelectedWorkspaceAsync(
        string id,
        CancellationToken ct = default)
    {
        var selected = _selectedTask;
        if (selected is null || selected.Id != id)
            throw new TaskWorktreeUnavailableException(
                "Open this task before using its workspace.");
        var workspace = await ResolveWorkspaceAsync(id, selected.Identity,
            selected.Workspace?.FullRoot, ct).ConfigureAwait(false);
        // The ReferenceEquals check fails when _selectedTask was replaced during the await, even
        // by a copy with the same values. That includes the copy EnsureSelectedTaskAsync makes
        // when it adds an identity.
        if (!ReferenceEquals(selected, _selectedTask) || !SameWorkspace(workspace, selected.Workspace))
            throw new TaskWorktreeUnavailableException(
                "The task's recorded checkout changed. Reopen the task before continuing.");
        return selected.Workspace;
    }

    /// <summary>
    /// Resolves the workspace, either through the hosted resolver or directly from the expected
    /// root, and throws unless the catalog session, the worktree binding and the root all still
    /// match the expected identity.
    /// </summary>
    private async Task<CodingWorkspace> ResolveWorkspaceAsync(
        string id, SessionIdentity expected, string freshWorkspaceRoot, CancellationToken ct)
    {
        using IServiceScope scope = Services?.CreateScope();
        ICodingWorkspaceResolver resolver = scope?.ServiceProvider
            .GetService<ICodingWorkspaceResolver>();
        // Root precedence: the bound worktree's working root, then the identity's WorkingRoot,
        // then its ProjectRoot, then the root recorded at selection, then RepositoryRoot. For an
        // unsaved task (expected null) whose recorded workspace is at /repo, expectedRoot is
        // /repo.
        string expectedRoot = expected?.Binding?.Worktree.WorkingRoot
            ?? expected?.WorkingRoot ?? expected?.ProjectRoot
            ?? freshWorkspaceRoot ?? RepositoryRoot;
        CodingWorkspace workspace;
        if (resolver is null)
        {
            // Tests and minimal CLI assemblies may not register the hosted
            // resolver; the explicit workspace root remains the recorded truth.
            if (expected?.Binding is { } binding)
                await TaskWorktrees.ValidateBindingAsync(binding, ct).ConfigureAwait(false);
            // With no root at all the workspace is null. The checks below accept that only when
            // expected carries no binding, because a null workspace has a null TaskWorktree.
            workspace = expectedRoot is null ? null :
                new CodingWorkspace { RepositoryRoot = expectedRoot,
                    TaskWorktree = expected?.Binding };
        }
        else
            workspace = await resolver.ResolveAsync(id, ct).ConfigureAwait(false)
                ?? throw new TaskWorktreeUnavailableException(
                    "The task's working folder is unavailable.");
        // If there is no session catalog, this comparison is skipped and only the binding and root
        // checks apply.
        bool sessionChanged = false;
        if (Sessions is not null)
        {
            WorkspaceSessionInfo session = await Sessions.GetAsync(id, ct).ConfigureAwait(false);
            // SessionIdentity is a record, so != compares CreatedUtc, both roots and the binding
            // by value. A deleted session maps to null and matches only an unsaved (null) expected
            // identity. A session recreated at the same root still differs through its new
            // CreatedUtc.
            sessionChanged = SessionIdentity.From(session) != expected;
        }
        // && binds tighter than ||, so the root check applies only when a root was expected. It
        // then fails for a missing workspace or a path that SamePath rejects.
        if (sessionChanged
            || workspace?.TaskWorktree != expected?.Binding
            || expectedRoot is not null
                && (workspace is null || !SamePath(workspace.FullRoot, expectedRoot)))
            throw new TaskWorktreeUnavailableException(
                "The task's recorded checkout changed or the task was deleted. Reopen it before continuing.");
        // Even a workspace that matches in every other way is refused when its folder is gone from
        // disk.
        if (workspace is not null && Directory.Exists(workspace.FullRoot) is false)
            throw new TaskWorktreeUnavailableException(
                "The task's working folder is unavailable.");
        return workspace;
    }

    /// <summary>
    /// Two nulls count as equal, and a single null counts as different. Otherwise the worktree
    /// binding must be equal and the roots must match through SamePath.
    /// </summary>
    private static bool SameWorkspace(CodingWorkspace left, CodingWorkspace right) =>
        left is not null && right is not null
            ? left.TaskWorktree == right.TaskWorktree && SamePath(left.FullRoot, right.FullRoot)
            : left is null && right is null;

    /// <summary>
    /// Both paths are made absolute and lose any trailing separator, then compared ordinally,
    /// ignoring case only on Windows. "/repo/" and "/repo" match everywhere, and "C:\Repo" and
    /// "c:\repo" match on Windows. "/Repo" and "/repo" do not match on Linux.
    /// </summary>
    private static bool SamePath(string left, string right) => string.Equals(
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// Gives a selected task that has no catalog session one rooted at its workspace. It then
    /// records that session's identity, so later ReadSelectedWorkspaceAsync calls check against it.
    /// </summary>
    public async Task EnsureSelectedTaskAsync(string id, CancellationToken ct = default)
    {
        var workspace =
            await ReadSelectedWorkspaceAsync(id, ct).ConfigureAwait(false);
        var selected = _selectedTask;
        // Does nothing further without a catalog, a selection, or a workspace, or when an identity
        // already exists. The workspace was still validated by the call above.
        if (Sessions is null || selected is not { Identity: null } || workspace is null) return;
        await Sessions.EnsureAsync(id, workspace.FullRoot, ct).ConfigureAwait(false);
        // The temporary flag is set before the session is read back, so the identity stored below
        // comes from the session in its final state.
        if (Temporary) await Sessions.SetTemporaryAsync(id, true, ct).ConfigureAwait(false);
        WorkspaceSessionInfo session = await Sessions.GetAsync(id, ct).ConfigureAwait(false);
        // The new session must be plain: no task worktree, no separate working root, and a
        // repository root equal to the workspace root. The selection must also be unchanged across
        // the awaits above, otherwise the method throws.
        if (!ReferenceEquals(selected, _selectedTask) || session is null
            || session.TaskWorktree is not null || session.WorkingRoot is not null
            || !SamePath(session.RepositoryRoot, workspace.FullRoot)) throw new TaskWorktreeUnavailableException(
            "The task changed while it was created. Reopen it before continuing.");
        // The with-copy keeps Id and Workspace and only fills Identity. It is a new reference, so
        // any concurrent call still holding the old snapshot fails its ReferenceEquals check.
        _selectedTask = selected with { Identity = SessionIdentity.From(session) };
    }

    /// <summary>
    /// Fingerprint of a catalog session that is compared by value. From maps a null session to
    /// null, so two missing sessions compare equal.
    /// </summary>
    private sealed record SessionIdentity(
        DateTime CreatedUtc, string ProjectRoot, string WorkingRoot,
        TaskWorktreeBinding Binding)
    {
        public static SessionIdentity From(WorkspaceSessionInfo session) =>
            session is null ? null : new(
                session.CreatedUtc, session.RepositoryRoot, session.WorkingRoot,
                session.TaskWorktree);
    }

    /// <summary>
    /// Treated as immutable: every change replaces the whole record in _selectedTask.
    /// </summary>
    private sealed record SelectedTask(
        string Id, SessionIdentity Identity, CodingWorkspace Workspace);

    /// <summary>Run SessionStart hooks against the selected task's workspace.</summary>
    public async Task<SessionStartHookResult> RunSessionStartHooksAsync(
        string id, string source, CancellationToken ct = default)
    {
        // Without a service provider no hooks run and no workspace validation happens.
        if (Services is null) return SessionStartHookResult.None;
        using IDisposable binding = BindSelectedTask();
        // Here a workspace mismatch reaches the caller as an exception, unlike the session-end
        // hooks below.
        var workspace = await ReadSelectedWorkspaceAsync(id, ct).ConfigureAwait(false);
        return await MileVanTurnHooks.SessionStartAsync(
            Services, id, source, ct, workspace).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<string>> RunSessionEndHooksAsync(
        string id, string reason, CancellationToken ct = default)
    {
        if (Services is null) return Array.Empty<string>();
        using IDisposable binding = BindSelectedTask();
        try
        {
            var workspace = await ReadSelectedWorkspaceAsync(id, ct).ConfigureAwait(false);
            return await MileVanTurnHooks.SessionEndAsync(
                Services, id, reason, ct, workspace).ConfigureAwait(false);
        }
        catch (TaskWorktreeUnavailableException e)
        {
            // An unavailable workspace becomes one warning string, so ending a session still
            // returns a list instead of throwing.
            return [e.Message];
        }
    }

    /// <summary>
    /// Returns null when there is no owner, which a using statement accepts. When an owner exists,
    /// FileTaskOwnership must be registered, because GetRequiredService throws otherwise.
    /// </summary>
    public IDisposable BindSelectedTask()
    {
        var owner = _taskOwner;
        if (owner is null) return null;
        return Services.GetRequiredService<FileTaskOwnership>().Bind(owner);
    }

    public void Dispose()
    {
        Release(Interlocked.Exchange(ref _taskOwner, null));
    }

    private void Release(CodingTaskOwner owner)
    {
        if (owner is null) return;
        try
        {
            var services = Services;
            if (services is null) return;
            // The owner's background shells are stopped before the owner is disposed. The finally
            // block disposes the owner even when no service provider exists or StopAll throws.
            services.GetService<BackgroundShellManager>()?.StopAll(owner.TaskId);
        }
        finally { owner.Dispose(); }
    }

    /// <summary>
    /// Completed checkpoints that changed files, in completion order and tagged with their
    /// conversation. LastUndoable depends on the newest entry being last, and nothing here persists
    /// the list.
    /// </summary>
    private readonly List<(string ConversationId, TurnCheckpointRecord Record)> _turnChanges = [];
    private readonly ICodingTurnOrchestrator _orchestrator;
    private readonly ConsoleRenderer _renderer;
    /// <summary>
    /// Default for request.AllowHandOff. A goal run's own allowHandOff overrides it when that value
    /// is non-null.
    /// </summary>
    private readonly bool? _allowHandOff;
    private readonly SecretIntake _secrets;
    /// <summary>
    /// Last refusal reason BeginCheckpointAsync printed, used to suppress the same reason when it
    /// comes back consecutively.
    /// </summary>
    private string _checkpointNotice;

    public TurnRunner(
        ICodingTurnOrchestrator orchestrator,
        ConsoleRenderer renderer,
        bool? allowHandOff,
        SecretIntake secrets = null)
    {
        _orchestrator = orchestrator;
        _renderer = renderer;
        _allowHandOff = allowHandOff;
        _secrets = secrets;
    }

    /// <summary>Memory hooks from MileVan.Hosting.Memory; null when memory fails closed.</summary>
    public MileVanMemoryTurns MemoryTurns { get; init; }

    public MileVanMemoryCapture MemoryCapture { get; init; }

    /// <summary>Temporary task: model responses and memory are not retained.</summary>
    public bool Temporary { get; init; }

    /// <summary>
    /// Answers true for a Temporary runner. It answers false without a catalog or when the session
    /// is missing. A lookup failure other than cancellation answers true, so the turn then does not
    /// remember model responses. When ct is cancelled, the exception propagates.
    /// </summary>
    public async Task<bool> IsTemporaryAsync(
        string conversationId, CancellationToken ct = default)
    {
        if (Temporary) return true;
        if (Sessions is null) return false;
        try
        {
            return (await Sessions.GetAsync(conversationId, ct).ConfigureAwait(false))
                ?.Temporary == true;
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return true; }
    }

    /// <summary>Explicit lane choice, recorded/resumption and handoff coordinator.</summary>
    public DecisionSessionCoordinator Decisions { get; init; }

    public WorkspaceSessionCatalog Sessions { get; init; }

    public string RepositoryRoot { get; init; }

    public MileVanAgentHost Agents { get; init; }

    public CodingPermissionRules PermissionRules { get; init; }

    public IServiceProvider Services { get; init; }

    public string PendingContext { get; set; }

    public TurnCheckpointService Checkpoints { get; init; }

    /// <summary>Latest undoable checkpoint in this conversation, if any.</summary>
    public TurnCheckpointRecord LastUndoable(string conversationId)
    {
        // LastOrDefault on a tuple list yields a default tuple when nothing matches, so Record
        // comes back null rather than throwing.
        return _turnChanges.LastOrDefault(t => t.ConversationId == conversationId).Record;
    }

    public void MarkUndone(string checkpointId)
    {
        // Matches by checkpoint id across every conversation.
        _turnChanges.RemoveAll(t => t.Record.CheckpointId == checkpointId);
    }

    /// <summary>Remove remembered checkpoints before deleting their conversation,
    /// so ordinary session deletion cannot leave an undoable file reference.</summary>
    public async Task ForgetConversationAsync(string conversationId)
    {
        // The newest record is captured before the list is cleared, because its RepositoryRoot is
        // where stored checkpoints get deleted. In-memory entries go away even when deletion is
        // skipped or fails.
        var checkpoint = LastUndoable(conversationId);
        _turnChanges.RemoveAll(t => t.ConversationId == conversationId);
        if (Checkpoints is null || checkpoint is null) return;
        try
        {
            // Validation only passes when this conversation is the selected task with an unchanged
            // workspace. An unavailable workspace is printed, and any other failure is swallowed.
            await ReadSelectedWorkspaceAsync(conversationId).ConfigureAwait(false);
            await Checkpoints.DeleteConversationAsync(
                checkpoint.RepositoryRoot, conversationId).ConfigureAwait(false);
        }
        catch (TaskWorktreeUnavailableException e)
        {
            Console.Error.WriteLine("[undo] " + e.Message);
        }
        catch (Exception) { }
    }

    public async Task<TurnUndoResult> PreviewUndoAsync(
        string id, TurnCheckpointRecord record, CancellationToken ct = default)
    {
        // Validates the selected task first, and any mismatch propagates. The checkpoint is
        // addressed by the record's own RepositoryRoot, not the current workspace root.
        await ReadSelectedWorkspaceAsync(id, ct).ConfigureAwait(false);
        return await Checkpoints.PreviewUndoAsync(
            record.RepositoryRoot, id, record.CheckpointId, ct).ConfigureAwait(false);
    }

    public async Task<TurnUndoResult> UndoAsync(
        string id, TurnCheckpointRecord record, TurnUndoConflictMode mode,
        CancellationToken ct = default)
    {
        // Same order as PreviewUndoAsync: validation first, then undo at the record's repository
        // root with the caller's conflict mode.
        await ReadSelectedWorkspaceAsync(id, ct).ConfigureAwait(false);
        return await Checkpoints.UndoAsync(
            record.RepositoryRoot, id, record.CheckpointId, mode, ct)
            .ConfigureAwait(false);
    }

    public CodingPermissionMode PermissionMode { get; set; }

    public bool PlanMode { get; set; }

    /// <summary>
    /// Handles /goal subcommands. Only Start and a permitted Resume run a turn, and every early
    /// exit returns false. The result is LastSelectionConsumed, which is true once the turn got
    /// past validation and recording.
    /// </summary>
    public async Task<bool> RunGoalAsync(
        CodingGoalCommand command,
        string conversationId,
        string lane,
        CodingPermissionMode mode,
        bool? allowHandOff,
        string model,
        CancellationToken ct = default,
        bool explicitLane = false)
    {
        await SelectTaskAsync(conversationId, ct, requireSaved: false).ConfigureAwait(false);
        using IDisposable binding = BindSelectedTask();
        var orchestrator = Services?.GetService<CodingGoalOrchestrator>();
        if (orchestrator is null)
        {
            Console.WriteLine("Goals are unavailable in this host.");
            return false;
        }

        if (command.Kind == CodingGoalCommandKind.Invalid)
        {
            Console.WriteLine(command.Error);
            return false;
        }

        // Clear is sent as CodingGoalControl.Cancel. Pause, Clear and Status never start a turn
        // and are allowed in plan mode, because they are handled before the plan check.
        if (command.Kind is CodingGoalCommandKind.Pause or CodingGoalCommandKind.Clear)
        {
            Console.WriteLine(ConversationRunner.FormatGoal(await orchestrator.ControlAsync(
                conversationId,
                command.Kind == CodingGoalCommandKind.Pause
                    ? CodingGoalControl.Pause
                    : CodingGoalControl.Cancel,
                ct).ConfigureAwait(false)));
            return false;
        }

        var current = await orchestrator.GetAsync(conversationId, ct).ConfigureAwait(false);
        if (command.Kind == CodingGoalCommandKind.Status)
        {
            Console.WriteLine(ConversationRunner.FormatGoal(current));
            return false;
        }

        if (PlanMode)
        {
            Console.WriteLine(
                "Turn off plan mode with /plan before starting or resuming a goal.");
            return false;
        }

        // `null or {…}` is one pattern applied to current. A Resume is refused when there is no
        // goal or when it is Completed, Running or Discontinued. A Paused goal, for example, can
        // resume.
        if (command.Kind == CodingGoalCommandKind.Resume
            && current is null or
               {
                   Status: ContinualObjectiveStatus.Completed
                       or ContinualObjectiveStatus.Running
                       or ContinualObjectiveStatus.Discontinued
               })
        {
            Console.WriteLine(ConversationRunner.FormatGoal(current));
            return false;
        }

        // These are stored in the properties, so they also apply to later ordinary turns.
        PermissionMode = mode;
        ModelOverride = model;
        // A Resume without an objective falls back to the saved goal's text and passes its id,
        // which makes RunCoreAsync treat the turn as a continuation.
        await RunCoreAsync(
                conversationId,
                command.Objective ?? current.ObjectiveText,
                lane,
                ct,
                explicitLane,
                goalStart: command.Kind == CodingGoalCommandKind.Start,
                goalId: command.Kind == CodingGoalCommandKind.Resume ? current.Id : null,
                goalHandOff: allowHandOff)
            .ConfigureAwait(false);
        return LastSelectionConsumed;
    }

    /// <summary>
    /// An explicit lane is resolved directly. Otherwise the restored route is preferred over the
    /// stored lane name. A named conversation with no session yields null, and a null conversation
    /// id yields whatever ResolveLane gives for null.
    /// </summary>
    public async Task<CodingLane> ResolveModelLaneAsync(
        string explicitLane,
        string conversationId,
        CancellationToken ct = default)
    {
        if (explicitLane is not null)
            return _orchestrator.ResolveLane(explicitLane);

        var session = conversationId is null ? null
            : Decisions is not null
                ? await Decisions.RestoreSelectionAsync(conversationId, ct).ConfigureAwait(false)
                : Sessions is null ? null
                    : await Sessions.GetAsync(conversationId, ct).ConfigureAwait(false);
        if (conversationId is not null && session is null) return null;
        return _orchestrator.ResolveLane(
            session?.Selection?.Route ?? session?.LaneName);
    }

    public int MaxIterations { get; init; }

    public bool LastSelectionConsumed { get; private set; }

    public string ModelOverride { get; set; }

    public bool PlanAwaitingApproval { get; private set; }

    public void ClearPlanApproval() => PlanAwaitingApproval = false;

    public bool CompactNextTurn { get; set; }

    // Surfaced session spend, from the same renderer that prints the turn
    // summary — no second source.
    public long? SessionTokens => _renderer.SessionTokens;

    public decimal? SessionCostUsd => _renderer.SessionCostUsd;

    /// <summary>
    /// Passes the workspace captured at turn start. The validation call only decides whether hooks
    /// may run. An unavailable workspace becomes a warning for the caller to print.
    /// </summary>
    private async Task<IReadOnlyList<string>> RunStopHooksAsync(
        string id, CodingWorkspace workspace, bool completed, bool cancelled, string error)
    {
        try
        {
            await ReadSelectedWorkspaceAsync(id).ConfigureAwait(false);
            return await MileVanTurnHooks.AfterTurnAsync(
                Services, id, completed, cancelled, error, workspace).ConfigureAwait(false);
        }
        catch (TaskWorktreeUnavailableException e)
        {
            return [e.Message];
        }
    }

    private async Task<TurnCheckpoint> BeginCheckpointAsync(
        string conversationId, string root, CancellationToken ct)
    {
        // Without the checkpoint service or a root, the turn runs with no undo point.
        if (Checkpoints is null || root is null) return null;
        try
        {
            var started = await Checkpoints.BeginAsync(root, conversationId, ct).ConfigureAwait(false);
            // Prints only when no checkpoint was made, the folder is a repository, a reason was
            // given and it differs from the last one printed. Reasons A, A, B print A then B. Any
            // exception quietly yields null.
            if (started.Checkpoint is null && !started.NotARepository
                && started.UnavailableReason is { } reason && reason != _checkpointNotice)
            {
                // Tell the user once per distinct refusal — a big or failed
                // snapshot that silently left /undo empty was a reported bug.
                _checkpointNotice = reason;
                Console.Error.WriteLine("[undo] This turn cannot be undone: " + reason);
            }
            return started.Checkpoint;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private async Task CompleteCheckpointAsync(
        string conversationId, TurnCheckpoint checkpoint)
    {
        try
        {
            await ReadSelectedWorkspaceAsync(conversationId).ConfigureAwait(false);
            // CancellationToken.None is used because this runs from the turn's finally block,
            // where the turn token may already be cancelled.
            var record = await Checkpoints.CompleteAsync(checkpoint, CancellationToken.None).ConfigureAwait(false);
            if (record.UnavailableReason is { } reason)
            {
                Console.Error.WriteLine("[undo] This turn cannot be undone: " + reason);
                return;
            }
            // A confirmed restore leaves no changes of its own and must neither
            // masquerade as undoable nor mask the earlier turn's checkpoint.
            if (record.Changes.Count == 0) return;
            _turnChanges.Add((conversationId, record));
            // One change prints "[1 file changed · /undo reverts them]", and three print "[3 files
            // changed · /undo reverts them]".
            Console.Error.WriteLine(
                "[" + (record.Changes.Count == 1 ? "1 file" : record.Changes.Count + " files")
                + " changed · /undo reverts them]");
        }
        catch (TaskWorktreeUnavailableException e)
        {
            Console.Error.WriteLine("[undo] " + e.Message);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// explicitLane defaults to true here, but RunCoreAsync still clears it for a blank lane.
    /// </summary>
    public Task<TurnOutcome> RunAsync(
        string conversationId, string message, string lane, CancellationToken ct,
        bool explicitLane = true) =>
        RunCoreAsync(conversationId, message, lane, ct, explicitLane);

    /// <summary>
    /// Returns Abandoned for cancellation, Errored for refusals and failures. Otherwise it returns
    /// the renderer's outcome, or for goals the objective's terminal state. Early exits before the
    /// try block skip hooks, checkpoints and recording entirely.
    /// </summary>
    private async Task<TurnOutcome> RunCoreAsync(
        string conversationId,
        string message,
        string lane,
        CancellationToken ct,
        bool explicitLane,
        bool goalStart = false,
        Guid? goalId = null,
        bool? goalHandOff = null)
    {
        await SelectTaskAsync(conversationId, ct).ConfigureAwait(false);
        using IDisposable selectedTaskBinding = BindSelectedTask();
        // Example: a lane of "  " with explicitLane true becomes false, so nothing is saved as the
        // user's lane choice.
        explicitLane &= !string.IsNullOrWhiteSpace(lane);
        // Cleared on each turn so RunGoalAsync reports this turn's value and not a stale one.
        LastSelectionConsumed = false;
        _renderer.Reset();
        CodingWorkspace workspace;
        try
        {
            // A task with no catalog session gets one first. The workspace read afterwards is the
            // one used for the whole turn.
            await EnsureSelectedTaskAsync(conversationId, ct).ConfigureAwait(false);
            workspace = await ReadSelectedWorkspaceAsync(conversationId, ct).ConfigureAwait(false);
        }
        catch (TaskWorktreeUnavailableException e)
        {
            Console.Error.WriteLine(e.Message);
            return TurnOutcome.Errored;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return TurnOutcome.Abandoned;
        }
        bool localInferenceOnly;
        try
        {
            // Local-only inference holds if either the session or the saved goal's payload demands
            // it. The flags are OR-ed, so a goal can only add the restriction.
            localInferenceOnly = Sessions is not null
                && await Sessions.RequiresLocalInferenceAsync(
                    conversationId, ct).ConfigureAwait(false);
            ICodingGoalStore goalStore = goalId.HasValue
                ? Services?.GetService<ICodingGoalStore>()
                : null;
            if (goalStore is not null
                && await goalStore.GetAsync(goalId.Value, ct).ConfigureAwait(false) is { } savedGoal)
                localInferenceOnly |= CodingGoalPayload.Read(savedGoal).LocalInferenceOnly;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        { return TurnOutcome.Abandoned; }
        catch (Exception)
        {
            // Any load failure refuses the turn rather than running it against an unknown
            // inference destination.
            Console.Error.WriteLine(
                "The task's inference destination could not be loaded. Reopen the task before retrying.");
            return TurnOutcome.Errored;
        }
        using IDisposable taskModelBudget = TaskModelBudgetScope.Enter(
            Services?.GetService<ITaskModelBudgetStore>(), conversationId);
        using IDisposable localInferenceScope = LocalInferenceTaskScope.Enter(
            localInferenceOnly);
        // The budget and local-inference scopes opened above stay active until the method returns,
        // covering hooks, the model and cleanup. The scrub runs on the raw message. Any
        // OperationCanceledException counts as abandoned, even if ct was not cancelled.
        if (_secrets is not null)
        {
            // This must run before memory capture, model execution, or the
            // conversation store.
            try { var intake = await _secrets.ScrubAsync(
                    message, ct, !goalId.HasValue).ConfigureAwait(false);
                if (intake.StoredNames.Count > 0)
                {
                    // The message is replaced only when secrets were actually stored. From here
                    // on, the scrubbed text is what gets recorded, hooked and sent.
                    message = intake.Text;
                    Console.Error.WriteLine("[vault] " + intake.Message);
                }
            }
            catch (OperationCanceledException) { Console.Error.WriteLine("(cancelled)"); return TurnOutcome.Abandoned; }
            catch (Exception) { Console.Error.WriteLine("[vault] Could not protect credentials. The message was not sent. Retry or save credentials in the vault first."); return TurnOutcome.Errored; }
        }
        bool ephemeral = false;
        try
        { ephemeral = await IsTemporaryAsync(conversationId, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { Console.Error.WriteLine("(cancelled)"); return TurnOutcome.Abandoned; }
        var effectiveMessage = message;
        // Prompt hooks run only for fresh user messages. Goal continuations skip them.
        if (Services is not null && goalId is null)
        {
            PromptHookResult promptHook;
            try
            { promptHook = await MileVanTurnHooks.BeforePromptAsync(
                    Services, conversationId, message, ct, workspace).ConfigureAwait(false); }
            catch (OperationCanceledException)
            { Console.Error.WriteLine("(cancelled)"); return TurnOutcome.Abandoned; }
            foreach (string warning in promptHook.Warnings)
                Console.Error.WriteLine($"[hooks] {warning}");
            if (promptHook.Blocked)
            {
                Console.Error.WriteLine(
                    $"[hooks] A UserPromptSubmit hook blocked this message: {promptHook.Reason}");
                return TurnOutcome.Errored;
            }
            // The hook's LaneMessage feeds the model, while the conversation store and memory
            // still receive message.
            effectiveMessage = promptHook.LaneMessage;
        }

        // Checked again because hook execution awaits, and the selection or checkout can change in
        // the meantime.
        try { await ReadSelectedWorkspaceAsync(conversationId, ct).ConfigureAwait(false); }
        catch (TaskWorktreeUnavailableException e) { Console.Error.WriteLine(e.Message); return TurnOutcome.Errored; }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        { return TurnOutcome.Abandoned; }
        var workspaceRoot = workspace?.FullRoot;
        // Resolve `@path` / `@dir/` tokens before the turn reaches the model, so
        // the model grounds in the file's real content rather than only the name.
        if (workspaceRoot is not null && effectiveMessage.Contains('@'))
        {
            var expansion = FileMentions.Expand(effectiveMessage, workspaceRoot);
            effectiveMessage = expansion.LaneMessage;
            foreach (var mention in expansion.Mentions)
                Console.Error.WriteLine("[@] attached " + mention.RelativePath + (mention.IsDirectory ? "/" : ""));
            foreach (var note in expansion.Notes)
                Console.Error.WriteLine("[@] " + note);
        }
        // Pending context is consumed exactly once. It is cleared even if the turn fails
        // afterwards.
        var context = PendingContext;
        PendingContext = null;
        effectiveMessage = CodingHooks.WithSessionContext(effectiveMessage, context);

        // Without services, the policy comes from the mode and rules alone. With services,
        // MileVanPermissions also receives the workspace root.
        var policy = Services is null
            ? CodingPermissionPolicy.From(PermissionMode, PermissionRules)
            : await MileVanPermissions.PolicyAsync(
                PermissionMode, Services, PermissionRules, workspaceRoot).ConfigureAwait(false);

        // Snapshots of flags the user can toggle. CompactNextTurn is consumed here, and any
        // earlier plan approval is dropped.
        bool planMode = PlanMode;
        var compactNext = CompactNextTurn;
        CompactNextTurn = false;
        PlanAwaitingApproval = false;
        // AuthenticatedOriginalUserMessage carries the raw message for continuations or whenever
        // hooks, mentions or context changed it. Example: "fix @a.cs" expands, so the original
        // travels along. Limits stay null when MaxIterations is 0 or less; otherwise configured or
        // default limits get that cap.
        var request = new CodingTurnRequest
        {
            LocalInferenceOnly = localInferenceOnly,
            ConversationId = conversationId,
            Workspace = workspace,
            UserMessage = effectiveMessage,
            AuthenticatedOriginalUserMessage = goalId.HasValue
                || !string.Equals(effectiveMessage, message, StringComparison.Ordinal)
                    ? message
                    : null,
            LaneName = lane,
            ModelOverride = ModelOverride,
            AllowHandOff = goalHandOff ?? _allowHandOff,
            IsContinuation = goalId.HasValue,
            RememberModelResponses = !ephemeral,
            PlanMode = planMode,
            CompactWorkingContextFirst = compactNext,
            ExecutionLimits = MaxIterations <= 0
                ? null
                : (Services?.GetService<IOptions<CodingOptions>>()?.Value
                    .ExecutionLimits ?? new CodingExecutionLimits())
                    .WithMaxIterations(MaxIterations),
        };
        request = MileVanTurnPolicy.Apply(request, policy, "milevan-cli");
        // Memory is told not to retain when the turn is temporary or local-only. Goal
        // continuations pass no message. Each turn gets a fresh 32-hex-digit id.
        var memoryTurn = MemoryTurns?.Create(
            conversationId,
            ephemeral || localInferenceOnly,
            goalId.HasValue ? null : message,
            Guid.NewGuid().ToString("N"));
        TurnCheckpoint checkpoint = null;
        // The turn's record in the conversation store, which history, work summaries and forks read.
        var conversations = Services?.GetService<IConversationStore>();
        ChatTurnInfo recorded = null;
        // Revision threaded through Decisions.PrepareAsync, ObserveAsync and MarkFailedAsync.
        long? prefilterRevision = null;
        // Cleared when lanes run out with ReassessModel false, which keeps MarkFailedAsync from
        // running below.
        bool modelSelectionLogging = true;
        IDisposable externalTurn = Agents?.BeginExternalTurn(conversationId);
        ContinualObjectiveSnapshot finalGoal = null;
        try
        {
            try
            {
                await ReadSelectedWorkspaceAsync(conversationId, ct).ConfigureAwait(false);
                // The checkpoint starts after validation and before any lane change or model work,
                // so it captures the workspace as it was before the turn.
                checkpoint = await BeginCheckpointAsync(
                    conversationId, workspaceRoot, ct).ConfigureAwait(false);
                // Lane decisions run only when Decisions, Sessions and a workspace root all exist.
                // Otherwise the request keeps the lane and model it was built with.
                if (Decisions is not null && Sessions is not null && workspaceRoot is not null)
                {
                    if (explicitLane && lane is not null
                        && _orchestrator.ResolveLane(lane) is { } selectedLane)
                    {
                        // An explicit lane is saved as the user's choice, with the model override
                        // or else the lane's own model.
                        await Sessions.SetUserLaneAsync(
                            conversationId, selectedLane.Name,
                            ModelOverride ?? selectedLane.Model,
                            ct).ConfigureAwait(false);
                        LastSelectionConsumed = true;
                    }
                    await ReadSelectedWorkspaceAsync(conversationId, ct).ConfigureAwait(false);
                    var selected = await Decisions.PrepareAsync(
                        conversationId, message, lane, ModelOverride, _orchestrator.Lanes,
                        goalId.HasValue, ct, false, true).ConfigureAwait(false);
                    // The decision's lane and model replace those in the request, and the returned
                    // revision becomes the baseline for later observations.
                    request = request with { LaneName = selected.Lane, ModelOverride = selected.Model };
                    prefilterRevision = selected.Revision;
                    if (selected.Notice is { } notice) Console.Error.WriteLine(notice);
                }
                await ReadSelectedWorkspaceAsync(conversationId, ct).ConfigureAwait(false);
                // Reaching this point marks the selection consumed. The user turn is then
                // appended, or a continuation turn for goals, and its record is completed in the
                // finally block.
                LastSelectionConsumed = true;
                if (conversations is not null)
                    recorded = goalId.HasValue
                        ? await conversations.AppendContinuationTurnAsync(conversationId, message, ct).ConfigureAwait(false)
                        : await conversations.AppendUserTurnAsync(conversationId, message, ct: ct).ConfigureAwait(false);
                // As the desktop runner does: the session's last activity, lane and (while a placeholder) title.
                if (Sessions is not null)
                    await Sessions.TouchAsync(conversationId, request.LaneName, message, ct).ConfigureAwait(false);

                // For goal runs this stream is replaced, and the goal orchestrator's RunAsync
                // supplies the events instead.
                IAsyncEnumerable<TurnEvent> events = _orchestrator.RunAsync(request, ct);
                if (goalStart || goalId.HasValue)
                {
                    var goals = Services!.GetRequiredService<CodingGoalOrchestrator>();
                    ContinualObjectiveSnapshot initial = goalStart
                        ? await goals.StartAsync(request, ct).ConfigureAwait(false)
                        : await goals.ControlAsync(
                            conversationId, CodingGoalControl.Resume, ct).ConfigureAwait(false);
                    finalGoal = initial;
                    // A resumed goal must still carry the saved id. Any change throws, and the
                    // turn ends Errored after cleanup.
                    if (finalGoal is null || goalId is { } expectedGoal && finalGoal.Id != expectedGoal)
                        throw new InvalidOperationException(
                            "The saved goal changed. Check /goal status before resuming.");
                    events = goals.RunAsync(request, finalGoal.Id, ct);
                }

                // Continue after a denied or malformed terminal event so delegated
                // background work, checkpoint reconciliation and hooks still run;
                // the outcome is reported after cleanup below.
                using (memoryTurn is null ? null : MemoryTurns.Begin(memoryTurn))
                {
                    await foreach (var ev in events.ConfigureAwait(false))
                    {
                        // Goal changes update finalGoal, which later decides the outcome. A
                        // Completed goal also moves the renderer out of its preliminary error
                        // state.
                        if (ev is CodingGoalChanged goal)
                        {
                            finalGoal = goal.Goal;
                            if (finalGoal.Status == ContinualObjectiveStatus.Completed)
                                // Visible blockers are harmless once completion is
                                // actively verified; never leave the outer renderer at
                                // its preliminary "error" for a verified goal.
                                _renderer.FinishVerifiedGoal();
                            Console.Error.WriteLine(ConversationRunner.FormatGoal(finalGoal));
                        }
                        _renderer.Render(ev);
                        // The PreCompact hooks run before the turn compacts (it waits on this event).
                        if (ev is WorkingContextCompactionStarted compacting && Services is not null)
                            foreach (string warning in await MileVanTurnHooks.PreCompactAsync(Services, conversationId,
                                compacting.Reason == WorkingContextCompactionReason.UserRequested ? "manual" : "auto", ct).ConfigureAwait(false))
                                Console.Error.WriteLine($"[hooks] {warning}");
                        if (ev is CodingLanesExhausted { ReassessModel: false })
                            modelSelectionLogging = false;
                        // Every lane attempt is reported, with retries marked by Attempt > 1. The
                        // returned revision replaces the previous one.
                        if (Decisions is not null && ev is CodingLaneSelected selectedAttempt)
                            prefilterRevision = await Decisions.ObserveAsync(
                                conversationId, prefilterRevision, selectedAttempt.Lane,
                                selectedAttempt.Attempt > 1, ct).ConfigureAwait(false);
                    }
                }
                if (planMode) _renderer.FinishWithoutAcceptance();
            }
            catch (OperationCanceledException)
            {
                // Returning here still runs the finally block, but skips plan approval, memory
                // capture and failure marking below.
                Console.Error.WriteLine();
                Console.Error.WriteLine("(cancelled)");
                return TurnOutcome.Abandoned;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine();
                Console.Error.WriteLine($"error: {ex.Message}");
                return TurnOutcome.Errored;
            }
        }
        finally
        {
            // Cleanup runs in this order on every path past the try: stop hooks, checkpoint
            // completion, assistant turn completion, external turn disposal, then the agent team
            // report.
            if (Services is not null)
                foreach (string warning in await RunStopHooksAsync(conversationId, workspace,
                    TurnCompleted(), ct.IsCancellationRequested,
                    _renderer.Outcome == TurnOutcome.Errored ? "turn failed" : null).ConfigureAwait(false))
                    Console.Error.WriteLine($"[hooks] {warning}");
            if (checkpoint is not null)
                await CompleteCheckpointAsync(conversationId, checkpoint).ConfigureAwait(false);
            // The assistant turn is closed with the renderer's final text and the time since the
            // user turn was recorded, including after cancellation or errors.
            if (recorded is not null)
                await conversations.CompleteAssistantTurnAsync(recorded.Id, _renderer.FinalText, null,
                    DateTime.UtcNow - recorded.CreatedUtc).ConfigureAwait(false);
            externalTurn?.Dispose();
            // CancellationToken.None lets the finished report go out even for a cancelled turn.
            if (Agents is not null)
                await Agents.Team.ReportTurnFinishedAsync(
                    conversationId,
                    new AgentTurnOutcome(TurnCompleted(), ct.IsCancellationRequested),
                    CancellationToken.None).ConfigureAwait(false);
        }
        // Reached only when the event loop ended without an exception. Plan approval, memory
        // capture and failure marking all depend on that.
        if (planMode && _renderer.Outcome == TurnOutcome.Completed)
        {
            PlanAwaitingApproval = true;
            Console.Error.WriteLine(
                "[plan] Plan delivered. Type /approve to implement it, or keep discussing "
                + "(plan mode stays on; /plan turns it off).");
        }

        // Extract only after later gates (security, tools, verifiers, completion
        // denial) have passed; a denial or cancellation must not scan side artifacts.
        if (memoryTurn is not null && TurnCompleted())
            MemoryCapture?.Schedule(memoryTurn);

        // Lanes found exhausted with the escalation disabled never get their
        // attempts classified: reporting those as failures would count the
        // model's performance on infrastructure it never ran. (A *started*
        // turn that fails, however many lanes were involved, stays counted —
        // that is what the log is for.)
        if (Decisions is not null && modelSelectionLogging && !TurnCompleted()
            && finalGoal?.Status is not (ContinualObjectiveStatus.Paused
                or ContinualObjectiveStatus.NeedsHuman or ContinualObjectiveStatus.Discontinued))
            await Decisions.MarkFailedAsync(
                conversationId, prefilterRevision, ct).ConfigureAwait(false);

        // A goal's truth is its terminal objective state, not the turn's outcome.
        if (finalGoal is not null)
            return finalGoal.Status == ContinualObjectiveStatus.Completed
                ? TurnOutcome.Completed
                : TurnOutcome.Errored;
        // A renderer that never settled on an outcome counts as Errored.
        return _renderer.Outcome == default
            ? TurnOutcome.Errored
            : _renderer.Outcome;

        // For goals, completion means the objective reached Completed. Otherwise it means the
        // renderer finished with Completed.
        bool TurnCompleted() => finalGoal is null
            ? _renderer.Outcome == TurnOutcome.Completed
            : finalGoal.Status == ContinualObjectiveStatus.Completed;
    }
}
