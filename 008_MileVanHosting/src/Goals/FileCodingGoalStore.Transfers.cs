/*
 * Moves a goal row between filesystem goal stores: a destination stages it, commits it, activates
 * it and resumes it, and a source row can be handed back to the representative scope through
 * relinquish. Each public operation runs its check-and-rewrite step inside Access against the
 * store's Document of objective rows, and the same callback pattern is used throughout. A row is
 * tied to a transfer id and a snapshot digest through its ownership record, and each step moves
 * that record's state forward (staged or rejected, committed, owned, active). Every step re-checks
 * identity, version and ownership and throws InvalidOperationException rather than overwrite a row
 * that differs. The gates, cache and receipt tables are static, so all store instances in the
 * process share them.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Communication;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Goals;

namespace MileVan.Hosting.Goals;

/// <summary>Filesystem continual-objective store conforming to the supported Objectives-1.0 contract.</summary>
public sealed partial class FileCodingGoalStore : ICodingGoalStore, IContinualObjectiveStore
{
    /// <summary>
    /// The set compares names ordinally, so a name matches only if it is exactly one of these four,
    /// with the same case.
    /// </summary>
    private static readonly HashSet<string> SiblingStoreFiles = new(StringComparer.Ordinal)
    {
        "objectives.json.lock", "messages.json", "results.json", "reports.json"
    };

    /// <summary>
    /// In-memory form of the store's JSON document; Stamp and Format carry negative
    /// JsonPropertyOrder values, so they serialize ahead of the other properties, while Dirty,
    /// SavedRows and SavedDeleted are JsonIgnore and are never written.
    /// </summary>
    private sealed class Document
    {
        [JsonPropertyOrder(-2)] public string? Stamp { get; set; }
        [JsonIgnore] public bool Dirty { get; set; }
        [JsonIgnore] public ContinualObjectiveSnapshot[]? SavedRows { get; set; }
        [JsonIgnore] public int? SavedDeleted { get; set; }
        [JsonPropertyOrder(-1)] public int Format { get; set; } = 2;
        public List<ContinualObjectiveSnapshot> Rows { get; set; } = [];
        public List<string> DeletedConversations { get; set; } = [];
        public Dictionary<string, BodyReference> Bodies { get; set; } = new(StringComparer.Ordinal);
        public List<GoalCompactionRun> CompactionRuns { get; set; } = [];

        /// <summary>
        /// Copies each list and the Bodies dictionary into new containers, so adding or removing
        /// entries in the clone leaves the original untouched; the items themselves are not cloned,
        /// and Dirty, SavedRows and SavedDeleted fall back to their defaults.
        /// </summary>
        public Document Clone() => new()
        {
            Stamp = Stamp,
            Format = Format,
            Rows = [.. Rows],
            DeletedConversations = [.. DeletedConversations],
            Bodies = new Dictionary<string, BodyReference>(Bodies, StringComparer.Ordinal),
            CompactionRuns = [.. CompactionRuns],
        };
    }

    private sealed record BodyReference(long Offset, int Length, string Sha256);
    /// <summary>
    /// Web defaults write camelCase property names and read property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One semaphore per key, shared by every store instance in the process because the field is
    /// static.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.Ordinal);
    private sealed record CachedDocument(string Stamp, Document Document);
    /// <summary>
    /// Each cached document is paired with the stamp it was read at.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CachedDocument> Cache = new(StringComparer.Ordinal);

    public Task<ContinualObjectiveSnapshot> StageTransferredAsync(CodingGoalTransferSnapshot snapshot,
        CodingGoalTransferAdmission admission, CancellationToken ct = default)
        => Access((document, _) =>
    {
        // The checks run in a fixed order: snapshot validity, then the destination profile, then
        // deleted conversations, then replay of the same goal id, then a conversation clash.
        CodingGoalTransferPolicy.ValidateSnapshot(snapshot);
        // The destination matches only when the digest of this store's root directory equals the
        // digest of the snapshot's declared destination profile.
        if (CodingGoalTransferPolicy.ProfileDigest(paths.RootDirectory) != CodingGoalTransferPolicy.ProfileDigest(snapshot.DestinationProfile))
            throw new InvalidOperationException("This is not the declared destination profile.");
        // A conversation listed as deleted stays deleted, and a transfer cannot add it back.
        if (document.DeletedConversations.Contains(snapshot.Goal.ConversationId))
            throw new InvalidOperationException("The destination conversation was deleted; transfer cannot resurrect it.");
        // SingleOrDefault throws if more than one row carries this id.
        var existing = document.Rows.SingleOrDefault(row => row.Id == snapshot.Goal.Id);
        if (existing is not null)
        {
            var ownership = CodingGoalTransferPolicy.Ownership(existing);
            // A repeated stage carrying the same transfer id and snapshot digest returns the
            // existing row unchanged, which makes the call replayable; any other row with this id
            // is an error.
            return Task.FromResult(ownership?.TransferId == snapshot.TransferId && ownership.SnapshotDigest == snapshot.Digest
                ? existing : throw new InvalidOperationException("The destination already has a different goal or transfer with this identity."));
        }
        // A conversation can belong to only one goal row.
        if (document.Rows.Any(row => row.ConversationId == snapshot.Goal.ConversationId))
            throw new InvalidOperationException("The destination conversation already belongs to another goal.");
        // The staged row takes this store's email owner identity and the current time from _time.
        var staged = CodingGoalTransferPolicy.PrepareDestination(snapshot, EmailOwnerProfileIdentity, admission, _time.GetUtcNow());
        document.Rows.Add(staged);
        return Task.FromResult(staged);
    }, true, ct, false);

    /// <summary>Releases an already-acknowledged source ownership to the goal's representative
    /// scope. This is used when a later workspace-transfer idempotency insert conflict discards
    /// the route but preserves the committed destination; the receipt digest is as strong as the
    /// content digest and the command is sequentially serialized on the same row lock.</summary>
    public Task<ContinualObjectiveSnapshot> RelinquishTransferredAsync(CodingGoalTransferSnapshot snapshot, CancellationToken ct = default)
        => RelinquishTransferredAsync(snapshot, validateDependencies: null, ct);

    /// <summary>
    /// validateDependencies is awaited only after every check has passed; if it throws, the row is
    /// never replaced.
    /// </summary>
    internal Task<ContinualObjectiveSnapshot> RelinquishTransferredAsync(CodingGoalTransferSnapshot snapshot,
        Func<Task>? validateDependencies, CancellationToken ct)
        => Access((document, _) =>
    {
        CodingGoalTransferPolicy.ValidateSnapshot(snapshot);
        var index = document.Rows.FindIndex(row => row.Id == snapshot.Goal.Id);
        if (index < 0)
            throw new InvalidOperationException("The transfer goal was already removed.");

        var row = document.Rows[index];
        var ownership = CodingGoalTransferPolicy.Ownership(row);
        // The acknowledged receipt digest must match before anything else is considered.
        if (row.AcknowledgedSnapshotDigest != snapshot.AcknowledgedSnapshotDigest)
            throw new InvalidOperationException("The committed ownership receipt changed; transfer cannot be relinquished.");
        // If the row's version still equals the snapshot's, the row is returned without being
        // rewritten.
        if (row.Version == snapshot.Goal.Version)
            return Task.FromResult(row);
        // The email waits checked below come from the snapshot's goal payload, not from the stored
        // row.
        var representative = CodingGoalPayload.Read(snapshot.Goal);
        var priorIntent = CodingGoalEmailWait.IntentFor(snapshot.Goal);
        // The row must be exactly one version past the snapshot (snapshot 7 means row 8),
        // committed to this transfer, paused, not deleted, not on manual hold and not
        // retry-blocked, and every unacknowledged email wait must be Waiting or Armed.
        if (ownership?.TransferId != snapshot.TransferId || row.Version != snapshot.Goal.Version + 1
            || ownership.State != CodingGoalStatuses.TransferCommitted || row.Status != ContinualObjectiveStatus.Paused
            || document.DeletedConversations.Contains(row.ConversationId)
            || row.IsManualHold || row.RetryBlockSessionId is not null || row.RetryBlockIncidentIndex is not null
            || representative.EmailWaits.Any(wait => !wait.Acknowledged && wait.State is not "Waiting" and not "Armed"))
            throw new InvalidOperationException("This goal is not owned by the declared transfer, was resumed, or is no longer safely paused.");
        return rewriteBeforeCommitAsync();

        async Task<ContinualObjectiveSnapshot> rewriteBeforeCommitAsync()
        {
            if (validateDependencies is not null) await validateDependencies().ConfigureAwait(false);
            // The row is replaced in place at the index found earlier, then read back from the
            // list.
            document.Rows[index] = PrepareRelinquished(row, snapshot, EmailOwnerProfileIdentity);
            return document.Rows[index];
        }
    }, true, ct, false);

    public async Task<ContinualObjectiveSnapshot> CommitTransferredAsync(CodingGoalTransferSnapshot snapshot, FileCodingGoalStore source, CancellationToken ct = default)
    {
        // Cancellation is checked before Access is entered.
        ct.ThrowIfCancellationRequested();
        // The source remains quiesced until this exact destination row is successfully reopened
        // from another store. Marking it committed here could change sibling digests without any
        // file operation an operator/adapter could recover, should post-commit bookkeeping fail.
        var destination = await Access(async (document, _) =>
        {
            // Sequence id, conversation id, transfer id and snapshot digest must all match the
            // snapshot.
            var transferred = document.Rows.SingleOrDefault(row => row.Id == snapshot.Goal.Id);
            var ownership = transferred is null ? null : CodingGoalTransferPolicy.Ownership(transferred);
            if (transferred is null || transferred.SequenceId != snapshot.Goal.SequenceId || transferred.ConversationId != snapshot.Goal.ConversationId
                || ownership?.TransferId != snapshot.TransferId || ownership.SnapshotDigest != snapshot.Digest)
                throw new InvalidOperationException("The staged destination goal identity changed; refusing to commit a different goal.");
            // Terminal rows are committed because final-output delivery is otherwise asymmetric.
            // Live rows still use the existing fresh acknowledgment boundary required by the
            // SydeTor Objectives-1.0 consumer transfer contract.
            if (transferred.Status is not (ContinualObjectiveStatus.Completed or ContinualObjectiveStatus.Canceled)
                && !await AcknowledgesCurrentAsync(document, transferred, ownership).ConfigureAwait(false))
                throw new InvalidOperationException("The clean single-message acknowledgment is not the current committed source snapshot or no longer matches the live source row.");
            // A row already committed or active is returned as it is, so a repeated commit changes
            // nothing.
            if (ownership.State is CodingGoalStatuses.TransferCommitted or "Active")
                return transferred;
            // Only a staged or rejected ownership moves on, and only if its acknowledged digest
            // matches the snapshot's.
            if (ownership.State is not CodingGoalStatuses.TransferStaged and not CodingGoalStatuses.TransferRejected
                || ownership.AcknowledgedSnapshotDigest != snapshot.AcknowledgedSnapshotDigest)
                throw new InvalidOperationException("The source acknowledgment digest differs from the staged destination transfer.");
            var committed = WithOwnership(transferred, ownership with { State = CodingGoalStatuses.TransferCommitted });
            // The index is looked up again because the transferred row came from SingleOrDefault
            // rather than FindIndex.
            document.Rows[document.Rows.FindIndex(row => row.Id == snapshot.Goal.Id)] = committed;
            // mergeSourceControl is applied to the committed row within the same Access call.
            mergeSourceControl(document, committed);
            return committed;
        }, true, ct, false).ConfigureAwait(false);
        return destination;
    }

    /// <summary>Activates only commit/rollback survivors after fallible instance rebind or route
    /// registration. The transfer receipt remains as a redrivable recipe, while dependency intents
    /// are replayed only under their correctly scoped destination owner.</summary>
    public Task<ContinualObjectiveSnapshot> ActivateTransferredAsync(Guid id, long expectedVersion, string transferId,
        DateTimeOffset now, CancellationToken ct = default)
        => Access((document, _) =>
    {
        var index = document.Rows.FindIndex(row => row.Id == id);
        if (index < 0) throw new InvalidOperationException("The transferred goal was removed.");
        var row = document.Rows[index];
        var ownership = CodingGoalTransferPolicy.Ownership(row);
        if (ownership?.TransferId != transferId || document.DeletedConversations.Contains(row.ConversationId))
            throw new InvalidOperationException("This goal is not owned by the declared transfer.");
        // An ownership already marked Active returns the row unchanged, so activation can be
        // repeated safely.
        if (ownership.State == "Active") return Task.FromResult(row);
        var representative = CodingGoalPayload.Read(row);
        var priorIntent = CodingGoalEmailWait.IntentFor(row);
        // Activation requires the exact expected version, the Owned state, a paused row with no
        // lease fields set, and every unacknowledged armed wait owned by this store's identity
        // with the row's current intent.
        if (row.Version != expectedVersion || ownership.State != "Owned" || row.Status != ContinualObjectiveStatus.Paused
            || row.LeaseToken is not null || row.LeaseOwner is not null || row.LeaseExpiresAtUtc is not null
            || representative.EmailWaits.Any(wait => !wait.Acknowledged && wait.State == "Armed"
                && (wait.OwnerProfileIdentity != EmailOwnerProfileIdentity || wait.Intent != priorIntent)))
            throw new InvalidOperationException("The committed destination or its dependency intent changed before first activation.");

        // The ownership state in the payload is set to Active, then the payload is parsed so
        // further fields can be edited.
        var payload = CodingGoalTransferPolicy.WithOwnership(row.ExecutorPayloadJson, ownership with { State = "Active" });
        var document2 = JsonNode.Parse(payload)!.AsObject();
        // Records a Resume that moves the row from its current status (Paused, by the check above)
        // to Active at the next version.
        document2["LastUserControl"] = JsonSerializer.SerializeToNode(new CodingGoalUserControl(
            id, CodingGoalControl.Resume, now, row.Version + 1, row.Status, ContinualObjectiveStatus.Active));
        // Bumps the version by one (4 becomes 5), makes the row Active, and sets both
        // NextAttemptAtUtc and UpdatedAtUtc to now.
        var activated = row with
        {
            ExecutorPayloadJson = document2.ToJsonString(), Status = ContinualObjectiveStatus.Active,
            NextAttemptAtUtc = now, Version = row.Version + 1, UpdatedAtUtc = now
        };
        // The staged intent failed closed under a representative owner. Re-intent only after that
        // unique committed goal becomes resumable. The source dependency remains closed with no
        // adapter acknowledgment; a failure before this point therefore cannot replay on an origin.
        var intent = CodingGoalEmailWait.IntentFor(activated);
        // Only unacknowledged Armed waits take the new intent; every other wait is kept unchanged.
        document2["EmailWaits"] = JsonSerializer.SerializeToNode(representative.EmailWaits.Select(wait =>
            !wait.Acknowledged && wait.State == "Armed" ? wait with { Intent = intent } : wait).ToArray());
        // The payload is serialized again so it carries both LastUserControl and the rewritten
        // EmailWaits.
        activated = activated with { ExecutorPayloadJson = document2.ToJsonString() };
        document.Rows[index] = activated;
        return Task.FromResult(activated);
    }, true, ct, false);

    public Task<ContinualObjectiveSnapshot> ResumeTransferredAsync(Guid id, long expectedPausedVersion, string transferId,
        CodingGoalTransferAdmission admission, DateTimeOffset now, CancellationToken ct = default)
        => Access((document, _) =>
    {
        var index = document.Rows.FindIndex(row => row.Id == id);
        if (index < 0) throw new InvalidOperationException("The transferred goal was removed before resume.");
        var root = document.Rows[index];
        // Activation has already raised the version by one, so a goal paused at version 4 must now
        // be at 5, and that version is passed on to ResumeOwnedAsync.
        if (root.Version != expectedPausedVersion + 1 || CodingGoalTransferPolicy.Ownership(root)?.TransferId != transferId)
            throw new InvalidOperationException("The transferred goal changed before first resume.");
        return ResumeOwnedAsync(document, index, id, expectedPausedVersion + 1, transferId, admission, now);
    }, true, ct, false);
    /// <summary>
    /// Used as a concurrent set, where only the keys matter and the byte values carry no meaning.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Unavailable = new(StringComparer.Ordinal);
    /// <summary>
    /// A ConditionalWeakTable does not keep a receipt alive, and its entry goes away once the
    /// receipt is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<ContinualToolReceipt, PersistedReceipt> Persisted = new();
    /// <summary>
    /// Pairs a receipt with the body references recorded for it.
    /// </summary>
    private sealed record PersistedReceipt(ContinualToolReceipt Receipt, IReadOnlyList<KeyValuePair<string, BodyReference>> References);
}
