/*
 * Creates task workspaces as Git worktrees or borrowed checkouts, saves them through the session
 * catalog, and later checks, reviews, integrates or removes them. Preview and checked creation
 * share identity helpers: a preview hashes the chosen paths, and CreateCheckedAsync recomputes the
 * same hashes before and after publishing, so any change fails the request. CreateAsync skips
 * preview identities but can carry a snapshot of current changes into a new worktree. The profile
 * identity is captured once and compared again around publication. A scratch sweep starts in the
 * constructor and is awaited before snapshot-related work.
 */
using Microsoft.Extensions.Configuration;
using SydeTor.Coding.Agents;
using SydeTor.Abstractions.IO;
using SydeTor.Coding;
using SydeTor.Coding.Ide;
using SydeTor.Coding.Routing;

namespace MileVan.Hosting;

/// <summary>Coordinates desired workspace state with the serialized session registry. All public methods are cancellable.</summary>
public sealed class TaskWorkspaceService
{
    /// <summary>
    /// Captured on first use, then used as the reference by CheckProfile and as part of the
    /// checked-creation fingerprint.
    /// </summary>
    private readonly Lazy<string> _creationProfile;
    private readonly WorkspaceSessionCatalog _sessions;
    private readonly MileVanDataPaths _paths;
    /// <summary>
    /// Sweep of the snapshot scratch folder, started at construction; ReadChoicesAsync,
    /// PreviewSnapshotAsync and CreateAsync await it before touching that folder.
    /// </summary>
    private readonly Task _snapshotScratchRecovery;
    /// <summary>Creates a checked ordinary task using central defaults; Model is absent when the lane model is authoritative.</summary>
    public async Task<WorkspaceSessionInfo> CreateWithProfileDefaultsAsync(string workspace, Guid operationId, TaskCreationSelection selection, CancellationToken ct) =>
        await _sessions.ObserveAsync(operationId.ToString("N"), ct).ConfigureAwait(false) is { CreationFingerprint: not null }
            ? await CreateCheckedAsync(workspace, operationId, selection, ct: ct).ConfigureAwait(false)
            : await CreateDefaultAsync(workspace, operationId, selection, ct).ConfigureAwait(false);
    /// <summary>
    /// Picks the lane from preferences, else from the "CodingLanes" configuration. A model is
    /// passed only when preferences chose the lane. Example: preferred lane "fast" with no
    /// preferred model looks up the catalog lane named "fast" and uses its model, or null if none
    /// matches. With no preferred lane, the configured lane is used and model stays null even if a
    /// preferred model exists.
    /// </summary>
    private async Task<WorkspaceSessionInfo> CreateDefaultAsync(string workspace, Guid operationId, TaskCreationSelection selection, CancellationToken ct)
    {
        var preferences = new AppPreferencesStore(_paths).ReadForTaskControl();
        var configuration = MileVanHostComposer.BuildConfiguration(_paths);
        var lanes = configuration.GetSection("CodingLanes").Get<CodingLaneOptions>();
        string? lane = preferences.DefaultLane ?? lanes?.DefaultLane;
        string? model = preferences.DefaultModel;
        if (preferences.DefaultLane is not null && model is null)
        {
            // The model catalog needs a normalized root, so an invalid folder fails here with the
            // policy's error.
            var folder = CodingWorkspacePolicy.ValidateShape(workspace, [_paths.RootDirectory], [AppContext.BaseDirectory]);
            string? root = folder.NormalizedPath;
            if (root is null) throw new InvalidOperationException(folder.Error);
            await using var catalog = new ModelSelectionCatalog(new() { RepositoryRoot = root, DataPaths = _paths, Configuration = configuration });
            model = catalog.Lanes.FirstOrDefault(item => item.Name == preferences.DefaultLane)?.Model;
        }
        // userSelected is true only when the lane came from preferences.
        return await CreateCheckedAsync(workspace, operationId, selection, lane,
            preferences.DefaultLane is null ? null : model, preferences.DefaultLane is not null, ct)
            .ConfigureAwait(false);
    }
    /// <summary>Returns immutable identity for prepared destination and starting-checkout choices.</summary>
    public async Task<TaskCreationPreview> PreviewCreationAsync(string workspace, CancellationToken ct = default)
    {
        // Only borrowable checkouts whose own path and mapped project folder both pass Permitted
        // are offered, each with an identity CreateCheckedAsync later compares.
        var choices = await ChoicesAsync(workspace, ct).ConfigureAwait(false);
        var checkouts = choices.Borrowable.Where(item => Permitted(item.Path) && Permitted(CheckoutFolder(choices, item)))
            .Select(item => new TaskCreationCheckout(item.Path, item.Ref, item.Commit, CheckoutIdentity(choices, item))).ToArray();
        return new(choices.ProjectPath, PreviewIdentity(choices), choices.Destination, choices.Branches, checkouts);
    }
    /// <summary>Revalidates an authenticated preview choice and starts only the selected destination.</summary>
    public async Task<WorkspaceSessionInfo> CreateCheckedAsync(string workspace, Guid operationId, TaskCreationSelection selection,
        string? lane = null, string? model = null, bool userSelected = false, CancellationToken ct = default)
    {
        // The operation ID becomes the catalog key, so an empty GUID is refused along with an
        // unchecked selection.
        if (operationId == Guid.Empty || !selection.Valid) throw new ArgumentException("A checked selection and operation ID are required.");
        // Checked before and after publication, so a profile switch during creation fails the
        // call.
        CheckProfile();
        var id = operationId.ToString("N");
        // A folder that fails the shape check can still resume a saved checked request. This works
        // only if the record has a fingerprint, the folder no longer exists, and the path equals
        // the saved root exactly; the saved root is then used.
        var physical = CodingWorkspacePolicy.ValidateShape(workspace, [_paths.RootDirectory], [AppContext.BaseDirectory]);
        string? root = physical.NormalizedPath;
        if (root is null)
        {
            var resumable = await _sessions.ObserveAsync(id, ct).ConfigureAwait(false);
            if (resumable?.CreationFingerprint is null || Directory.Exists(workspace) || workspace != resumable.RepositoryRoot) throw new InvalidOperationException(physical.Error);
            root = resumable.RepositoryRoot;
        }
        // The fingerprint binds the selection to this root and profile. The callback gets the
        // previously saved binding in pending, or null, and returns the binding plus materialize
        // and verify steps.
        var publication = new CheckedTaskPublication(selection.Fingerprint(root, _creationProfile.Value), selection, async pending =>
        {
            var choices = await ChoicesAsync(root, ct).ConfigureAwait(false);
            // Chooses the error code: "staleChoice" while nothing can have been created, "pending"
            // once a saved binding exists or materialization has started.
            bool effectsPossible = pending is not null;
            void Check(bool condition)
            {
                if (!condition) throw new TaskCreationException(effectsPossible ? "pending" : "staleChoice", "The selected checkout or branch changed. Check the saved creation request and refresh the preview.");
            }
            // Recomputes the preview identity from current choices; any change to project,
            // destination or Git directory paths makes it differ from the selection.
            Check(choices.ProjectPath == root && PreviewIdentity(choices) == selection.SourceId && choices.Destination == selection.Destination);
            var branch = selection.Branch;
            if (branch is not null) Check(choices.Branches.Contains(branch));
            if (selection.Checkout is { } requestedCheckout)
            {
                var checkout = new TaskCheckout(requestedCheckout.Path, requestedCheckout.Ref, requestedCheckout.Commit);
                // The checkout must still be listed with the same path, ref and commit, and its
                // identity must match the preview's.
                Check(choices.Borrowable.Contains(checkout) && Permitted(requestedCheckout.Path) && Permitted(CheckoutFolder(choices, checkout)) && CheckoutIdentity(choices, checkout) == requestedCheckout.Identity);
            }
            // A branch prepares a new worktree under the worktrees folder named by the operation
            // ID; a checkout borrows it; otherwise the local checkout is used.
            var binding = await (branch is not null ? TaskWorktrees.PrepareNewAsync(choices, branch, _paths.WorktreesDirectory, id, ct)
                : selection.Checkout is not null ? TaskWorktrees.BorrowAsync(choices, new(selection.Checkout.Path, selection.Checkout.Ref, selection.Checkout.Commit), ct)
                : TaskWorktrees.UseLocalAsync(choices, ct)).ConfigureAwait(false);
            // Stamping the checked identity and root makes them part of the comparison with a
            // saved pending binding.
            binding = binding with { CheckedSourceIdentity = SourceIdentity(choices), CheckedProjectPath = root };
            bool pendingComplete = false;
            if (pending is not null)
            {
                // Record equality: any field differing from the saved request stops resumption
                // without deleting files.
                if (pending != binding) throw new InvalidOperationException("The interrupted worktree no longer matches its saved request. Its files were kept.");
                pendingComplete = await TaskWorktrees.CanPublishInterruptedAsync(pending, ct).ConfigureAwait(false);
            }
            // Only a fresh new-branch worktree needs its target proven unused; a completed
            // interrupted one already owns it.
            if (!pendingComplete && branch is not null) await TaskWorktrees.RequireUnusedTaskTargetAsync(binding, ct).ConfigureAwait(false);
            // No materialize step when the interrupted worktree can be published as is, or when no
            // branch is created. The last delegate repeats every check against a fresh listing.
            return new(binding, pendingComplete || branch is null ? null : () =>
            {
                // Set before materializing so failures from here on report "pending".
                effectsPossible = true;
                return TaskWorktrees.MaterializeAsync(choices, branch, binding, ct);
            }, async () =>
            {
                var observed = await ChoicesAsync(root, ct).ConfigureAwait(false);
                Check(observed.ProjectPath == root && PreviewIdentity(observed) == selection.SourceId && observed.Destination == selection.Destination);
                if (branch is not null) Check(observed.Branches.Contains(branch));
                if (selection.Checkout is { } requestedCheckout)
                {
                    var checkout = new TaskCheckout(requestedCheckout.Path, requestedCheckout.Ref, requestedCheckout.Commit);
                    Check(observed.Borrowable.Contains(checkout) && Permitted(requestedCheckout.Path) && Permitted(CheckoutFolder(observed, checkout)) && CheckoutIdentity(observed, checkout) == requestedCheckout.Identity);
                }
            });
        });
        // Saves under the operation ID with the caller's lane, model and selection flag, running
        // the publication's callbacks.
        var saved = await _sessions.PublishCheckedTaskAsync(id, root, lane, model, userSelected, publication, ct).ConfigureAwait(false);
        CheckProfile();
        // The saved record must carry a binding, and that binding must still validate on disk
        // before it is returned.
        await TaskWorktrees.ValidateBindingAsync(saved.TaskWorktree!, ct).ConfigureAwait(false);
        return saved;
    }
    /// <summary>
    /// Full asynchronous validation of the workspace, then a listing. The destination and the
    /// common Git directory must stay outside the profile root and the application base folder.
    /// </summary>
    private async Task<TaskWorktreeChoices> ChoicesAsync(string workspace, CancellationToken ct)
    {
        var folder = await CodingWorkspacePolicy.ValidateAsync(workspace, [_paths.RootDirectory], ct, [AppContext.BaseDirectory]).ConfigureAwait(false);
        string? root = folder.NormalizedPath;
        if (root is null) throw new InvalidOperationException(folder.Error);
        var choices = await TaskWorktrees.ListAsync(root, ct).ConfigureAwait(false);
        if (!Permitted(choices.Destination.Path) || !Permitted(choices.CommonGitDirectory)) throw new InvalidOperationException("Select a Git checkout outside application and profile data.");
        return choices;
    }
    /// <summary>
    /// Synchronous shape check against the same two roots, used on paths derived from a listing.
    /// </summary>
    private bool Permitted(string path) => CodingWorkspacePolicy.ValidateShape(path, [_paths.RootDirectory], [AppContext.BaseDirectory]).IsValid;
    private void CheckProfile()
    {
        // Compares a fresh capture of the profile root with the first one taken by this instance.
        if (_creationProfile.Value != TaskCreationIdentity.Capture([_paths.RootDirectory])) throw new InvalidOperationException("The selected profile changed. Reopen Quillmark Studio.");
    }
    /// <summary>
    /// Includes the profile root, so a preview made under one profile never matches under another.
    /// </summary>
    private string PreviewIdentity(TaskWorktreeChoices choices)
    {
        CheckProfile();
        return TaskCreationIdentity.Capture([_paths.RootDirectory, choices.ProjectPath, choices.Destination.Path, choices.CommonGitDirectory]);
    }
    /// <summary>
    /// Same paths as PreviewIdentity minus the profile root; stored on the binding.
    /// </summary>
    private static string SourceIdentity(TaskWorktreeChoices choices) =>
        TaskCreationIdentity.Capture([choices.ProjectPath, choices.Destination.Path, choices.CommonGitDirectory]);
    private static string CheckoutIdentity(TaskWorktreeChoices choices, TaskCheckout checkout) =>
        TaskCreationIdentity.Capture([checkout.Path, CheckoutFolder(choices, checkout)]);
    /// <summary>
    /// Maps the project's place in the destination onto the checkout. Example: destination /repo,
    /// project /repo/src/app, checkout /wt/feature gives /wt/feature/src/app.
    /// </summary>
    private static string CheckoutFolder(TaskWorktreeChoices choices, TaskCheckout checkout) =>
        Path.GetFullPath(Path.GetRelativePath(choices.Destination.Path, choices.ProjectPath), checkout.Path);
    public TaskWorkspaceService(WorkspaceSessionCatalog sessions, MileVanDataPaths paths)
    {
        _sessions = sessions;
        _paths = paths;
        _creationProfile = new(() => TaskCreationIdentity.Capture([_paths.RootDirectory]));
        // Runs on the thread pool so construction does not wait for the sweep.
        _snapshotScratchRecovery = Task.Run(() => ManagedScratch.Sweep(Path.Combine(_paths.RootDirectory, "task-worktree-snapshots")));
    }
    /// <summary>A service over the profile's catalog, bound to <paramref name="workspace"/>'s folder.</summary>
    public TaskWorkspaceService(CodingWorkspaceRuntimeBinding workspace) : this(new WorkspaceSessionCatalog(workspace.Paths), workspace.Paths) => _workspace = workspace;
    /// <summary>
    /// Set only by the binding constructor; the methods that dereference it need an instance built
    /// that way.
    /// </summary>
    private readonly CodingWorkspaceRuntimeBinding? _workspace;
    internal WorkspaceSessionCatalog Sessions => _sessions;
    internal MileVanDataPaths Paths => _paths;
    /// <summary>The local branches a task of the bound workspace can start from.</summary>
    public async Task<IReadOnlyList<TaskBranch>> ListBranchManagementAsync(CancellationToken ct = default) =>
        (await ChoicesAsync(_workspace!.Root, ct).ConfigureAwait(false)).Branches;
    /// <summary>The checked choices of the bound workspace as they stand now.</summary>
    public Task<TaskCreationPreview> GetExecutionStateAsync(CancellationToken ct = default) => PreviewCreationAsync(_workspace!.Root, ct);
    /// <summary>
    /// Same folder the constructor sweeps.
    /// </summary>
    private string SnapshotScratchRoot => Path.Combine(_paths.RootDirectory, "task-worktree-snapshots");
    /// <summary>
    /// The first listing only supplies the common Git directory for reconciliation. The result is
    /// listed again afterwards, with the retained worktrees attached.
    /// </summary>
    public async Task<TaskWorktreeChoices> ReadChoicesAsync(string projectPath, CancellationToken ct = default)
    {
        await _snapshotScratchRecovery.WaitAsync(ct).ConfigureAwait(false);
        var choices = await TaskWorktrees.ListAsync(projectPath, ct).ConfigureAwait(false);
        var retained = await _sessions.ReconcileTaskWorktreesAsync(choices.CommonGitDirectory, ct: ct).ConfigureAwait(false);
        return (await TaskWorktrees.ListAsync(projectPath, ct).ConfigureAwait(false)) with { RetainedWorktrees = retained };
    }
    public async Task<TaskWorktreeSnapshotPreview> PreviewSnapshotAsync(TaskWorktreeChoices choices, TaskBranch branch, CancellationToken ct = default)
    {
        await _snapshotScratchRecovery.WaitAsync(ct).ConfigureAwait(false);
        return await TaskWorktreeSnapshot.PreviewAsync(choices, branch, SnapshotScratchRoot, ct).ConfigureAwait(false);
    }
    /// <summary>Creates checked, unredirected immutable state and persists each successful phase before returning a handle.</summary>
    public async Task<WorkspaceSessionInfo> CreateAsync(TaskWorktreeChoices choices, TaskBranch? branch, TaskCheckout? checkout,
        string? lane, string? model, bool userSelected, CancellationToken ct = default, TaskWorktreeSnapshotSelection? snapshot = null)
    {
        // Exactly one of branch or checkout must be given, and a snapshot requires a new branch.
        await _snapshotScratchRecovery.WaitAsync(ct).ConfigureAwait(false);
        if ((branch is null) == (checkout is null)) throw new ArgumentException("Choose a starting branch or an existing checkout.");
        if (snapshot is not null && branch is null) throw new ArgumentException("Include current changes when creating a new worktree.");
        // Fresh ID used both as the catalog key and to name the new worktree folder.
        string id = Guid.NewGuid().ToString("N");
        var binding = branch is not null ? await TaskWorktrees.PrepareNewAsync(choices, branch, _paths.WorktreesDirectory, id, ct).ConfigureAwait(false)
            : await TaskWorktrees.BorrowAsync(choices, checkout!, ct).ConfigureAwait(false);
        // Changes are captured before publishing, and the capture is disposed in the outer finally
        // whatever happens.
        var captured = snapshot is null ? null : await TaskWorktreeSnapshot.CaptureAsync(choices, branch, snapshot, SnapshotScratchRoot, ct).ConfigureAwait(false);
        try
        {
            // Records this process as owner of the snapshot in the saved binding.
            if (captured is not null) binding = binding with { SnapshotOwner = TaskWorktreeSnapshotOwner.CurrentProcess() };
            TaskWorktreeSnapshot.Publication? publication = null;
            // For a new branch, publication rechecks the captured source, materializes the
            // worktree, then applies the snapshot. The extra verify step exists only when a
            // snapshot was captured.
            try { return await _sessions.PublishTaskWorktreeAsync(id, choices.ProjectPath, lane, model, userSelected, binding, branch is null ? null : async () =>
            {
                if (captured is not null) await captured.VerifySourceAsync(choices, branch, ct).ConfigureAwait(false);
                await TaskWorktrees.MaterializeAsync(choices, branch, binding, ct).ConfigureAwait(false);
                if (captured is not null) publication = await captured.ApplyAsync(binding, ct).ConfigureAwait(false);
            }, ct, captured is null ? null : () => publication!.VerifyAsync(ct)).ConfigureAwait(false); }
            catch (Exception publishError)
            {
                // Disposed at once and cleared so the finally block does not dispose it twice.
                publication?.Dispose();
                publication = null;
                // Publication may complete after its response is cancelled; accept only this exact saved handle.
                var saved = await _sessions.GetAsync(id).ConfigureAwait(false);
                if (saved is not null) return saved;
                // Preserve checkouts still owned by unpublished Git metadata.
                try { var retained = await _sessions.ReconcileTaskWorktreesAsync(binding.CommonGitDirectory, id).ConfigureAwait(false); if (retained.Count > 0) throw new InvalidOperationException(string.Join(" ", retained)); }
                catch (Exception preserveError) { throw new InvalidOperationException("The task could not be saved. Its checkout may still be at " + binding.Worktree.Path + ". " + preserveError.Message, publishError); }
                // Reached only when no record was saved and reconciliation kept no checkouts;
                // rethrows the publish error unchanged.
                throw;
            }
            finally { publication?.Dispose(); }
        }
        finally { captured?.Dispose(); }
    }
    /// <summary>Checks the authenticated record and its exact immutable review target without leaving it scheduled.</summary>
    public async Task<TaskWorktreeReview> ReviewAsync(string id, TaskWorktreeBinding expected, CancellationToken ct = default)
    {
        // The stored record must still carry exactly this binding before any integration state is
        // reconciled.
        await CheckBindingAsync(id, expected, ct).ConfigureAwait(false);
        string? reconcileError = await _sessions.ReconcileTaskIntegrationAsync(expected, ct).ConfigureAwait(false);
        // Reconciliation reports problems as text; any text aborts the review.
        if (reconcileError is not null) throw new InvalidOperationException(reconcileError);
        return await TaskWorktrees.ReviewAsync(expected, ct).ConfigureAwait(false);
    }
    /// <summary>Revalidates the authenticated lifecycle before exposing a checkout.</summary>
    public async Task<string> ReadWorkingRootAsync(string id, TaskWorktreeBinding expected, CancellationToken ct = default)
    {
        // The working root is returned only after the record still matches and the binding
        // validates on disk.
        await CheckBindingAsync(id, expected, ct).ConfigureAwait(false);
        await TaskWorktrees.ValidateBindingAsync(expected, ct).ConfigureAwait(false);
        return expected.Worktree.WorkingRoot;
    }
    private async Task CheckBindingAsync(string id, TaskWorktreeBinding expected, CancellationToken ct)
    {
        // A deleted task (null record) and a changed binding fail the same way.
        if ((await _sessions.GetAsync(id, ct).ConfigureAwait(false))?.TaskWorktree != expected)
            throw new InvalidOperationException("This task's workspace changed or the task was deleted.");
    }
    /// <summary>Integrates only when the checked working root still has exactly the reviewed identity.</summary>
    public Task IntegrateAsync(string id, TaskWorktreeBinding expected, TaskWorktreeReview reviewed, CancellationToken ct = default) =>
        _sessions.IntegrateTaskWorktreeAsync(id, expected, reviewed, Path.Combine(_paths.RootDirectory, "task-worktree-scratch"), ct);
    /// <summary>Removes metadata and files with the exact owner lock that forbids a concurrent prompt action.</summary>
    public Task<AgentWorktreeCleanup> RemoveAsync(string id, TaskWorktreeBinding expected, CancellationToken ct = default) =>
        _sessions.RunTaskWorktreeActionAsync(id, expected, removing: true, () => TaskWorktrees.TryRemoveAsync(expected, ct), ct);
}
