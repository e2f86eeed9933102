/*
 * Persists coding goals in a private JSON file under the data root's goals folder, and keeps
 * receipt texts in per-goal body logs in a sibling receipt-bodies folder. Every public goal
 * operation runs through Access, which hands a callback the loaded document and an in-memory
 * store; read-only calls pass false as the second argument and state-changing calls pass true.
 * ShouldVacuum and Vacuum together decide whether a body log carries enough dead bytes and then
 * rebuild it from hash-verified frames, replacing the log and the document's body offsets only
 * after the full copy is written. Inspect sizes the goals folder and reports anything it does not
 * recognise as a stray. Claims are refused for goals whose transfer ownership is staged.
 */
using Microsoft.Extensions.Logging;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Goals;
using SydeTor.Coding.SelfImprovement;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MileVan.Hosting.Goals;

/// <summary>
/// The product's durable code-goal store: one private file under
/// <c>&lt;root&gt;/goals/objectives.json</c>, mediated by the kernel's exact
/// in-memory contract so adopting it cannot change lease, version, retry or
/// verification semantics.
/// <para>
/// Receipt texts live in per-goal body logs under
/// <c>&lt;root&gt;/goals/receipt-bodies</c>; compaction may rewrite a log to
/// reclaim the space its dead frames occupy.
/// </para>
/// </summary>
public sealed partial class FileCodingGoalStore : ICodingGoalStore, IContinualObjectiveStore
{
    /// <summary>
    /// Journal trims the compaction journal from the front once it grows past this count, so at
    /// most 200 runs are retained.
    /// </summary>
    public const int CompactionJournalLimit = 200;
    public const int InlineTextLimit = 1024;

    /// <summary>
    /// The kind label attached to every entry Inspect reports as a stray.
    /// </summary>
    private const string StrayKind = "unused";
    /// <summary>
    /// Marker that opens each body frame; a frame is marker, key, decimal length and body, each
    /// followed by a newline, and FrameLength counts exactly that layout.
    /// </summary>
    private const string Frame = "MILEVAN-RECEIPT-BODY";
    private const string ResultField = "result";
    private const string InputField = "input";
    private const int MaximumHostSuspensionPayloadCharacters = 1048576;

    private readonly string _path;
    private readonly string _bodies;

    private readonly MileVanDataPaths paths;
    private readonly TimeProvider _time;
    private readonly ILogger? logger;
    public FileCodingGoalStore(
        MileVanDataPaths paths,
        TimeProvider? time = null,
        ILogger? logger = null)
    {
        this.paths = paths;
        this.logger = logger;
        // Both paths are made fully qualified so Inspect's ordinal comparison of a folder's
        // FullName against _bodies can match.
        _path = Path.GetFullPath(Path.Combine(this.paths.RootDirectory, "goals", "objectives.json"));
        _bodies = Path.GetFullPath(Path.Combine(
            this.paths.RootDirectory, "goals", "receipt-bodies"));
        // Falls back to the system clock when no TimeProvider is supplied.
        _time = time ?? TimeProvider.System;
    }

    /// <summary>The receipt body keys currently known to be unavailable.</summary>
    public static IReadOnlyCollection<string> UnavailableBodies => Unavailable.Keys.ToArray();

    public bool SupportsRetainedVerificationCandidates => true;

    public bool SupportsRemainingWorkContinuation => true;

    internal MileVanDataPaths DataPaths => paths;

    /// <summary>The identifiers of every goal the store holds.</summary>
    public Task<IReadOnlyList<Guid>> ListGoalIdsAsync(CancellationToken ct = default) =>
        Access<IReadOnlyList<Guid>>(
            (document, _) => Task.FromResult<IReadOnlyList<Guid>>(
                document.Rows.Select(row => row.Id).ToArray()),
            false,
            ct,
            true);

    /// <summary>The retained journal of compaction runs, oldest first.</summary>
    public Task<IReadOnlyList<GoalCompactionRun>> GetCompactionJournalAsync(CancellationToken ct = default) =>
        Access<IReadOnlyList<GoalCompactionRun>>(
            (document, _) => Task.FromResult<IReadOnlyList<GoalCompactionRun>>(
                document.CompactionRuns.ToArray()),
            false,
            ct,
            true);

    // --------------------------------------------------------- mission lifecycle

    /// <summary>
    /// Compacts every goal held by this file store in turn, returning the
    /// results of the goals whose compaction produced one.
    /// </summary>
    /// <exception cref="OperationCanceledException">
    /// <paramref name="ct"/> was canceled.
    /// </exception>
    public async Task<IReadOnlyList<GoalReceiptCompactionResult>> CompactAllAsync(
        GoalReceiptCompactionOptions options,
        DateTimeOffset now,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Options are validated once before any goal is touched, so invalid options fail without
        // partial work; CompactAsync validates them again per goal.
        options.Validate();
        var results = new List<GoalReceiptCompactionResult>();
        // The id list is read once, up front; a goal created afterwards is not compacted in this
        // pass, and each goal is compacted in its own Access call, so other writes may run in
        // between.
        var ids = await ListGoalIdsAsync(ct).ConfigureAwait(false);

        foreach (var id in ids)
        {
            // Cancellation is checked between goals, so goals already compacted stay compacted
            // when a later one is cancelled.
            ct.ThrowIfCancellationRequested();
            var result = await CompactAsync(id, options, now, ct).ConfigureAwait(false);
            // Goals whose compaction returns null are left out, so the result list can be shorter
            // than the number of goals.
            if (result is not null) results.Add(result);
        }

        return results;
    }

    /// <summary>
    /// Compacts the receipts of <paramref name="goalId"/> under
    /// <paramref name="options"/>; the result is <c>null</c> when there was
    /// nothing to report.
    /// </summary>
    public Task<GoalReceiptCompactionResult?> CompactAsync(
        Guid goalId,
        GoalReceiptCompactionOptions options,
        DateTimeOffset now,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();

        // The whole compaction of one goal runs inside one state-changing Access call against the
        // loaded document.
        return Access<GoalReceiptCompactionResult?>(
            (document, _) => AppliedCompactAsync(document, goalId, options, now, ct),
            true,
            ct,
            false);
    }

    private static void Count(
        Dictionary<ContinualReceiptRetentionHold, int> held,
        ContinualReceiptRetentionHold hold)
    {
        // For a hold not yet seen, TryGetValue leaves current at 0, so the first occurrence is
        // stored as 1.
        held.TryGetValue(hold, out var current);
        held[hold] = current + 1;
    }

    /// <summary>
    /// The "0.#" format keeps at most one decimal: a ClosedAttemptAge of 36 hours prints as 1.5
    /// days and one of 7 days prints as 7 days.
    /// </summary>
    private static string Describe(ContinualReceiptRetentionOptions retention) =>
        $"closed attempts after {retention.ClosedAttemptAge.TotalDays:0.#} days, finished goals after {retention.TerminalGoalAge.TotalDays:0.#} days, texts over {retention.MinimumTextLength} chars, {retention.ExcerptBytes}-byte excerpt";

    private static void Journal(Document document, GoalCompactionRun run)
    {
        // Appends the run, then removes from index 0, the oldest; with 200 runs already held,
        // adding one drops exactly one old run.
        document.CompactionRuns.Add(run);
        while (document.CompactionRuns.Count > CompactionJournalLimit)
            document.CompactionRuns.RemoveAt(0);
    }

    /// <summary>
    /// Whether a dead-space number is worth a log rewrite. A log whose
    /// retained texts include an unavailable one is never rewritten.
    /// </summary>
    private bool ShouldVacuum(
        Document document,
        Guid rowId,
        long logLength,
        GoalReceiptCompactionOptions options,
        out List<KeyValuePair<string, BodyReference>> retained)
    {
        // A goal's body keys start with its id in 32-digit "N" form and a slash; the prefix is
        // matched ordinally.
        var prefix = rowId.ToString("N") + "/";
        // Sorting by Offset puts the retained frames in log order, so Vacuum copies them in the
        // same relative order.
        retained = document.Bodies
            .Where(pair => pair.Key.StartsWith(prefix, StringComparison.Ordinal))
            .OrderBy(pair => pair.Value.Offset)
            .ToList();
        // A single unavailable retained key blocks the rewrite for the whole log, and the log is
        // left as it is.
        if (retained.Any(pair => Unavailable.ContainsKey(pair.Key)))
        {
            logger?.LogInformation(
                "The body log of goal {Goal} is not rewritten while a retained text is unavailable; restore the log first.",
                rowId);
            return false;
        }

        // Retained length counts each frame's header and trailing newline as well as its body, so
        // only bytes outside live frames count as dead.
        long retainedLength = retained.Sum(
            pair => FrameLength(
                pair.Key,
                pair.Value.Length));
        // Example: a 10,000-byte log whose retained frames total 3,000 bytes has 7,000 dead bytes;
        // with a 0.5 share that passes when the minimum dead bytes is at most 7,000, since 7,000
        // is at least 5,000.
        var dead = logLength - retainedLength;
        if (dead <= 0) return false;
        // With no retained frames, any positive dead space triggers a rewrite regardless of the
        // thresholds; a log no longer than its live frames never does.
        if (retained.Count == 0) return true;
        return dead >= options.VacuumMinimumDeadBytes
               && dead >= logLength * options.VacuumMinimumDeadShare;
    }

    /// <summary>
    /// Must match the bytes Vacuum writes per frame. Example: the 20-character marker gives 21, a
    /// 40-byte key 41, length 1500 gives 4 digits plus 1 = 5, and the body plus newline 1501, so
    /// the frame is 1568 bytes.
    /// </summary>
    private static long FrameLength(string key, int length) =>
        Frame.Length + 1
                     + Encoding.UTF8.GetByteCount(key) + 1
                     + length.ToString().Length + 1
                     + length + 1;

    /// <summary>
    /// Copies the retained frames — byte-for-byte, each checked against its recorded hash — into a
    /// replacement log, and only then replaces the old log. Any failure removes the partial
    /// replacement and leaves the original intact, so an interrupted or vetoed vacuum can never
    /// destroy the receipts it was reclaiming space for.
    /// </summary>
    /// <returns>
    /// The replacement log's length, or <c>-1</c> when the log was left untouched. A log whose every
    /// record is dead is deleted and returns <c>0</c>.
    /// </returns>
    private long Vacuum(
        Document document,
        Guid rowId,
        string log,
        List<KeyValuePair<string, BodyReference>> retained)
    {
        // The temporary name is the log path plus a dot, 32 hex digits and ".tmp", the shape
        // TemporaryName matches, so Inspect treats a recent one as in flight rather than a stray.
        var temporary = log + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var rewritten = new Dictionary<string, BodyReference>(StringComparer.Ordinal);
        // Built lazily and passed by ref to Rescan, so the log is scanned at most once per vacuum,
        // and only if a recorded reference fails to verify.
        Dictionary<(string, string), BodyReference>? scanned = null;
        try
        {
            // The target is opened with CreateNew, so an existing file of that name raises an
            // IOException and the vacuum returns -1.
            using (var source = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                foreach (var (key, reference) in retained)
                {
                    // First tries the recorded offset; if the bytes there are missing or hash
                    // differently, it looks for a frame with the same key and hash anywhere in the
                    // log.
                    var bytes = ReadVerified(source, reference, key)
                                ?? ReadVerified(source, Rescan(log, ref scanned, key, reference), key);
                    if (bytes is null)
                    {
                        logger?.LogWarning(
                            "The body log of goal {Goal} was not rewritten: retained text {Key} could not be verified. The log is unchanged.",
                            rowId,
                            key);
                        // Returning here skips the replacement and the document update; the
                        // finally block removes the partial temporary file.
                        return -1;
                    }

                    // The header uses the same layout FrameLength counts; the offset is taken
                    // after the header, so it points at the body's first byte.
                    target.Write(Encoding.UTF8.GetBytes(Frame + "\n" + key + "\n" + bytes.Length + "\n"));
                    var offset = target.Position;
                    target.Write(bytes, 0, bytes.Length);
                    target.Write("\n"u8);
                    // The recorded hash is kept, because the copied bytes were just verified
                    // against it.
                    rewritten[key] = new BodyReference(offset, bytes.Length, reference.Sha256);
                }

                // Flushed to disk before the move, so the replacement's content is written before
                // it takes the original's place.
                target.Flush(flushToDisk: true);
            }

            // Any unverifiable text has already returned -1, so an empty rewrite means nothing was
            // retained; the log is deleted and 0 returned.
            if (rewritten.Count == 0)
            {
                File.Delete(temporary);
                File.Delete(log);
            }
            else
            {
                File.Move(temporary, log, overwrite: true);
            }

            // Offsets are updated only after the replacement succeeded; a failed move is caught
            // below, leaving the document pointing into the untouched original.
            foreach (var pair in rewritten)
            {
                document.Bodies[pair.Key] = pair.Value;
            }

            return rewritten.Count == 0 ? 0 : new FileInfo(log).Length;
        }
        catch (IOException exception)
        {
            // Only IOException and UnauthorizedAccessException become -1; any other exception
            // propagates after the finally block runs.
            logger?.LogWarning(
                "The body log of goal {Goal} was not rewritten ({Error}). The log is unchanged.",
                rowId,
                exception.GetType().Name);
            return -1;
        }
        catch (UnauthorizedAccessException exception)
        {
            logger?.LogWarning(
                "The body log of goal {Goal} was not rewritten ({Error}). The log is unchanged.",
                rowId,
                exception.GetType().Name);
            return -1;
        }
        finally
        {
            try
            {
                // Cleanup failures are swallowed so they cannot hide the vacuum's result.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            catch (IOException)
            {
                // The abandoned replacement is reported by the inventory.
            }
            catch (UnauthorizedAccessException)
            {
                // The abandoned replacement is reported by the inventory.
            }
        }
    }

    private static byte[]? ReadVerified(FileStream stream, BodyReference? reference, string key)
    {
        // The range test is written as Offset > Length of stream minus reference Length to avoid
        // overflowing Offset plus Length; for a 100-byte log, offset 90 with length 20 fails
        // because 90 > 80.
        if (reference is null
            || reference.Offset < 0
            || reference.Length < 0
            || reference.Offset > stream.Length - reference.Length)
        {
            return null;
        }

        var buffer = new byte[reference.Length];
        stream.Seek(reference.Offset, SeekOrigin.Begin);
        stream.ReadExactly(buffer);
        // Convert.ToHexString yields upper-case hex, so the comparison ignores case to accept a
        // recorded hash in either case.
        return string.Equals(
            Convert.ToHexString(SHA256.HashData(buffer)),
            reference.Sha256,
            StringComparison.OrdinalIgnoreCase)
            ? buffer
            : null;
    }

    private static BodyReference? Rescan(
        string log,
        ref Dictionary<(string, string), BodyReference>? scanned,
        string key,
        BodyReference reference)
    {
        scanned ??= IndexLog(log);
        // The hash is upper-cased to match the keys IndexLog builds.
        return scanned.TryGetValue((key, reference.Sha256.ToUpperInvariant()), out var found)
            ? found
            : null;
    }

    private static Dictionary<(string, string), BodyReference> IndexLog(string log)
    {
        var index = new Dictionary<(string, string), BodyReference>();
        foreach (var pair in ScanLog(log))
        {
            // When the log holds several frames with the same key and hash, the later pair from
            // ScanLog overwrites the earlier one.
            index[(pair.Key, pair.Value.Sha256.ToUpperInvariant())] = pair.Value;
        }

        return index;
    }

    /// <summary>
    /// Measures the store folder: the journal file, the receipt body logs, and
    /// every other file or folder found there, largest first.
    /// </summary>
    public GoalStoreInventoryReport Inspect()
    {
        // The goals folder that holds objectives.json and the body-log folder.
        var directory = Path.GetDirectoryName(_path)!;
        var strays = new List<GoalStoreFile>();
        long journalBytes = 0;
        long logBytes = 0;
        var logs = 0;
        if (Directory.Exists(directory))
        {
            foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos())
            {
                if (entry is FileInfo file)
                {
                    // The journal file's size is reported on its own; files named in
                    // SiblingStoreFiles and recent temporaries are not strays.
                    if (file.Name == Path.GetFileName(_path))
                    {
                        journalBytes = file.Length;
                    }
                    else if (!SiblingStoreFiles.Contains(file.Name) && !IsInFlightTemporary(file))
                    {
                        strays.Add(new GoalStoreFile(file.FullName, file.Length, StrayKind));
                    }
                }
                else if (entry is DirectoryInfo folder
                         && !string.Equals(folder.FullName, _bodies, StringComparison.Ordinal))
                {
                    strays.Add(new GoalStoreFile(folder.FullName, FolderBytes(folder), StrayKind));
                }
            }
        }

        if (Directory.Exists(_bodies))
        {
            foreach (var file in new DirectoryInfo(_bodies).EnumerateFiles())
            {
                // Only names of exactly 32 lowercase hex digits plus ".log", the shape of
                // Guid.ToString("N"), count as body logs.
                if (BodyLogName().IsMatch(file.Name))
                {
                    logs++;
                    logBytes += file.Length;
                }
                else if (!IsInFlightTemporary(file))
                {
                    strays.Add(new GoalStoreFile(file.FullName, file.Length, StrayKind));
                }
            }

            foreach (var folder in new DirectoryInfo(_bodies).EnumerateDirectories())
            {
                // The body-log folder holds no subfolders of its own, so each one found is a
                // stray.
                strays.Add(new GoalStoreFile(folder.FullName, FolderBytes(folder), StrayKind));
            }
        }

        // Strays are sorted largest first, with ties broken by ordinal path so the order is
        // stable.
        return new GoalStoreInventoryReport(
            directory,
            journalBytes,
            logs,
            logBytes,
            strays
                .OrderByDescending(file => file.Bytes)
                .ThenBy(file => file.Path, StringComparer.Ordinal)
                .ToArray());
    }

    /// <summary>
    /// An unreadable folder is reported as 0 bytes rather than failing the whole inventory.
    /// </summary>
    private static long FolderBytes(DirectoryInfo folder)
    {
        try
        {
            return folder
                .EnumerateFiles("*", SearchOption.AllDirectories)
                .Sum(file => file.Length);
        }
        catch (IOException)
        {
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// A temporary counts as in flight for 10 minutes after its last write, measured with
    /// DateTime.UtcNow rather than _time; older ones are reported as strays.
    /// </summary>
    private static bool IsInFlightTemporary(FileInfo file) =>
        TemporaryName().IsMatch(file.Name)
            && DateTime.UtcNow - file.LastWriteTimeUtc < TimeSpan.FromMinutes(10);

    [GeneratedRegex(@"^[0-9a-f]{32}\.log$")]
    private static partial Regex BodyLogName();

    [GeneratedRegex(@"\.[0-9a-f]{32}\.tmp$")]
    private static partial Regex TemporaryName();

    /// <summary>
    /// Goes through CreateOrJoinCoreAsync, which receives the document as well as the in-memory
    /// store.
    /// </summary>
    public Task<ContinualObjectiveSnapshot> CreateOrJoinAsync(
        ContinualObjectiveStart start,
        DateTimeOffset nowUtc,
        CancellationToken ct = default) =>
        Access<ContinualObjectiveSnapshot>(
            (document, store) => CreateOrJoinCoreAsync(document, store, start, nowUtc, ct),
            true,
            ct,
            true);

    /// <summary>
    /// The read methods below pass straight through to the in-memory store under a read-only Access
    /// call.
    /// </summary>
    public Task<ContinualObjectiveSnapshot?> GetAsync(Guid id, CancellationToken ct = default) =>
        Access<ContinualObjectiveSnapshot?>(
            (_, store) => store.GetAsync(id, ct),
            false,
            ct,
            true);

    public Task<ContinualObjectiveSnapshot?> GetLatestForConversationAsync(
        string partitionKey,
        string conversationId,
        CancellationToken ct = default) =>
        Access<ContinualObjectiveSnapshot?>(
            (_, store) => store.GetLatestForConversationAsync(partitionKey, conversationId, ct),
            false,
            ct,
            true);

    public Task<IReadOnlyList<ContinualObjectiveSnapshot>> GetDueAsync(
        DateTimeOffset nowUtc,
        int take,
        CancellationToken ct = default) =>
        Access<IReadOnlyList<ContinualObjectiveSnapshot>>(
            (_, store) => store.GetDueAsync(nowUtc, take, ct),
            false,
            ct,
            true);

    /// <summary>
    /// Claims a goal through the in-memory contract unless the goal is staged
    /// for transfer, in which case no lease is granted.
    /// </summary>
    public Task<ContinualObjectiveLease?> TryClaimAsync(
        Guid id,
        long expectedVersion,
        string ownerId,
        DateTimeOffset nowUtc,
        DateTimeOffset leaseExpiresAtUtc,
        CancellationToken ct = default) =>
        Access<ContinualObjectiveLease?>(
            (document, store) =>
            {
                // A goal missing from the document, or one without a staged ownership, is handed
                // to the in-memory store, which decides the claim; the state test is an exact
                // match on "Staged".
                var snapshot = document.Rows.FirstOrDefault(row => row.Id == id);
                if (snapshot is null
                    || CodingGoalTransferPolicy.Ownership(snapshot)?.State != "Staged")
                {
                    return store.TryClaimAsync(id, expectedVersion, ownerId, nowUtc, leaseExpiresAtUtc, ct);
                }

                // A staged goal gets a null lease, the same result as a failed claim, without
                // asking the in-memory store.
                return Task.FromResult<ContinualObjectiveLease?>(null);
            },
            true,
            ct,
            true);

    public Task<bool> HeartbeatAsync(
        Guid id,
        string leaseToken,
        DateTimeOffset nowUtc,
        DateTimeOffset leaseExpiresAtUtc,
        CancellationToken ct = default) =>
        Access<bool>(
            (_, store) => store.HeartbeatAsync(id, leaseToken, nowUtc, leaseExpiresAtUtc, ct),
            true,
            ct,
            true);

    /// <summary>
    /// Unlike the plain pass-through writes, the receipt upsert also receives the document.
    /// </summary>
    public Task<bool> UpsertReceiptAsync(
        Guid id,
        string leaseToken,
        ContinualToolReceipt receipt,
        CancellationToken ct = default) =>
        Access<bool>(
            (document, store) => UpsertReceiptCoreAsync(document, store, id, leaseToken, receipt, ct),
            true,
            ct,
            true);

    public Task<bool> RecordProgressAsync(
        Guid id,
        string leaseToken,
        long sequence,
        string toolName,
        string status,
        DateTimeOffset atUtc,
        CancellationToken ct = default) =>
        Access<bool>(
            (_, store) => store.RecordProgressAsync(id, leaseToken, sequence, toolName, status, atUtc, ct),
            true,
            ct,
            true);

    /// <summary>
    /// This call and CompactAsync pass false as Access's fourth argument, while the other calls
    /// shown pass true.
    /// </summary>
    public Task<bool> ApplyTransitionAsync(
        Guid id,
        string leaseToken,
        ContinualObjectiveTransition transition,
        CancellationToken ct = default) =>
        Access<bool>(
            (document, store) => ApplyTransitionCoreAsync(document, store, id, leaseToken, transition, ct),
            true,
            ct,
            false);

    public Task<bool> SaveVerificationCandidateAsync(
        Guid id,
        string leaseToken,
        string output,
        DateTimeOffset atUtc,
        CancellationToken ct = default) =>
        Access<bool>(
            (_, store) => store.SaveVerificationCandidateAsync(id, leaseToken, output, atUtc, ct),
            true,
            ct,
            true);

    public Task<bool> TryStopAsync(
        Guid id,
        long expectedVersion,
        string reason,
        DateTimeOffset nowUtc,
        CancellationToken ct = default) =>
        Access<bool>(
            (_, store) => store.TryStopAsync(id, expectedVersion, reason, nowUtc, ct),
            true,
            ct,
            true);

    /// <summary>
    /// ControlAsync and TryParkForRepairAsync both go through Mutate with the caller's expected
    /// version and differ only in the final flag.
    /// </summary>
    public Task<bool> ControlAsync(
        Guid id,
        long expectedVersion,
        CodingGoalControl control,
        DateTimeOffset now,
        CancellationToken ct = default) =>
        Mutate(id, expectedVersion, row => ApplyControl(row, control, now), ct, false);

    public Task<bool> TryParkForRepairAsync(
        Guid id,
        long expectedVersion,
        CodingBlocker blocker,
        DateTimeOffset now,
        CancellationToken ct = default) =>
        Mutate(id, expectedVersion, row => ParkForRepair(row, blocker, now), ct, true);
}
