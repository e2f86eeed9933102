/*
 * Keeps coding goals as rows in one JSON document on disk. Every read or write runs inside Access,
 * which holds a semaphore keyed by the path and an exclusive ".lock" file while it loads the
 * document, restores an InMemoryContinualObjectiveStore over its rows, runs the operation and, for
 * writes, saves only if something changed. Version-checked changes go through Mutate, which
 * rejects a stale expected version and copies the store's new snapshot back into the document.
 * Loading reuses a cached copy when the stamp at the file head matches, and reattaches receipt
 * bodies from each goal's log, repairing references by rescanning.
 */
namespace MileVan.Hosting.Goals;

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using SydeTor.Agent.Continual;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Goals;
using SydeTor.Coding.SelfImprovement;

public sealed partial class FileCodingGoalStore : ICodingGoalStore, IContinualObjectiveStore
{
    /// <summary>
    /// Runs through Mutate with requireCurrentGoal set, so a goal with pending mailbox input is not
    /// resumed. The lambda returns null to reject an invalid repair item id, blank evidence, or a
    /// baseline whose CanResume check fails for this row.
    /// </summary>
    public Task<bool> TryResumeAfterRepairAsync(
        GoalRepairLink baseline,
        string repairItemId,
        string installedFixEvidence,
        DateTimeOffset now,
        CancellationToken ct = default)
        => Mutate(baseline.GoalId, baseline.GoalVersion, row =>
        {
            if (!JsonFileSelfImprovementBacklog.IsValidId(repairItemId) ||
                string.IsNullOrWhiteSpace(installedFixEvidence) ||
                !baseline.CanResume(row, now))
                return null;
            // The continuation records row.Version + 1, the same version the returned row gets, so
            // it names the exact revision that resumes the goal.
            JsonObject payload = ReadPayloadObject(row);
            payload.Remove("RepairBlocker");
            payload["RepairContinuation"] = JsonSerializer.SerializeToNode(
                new CodingGoalRepairContinuation(repairItemId, row.Version + 1, baseline.IntentDigest));
            // If any receipt still needs inspection, the feedback points the executor at the
            // recovery gate instead of ordinary execution. The installed fix evidence is appended
            // to either text.
            bool inspect = row.Receipts.Any(MissionTransitions.NeedsInspection);
            return row with
            {
                ExecutorPayloadJson = payload.ToJsonString(),
                Status = ContinualObjectiveStatus.Deciding,
                NextAttemptAtUtc = now,
                ContinuationFeedback = (inspect
                    ? "A verified harness repair is now installed. Inspect the exact uncertain outcomes " +
                      "through the host recovery gate before any ordinary execution. Never replay uncertain " +
                      "or completed actions. "
                    : "A verified harness repair is now installed. Continue this same goal from saved " +
                      "progress; do not repeat completed actions. ") + installedFixEvidence,
                UpdatedAtUtc = now,
                CurrentToolName = null,
                Version = row.Version + 1
            };
        }, ct, requireCurrentGoal: true);

    /// <summary>
    /// Reconciliation happens in the restored store. Only the matching row is then copied back by
    /// index. Because replaceRows is false, the other rows keep their references, and Changed sees
    /// only this one as replaced.
    /// </summary>
    public Task<bool> ReconcileAsync(Guid id, string leaseToken, string evidence, DateTimeOffset now,
        CancellationToken ct = default)
        => Access((document, store) =>
        {
            bool reconciled = store.TryReconcile(id, leaseToken, evidence, now);
            if (reconciled)
            {
                int offset = document.Rows.FindIndex(row => row.Id == id);
                if (offset >= 0) document.Rows[offset] = store.Snapshot(id)!;
            }
            return Task.FromResult(reconciled);
        }, true, ct, false);

    /// <summary>
    /// Works on the document rows directly rather than through the store, so the row is replaced by
    /// hand and replaceRows is false.
    /// </summary>
    public Task<bool> ResolveReceiptAsync(Guid id, string leaseToken,
        ContinualReceiptResolution resolution, DateTimeOffset now, CancellationToken ct = default)
        => Access((document, _) =>
        {
            int offset = document.Rows.FindIndex(row => row.Id == id);
            if (offset < 0) return Task.FromResult(false);
            ContinualObjectiveSnapshot row = document.Rows[offset];
            // The store's own clock is the reference. The caller's lease must be the current,
            // unexpired one, the goal must be Acting without a mission, and neither the
            // verification time nor the caller's now may be later than that clock.
            DateTimeOffset current = _time.GetUtcNow();
            if (row.Mission is not null || row.LeaseToken != leaseToken ||
                row.LeaseExpiresAtUtc <= current ||
                row.Status != ContinualObjectiveStatus.Acting ||
                resolution.VerifiedAtUtc > current || now > current)
                return Task.FromResult(false);
            // SingleOrDefault throws if two receipts share the same attempt and tool call id.
            ContinualToolReceipt? receipt = row.Receipts.SingleOrDefault(prior =>
                prior.Attempt == resolution.Attempt &&
                prior.ToolCallId == resolution.ToolCallId);
            // The receipt must belong to this goal, still need inspection and match the resolution
            // under the policy. Every observation binding must come from the goal's current
            // attempt count.
            if (receipt is null || receipt.ObjectiveId != id ||
                !MissionTransitions.NeedsInspection(receipt) ||
                !ContinualReceiptResolutionPolicy.Matches(receipt, resolution) ||
                resolution.Observations.Any(binding => binding.Attempt != row.AttemptCount))
                return Task.FromResult(false);
            ContinualToolReceipt resolved = receipt with { HostResolution = resolution };
            if (!ContinualReceiptResolutionPolicy.IsResolved(resolved, row.Receipts))
                return Task.FromResult(false);
            // A receipt that is already resolved is not overwritten. The call reports true only if
            // the stored resolution serializes identically with the same Json options, and the row
            // is left as it was, so nothing is saved.
            if (receipt.HostResolution is not null)
                return Task.FromResult(JsonSerializer.Serialize(receipt.HostResolution, Json) ==
                    JsonSerializer.Serialize(resolution, Json));

            // Only the matched receipt is swapped. Resolving it counts as progress, so the version
            // is bumped and the no-progress counter is reset to zero.
            document.Rows[offset] = row with
            {
                Receipts = [.. row.Receipts.Select(prior =>
                    prior.Attempt == receipt.Attempt && prior.ToolCallId == receipt.ToolCallId
                        ? resolved : prior)],
                Version = row.Version + 1,
                UpdatedAtUtc = now,
                LastProgressAtUtc = now,
                ConsecutiveNoProgress = 0
            };
            return Task.FromResult(true);
        }, true, ct, false);

    /// <summary>
    /// The note passed on is cut to at most 512 characters, and a blank note becomes null. The
    /// SHA-1 hash is taken over the full UTF-8 note, or over empty bytes when it is null. A
    /// whitespace-only note therefore still hashes its bytes while its text is dropped.
    /// </summary>
    public Task<bool> ConfirmReviewedReceiptsAsync(
        Guid id,
        long expectedVersion,
        IReadOnlyList<CodingGoalReviewedReceiptTarget> targets,
        string? note,
        DateTimeOffset now,
        CancellationToken ct = default)
        => Access((document, store) =>
        {
            // SingleOrDefault throws if two rows share the id. FindIndex supplies the position
            // used to replace the row.
            ContinualObjectiveSnapshot? row = document.Rows.SingleOrDefault(candidate => candidate.Id == id);
            int offset = document.Rows.FindIndex(candidate => candidate.Id == id);
            if (row is null || offset < 0 || row.Version != expectedVersion ||
                !MissionTransitions.TryConfirmReviewedReceipts(row, targets,
                    string.IsNullOrWhiteSpace(note) ? null : note[..Math.Min(512, note.Length)],
                    SHA1.HashData(note is null ? [] : Encoding.UTF8.GetBytes(note)),
                    now, out ContinualObjectiveSnapshot? expected))
                return Task.FromResult(false);

            // TryConfirmReviewedReceipts builds the replacement row. It is stored as is, without
            // the store's Mutate path.
            document.Rows[offset] = expected!;
            return Task.FromResult(true);
        }, true, ct, false);

    public Task<bool> UpdateAsync(
        Guid id,
        long expectedVersion,
        string objective,
        DateTimeOffset now,
        CancellationToken ct = default,
        IReadOnlyList<SydeTor.Coding.Files.CodingAttachment>? attachments = null)
    {
        // A blank goal text throws before any lock is taken.
        if (string.IsNullOrWhiteSpace(objective))
            throw new ArgumentException("The goal is required.", nameof(objective));
        return Mutate(id, expectedVersion, row =>
        {
            if (ContinualObjectiveStateMachine.IsTerminal(row.Status)) return null;
            JsonObject payload = ReadPayloadObject(row);
            // History changes only when the text differs ordinally. The previous text and the
            // existing history are then handed to Retain with the current time.
            if (!string.Equals(objective, row.ObjectiveText, StringComparison.Ordinal))
                payload["InstructionHistory"] = JsonSerializer.SerializeToNode(
                    AgentInstructionRevisionPolicy.Retain(
                        CodingGoalPayload.Read(row).InstructionHistory,
                        row.ObjectiveText,
                        now));
            if (attachments is not null)
                payload["Attachments"] = JsonSerializer.SerializeToNode(attachments)!;
            // An instruction update clears suspension and repair state. It records the attempt
            // count and the mailbox instruction count at this moment, so later logic can tell what
            // came after the new authority.
            payload["AuthorityUpdatedAtUtc"] = JsonSerializer.SerializeToNode(now);
            payload.Remove("HostSuspension");
            payload.Remove("RepairBlocker");
            payload.Remove("RepairContinuation");
            payload["RepairObservationAfterAttempt"] = row.AttemptCount;
            payload["AuthorityAfterMessageCount"] = FileGoalMailbox.InstructionCount(paths, id);
            // The goal goes back to Queued with no lease, no scheduled attempt and no verification
            // candidate. The summary keeps the first 300 characters, so a 450-character goal is
            // cut to 300.
            return row with
            {
                ObjectiveText = objective,
                ObjectiveSummary = objective.Length <= 300 ? objective : objective[..300],
                ExecutorPayloadJson = payload.ToJsonString(),
                VerificationCandidate = null,
                VerificationCandidatePending = false,
                ConsecutiveNoProgress = 0,
                LastOutputFingerprint = null,
                UpdatedAtUtc = now,
                Status = ContinualObjectiveStatus.Queued,
                NextAttemptAtUtc = null,
                LeaseOwner = null,
                LeaseToken = null,
                LeaseExpiresAtUtc = null,
                CurrentToolName = null,
                Version = row.Version + 1
            };
        }, ct);
    }

    /// <summary>
    /// A row with no payload starts from an empty CodingGoalPayload. Saved JSON that parses to
    /// something other than an object throws InvalidDataException.
    /// </summary>
    private static JsonObject ReadPayloadObject(ContinualObjectiveSnapshot row)
        => row.ExecutorPayloadJson is null
            ? JsonSerializer.SerializeToNode(new CodingGoalPayload([], null))!.AsObject()
            : JsonNode.Parse(row.ExecutorPayloadJson) as JsonObject ??
              throw new InvalidDataException("The saved goal references could not be read.");

    /// <summary>
    /// Terminal goals are left alone. Otherwise the goal is suspended, the reason is kept as both
    /// failure and feedback, and the lease and next attempt time are cleared.
    /// </summary>
    public Task<bool> HoldAsync(Guid id, long expectedVersion, string reason, DateTimeOffset now, CancellationToken ct = default)
        => Mutate(id, expectedVersion, row =>
            ContinualObjectiveStateMachine.IsTerminal(row.Status)
                ? null
                : row with
                {
                    Status = ContinualObjectiveStatus.Suspended,
                    LastFailure = reason,
                    ContinuationFeedback = reason,
                    NextAttemptAtUtc = null,
                    UpdatedAtUtc = now,
                    LeaseOwner = null,
                    LeaseToken = null,
                    LeaseExpiresAtUtc = null,
                    CurrentToolName = null,
                    Version = row.Version + 1
                }, ct);

    /// <summary>
    /// A read-only access: write is false, so the document is never saved.
    /// </summary>
    public Task<Guid[]> GetConversationGoalIdsAsync(string conversationId, CancellationToken ct = default)
        => Access((document, _) => Task.FromResult(document.Rows
            .Where(r => r.ConversationId == conversationId)
            .Select(r => r.Id).ToArray()), false, ct, false);

    public async Task DeleteConversationAsync(string conversationId, CancellationToken ct = default)
    {
        // The id is validated before the lock is taken.
        StorageIds.Validate(conversationId, nameof(conversationId));
        await Access((document, _) =>
        {
            // Body key prefixes are gathered before the rows are removed, because afterwards the
            // ids can no longer be found. Keys take the form of the id in "N" format followed by a
            // slash.
            string[] ids = [.. document.Rows
                .Where(row => row.ConversationId == conversationId)
                .Select(row => row.Id.ToString("N") + "/")];
            document.Rows.RemoveAll(row => row.ConversationId == conversationId);
            // The matching keys are copied to an array first, so the dictionary is not changed
            // while it is being enumerated.
            foreach (string key in document.Bodies.Keys.Where(key => ids.Any(id => key.StartsWith(id, StringComparison.Ordinal))).ToArray())
                document.Bodies.Remove(key);
            // The conversation is added to the deleted list only once. The count change alone
            // makes Changed report a change even when no rows matched.
            if (!document.DeletedConversations.Contains(conversationId, StringComparer.Ordinal))
                document.DeletedConversations.Add(conversationId);
            return Task.FromResult(true);
        }, true, ct, false).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by the version-checked updates. The store's Mutate applies the lambda, and its
    /// snapshot then replaces the document row at the same index.
    /// </summary>
    private Task<bool> Mutate(
        Guid id,
        long expectedVersion,
        Func<ContinualObjectiveSnapshot, ContinualObjectiveSnapshot?> mutation,
        CancellationToken ct,
        bool requireCurrentGoal = false)
        => Access((document, store) =>
        {
            ContinualObjectiveSnapshot? row = document.Rows.SingleOrDefault(candidate => candidate.Id == id);
            // A missing row, a stale version or, when required, pending mailbox input all return
            // false without touching the store.
            if (row is null || row.Version != expectedVersion ||
                (requireCurrentGoal && FileGoalMailbox.HasPending(paths, id)))
                return Task.FromResult(false);
            bool changed = store.Mutate(id, mutation);
            if (changed)
            {
                int offset = document.Rows.FindIndex(candidate => candidate.Id == id);
                if (offset >= 0) document.Rows[offset] = store.Snapshot(id)!;
            }
            return Task.FromResult(changed);
        }, true, ct, false);

    /// <summary>
    /// Copies the rows into a new list, so the caller does not keep the document's own list.
    /// </summary>
    public Task<IReadOnlyList<ContinualObjectiveSnapshot>> ListAsync(CancellationToken ct = default) =>
        WithGoalsAsync(rows => Task.FromResult<IReadOnlyList<ContinualObjectiveSnapshot>>([.. rows]), ct);

    /// <summary>
    /// The action runs while both locks are held, and nothing is saved afterwards.
    /// </summary>
    internal Task<T> WithGoalsAsync<T>(
        Func<IReadOnlyList<ContinualObjectiveSnapshot>, Task<T>> action,
        CancellationToken ct = default)
        => Access((document, _) => action(document.Rows), false, ct);

    /// <summary>
    /// Runs localCommit while the locks are held, so the goal cannot change until the commit
    /// finishes. Problems throw instead of returning false, and the document is never saved.
    /// </summary>
    public Task<T> WithUnchangedSnapshotAsync<T>(
        Guid id,
        long expectedVersion,
        Func<ContinualObjectiveSnapshot, Task<T>> localCommit,
        CancellationToken ct = default)
        => Access((document, _) =>
        {
            ContinualObjectiveSnapshot? row = document.Rows.SingleOrDefault(candidate => candidate.Id == id);
            if (row is null || row.Version != expectedVersion)
                throw new InvalidOperationException("The saved worker changed or was removed. Refresh before checking its result.");
            // The commit also refuses a goal that has pending mailbox input or any instruction
            // source besides the initial one.
            if (FileGoalMailbox.HasPending(paths, id) ||
                !FileGoalMailbox.HasOnlyInitialInstructionSource(paths, row))
                throw new InvalidOperationException("The saved worker has pending human input. Open its conversation before checking completion.");
            return localCommit(row);
        }, false, ct);

    private async Task<T> Access<T>(
        Func<Document, InMemoryContinualObjectiveStore, Task<T>> operation,
        bool write,
        CancellationToken ct,
        bool replaceRows = true)
    {
        // The semaphore orders callers inside this process. The ".lock" file opened with
        // FileShare.None orders separate processes.
        SemaphoreSlim gate = Gates.GetOrAdd(_path, _ => new(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            FileStream access = null!;
            // Opening the lock file retries every 25 ms while another holder causes an
            // IOException, until cancellation is requested.
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    access = new FileStream(_path + ".lock", FileMode.OpenOrCreate,
                        FileAccess.ReadWrite, FileShare.None);
                    break;
                }
                catch (IOException)
                {
                    await Task.Delay(25, ct).ConfigureAwait(false);
                }
            }
            using (access)
            {
                Document document = await LoadAsync(ct).ConfigureAwait(false);
                // SavedRows is cleared, so only a value set during this call can replace the
                // captured baseline in the change check.
                document.SavedRows = null;
                // Row references are captured before the operation runs, because Changed compares
                // references rather than contents.
                ContinualObjectiveSnapshot[] before = [.. document.Rows];
                int deletedBefore = document.DeletedConversations.Count;
                InMemoryContinualObjectiveStore store =
                    InMemoryContinualObjectiveStore.Restore(document.Rows, _time);
                T result = await operation(document, store).ConfigureAwait(false);
                if (write)
                {
                    // With replaceRows the store's snapshots become the rows. Operations that edit
                    // document rows directly pass false, so their edits are not overwritten.
                    if (replaceRows)
                        document.Rows = [.. store.SnapshotAll()];
                    if (Changed(document.SavedRows ?? before,
                        document.SavedDeleted ?? deletedBefore, document))
                        await SaveAsync(document, ct).ConfigureAwait(false);
                }
                return result;
            }
        }
        finally
        {
            // The semaphore is released even on failure. The lock file was already disposed by the
            // using block.
            gate.Release();
        }
    }


    /// <summary>
    /// A row counts as changed when its reference differs, even if its contents are equal. For
    /// example, two rows with both references intact, no Dirty flag and the same deleted count give
    /// false.
    /// </summary>
    private static bool Changed(ContinualObjectiveSnapshot[] before, int deletedBefore, Document document)
    {
        if (document.Dirty || document.DeletedConversations.Count != deletedBefore ||
            document.Rows.Count != before.Length) return true;
        for (int i = 0; i < before.Length; i++)
            if (!ReferenceEquals(before[i], document.Rows[i])) return true;
        return false;
    }

    private async Task<Document> LoadAsync(CancellationToken ct)
    {
        // A missing file yields a new empty document, and nothing is cached.
        if (!File.Exists(_path)) return new();
        string? stamp = ReadStamp(_path);
        // On a cache hit the cached document's Clone is returned, not the cached instance.
        if (stamp is not null && Cache.TryGetValue(_path, out CachedDocument? cached) && cached.Stamp == stamp)
            return cached.Document.Clone();
        Stream input = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 4096, FileOptions.SequentialScan | FileOptions.Asynchronous);
        try
        {
            using StreamReader reader = new(input, Encoding.UTF8, true, leaveOpen: true);
            Document document = JsonSerializer.Deserialize<Document>(await reader.ReadToEndAsync(ct).ConfigureAwait(false), Json)
                ?? throw new InvalidDataException("The saved goal inventory is unreadable.");
            // Bodies are rehydrated before caching, so the cached copy already holds them. The
            // cache is kept only when the document's own Stamp agrees with the stamp at the file
            // head, and is evicted otherwise.
            Rehydrate(document);
            if (stamp is not null && document.Stamp == stamp)
                Cache[_path] = new(stamp, document.Clone());
            else
                Cache.TryRemove(_path, out _);
            return document;
        }
        finally
        {
            await input.DisposeAsync();
        }
    }

    /// <summary>
    /// Reads at most the first 96 bytes. A stamp is found only when it is the first property and is
    /// exactly 32 lowercase hex characters; otherwise the result is null and the cache is bypassed.
    /// </summary>
    private static string? ReadStamp(string path)
    {
        byte[] buffer = new byte[96];
        int read;
        using (FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            read = stream.Read(buffer, 0, buffer.Length);
        Match match = StampPattern().Match(Encoding.UTF8.GetString(buffer, 0, read));
        return match.Success ? match.Groups[1].Value : null;
    }

    [GeneratedRegex("^\\{\\s*\"stamp\"\\s*:\\s*\"([0-9a-f]{32})\"")]
    private static partial Regex StampPattern();

    /// <summary>
    /// Goals without a log file are skipped.
    /// </summary>
    private void Rehydrate(Document document)
    {
        for (int i = 0; i < document.Rows.Count; i++)
        {
            ContinualObjectiveSnapshot objective = document.Rows[i];
            string log = LogPath(objective.Id);
            if (!File.Exists(log)) continue;
            string prefix = objective.Id.ToString("N") + "/";
            // If the document holds no body keys for this goal, its log is scanned, and only
            // entries with this goal's prefix are indexed.
            if (!document.Bodies.Keys.Any(key => key.StartsWith(prefix, StringComparison.Ordinal)))
                foreach (KeyValuePair<string, BodyReference> body in ScanLog(log))
                    if (body.Key.StartsWith(prefix, StringComparison.Ordinal))
                        document.Bodies[body.Key] = body.Value;
            // Rescan results are shared by all receipts of this goal, so the log is scanned at
            // most once per goal while repairing.
            Dictionary<(string, string), BodyReference>? scanned = null;
            using FileStream stream = new(log, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            ContinualToolReceipt[] receipts = [.. objective.Receipts];
            bool changed = false;
            for (int index = 0; index < receipts.Length; index++)
            {
                ContinualToolReceipt receipt = receipts[index];
                string? result = receipt.Result;
                string? input = receipt.InputJson;
                // A body is read only when the receipt's text is null and a reference exists for
                // that field.
                if (result is null && document.Bodies.TryGetValue(BodyKey(objective.Id, receipt, ResultField), out BodyReference resultReference))
                    result = ReadBody(document, log, stream, resultReference, BodyKey(objective.Id, receipt, ResultField), ref scanned);
                if (input is null && document.Bodies.TryGetValue(BodyKey(objective.Id, receipt, InputField), out BodyReference inputReference))
                    input = ReadBody(document, log, stream, inputReference, BodyKey(objective.Id, receipt, InputField), ref scanned);
                // Comparing references shows whether any text was filled in. The row is replaced
                // only then, which leaves untouched rows intact for Changed.
                if (!ReferenceEquals(result, receipt.Result) || !ReferenceEquals(input, receipt.InputJson))
                {
                    receipts[index] = receipt with { Result = result, InputJson = input };
                    changed = true;
                }
            }
            if (changed)
                document.Rows[i] = objective with { Receipts = receipts };
        }
    }

    /// <summary>
    /// Verifies the saved reference first. On failure it looks the key up again through Rescan and
    /// verifies the replacement.
    /// </summary>
    private string ReadBody(
        Document document,
        string log,
        FileStream stream,
        BodyReference reference,
        string key,
        ref Dictionary<(string Path, string Sha256), BodyReference>? scanned)
    {
        byte[]? bytes = ReadVerified(stream, reference, key);
        if (bytes is null)
        {
            BodyReference replacement = Rescan(log, ref scanned, key, reference);
            bytes = ReadVerified(stream, replacement, key);
            // If the replacement also fails, Diagnose gets a reason: the log is shorter than the
            // reference reaches, or the hash differs.
            if (bytes is null)
                return Diagnose(key, reference.Offset > stream.Length - reference.Length
                    ? "the body log is shorter than the saved reference"
                    : "the saved body hash does not match");
            // The repaired reference is stored, and Dirty forces the next write access to save
            // even when no row changed.
            document.Bodies[key] = replacement;
            document.Dirty = true;
            logger?.LogInformation(
                "Retained receipt text {Key} was found at another position in the body log; its reference is repaired.",
                key);
        }
        // A successful read removes any earlier unavailable entry for this key.
        Unavailable.TryRemove(key, out _);
        return Encoding.UTF8.GetString(bytes);
    }
}
