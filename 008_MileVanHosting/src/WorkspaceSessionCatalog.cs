/*
 * Keeps a JSON index of workspace sessions with tombstones, pending payload cleanups, recent
 * repositories and intents for unfinished worktree creations and integrations, plus a provider
 * budget ledger for each root task. Most index changes take the in-process semaphore, then the
 * cross-process lock file, reread the index from disk, apply the change, move a temp file over the
 * index and raise Changed. Plain reads use a cache keyed by file time and size, while Observe
 * methods parse the disk. Budget operations run under the same lock file and find the root ledger
 * by walking parent links. Worktree and integration intents are saved before their side effects,
 * so reconciliation can find interrupted work.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SydeTor.Abstractions.LlmRouting.Decisions;
using SydeTor.Abstractions.Collaboration;
using SydeTor.Abstractions.Budgets;
using SydeTor.Abstractions.Storage;
using SydeTor.Abstractions.LlmRouting;
using System.Security.Cryptography;
using SydeTor.Coding.Agents;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Coding.Planning;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Goals;
using MileVan.Hosting.Projects;
using SydeTor.Coding.Ide;
using MileVan.Hosting.Goals;
using SydeTor.Coding.TaskControl;
using SydeTor.Missions;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MileVan.Hosting;

/// <summary>
/// Serves as both the session index and the budget store, so ledger writes and index writes contend
/// for the same cross-process lock file.
/// </summary>
public sealed class WorkspaceSessionCatalog : ITaskModelBudgetStore, ITaskInferenceDestinationPolicy
{
    /// <summary>
    /// Identifies this process by both its id and its start time, captured once at type
    /// initialization. A reused process id with a different start time therefore does not count as
    /// the same owner of a held charge.
    /// </summary>
    static readonly (int Id, long StartTicks) BudgetProcess = ReadBudgetProcess();
    /// <summary>
    /// The serialized shape of the index file. The tombstone and cleanup sets use ordinal string
    /// comparison. Sessions keep their insertion order on disk, and readers sort them themselves.
    /// </summary>
    sealed class Document { public HashSet<string> DeletedSessionIds { get; set; } = new(StringComparer.Ordinal); public HashSet<string> PendingPayloadCleanup { get; set; } = new(StringComparer.Ordinal); public List<WorkspaceSessionInfo> Sessions { get; set; } = []; public List<string> RecentRepositories { get; set; } = []; public List<PendingTaskWorktree> PendingTaskWorktrees { get; set; } = []; public List<PendingTaskIntegration> PendingTaskIntegrations { get; set; } = []; }
    /// <summary>
    /// An intent saved before a worktree is materialized. A non-null fingerprint marks it as coming
    /// from a checked creation, which reconciliation keeps for the creating caller to retry.
    /// </summary>
    sealed record PendingTaskWorktree(string TaskId, TaskWorktreeBinding Binding, string? CreationFingerprint = null);
    /// <summary>
    /// A fence saved before an integration runs. OperationId is passed both to the integration and
    /// to the later settled check, so the two can be matched.
    /// </summary>
    sealed record PendingTaskIntegration(string TaskId, TaskWorktreeBinding Binding, TaskWorktreeReview Reviewed, string OperationId);
    /// <summary>
    /// Shared by the index and the budget files. It uses web defaults (camelCase names,
    /// case-insensitive reads), indents the output and omits null properties.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    readonly string _path;
    readonly MileVanDataPaths _paths;
    readonly ILogger<WorkspaceSessionCatalog>? _logger;
    /// <summary>
    /// Serializes index work inside this process. The lock file from AcquireLeaseAsync serializes
    /// it across processes, and the code takes this gate first.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The last parsed or written index. It is reused only while the file stamp stays unchanged,
    /// and it is cleared when the file disappears or is quarantined.
    /// </summary>
    Document? _cached;
    (DateTime mtime, long size) _cachedStamp;
    public WorkspaceSessionCatalog(MileVanDataPaths paths, ILogger<WorkspaceSessionCatalog>? logger = null) { _paths = paths; _path = paths.SessionIndexPath; _logger = logger; }
    /// <summary>A catalog of <paramref name="host"/>'s profile kept in its own index file at <paramref name="path"/>.</summary>
    public WorkspaceSessionCatalog(MileVanHost host, string path) : this(host.Paths) { _path = path; Host = host; }
    /// <summary>The host this catalog was opened through, if any.</summary>
    public MileVanHost? Host { get; }
    /// <summary>
    /// Raised after the locks are released, from MutateAsync, PublishForkAsync and
    /// NotifyControlSelectionChanged. Budget saves and saves made with remember set to false do not
    /// raise it.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Disposes the Process object once the two values have been read. Start time is converted to
    /// UTC ticks, so the comparison in StillOwnsCharge does not depend on the local time zone.
    /// </summary>
    static (int Id, long StartTicks) ReadBudgetProcess()
    {
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        return (process.Id, process.StartTime.ToUniversalTime().Ticks);
    }

    /// <summary>
    /// Returns true only if a process with the recorded id is running and started at the recorded
    /// tick. A missing process, an exited one, or one whose details cannot be read
    /// (ArgumentException, InvalidOperationException, Win32Exception) counts as not owning the
    /// charge.
    /// </summary>
    static bool StillOwnsCharge(TaskChargeEntry entry)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(entry.ProcessId);
            return !process.HasExited
                && process.StartTime.ToUniversalTime().Ticks == entry.ProcessStartUtcTicks;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The caller must already hold the lease. The method walks from taskId to the root that owns
    /// the ledger, then loads and checks that root's budget file. Held charges whose owning process
    /// is gone are downgraded to Unknown in memory; that change reaches disk only if the caller
    /// saves. A missing file yields a fresh account as described below.
    /// </summary>
    async Task<TaskModelBudgetAccount> LoadBudgetUnderLeaseAsync(string taskId, CancellationToken ct)
    {
        // Parses the disk rather than the cache, because the caller holds the lease and needs the
        // current parent links.
        var doc = await ParseAsync(ct).ConfigureAwait(false);
        var root = taskId;
        var visited = new HashSet<string>(StringComparer.Ordinal);
        while (true)
        {
            var session = doc.Sessions.SingleOrDefault(s => s.Id == root);
            // The visited set ends the walk on a cycle. Example: child c with parent b, b with
            // parent a, a with no parent resolves to a. If b were tombstoned or missing, or if a
            // pointed back to c, the walk would throw.
            if (!visited.Add(root) || session is null || doc.DeletedSessionIds.Contains(root)) throw new InvalidOperationException("The task or its budget owner is unavailable.");
            if (session.ParentSessionId is null) break;
            root = session.ParentSessionId;
        }
        var file = BudgetFile(root);
        try
        {
            await using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            var account = await JsonSerializer.DeserializeAsync<TaskModelBudgetAccount>(stream, Json, ct).ConfigureAwait(false)
                ?? throw new InvalidDataException("The task budget could not be read.");
            // A ledger must name the root it was found under, have a revision of at least 1, have
            // a non-negative or null limit, and have a charges map.
            if (account.RootTaskId != root || account.Revision < 1 || account.LimitUsd is < 0 || account.Charges is null)
                throw new InvalidDataException("The saved provider budget has an invalid identity or revision.");
            // Iterates over a snapshot because entries are replaced inside the loop.
            foreach (var entry in account.Charges.ToArray())
                if (entry.Value.State == TaskChargeState.Held && !StillOwnsCharge(entry.Value))
                    account.Charges[entry.Key] = entry.Value with { State = TaskChargeState.Unknown };
            return account;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // The loop above already proved that the root exists exactly once, so Single cannot
            // fail here.
            var owner = doc.Sessions.Single(s => s.Id == root);
            // A fork that carries a non-negative starting budget from its source, and is marked as
            // having a ledger, gets its first account lazily at revision 1 with the inherited
            // limit.
            if (owner.InitialForkBudgetUsd is { } inherited && inherited >= 0 && owner.ForkedFromSessionId is not null && owner.HasModelBudgetAccount)
                return new TaskModelBudgetAccount { RootTaskId = root, LimitUsd = inherited, Revision = 1 };
            // A completed fork retains its selected limit even if provider
            // work ran uncapped; absence is the explicit uncapped default.
            if (owner.HasModelBudgetAccount) throw new InvalidDataException("The saved provider budget ledger is missing. Restore it before using this task.");
            // No file and no marker means the root never had a cap, so the account has a null
            // LimitUsd and counts as uncapped.
            return new TaskModelBudgetAccount { RootTaskId = root };
        }
    }

    /// <summary>
    /// Names the ledger by the uppercase hex of the SHA-256 of the root id's UTF-8 bytes. Any id
    /// therefore becomes a fixed 64-character file name under sessions/budgets, for example "&lt;64
    /// hex chars&gt;.json".
    /// </summary>
    string BudgetFile(string root) => Path.Combine(_paths.SessionsDirectory, "budgets", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root))) + ".json");

    /// <summary>
    /// Caller must hold the lease. The ledger is written to a uniquely named temp file with
    /// CreateNew, flushed to disk, then moved over the real file, so a reader sees either the whole
    /// old ledger or the whole new one. The finally block removes the temp file if the move did not
    /// happen.
    /// </summary>
    async Task SaveBudgetUnderLeaseAsync(TaskModelBudgetAccount account, CancellationToken ct)
    {
        var path = BudgetFile(account.RootTaskId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(output, account, Json, ct).ConfigureAwait(false);
                output.Flush(true);
            }
            File.Move(temp, path, overwrite: true);
        }
        finally { File.Delete(temp); }
    }

    /// <summary>
    /// Opens a per-root lock file. Uncapped work holds shared read handles, while enabling a cap
    /// needs an exclusive handle with no sharing. The exclusive open therefore throws IOException
    /// while any uncapped handle is open, and shared opens fail while an exclusive one is held.
    /// </summary>
    FileStream OpenBudgetFence(string root, bool exclusive)
    {
        var file = BudgetFile(root) + ".lock";
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        return new FileStream(file, FileMode.OpenOrCreate, exclusive ? FileAccess.ReadWrite : FileAccess.Read, exclusive ? FileShare.None : FileShare.Read);
    }

    /// <summary>
    /// Checks under the lease that the root is still uncapped, then returns a shared fence handle
    /// that outlives the lease. The caller disposes the handle when the unmetered work ends. If a
    /// cap exists, the method throws instead.
    /// </summary>
    public async Task<IDisposable> OpenUnmeteredAsync(string taskId, CancellationToken ct)
    {
        using var lease = await AcquireControlAdmissionAsync(ct).ConfigureAwait(false);
        var account = await LoadBudgetUnderLeaseAsync(taskId, ct).ConfigureAwait(false);
        if (account.LimitUsd is not null)
            throw new MissionBudgetExceededException("The root now requires a bounded provider charge.");
        return OpenBudgetFence(account.RootTaskId, exclusive: false);
    }

    public async Task<TaskModelBudgetView> ReadBudgetAsync(string taskId, CancellationToken ct = default)
    {
        using var lease = await AcquireControlAdmissionAsync(ct).ConfigureAwait(false);
        var account = await LoadBudgetUnderLeaseAsync(taskId, ct).ConfigureAwait(false);
        return account.View(taskId);
    }

    /// <summary>
    /// Same as ReadBudgetAsync, but for callers that already hold AcquireControlAdmissionAsync.
    /// </summary>
    internal async Task<TaskModelBudgetView> ReadBudgetUnderLeaseAsync(string taskId, CancellationToken ct)
    {
        var account = await LoadBudgetUnderLeaseAsync(taskId, ct).ConfigureAwait(false);
        return account.View(taskId);
    }

    /// <summary>
    /// Takes the lease and delegates with no operation id. The expected root and revision are
    /// handed to the account's SetLimit.
    /// </summary>
    public async Task<TaskModelBudgetView> SetBudgetAsync(string taskId, string expectedRoot, long expectedRevision, decimal? limitUsd, CancellationToken ct = default)
    {
        using var lease = await AcquireControlAdmissionAsync(ct).ConfigureAwait(false);
        return await SetBudgetUnderLeaseAsync(taskId, expectedRoot, expectedRevision, limitUsd, null, ct).ConfigureAwait(false);
    }

    public async Task<TaskModelBudgetView> AccountUncertainAsync(string taskId, string expectedRoot, long revision, Guid attempt, CancellationToken ct = default)
    {
        using var lease = await AcquireControlAdmissionAsync(ct).ConfigureAwait(false);
        return await AccountUnderLeaseAsync(taskId, expectedRoot, revision, attempt, null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Caller holds the lease. The account's AccountCeiling is applied, the operation id is stamped
    /// as the last setting, and the ledger is saved. Unlike SetBudgetUnderLeaseAsync, this path
    /// does not touch the index marker.
    /// </summary>
    internal async Task<TaskModelBudgetView> AccountUnderLeaseAsync(string taskId, string expectedRoot, long revision, Guid attempt, Guid? operation, CancellationToken ct)
    {
        var account = await LoadBudgetUnderLeaseAsync(taskId, ct).ConfigureAwait(false);
        account.AccountCeiling(taskId, expectedRoot, revision, attempt);
        account.LastSettingOperation = operation; await SaveBudgetUnderLeaseAsync(account, ct).ConfigureAwait(false);
        return account.View(taskId);
    }
    /// <summary>
    /// Reports whether the saved ledger's last setting operation equals operationId. It runs with
    /// CancellationToken.None, so the check is not abandoned midway.
    /// </summary>
    internal async Task<bool> IsBudgetOperationAsync(string id, Guid operationId)
    {
        using var lease = await AcquireControlAdmissionAsync(CancellationToken.None).ConfigureAwait(false);
        return (await LoadBudgetUnderLeaseAsync(id, CancellationToken.None).ConfigureAwait(false)).LastSettingOperation == operationId;
    }

    /// <summary>
    /// Caller holds the lease. When a limit is applied to a root that is currently uncapped, the
    /// exclusive fence must be taken first; it cannot be while any OpenUnmeteredAsync handle is
    /// open. The fence is held until the ledger and the index marker are both written, then
    /// released in finally.
    /// </summary>
    internal async Task<TaskModelBudgetView> SetBudgetUnderLeaseAsync(string taskId, string expectedRoot, long expectedRevision, decimal? limitUsd, Guid? operationId, CancellationToken ct)
    {
        var account = await LoadBudgetUnderLeaseAsync(taskId, ct).ConfigureAwait(false);
        FileStream? activation = null;
        if (account.LimitUsd is null && limitUsd is not null)
        {
            try { activation = OpenBudgetFence(account.RootTaskId, exclusive: true); }
            catch (IOException exception) { throw new InvalidOperationException("Uncapped model work is active on this task or a child. Wait for it to finish before enabling a cap.", exception); }
        }
        try
        {
            account.LastSettingOperation = operationId;
            account.SetLimit(taskId, expectedRoot, expectedRevision, limitUsd);
            await SaveBudgetUnderLeaseAsync(account, ct).ConfigureAwait(false);
            // Runs with CancellationToken.None after the ledger save. Cancellation therefore
            // cannot leave a written ledger whose root lacks the HasModelBudgetAccount marker.
            await EnsureBudgetMarkerUnderLeaseAsync(account, CancellationToken.None).ConfigureAwait(false);
            return account.View(taskId);
        }
        finally { activation?.Dispose(); }
    }

    /// <summary>
    /// Marks the root session as owning a ledger file. The saves are ordered: for a fork with a
    /// pending inherited budget, the ledger is written before InitialForkBudgetUsd is cleared.
    /// Otherwise a crash between the two would leave a marker with no file, and
    /// LoadBudgetUnderLeaseAsync would refuse the task. The index is saved with remember set to
    /// false, so the cache and Changed are left untouched.
    /// </summary>
    async Task EnsureBudgetMarkerUnderLeaseAsync(TaskModelBudgetAccount account, CancellationToken ct)
    {
        var doc = await ParseAsync(ct).ConfigureAwait(false);
        var index = doc.Sessions.FindIndex(s => s.Id == account.RootTaskId);
        var session = doc.Sessions[index];
        // Already marked, with no inherited amount left to persist, needs no write.
        if (session.HasModelBudgetAccount && session.InitialForkBudgetUsd is null) return;
        if (session.InitialForkBudgetUsd is not null) await SaveBudgetUnderLeaseAsync(account, ct).ConfigureAwait(false);
        doc.Sessions[index] = session with
        {
            HasModelBudgetAccount = true,
            InitialForkBudgetUsd = null
        };
        await SaveUnderLeaseAsync(doc, CancellationToken.None, remember: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null for an uncapped root, so no charge is tracked. Otherwise the marker is ensured
    /// first. If the account's CheckAdmission reports a hold, that hold is saved as LastHold and
    /// thrown. If not, the quote is recorded as Held under the attempt id together with this
    /// process's identity, LastHold is cleared, and the ledger is saved before the charge is
    /// returned.
    /// </summary>
    public async Task<TaskModelCharge?> AdmitChargeAsync(string taskId, Guid attempt, TaskModelQuote quote, CancellationToken ct)
    {
        using var lease = await AcquireControlAdmissionAsync(ct).ConfigureAwait(false);
        var account = await LoadBudgetUnderLeaseAsync(taskId, ct).ConfigureAwait(false);
        if (account.LimitUsd is null) return null;
        await EnsureBudgetMarkerUnderLeaseAsync(account, ct).ConfigureAwait(false);
        if (account.CheckAdmission(taskId, attempt, quote) is { } hold)
        { account.LastHold = hold; await SaveBudgetUnderLeaseAsync(account, ct).ConfigureAwait(false); throw new MissionBudgetExceededException(hold); }
        var charge = new TaskModelCharge(account.RootTaskId, taskId, attempt, quote);
        account.Charges.Add(attempt, new(charge, BudgetProcess.Id, BudgetProcess.StartTicks, TaskChargeState.Held, null));
        account.LastHold = null;
        await SaveBudgetUnderLeaseAsync(account, ct).ConfigureAwait(false);
        return charge;
    }

    /// <summary>
    /// Only the process that admitted the charge, matched by id and start ticks, may release it,
    /// and only while it is Held or already Released. Repeating a release is therefore harmless. An
    /// Unknown or settled entry, or a charge record that differs from the saved one, throws.
    /// </summary>
    public async Task ReleaseUnspentAsync(TaskModelCharge charge, CancellationToken ct)
    {
        using var lease = await AcquireControlAdmissionAsync(ct).ConfigureAwait(false);
        var account = await LoadBudgetUnderLeaseAsync(charge.RootTaskId, ct).ConfigureAwait(false);
        if (!account.Charges.TryGetValue(charge.Attempt, out var entry) || entry.Charge != charge || entry.ProcessId != BudgetProcess.Id || entry.ProcessStartUtcTicks != BudgetProcess.StartTicks
            || entry.State is not (TaskChargeState.Held or TaskChargeState.Released))
            throw new InvalidOperationException("This process cannot establish that the attempt remained unspent.");
        account.Charges[charge.Attempt] = entry with { State = TaskChargeState.Released };
        await SaveBudgetUnderLeaseAsync(account, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Under the lease, hands the reported usage to the account's Record and saves the result.
    /// </summary>
    public async Task RecordChargeAsync(TaskModelCharge charge, TaskModelUsage reported, CancellationToken ct)
    {
        using var lease = await AcquireControlAdmissionAsync(ct).ConfigureAwait(false);
        var account = await LoadBudgetUnderLeaseAsync(charge.RootTaskId, ct).ConfigureAwait(false);
        account.Record(charge, reported);
        await SaveBudgetUnderLeaseAsync(account, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes every per-task payload of a tombstoned task while holding write ownership of it.
    /// Stores registered in services are used if present, and file-backed defaults are used
    /// otherwise. The id leaves PendingPayloadCleanup only as the final step. An interruption or
    /// the attachments IOException therefore keeps it pending, and a later call repeats the
    /// deletes.
    /// </summary>
    public async Task FinishDeletedTaskCleanupAsync(string id, IServiceProvider? services = null, CancellationToken ct = default)
    {
        using var ownership = new FileTaskOwnership(_paths).Write(id, true, cleanup: true);
        var checkpoint = await ParseAsync(ct).ConfigureAwait(false);
        // Returns without deleting anything unless the id is both tombstoned and still awaiting
        // cleanup, so live tasks are never cleared here.
        if (!checkpoint.DeletedSessionIds.Contains(id) || !checkpoint.PendingPayloadCleanup.Contains(id)) return;
        await (services?.GetService<IConversationStore>() ?? new FileConversationStore(_paths)).DeleteAsync(id, ct).ConfigureAwait(false);
        await (services?.GetService<FileAgentSessionStore>() ?? new FileAgentSessionStore(_paths)).ClearAsync(id).ConfigureAwait(false);
        (services?.GetService<FileConversationJobStore>() ?? new FileConversationJobStore(_paths)).Delete(id);
        new FileTaskControlJournal(_paths, id).Delete();
        // Only a root has a ledger named after its own id, so the existence check skips ids that
        // never owned one.
        if (File.Exists(BudgetFile(id))) File.Delete(BudgetFile(id));
        File.Delete(TaskProjectCommandStore.FileFor(_paths, id));
        File.Delete(TaskStructuredReviewStore.FileFor(_paths, id));
        FileAppProcedureStore.DeleteTask(_paths, id);
        (services?.GetService<FileTranscriptJournal>() ?? new FileTranscriptJournal(_paths)).Delete(id);
        await (services?.GetService<IPendingToolCallJournal>() ?? new FilePendingToolCallJournal(_paths)).ClearAsync(id, ct).ConfigureAwait(false);
        await (services?.GetService<IConversationPlanStore>() ?? new FileConversationPlanStore(_paths)).DeleteAsync(id, ct).ConfigureAwait(false);
        await (services?.GetService<ICodingGoalStore>() ?? new FileCodingGoalStore(_paths)).DeleteConversationAsync(id, ct).ConfigureAwait(false);
        var attachments = services?.GetService<AttachmentStore>() ?? new AttachmentStore(_paths);
        if (!attachments.DeleteConversation(id)) throw new IOException("The task's attachments are still in use. Cleanup will retry when this profile opens.");
        await MutateAsync(current => current.PendingPayloadCleanup.Remove(id), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the disk directly, bypassing the cache. A missing index gives an empty list.
    /// </summary>
    internal async Task<IReadOnlyList<string>> PendingCleanupAsync(CancellationToken ct)
        => File.Exists(_path) ? [.. (await ParseAsync(ct).ConfigureAwait(false)).PendingPayloadCleanup] : [];

    /// <summary>
    /// Changed is raised only after the lease is released, so handlers that read the index do not
    /// wait on this call.
    /// </summary>
    public async Task SetStartingChoiceAsync(string id, long expectedPreferenceRevision, string lane, string? model, CancellationToken ct = default)
    {
        using (await AcquireControlAdmissionAsync(ct).ConfigureAwait(false))
            SetControlStartingUnderLease(id, expectedPreferenceRevision, lane, model, null);
        NotifyControlSelectionChanged();
    }

    /// <summary>
    /// Synchronous and lease-bound, so the caller must hold AcquireControlAdmissionAsync. The write
    /// succeeds only if the stored StartingPreferenceRevision equals preferenceRevision. Example: a
    /// stored 4 becomes 5, and a second caller still passing 4 gets TaskControlConflictException. A
    /// null model removes the lane's choice. The save uses remember set to false and raises no
    /// event; callers call NotifyControlSelectionChanged.
    /// </summary>
    internal void SetControlStartingUnderLease(string id, long preferenceRevision, string lane, string? model, Guid? operation)
    {
        var doc = ParseAsync(CancellationToken.None).GetAwaiter().GetResult();
        var index = doc.Sessions.FindIndex(session => session.Id == id);
        if (index < 0 || doc.Sessions[index].StartingPreferenceRevision != preferenceRevision) throw new TaskControlConflictException("The saved route changed. Refresh the task.");
        var session = doc.Sessions[index];
        var choices = new Dictionary<string, string>(session.ModelChoices, StringComparer.OrdinalIgnoreCase); if (model is null) choices.Remove(lane); else choices[lane] = model;
        var selection = ModelSelectionPolicy.UserChoice(session.Selection ?? new(), lane, model);
        doc.Sessions[index] = session with { LaneName = lane, ModelChoices = choices, Selection = selection, LastStartingCommand = operation, StartingPreferenceRevision = checked(preferenceRevision + 1) };
        SaveUnderLeaseAsync(doc, default, remember: false).GetAwaiter().GetResult();
    }

    internal void NotifyControlSelectionChanged() => Changed?.Invoke();

    /// <summary>
    /// Uses the cached load. Both the filter and each record's root are normalized and compared
    /// case-insensitively, and results are ordered newest activity first.
    /// </summary>
    public async Task<IReadOnlyList<WorkspaceSessionInfo>> ListAsync(string? repositoryRoot = null, CancellationToken ct = default)
    {
        var doc = await LoadAsync(ct).ConfigureAwait(false);
        IEnumerable<WorkspaceSessionInfo> sessions = doc.Sessions;
        if (!string.IsNullOrWhiteSpace(repositoryRoot))
        {
            var root = Normalize(repositoryRoot);
            sessions = sessions.Where(s => string.Equals(Normalize(s.RepositoryRoot), root, StringComparison.OrdinalIgnoreCase));
        }
        return [.. sessions.OrderByDescending(s => s.LastActivityUtc)];
    }

    /// <summary>
    /// Returns the first record with the id, with EventLogPath filled in by Located.
    /// </summary>
    public async Task<WorkspaceSessionInfo?> GetAsync(string id, CancellationToken ct = default)
        => Located((await LoadAsync(ct).ConfigureAwait(false)).Sessions.FirstOrDefault(s => s.Id == id));

    /// <summary>The record with its event log path under this profile's sessions folder.</summary>
    WorkspaceSessionInfo? Located(WorkspaceSessionInfo? session) =>
        session is null ? null : session with { EventLogPath = Path.Combine(_paths.SessionsDirectory, "events", session.Id + ".jsonl") };

    /// <summary>
    /// The conversations forked from <paramref name="session"/> and the one it was forked from, newest first, as the
    /// index was last read (no disk read, so a render may call it).
    /// </summary>
    public IReadOnlyList<WorkspaceSessionInfo> RelevantForkVisits(WorkspaceSessionInfo session)
        => _cached is { } cached
            ? [.. cached.Sessions.Where(s => s.Id == session.ForkedFromSessionId || s.ForkedFromSessionId == session.Id).OrderByDescending(s => s.LastActivityUtc)]
            : [];

    /// <summary>
    /// Returns the root of id's parent chain. It falls back to id itself when a link is missing,
    /// duplicated (Take(2) detects a second match), not a valid storage id, or part of a cycle.
    /// Example: c to b to a, with a having no parent, yields a; if b is missing, it yields c.
    /// </summary>
    public async Task<string> GetSchedulingOwnerIdAsync(string id, CancellationToken ct = default)
    {
        StorageIds.Validate(id, "conversationId");
        var doc = await LoadAsync(ct).ConfigureAwait(false);
        var byId = doc.Sessions.ToLookup(session => session.Id, StringComparer.Ordinal);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        for (var current = id; visited.Add(current); )
        {
            ct.ThrowIfCancellationRequested();
            var candidates = byId[current].Take(2).ToArray();
            if (candidates.Length != 1) return id;
            var parent = candidates[0].ParentSessionId;
            if (parent is null) return current;
            if (!StorageIds.IsValid(parent)) return id;
            current = parent;
        }
        return id;
    }

    /// <summary>
    /// Uses the cached load and hides the app's chat workspace from the list.
    /// </summary>
    public async Task<IReadOnlyList<string>> RecentRepositoriesAsync(CancellationToken ct = default)
        => (await LoadAsync(ct).ConfigureAwait(false)).RecentRepositories.Where(repository => !_paths.IsChatWorkspace(repository)).ToList();

    /// <summary>
    /// Like RecentRepositoriesAsync but parses the disk every time; a missing index gives an empty
    /// list.
    /// </summary>
    public async Task<IReadOnlyList<string>> ObserveRecentRepositoriesAsync(CancellationToken ct = default)
        => File.Exists(_path)
            ? (await ParseAsync(ct).ConfigureAwait(false)).RecentRepositories.Where(repository => !_paths.IsChatWorkspace(repository)).ToList()
            : [];
    /// <summary>
    /// Parses the disk and matches workingRoot against each pending integration's destination with
    /// IsWithinCheckout. A missing index gives false.
    /// </summary>
    internal async Task<bool> ObservePendingIntegrationAsync(string workingRoot, CancellationToken ct)
        => File.Exists(_path)
            && (await ParseAsync(ct).ConfigureAwait(false)).PendingTaskIntegrations.Any(item => IsWithinCheckout(workingRoot, item.Binding.DestinationPath));

    /// <summary>
    /// Generates a fresh 32-hex-character id, so plain creation never collides with an existing or
    /// tombstoned id.
    /// </summary>
    public Task<WorkspaceSessionInfo> CreateAsync(string repositoryRoot, string? title = null, string? laneName = null, CancellationToken ct = default, string? model = null, string? parentSessionId = null, string? workingRoot = null, string? permissionMode = null, bool userSelected = false)
        => CreateCoreAsync(repositoryRoot, title, laneName, ct, model, parentSessionId, workingRoot, permissionMode, userSelected, Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Builds the new record outside the lock, then publishes it inside one MutateAsync. A checked
    /// creation may instead replay an existing record. A worktree-backed task records a pending
    /// intent and saves it before materializing, so a crash leaves something for
    /// ReconcileTaskWorktreesAsync. The worktree is then validated and verified, and the intent is
    /// cleared in the same save that adds the session.
    /// </summary>
    async Task<WorkspaceSessionInfo> CreateCoreAsync(string repositoryRoot, string? title, string? laneName, CancellationToken ct, string? model, string? parentSessionId, string? workingRoot, string? permissionMode, bool userSelected, string id, TaskWorktreeBinding? taskWorktree = null, Func<Task>? materializeWorktree = null, Func<Task>? verifyWorktreeBeforePublication = null, CheckedTaskPublication? creation = null)
    {
        // A user selection with no lane or model would leave an incomplete route, so it is
        // rejected before any locking.
        if (userSelected && (string.IsNullOrWhiteSpace(laneName) || string.IsNullOrWhiteSpace(model)))
            throw new ArgumentException("A user-selected starting route requires both a lane and model.");
        var root = Normalize(repositoryRoot);
        var now = DateTime.UtcNow;
        // A blank title becomes the placeholder "New session", which TouchAsync later replaces
        // from the first message.
        var session = new WorkspaceSessionInfo(id, string.IsNullOrWhiteSpace(title) ? "New session" : title.Trim(), root, now, now, laneName)
        {
            Selection = userSelected
                ? ModelSelectionPolicy.UserChoice(new(), laneName, model)
                : new() { Route = laneName, Model = model },
            ModelChoices = string.IsNullOrWhiteSpace(laneName) || string.IsNullOrWhiteSpace(model)
                ? new Dictionary<string, string>() : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [laneName] = model.Trim() },
            ParentSessionId = parentSessionId,
            Temporary = parentSessionId is not null,
            WorkingRoot = string.IsNullOrWhiteSpace(workingRoot) ? null : Normalize(workingRoot),
            TaskWorktree = taskWorktree,
            PermissionMode = permissionMode
        };
        var replay = false;
        await MutateAsync(async doc =>
        {
            if (creation is not null)
            {
                // Tombstoned ids are never reused, even by a retried checked creation.
                if (doc.DeletedSessionIds.Contains(id)) throw new TaskCreationException("retired", "This task was deleted.");
                if (doc.Sessions.SingleOrDefault(existing => existing.Id == id) is { } existing)
                {
                    // A persisted identical checkpoint lets a later graph retry
                    // an immediate failure without reusing an unavoidably
                    // partly effectful in-process effect adapter.
                    creation.CheckFingerprint(existing.CreationFingerprint);
                    // Replay makes skipSave return true, so MutateAsync returns before saving and
                    // before raising Changed, and the caller gets the stored record.
                    session = existing; replay = true; return;
                }
                var pending = doc.PendingTaskWorktrees.SingleOrDefault(item => item.TaskId == id);
                if (pending is not null)
                {
                    // An interrupted attempt can be resumed only by a caller with the same
                    // fingerprint. Its pending binding is then passed to Prepare so the existing
                    // worktree is reused.
                    creation.CheckFingerprint(pending.CreationFingerprint);
                    if (doc.Sessions.Any(other => ReferencesWorktree(other, pending.Binding)))
                        throw new TaskCreationException("pending", "Another task uses the interrupted worktree. Its files were kept.");
                }
                var plan = await creation.Prepare(pending?.Binding).ConfigureAwait(false);
                taskWorktree = plan.Binding; materializeWorktree = plan.Materialize;
                verifyWorktreeBeforePublication = plan.Verify;
                session = session with { TaskWorktree = taskWorktree, WorkingRoot = taskWorktree.Worktree.WorkingRoot, CreationFingerprint = creation!.Fingerprint, CreationSelection = creation.Selection };
                // The old intent is dropped here; the materialize step below adds a fresh one for
                // the new plan.
                if (pending is not null) doc.PendingTaskWorktrees.Remove(pending);
            }
            if (parentSessionId is not null)
            {
                var parent = doc.Sessions.SingleOrDefault(s => s.Id == parentSessionId)
                    ?? throw new InvalidOperationException("The parent task was deleted. A child task cannot inherit its settings.");
                // A child copies the parent's local-only flag and also records it as inherited.
                // SetLocalInferenceOnlyAsync then refuses to relax it on the child.
                session = session with { LocalInferenceOnly = parent.LocalInferenceOnly, InheritedLocalInferenceOnly = parent.LocalInferenceOnly };
            }
            if (taskWorktree is not null)
            {
                if (doc.Sessions.Any(existing => existing.Id == id)) throw new InvalidOperationException("The task was already published.");
                if (materializeWorktree is not null)
                {
                    // At most 32 unfinished worktree intents may accumulate before creation is
                    // refused.
                    if (doc.PendingTaskWorktrees.Count >= 32) throw new InvalidOperationException("Too many incomplete worktrees are retained. Review them before creating another.");
                    doc.PendingTaskWorktrees.Add(new(id, taskWorktree, creation?.Fingerprint));
                    // The intent is durable before any files are created, so an interrupted
                    // materialize step can be found and discarded or retried.
                    await SaveUnderLeaseAsync(doc, ct, remember: false).ConfigureAwait(false);
                    await materializeWorktree().ConfigureAwait(false);
                }
                await TaskWorktrees.ValidateBindingAsync(taskWorktree, ct).ConfigureAwait(false);
                if (verifyWorktreeBeforePublication is not null) await verifyWorktreeBeforePublication().ConfigureAwait(false);
                // For checked creations, the source and project identities are cleared, and fresh
                // identities of the Git common directory and the working tree are captured after
                // verification.
                if (creation is not null) session = session with { TaskWorktree = taskWorktree with { CheckedSourceIdentity = null, CheckedProjectPath = null, CheckedCommonIdentity = TaskCreationIdentity.Capture(taskWorktree.CommonGitDirectory), CheckedWorkingIdentity = TaskCreationIdentity.Capture(taskWorktree.Worktree.Path, taskWorktree.Worktree.WorkingRoot) } };
                doc.PendingTaskWorktrees.RemoveAll(item => item.TaskId == id);
            }
            else if (parentSessionId is not null && session.WorkingRoot is { } inheritedRoot
                && doc.Sessions.Any(existing => existing.TaskWorktree is { } binding && IsWithinCheckout(inheritedRoot, binding.Worktree.Path))
                && !Directory.Exists(inheritedRoot))
                throw new InvalidOperationException("The parent task's working folder is unavailable.");
            doc.Sessions.Add(session);
            if (!_paths.IsChatWorkspace(root))
                Touch(doc.RecentRepositories, root);
        }, ct, committed: null, skipSave: () => replay, requireReadable: creation is not null).ConfigureAwait(false);
        // On replay this is the stored record rather than the one built above.
        return session;
    }

    /// <summary>The latest session of <paramref name="workspace"/>, created on its first activation.</summary>
    public async Task<WorkspaceSessionInfo> ActivateAsync(string workspace, CancellationToken ct = default)
        => (await ListAsync(workspace, ct).ConfigureAwait(false)).FirstOrDefault() ?? await CreateAsync(workspace, ct: ct).ConfigureAwait(false);

    public Task RememberRepositoryAsync(string repositoryRoot, CancellationToken ct = default)
        // General chat uses an app-owned absolute workspace. That location is
        // an implementation detail, not a project path, and must not appear in
        // the visible with-context/without-content/none session scope picker.
        => _paths.IsChatWorkspace(repositoryRoot)
            ? Task.CompletedTask
            : MutateAsync(doc => Touch(doc.RecentRepositories, Normalize(repositoryRoot)), ct);

    /// <summary>
    /// Uses the semaphore and lease directly because the source's remaining budget must be read
    /// under the same lease that adds the fork. The prepare callback runs before the fork is added,
    /// and if it throws or the token is cancelled, nothing is saved.
    /// </summary>
    internal async Task<WorkspaceSessionInfo> PublishForkAsync(string sourceId, Func<WorkspaceSessionInfo, WorkspaceSessionInfo, Task> prepare, CancellationToken ct)
    {
        WorkspaceSessionInfo fork;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            FileStream? lease = null;
            try
            {
                lease = await AcquireLeaseAsync(ct).ConfigureAwait(false);
                var doc = await ReadOrQuarantineUnderLeaseAsync(ct).ConfigureAwait(false);
                var source = doc.Sessions.FirstOrDefault(s => s.Id == sourceId) ?? throw new InvalidOperationException("The source session no longer exists.");
                // Only a session without a parent can be forked.
                if (source.ParentSessionId is not null) throw new InvalidOperationException("Fork a main conversation, rather than an agent's session.");
                if (source.TaskWorktree is { } sourceTask) await TaskWorktrees.ValidateBindingAsync(sourceTask, ct).ConfigureAwait(false);
                var now = DateTime.UtcNow;
                // The source's remaining budget becomes the fork's starting limit. A null
                // remaining amount leaves the fork with no ledger marker, so it starts uncapped.
                var remaining = (await LoadBudgetUnderLeaseAsync(source.Id, ct).ConfigureAwait(false)).View(source.Id).RemainingUsd;
                // The fork copies the source record with a new id and timestamps. Creation data
                // and the destination revision are reset, and the model choices are copied.
                // InheritedLocalInferenceOnly is false, so the fork may relax a copied local-only
                // flag. A task worktree is copied with Child ownership.
                fork = source with { Id = Guid.NewGuid().ToString("N"), Title = $"Fork: {source.Title}", CreationFingerprint = null, CreationSelection = null, CreatedUtc = now, LastActivityUtc = now, ForkedFromSessionId = source.Id, DestinationRevision = 0, HasModelBudgetAccount = remaining is not null, InitialForkBudgetUsd = remaining, InheritedLocalInferenceOnly = false, ModelChoices = new Dictionary<string, string>(source.ModelChoices, StringComparer.OrdinalIgnoreCase), TaskWorktree = source.TaskWorktree is { } taskWorktree ? taskWorktree with { Ownership = TaskWorktreeOwnership.Child } : null };
                await prepare(source, fork).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                doc.Sessions.Add(fork);
                await SaveUnderLeaseAsync(doc, ct).ConfigureAwait(false);
            }
            finally { lease?.Dispose(); }
        }
        finally { _gate.Release(); }
        Changed?.Invoke();
        return fork;
    }

    /// <summary>
    /// Adds a placeholder record only if the id is absent, and refuses tombstoned ids. The index is
    /// saved and Changed is raised even when nothing was added.
    /// </summary>
    public Task EnsureAsync(string id, string repositoryRoot, CancellationToken ct = default)
        => MutateAsync(doc =>
        {
            if (doc.DeletedSessionIds.Contains(id))
                throw new InvalidOperationException("This task was deleted. Start a new task.");
            if (!doc.Sessions.Any(s => s.Id == id))
                doc.Sessions.Add(new(id, "New session", Normalize(repositoryRoot), DateTime.UtcNow, DateTime.UtcNow) { Selection = new() });
        }, ct);

    /// <summary>
    /// Compares each entry with the normalized path case-insensitively, matching how Touch stores
    /// entries.
    /// </summary>
    public Task ForgetRepositoryAsync(string repositoryRoot, CancellationToken ct = default)
        => MutateAsync(doc => doc.RecentRepositories.RemoveAll(r => string.Equals(r, Normalize(repositoryRoot), StringComparison.OrdinalIgnoreCase)), ct);

    /// <summary>
    /// A blank title leaves the current one in place.
    /// </summary>
    public Task RenameAsync(string id, string title, CancellationToken ct = default)
        => Update(id, s => s with { Title = string.IsNullOrWhiteSpace(title) ? s.Title : title.Trim() }, ct);

    /// <summary>
    /// The lane prefers the stored selection's route, then the hint, then the old lane. The title
    /// is derived from the hint only while it is still the placeholder.
    /// </summary>
    public Task TouchAsync(string id, string? laneName = null, string? titleHint = null, CancellationToken ct = default)
        => Update(id, s => s with
        {
            LastActivityUtc = DateTime.UtcNow,
            LaneName = s.Selection?.Route ?? laneName ?? s.LaneName,
            Title = s.Title == "New session" && !string.IsNullOrWhiteSpace(titleHint) ? TitleFrom(titleHint) : s.Title
        }, ct);

    /// <summary>
    /// Holds cleanup ownership of the task for the whole delete. A root ledger with a non-zero held
    /// amount blocks deletion. Removal tombstones the id and queues it for payload cleanup in one
    /// durable save. The committed callback then marks ownership as deleting only after that save
    /// has been moved into place.
    /// </summary>
    public async Task DeleteAsync(string id, CancellationToken ct = default)
    {
        var ownership = new FileTaskOwnership(_paths);
        using var owner = ownership.Write(id, true, cleanup: true);
        // If a crash occurs after this durable repository commit, the
        // pending ID lets later startup continue cleanup rather than
        // reporting an orphan from the retained directories.
        await MutateAsync(async doc =>
        {
            // A ledger is loaded only when the root carries the marker. For an unmarked root,
            // LoadBudgetUnderLeaseAsync would only build an uncapped account.
            var budget = RootHasBudgetAccount(doc, id)
                ? await LoadBudgetUnderLeaseAsync(id, ct).ConfigureAwait(false) : null;
            if (budget is not null && budget.View(id).HeldUsd > 0)
                throw new InvalidOperationException("A provider charge is outstanding. Reconcile the root budget before deleting this task.");
            if (doc.Sessions.RemoveAll(s => s.Id == id) > 0)
            {
                doc.DeletedSessionIds.Add(id);
                doc.PendingPayloadCleanup.Add(id);
            }
        }, ct, committed: doc =>
        {
            // Also true for an id tombstoned by an earlier delete, so repeating a delete re-marks
            // it as deleting.
            if (doc.DeletedSessionIds.Contains(id)) ownership.MarkDeleting(id);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Walks the parent chain and reports whether the topmost ancestor carries a ledger marker. A
    /// missing link, a deleted ancestor or a cycle gives false.
    /// </summary>
    static bool RootHasBudgetAccount(Document doc, string id)
    {
        var visited = new HashSet<string>(StringComparer.Ordinal);
        for (var current = id; visited.Add(current); )
        {
            var session = doc.Sessions.SingleOrDefault(s => s.Id == current);
            if (session is null || doc.DeletedSessionIds.Contains(current)) return false;
            if (session.ParentSessionId is null) return session.HasModelBudgetAccount;
            current = session.ParentSessionId;
        }
        return false;
    }

    /// <summary>
    /// A static, lock-free check that reads the default index path rather than this instance's
    /// path. The file is opened sharing ReadWrite and Delete, so it does not block a writer. A
    /// missing index means nothing is deleted.
    /// </summary>
    internal static bool IsDeleted(MileVanDataPaths paths, string id)
    {
        if (!File.Exists(paths.SessionIndexPath)) return false;
        using var stream = new FileStream(paths.SessionIndexPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return (JsonSerializer.Deserialize<Document>(stream, Json) ?? throw new InvalidDataException("The task catalog could not be read.")).DeletedSessionIds.Contains(id);
    }

    /// <summary>
    /// Parses the disk directly; a missing index gives null.
    /// </summary>
    public async Task<WorkspaceSessionInfo?> ObserveAsync(string id, CancellationToken ct = default)
        => File.Exists(_path) ? Located((await ParseAsync(ct).ConfigureAwait(false)).Sessions.SingleOrDefault(s => s.Id == id)) : null;

    /// <summary>
    /// Unlike ListAsync, stored roots are compared as saved, without normalizing them again.
    /// </summary>
    public async Task<IReadOnlyList<WorkspaceSessionInfo>> ObserveListAsync(string? repositoryRoot = null, CancellationToken ct = default)
    {
        if (!File.Exists(_path)) return Array.Empty<WorkspaceSessionInfo>();
        var doc = await ParseAsync(ct).ConfigureAwait(false);
        var root = repositoryRoot is null ? null : Normalize(repositoryRoot);
        return doc.Sessions.Where(s => root is null || s.RepositoryRoot.Equals(root, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(s => s.LastActivityUtc).ToArray();
    }

    /// <summary>
    /// The options are validated before any lock is taken. The save succeeds only if
    /// AssistanceRevision still equals expectedRevision, and then the revision is increased by one.
    /// OpinionModels is copied into a new array so the saved record does not share the caller's
    /// collection.
    /// </summary>
    public Task SetAssistanceAsync(string id, TurnAssistanceOptions value, long expectedRevision, CancellationToken ct = default)
    {
        var validation = value.Validate();
        if (validation is not null) throw new ArgumentException(validation);
        return MutateAsync(doc =>
        {
            var index = doc.Sessions.FindIndex(s => s.Id == id);
            if (index < 0) throw new InvalidOperationException("This conversation was deleted. Your choices have not been saved.");
            var current = doc.Sessions[index];
            if (current.AssistanceRevision != expectedRevision)
                throw new InvalidOperationException("Opinions and review changed in another window. Reopen the options before saving.");
            doc.Sessions[index] = current with
            {
                AssistanceRevision = current.AssistanceRevision + 1,
                Assistance = value with { OpinionModels = value.OpinionModels.ToArray() }
            };
        }, ct);
    }

    public Task SetTemporaryAsync(string id, bool temporary, CancellationToken ct = default)
        => Update(id, s => s with { Temporary = temporary }, ct);

    /// <summary>
    /// Replaces the lane's choice and increases StartingPreferenceRevision, so a pending
    /// SetControlStartingUnderLease holding the old revision will conflict. LastStartingCommand is
    /// cleared.
    /// </summary>
    public Task SetModelAsync(string id, string lane, string? model, CancellationToken ct = default)
        => Update(id, s =>
        {
            var choices = new Dictionary<string, string>(s.ModelChoices, StringComparer.OrdinalIgnoreCase) { [lane] = model };
            return s with { ModelChoices = choices, LaneName = lane,
                StartingPreferenceRevision = checked(s.StartingPreferenceRevision + 1), LastStartingCommand = null,
                Selection = SydeTor.Abstractions.LlmRouting.Decisions.ModelSelectionPolicy.UserChoice(s.Selection ?? new(), lane, model)
            };
        }, ct);

    public Task SetUserLaneAsync(string id, string lane, string? model, CancellationToken ct = default) => SetModelAsync(id, lane, model, ct);

    /// <summary>
    /// Fills in a Selection for a record that has none. The cached check returns early when one
    /// exists, and the lambda checks again against fresh data. Example: lane "fast" with choice
    /// fast set to m1 and no active pair gives route fast and model m1; a full active pair wins
    /// instead. A missing record gives null.
    /// </summary>
    public async Task<WorkspaceSessionInfo?> RestoreLegacySelectionAsync(string id, string? activeLane, string? activeModel, CancellationToken ct = default)
    {
        var session = await GetAsync(id, ct).ConfigureAwait(false);
        if (session is null || session.Selection is not null) return session;
        session = null;
        await Update(id, current =>
        {
            if (current.Selection is not null) return session = current;
            var hasActive = !string.IsNullOrWhiteSpace(activeLane) && !string.IsNullOrWhiteSpace(activeModel);
            var route = hasActive ? activeLane : current.LaneName;
            var choices = new Dictionary<string, string>(current.ModelChoices, StringComparer.OrdinalIgnoreCase);
            var inherited = hasActive ? activeModel : route is null ? null : choices.GetValueOrDefault(route);
            if (route is not null && inherited is not null) choices[route] = inherited;
            var updated = current with { LaneName = route, ModelChoices = choices };
            updated = updated with { Selection = new() { Route = route, Model = inherited, InitialAssessmentComplete = true } };
            return session = updated;
        }, ct).ConfigureAwait(false);
        return session;
    }

    /// <summary>
    /// Compare-and-set on Selection.Revision. A record whose Selection is null never matches.
    /// Example: revision 3 stores 4 and returns true, and a second call passing 3 returns false.
    /// The index is saved and Changed is raised either way.
    /// </summary>
    public async Task<bool> TrySetSelectionAsync(string id, long revision, SessionModelSelection selection, CancellationToken ct = default)
    {
        var applied = false;
        await Update(id, s =>
        {
            if (s.Selection?.Revision != revision) return s;
            applied = true;
            var choices = new Dictionary<string, string>(s.ModelChoices, StringComparer.OrdinalIgnoreCase);
            if (selection.Route is { } route && selection.Model is { } model) choices[route] = model;
            return s with { Selection = selection with { Revision = revision + 1 }, LaneName = selection.Route ?? s.LaneName, ModelChoices = choices };
        }, ct).ConfigureAwait(false);
        return applied;
    }

    /// <summary>
    /// Increases both the starting and selection revisions and drops the user-selected flag, so
    /// stale writers of either kind fail their revision checks.
    /// </summary>
    public Task RequestReassessmentAsync(string id, CancellationToken ct = default)
        => Update(id, s => s with { StartingPreferenceRevision = checked(s.StartingPreferenceRevision + 1), LastStartingCommand = null, Selection = (s.Selection ?? new()) with { Revision = (s.Selection?.Revision ?? 0) + 1, UserSelected = false, Origin = ModelSelectionOrigin.Reassessment, Reassessment = ModelReassessment.Explicit } }, ct);

    /// <summary>
    /// Takes the trimmed first line. A line of up to 60 characters is kept whole, and a longer one
    /// becomes its first 57 characters, with trailing spaces trimmed, plus "...". Example: an
    /// 80-character line yields at most 60 characters. A trailing '\r' from CRLF text is removed by
    /// the second Trim.
    /// </summary>
    public static string TitleFrom(string text)
    {
        var firstLine = text.Trim().Split('\n')[0].Trim();
        return firstLine.Length <= 60 ? firstLine : firstLine[..57].TrimEnd() + "...";
    }

    /// <summary>
    /// An unknown id changes nothing, but the index is still saved and Changed is raised.
    /// </summary>
    async Task Update(string id, Func<WorkspaceSessionInfo, WorkspaceSessionInfo> change, CancellationToken ct)
    {
        await MutateAsync(doc =>
        {
            var index = doc.Sessions.FindIndex(s => s.Id == id);
            if (index >= 0) doc.Sessions[index] = change(doc.Sessions[index]);
        }, ct).ConfigureAwait(false);
    }

    Task MutateAsync(Action<Document> change, CancellationToken ct, Action<Document>? committed = null)
        => MutateAsync(doc => { change(doc); return Task.CompletedTask; }, ct, committed);

    /// <summary>
    /// Waits on the semaphore, then the lock file, then reads the disk rather than the cache, so
    /// changes from other processes are not overwritten. An exception from change aborts without
    /// saving. Changed is raised only after a save, once both locks are released.
    /// </summary>
    async Task MutateAsync(Func<Document, Task> change, CancellationToken ct, Action<Document>? committed = null, Func<bool>? skipSave = null, bool requireReadable = false)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using (await AcquireLeaseAsync(ct, requireReadable).ConfigureAwait(false))
            {
                var doc = requireReadable && File.Exists(_path)
                    ? await ParseAsync(ct).ConfigureAwait(false)
                    : await ReadOrQuarantineUnderLeaseAsync(ct).ConfigureAwait(false);
                await change(doc).ConfigureAwait(false);
                if (skipSave?.Invoke() is true) return;
                await SaveUnderLeaseAsync(doc, ct, remember: true, committed).ConfigureAwait(false);
            }
        }
        finally { _gate.Release(); }
        Changed?.Invoke();
    }
    /// <summary>
    /// Caller holds the lease. The whole document is written to a unique temp file and moved over
    /// the index through TransientFileLock.Retry, which is told whether the platform is Windows and
    /// keeps going while the token is not cancelled. committed runs only after the move, and
    /// remember then refreshes the cache. The temp file is removed if it remains.
    /// </summary>
    async Task SaveUnderLeaseAsync(Document doc, CancellationToken ct, bool remember = true, Action<Document>? committed = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = $"{_path}.{Guid.NewGuid():N}.tmp";
        try
        {
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(doc, Json), ct).ConfigureAwait(false);
            TransientFileLock.Retry(() => File.Move(tmp, _path, overwrite: true), OperatingSystem.IsWindows(), () => !ct.IsCancellationRequested);
            committed?.Invoke(doc);
            if (remember) Remember(doc);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }

    /// <summary>
    /// Missing file gives an empty document and clears the cache. The cache is reused only when the
    /// size and write time match and the file was last written more than 2 seconds ago. Example: a
    /// file written 0.5 seconds before the read is parsed again even if its stamp matches, while
    /// the same stamp 3 seconds later returns the cache. A parse failure is rechecked under the
    /// lease before quarantining.
    /// </summary>
    async Task<Document> LoadAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var stamp = Stamp();
            if (stamp is null) { _cached = null; return new(); }
            if (_cached is not null && _cachedStamp == stamp && DateTime.UtcNow - stamp.Value.mtime > TimeSpan.FromSeconds(2))
                return _cached;
            try
            {
                var document = await ParseAsync(ct).ConfigureAwait(false);
                _cached = document; _cachedStamp = stamp.Value; return document;
            }
            catch (Exception exception) when (exception is JsonException or InvalidDataException)
            {
                // Another process may atomically replace the index while this
                // read is in flight. Recheck it only under the cross-process
                // lease before treating a failed parse as real corruption.
                using var lease = await AcquireLeaseAsync(ct).ConfigureAwait(false);
                return await ReadOrQuarantineUnderLeaseAsync(ct).ConfigureAwait(false);
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Caller holds the lease. A missing file yields an empty document. An unparseable one is
    /// renamed with a UTC millisecond timestamp suffix, a warning is logged, and an empty document
    /// is returned. If the rename fails, the empty document is still returned after logging.
    /// </summary>
    async Task<Document> ReadOrQuarantineUnderLeaseAsync(CancellationToken ct)
    {
        if (!File.Exists(_path)) return new();
        try { return await ParseAsync(ct).ConfigureAwait(false); }
        catch (Exception exception) when (exception is JsonException or InvalidDataException)
        {
            // Never silently erase lost workspace records.
            var quarantine = $"{_path}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmssfff}";
            try { File.Move(_path, quarantine); _logger?.LogWarning(exception, "The session index was unreadable; moved it to {Quarantine} and started an empty index.", quarantine); }
            catch (Exception moveException) when (moveException is IOException or UnauthorizedAccessException)
            { _logger?.LogWarning(moveException, "The session index was unreadable and could not be moved aside; using an empty index."); }
            _cached = null;
            return new();
        }
    }

    /// <summary>
    /// Reads without any lock. Sharing Delete lets a writer's move replace the index while this
    /// read has it open. A missing file throws FileNotFoundException, and JSON null throws
    /// InvalidDataException.
    /// </summary>
    async Task<Document> ParseAsync(CancellationToken ct)
    {
        await using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 4096, useAsync: true);
        using var reader = new StreamReader(stream);
        return JsonSerializer.Deserialize<Document>(await reader.ReadToEndAsync(ct).ConfigureAwait(false), Json) ?? throw new InvalidDataException("Session index is empty or invalid.");
    }

    (DateTime mtime, long size)? Stamp()
    {
        var info = new FileInfo(_path);
        return info.Exists ? (info.LastWriteTimeUtc, info.Length) : null;
    }

    /// <summary>
    /// Pairs the document just written with the file's current stamp. If the file is gone, the
    /// cache is cleared instead.
    /// </summary>
    void Remember(Document written)
    {
        if (Stamp() is { } stamp) { _cached = written; _cachedStamp = stamp; }
        else _cached = null;
    }

    /// <summary>
    /// The lock file next to the index is opened with no sharing, and the open handle is the lease.
    /// Disposing it releases the lease. Failed opens are retried every 25 ms for up to 10 seconds
    /// (about 400 tries) before a TimeoutException. Cancellation is checked on each try.
    /// </summary>
    async Task<FileStream> AcquireLeaseAsync(CancellationToken ct, bool requireExistingDirectory = false)
    {
        if (!requireExistingDirectory) Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var until = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try { return new FileStream(_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < until) { await Task.Delay(25, ct).ConfigureAwait(false); }
            catch (IOException exception) { throw new TimeoutException("Another Lanverel Code process is holding the session list. Close it or wait, then retry.", exception); }
        }
    }

    /// <summary>
    /// Uses the same lock file as index mutations but not the semaphore, so budget and control
    /// changes serialize with index writes across processes.
    /// </summary>
    internal Task<FileStream> AcquireControlAdmissionAsync(CancellationToken ct) => AcquireLeaseAsync(ct);
    /// <summary>
    /// Keeps a most-recent-first list. A case-insensitive duplicate is removed before the root is
    /// inserted at the front, and entries beyond 20 are dropped.
    /// </summary>
    static void Touch(List<string> recent, string root) { recent.RemoveAll(r => string.Equals(r, root, StringComparison.OrdinalIgnoreCase)); recent.Insert(0, root); if (recent.Count > 20) recent.RemoveRange(20, recent.Count - 20); }
    /// <summary>
    /// Makes the path absolute and strips trailing separators. Example: "repo/" under current
    /// directory /home/u becomes "/home/u/repo".
    /// </summary>
    static string Normalize(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    /// <summary>
    /// The interface version treats an unknown task as requiring local inference. The public
    /// overload below throws instead.
    /// </summary>
    async Task<bool> ITaskInferenceDestinationPolicy.RequiresLocalInferenceAsync(string id, CancellationToken ct)
        => (await GetAsync(id, ct).ConfigureAwait(false))?.LocalInferenceOnly ?? true;
    public async Task<bool> RequiresLocalInferenceAsync(string id, CancellationToken ct = default)
        => (await GetAsync(id, ct).ConfigureAwait(false) ?? throw new InvalidOperationException("This task's inference destination is unavailable.")).LocalInferenceOnly;

    /// <summary>
    /// The write succeeds only if DestinationRevision equals expectedRevision, and it then
    /// increases the revision. An inherited requirement cannot be relaxed. Relaxing touches only
    /// this record. Tightening walks descendants breadth-first and marks each one not already
    /// inherited as local-only and inherited, increasing its revision.
    /// </summary>
    public Task SetLocalInferenceOnlyAsync(string id, bool required, long expectedRevision, CancellationToken ct = default)
        => MutateAsync(doc =>
        {
            var index = doc.Sessions.FindIndex(s => s.Id == id);
            if (index < 0) throw new InvalidOperationException("This task was deleted. Its inference setting could not be saved.");
            var current = doc.Sessions[index];
            if (current.DestinationRevision != expectedRevision)
                throw new InvalidOperationException("The inference setting changed in another window. Your change was not saved.");
            if (!required && current.InheritedLocalInferenceOnly)
                throw new InvalidOperationException("A delegated task cannot relax its inherited inference setting.");
            doc.Sessions[index] = current with { LocalInferenceOnly = required, DestinationRevision = checked(expectedRevision + 1) };
            if (!required) return;
            // Only a rollout tightens descendants. A parent saved before this field has a missing
            // inherited bit, so never infer a child's provenance from its current flag.
            var children = doc.Sessions.Select((row, i) => (row, i)).Where(x => x.row.ParentSessionId is not null).ToLookup(x => x.row.ParentSessionId!, StringComparer.Ordinal);
            // The seen set, starting with id, stops the walk if parent links form a cycle.
            var queue = new Queue<string>(); var seen = new HashSet<string>(StringComparer.Ordinal) { id }; queue.Enqueue(id);
            while (queue.TryDequeue(out var parent)) foreach (var (child, childIndex) in children[parent])
            { if (!seen.Add(child.Id)) continue; if (!child.InheritedLocalInferenceOnly) doc.Sessions[childIndex] = child with { LocalInferenceOnly = true, InheritedLocalInferenceOnly = true, DestinationRevision = checked(child.DestinationRevision + 1) }; queue.Enqueue(child.Id); }
        }, ct);

    /// <summary>
    /// Checked creation: no title, parent, working root or permission mode. The id and fingerprint
    /// come from the caller, so a retry can replay.
    /// </summary>
    internal Task<WorkspaceSessionInfo> PublishCheckedTaskAsync(string id, string root, string? lane, string? model, bool selected, CheckedTaskPublication creation, CancellationToken ct)
        => CreateCoreAsync(root, null, lane, ct, model, null, null, null, selected, id, creation: creation);

    /// <summary>
    /// The working root comes from the binding, and materialize runs only after the pending intent
    /// is saved.
    /// </summary>
    internal Task<WorkspaceSessionInfo> PublishTaskWorktreeAsync(string id, string projectPath, string? lane, string? model, bool userSelected, TaskWorktreeBinding binding, Func<Task> materialize, CancellationToken ct, Func<Task>? verifyBeforePublication = null)
        => CreateCoreAsync(projectPath, null, lane, ct, model, null, binding.Worktree.WorkingRoot, null, userSelected, id, binding, materialize, verifyBeforePublication);

    /// <summary>
    /// A cached check skips the locks when the task has no snapshot owner. Otherwise the binding is
    /// reread under the lease before the fence is recovered.
    /// </summary>
    internal async Task RecoverTaskSnapshotFenceAsync(string id, CancellationToken ct)
    {
        if ((await GetAsync(id, ct).ConfigureAwait(false))?.TaskWorktree?.SnapshotOwner is null) return;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using (await AcquireLeaseAsync(ct).ConfigureAwait(false))
            {
                var binding = (await ReadOrQuarantineUnderLeaseAsync(ct).ConfigureAwait(false)).Sessions.FirstOrDefault(session => session.Id == id)?.TaskWorktree;
                if (binding is not null) await TaskWorktrees.RecoverSnapshotFenceAsync(binding, ct).ConfigureAwait(false);
            }
        }
        finally { _gate.Release(); }
    }

    internal async Task<T> RunTaskWorktreeActionAsync<T>(string id, TaskWorktreeBinding expected, bool removing, Func<Task<T>> action, CancellationToken ct)
        => await RunWorkspaceActionAsync(id, expected, removing, action, ct).ConfigureAwait(false);

    internal async Task<T> RunSessionWorkspaceActionAsync<T>(WorkspaceSessionInfo expected, string effectiveRoot, Func<Task<T>> action, CancellationToken ct)
        => await RunWorkspaceActionAsync(expected.Id, expected.TaskWorktree, false, action, ct, expected, effectiveRoot).ConfigureAwait(false);

    /// <summary>
    /// Holds the semaphore and lease for the whole action, so it serializes with every index change
    /// across processes. Before running, the stored binding must equal the expected one by record
    /// equality, along with the creation time and roots when a record is given. No pending
    /// integration may touch the task, and a removal may not proceed while another session
    /// references the worktree.
    /// </summary>
    async Task<T> RunWorkspaceActionAsync<T>(string id, TaskWorktreeBinding? expectedBinding, bool removing, Func<Task<T>> action, CancellationToken ct, WorkspaceSessionInfo? expected = null, string? effectiveRoot = null)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Document doc; WorkspaceSessionInfo? current;
            using (await AcquireLeaseAsync(ct).ConfigureAwait(false))
            {
                doc = await ReadOrQuarantineUnderLeaseAsync(ct).ConfigureAwait(false);
                current = doc.Sessions.FirstOrDefault(session => session.Id == id);
                if (current is null || current.TaskWorktree != expectedBinding || (expected is not null && (current.CreatedUtc != expected.CreatedUtc || current.RepositoryRoot != expected.RepositoryRoot || current.WorkingRoot != expected.WorkingRoot)))
                    throw new InvalidOperationException("This task's workspace changed or the task was deleted.");
                if (doc.PendingTaskIntegrations.Any(item => item.TaskId == id || (expectedBinding is not null && SamePath(item.Binding.DestinationPath, expectedBinding.DestinationPath)) || (effectiveRoot is not null && IsWithinCheckout(effectiveRoot, item.Binding.DestinationPath))))
                    throw new InvalidOperationException("The destination has an interrupted integration. Compare the worktree before retrying.");
                // Removing worktrees and changing their branch cannot run
                // beside an active model turn/tool process, whether or not
                // that work is a child session.
                if (removing && expectedBinding is not null && doc.Sessions.Any(session => session.Id != id && ReferencesWorktree(session, expectedBinding)))
                    throw new InvalidOperationException("Other sessions still use this worktree. Their files were kept.");
                return await action().ConfigureAwait(false);
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Saves an integration fence, with the review's Changes text emptied, before Git runs. The
    /// later clearing saves use CancellationToken.None, so a cancelled token cannot leave a
    /// completed integration fenced. At most 32 fences may exist, and a destination that already
    /// has one is refused.
    /// </summary>
    internal async Task IntegrateTaskWorktreeAsync(string id, TaskWorktreeBinding expected, TaskWorktreeReview reviewed, string scratchRoot, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using (await AcquireLeaseAsync(ct).ConfigureAwait(false))
            {
                var doc = await ReadOrQuarantineUnderLeaseAsync(ct).ConfigureAwait(false);
                if (doc.Sessions.FirstOrDefault(session => session.Id == id)?.TaskWorktree != expected)
                    throw new InvalidOperationException("This task's workspace changed or the task was deleted.");
                if (doc.PendingTaskIntegrations.Any(item => SamePath(item.Binding.DestinationPath, expected.DestinationPath)))
                    throw new InvalidOperationException("The destination has an interrupted integration. Compare the worktree before retrying.");
                if (doc.PendingTaskIntegrations.Count >= 32) throw new InvalidOperationException("Review the interrupted integrations before starting another.");
                var intent = new PendingTaskIntegration(id, expected, reviewed with { Changes = "" }, Guid.NewGuid().ToString("N"));
                doc.PendingTaskIntegrations.Add(intent);
                await SaveUnderLeaseAsync(doc, ct, remember: false).ConfigureAwait(false);
                try { await TaskWorktrees.IntegrateAsync(expected, reviewed, scratchRoot, intent.OperationId, ct).ConfigureAwait(false); }
                catch (TaskWorktreeIntegrationException) { throw; }
                catch
                {
                    // Retain the fence until Git can establish a completed
                    // outcome; clear it only for a proven unchanged refusal.
                    doc.PendingTaskIntegrations.Remove(intent);
                    await SaveUnderLeaseAsync(doc, CancellationToken.None).ConfigureAwait(false);
                    throw;
                }
                doc.PendingTaskIntegrations.Remove(intent);
                await SaveUnderLeaseAsync(doc, CancellationToken.None).ConfigureAwait(false);
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns null when no fence matches the destination, or after clearing one that TaskWorktrees
    /// reports as settled. Otherwise it returns the recovery description. An
    /// InvalidOperationException from the settled check is ignored and falls through to that
    /// description.
    /// </summary>
    internal async Task<string?> ReconcileTaskIntegrationAsync(TaskWorktreeBinding binding, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using (await AcquireLeaseAsync(ct).ConfigureAwait(false))
            {
                var doc = await ReadOrQuarantineUnderLeaseAsync(ct).ConfigureAwait(false);
                var pending = doc.PendingTaskIntegrations.FirstOrDefault(item => SamePath(item.Binding.DestinationPath, binding.DestinationPath));
                if (pending is null) return null;
                try
                {
                    if (await TaskWorktrees.IntegrationIsSettledAsync(pending.Binding, pending.Reviewed, pending.OperationId, ct).ConfigureAwait(false))
                    {
                        doc.PendingTaskIntegrations.Remove(pending);
                        await SaveUnderLeaseAsync(doc, ct).ConfigureAwait(false);
                        return null;
                    }
                }
                catch (InvalidOperationException) { }
                return await TaskWorktrees.DescribeIntegrationRecoveryAsync(pending.Binding, pending.Reviewed, ct).ConfigureAwait(false);
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Same match as ObservePendingIntegrationAsync but from the cached load, and a missing index
    /// gives false.
    /// </summary>
    internal async Task<bool> HasPendingTaskIntegrationAsync(string workingRoot, CancellationToken ct)
        => (await LoadAsync(ct).ConfigureAwait(false)).PendingTaskIntegrations.Any(item => IsWithinCheckout(workingRoot, item.Binding.DestinationPath));

    /// <summary>
    /// Looks at intents for the repository that shares commonGitDirectory, optionally limited to
    /// one task. Fingerprinted intents and worktrees that a session references are kept. Others are
    /// discarded and dropped, and an InvalidOperationException from the discard keeps the intent
    /// with its message. The index is saved only if the count changed, and the returned messages
    /// describe what was kept.
    /// </summary>
    internal async Task<IReadOnlyList<string>> ReconcileTaskWorktreesAsync(string commonGitDirectory, string? onlyTaskId = null, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using (await AcquireLeaseAsync(ct).ConfigureAwait(false))
            {
                var doc = await ReadOrQuarantineUnderLeaseAsync(ct).ConfigureAwait(false);
                var retained = new List<string>();
                var original = doc.PendingTaskWorktrees.Count;
                foreach (var item in doc.PendingTaskWorktrees.ToArray())
                {
                    var task = item.Binding;
                    if (!SamePath(commonGitDirectory, task.CommonGitDirectory) || onlyTaskId is not null && item.TaskId != onlyTaskId) continue;
                    if (item.CreationFingerprint is not null)
                    {
                        // Keep its structured identity until the recorded
                        // caller retries or fails, so the retry can replay its
                        // owned post-creation cleanup instead of abandoning it.
                        retained.Add($"Kept {task.Worktree.Path}. Retry the original task creation to reconcile it.");
                        continue;
                    }
                    if (doc.Sessions.Any(session => ReferencesWorktree(session, task))) { retained.Add($"Kept {task.Worktree.Path}. Another session uses it."); continue; }
                    try { await TaskWorktrees.DiscardUnpublishedAsync(task, ct).ConfigureAwait(false); doc.PendingTaskWorktrees.Remove(item); }
                    catch (InvalidOperationException exception) { retained.Add($"Kept {task.Worktree.Path}. {exception.Message}"); }
                }
                if (original != doc.PendingTaskWorktrees.Count) await SaveUnderLeaseAsync(doc, ct).ConfigureAwait(false);
                return retained;
            }
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// A session references a worktree when its repository root, its working root, or its own
    /// worktree's destination is within that worktree's path.
    /// </summary>
    static bool ReferencesWorktree(WorkspaceSessionInfo session, TaskWorktreeBinding task)
        => IsWithinCheckout(session.RepositoryRoot, task.Worktree.Path) || session.WorkingRoot is { } root && IsWithinCheckout(root, task.Worktree.Path) || session.TaskWorktree is { } binding && IsWithinCheckout(binding.DestinationPath, task.Worktree.Path);
    /// <summary>
    /// Tries the literal paths first, then their physically resolved forms, so aliases of the same
    /// folder still match.
    /// </summary>
    static bool IsWithinCheckout(string path, string root)
        => EditorPathPolicy.IsUnder(path, root)
        // `/tmp` and `/private/tmp` are the same checkout on macOS.
        || EditorPathPolicy.IsUnder(SandboxPathResolver.ResolvePhysicalPath(path), SandboxPathResolver.ResolvePhysicalPath(root));
    /// <summary>
    /// Compares destinations case-insensitively on Windows and exactly elsewhere, with no
    /// normalization.
    /// </summary>
    static bool SamePath(string left, string right)
        => string.Equals(left, right,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
