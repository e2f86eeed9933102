/*
 * Stores working-context checkpoints as one JSON envelope file per identity, and checks a
 * checkpoint's retained coding sources before it is reused. The store wraps each serialized
 * checkpoint in an envelope that carries a generation number. Saves are a compare-and-swap on that
 * generation, and deletes write a payload-less tombstone that raises it. Writes pass through a
 * semaphore, an exclusive lock file and a monitor that loads also take, and each write lands
 * through a temp file and a move. The validator rejects a checkpoint whose authority changed, that
 * holds observed states, or that contains a pack that is not a local coding pack; it revalidates
 * the remaining packs and reports changed sources as sorted tags.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.Context;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Coding;
using SydeTor.Coding.Context;

namespace MileVan.Hosting;

/// <summary>
/// File-backed working-context checkpoint store. One committed atomic replacement publishes one envelope.
/// </summary>
public sealed class FileWorkingContextCheckpointStore : IWorkingContextCheckpointStore
{
    /// <summary>
    /// Envelopes and checkpoint payloads share these options, so GUID sets inside a checkpoint
    /// always go through GuidSetConverter.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new GuidSetConverter() },
    };
    private readonly string _directory;
    private readonly WorkingContextRetentionPolicy _policy;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;
    private readonly string _lockPath;

    public FileWorkingContextCheckpointStore(
        MileVanDataPaths paths,
        WorkingContextRetentionPolicy? retentionPolicy = null,
        TimeProvider? time = null,
        ILogger<FileWorkingContextCheckpointStore>? logger = null)
    {
        // The directory is created up front, so later writes and the lock file never meet a
        // missing folder.
        _directory = Path.Combine(paths.SessionsDirectory, "context");
        _policy = retentionPolicy ?? new WorkingContextRetentionPolicy();
        // The injected TimeProvider drives only RetentionValid; the file-lock timeout uses the
        // wall clock.
        _time = time ?? TimeProvider.System;
        _logger = logger ?? NullLogger<FileWorkingContextCheckpointStore>.Instance;
        Directory.CreateDirectory(_directory);
        _lockPath = Path.Combine(_directory, ".lock");
    }

    // Held across the read-check-write: per-path locking alone cannot make the generation compare atomic.
    private readonly object _gate = new();

    // Async write serialization within this instance; the file lock below extends it to sibling processes.
    private readonly SemaphoreSlim _writeGate = new(initialCount: 1, maxCount: 1);

    /// <summary>
    /// Runs synchronously under _gate, so it never observes this instance halfway through a
    /// compare-and-swap. The generation it returns, including a tombstone's, is what the caller
    /// passes to TrySaveAsync as expectedGeneration.
    /// </summary>
    public Task<WorkingContextLoadResult> LoadAsync(WorkingContextIdentity identity, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var envelope = Read(identity, out var corrupt);
            if (corrupt)
            {
                return Task.FromResult(new WorkingContextLoadResult(
                    WorkingContextLoadStatus.Rejected, CheckpointReason: "checkpoint-envelope-corrupt"));
            }
            if (envelope is null)
            {
                return Task.FromResult(new WorkingContextLoadResult(WorkingContextLoadStatus.Missing));
            }
            // A null payload is a tombstone from DeleteAsync. Its generation is returned so the
            // next save continues from it instead of restarting at 1.
            if (envelope.Payload is null)
            {
                return Task.FromResult(new WorkingContextLoadResult(
                    WorkingContextLoadStatus.Missing, CheckpointReason: "checkpoint-deleted", Generation: envelope.Generation));
            }
            try
            {
                var checkpoint = JsonSerializer.Deserialize<WorkingContextCheckpoint>(envelope.Payload, Json);
                // A payload stored for another identity, or one whose own generation disagrees
                // with its envelope, is rejected rather than loaded.
                if (checkpoint is null || checkpoint.SchemaVersion != 1
                    || checkpoint.Identity != identity || checkpoint.Generation != envelope.Generation)
                {
                    return Task.FromResult(new WorkingContextLoadResult(
                        WorkingContextLoadStatus.Rejected, CheckpointReason: "checkpoint-identity-or-version-mismatch", Generation: envelope.Generation));
                }
                if (!RetentionValid(checkpoint))
                {
                    return Task.FromResult(new WorkingContextLoadResult(
                        WorkingContextLoadStatus.Rejected, CheckpointReason: "checkpoint-retention-changed-or-expired", Generation: envelope.Generation));
                }
                return Task.FromResult(new WorkingContextLoadResult(
                    WorkingContextLoadStatus.Loaded, checkpoint, Generation: envelope.Generation));
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
            {
                // Only JSON, invalid-operation and format errors become Rejected; any other
                // exception from deserialization reaches the caller.
                _logger.LogWarning(ex, "Working-context checkpoint for {Conversation} is unreadable; it will be rebuilt.", identity.ConversationId);
                return Task.FromResult(new WorkingContextLoadResult(
                    WorkingContextLoadStatus.Rejected, CheckpointReason: "checkpoint-unreadable", Generation: envelope.Generation));
            }
        }
    }

    /// <summary>
    /// The checkpoint must carry expectedGeneration + 1: after loading generation 3, save
    /// generation 4 with expected 3, and with no file use expected 0 and generation 1. Malformed
    /// arguments throw, while policy failures, oversize payloads, a corrupt file or a lost race
    /// return false.
    /// </summary>
    public async Task<bool> TrySaveAsync(WorkingContextCheckpoint checkpoint, long expectedGeneration, CancellationToken ct = default)
    {
        // long.MaxValue cannot be incremented, so this returns early before expectedGeneration + 1
        // could overflow. A tombstone pinned at long.MaxValue therefore blocks any further save.
        if (expectedGeneration == long.MaxValue) return false;
        if (expectedGeneration < 0 || checkpoint.Generation != expectedGeneration + 1
            || checkpoint.Identity.ProfileId == Guid.Empty || string.IsNullOrWhiteSpace(checkpoint.Identity.ConversationId)
            || checkpoint.SchemaVersion != 1)
        {
            throw new ArgumentException("Invalid working-context generation or identity.");
        }
        if (!RetentionValid(checkpoint))
        {
            _logger.LogDebug("Checkpoint for {Conversation} rejected: retention policy or timestamps invalid.", checkpoint.Identity.ConversationId);
            return false;
        }
        // Serialization and the size check run before any lock is taken, keeping lock time short.
        // The limit counts UTF-16 characters, not file bytes.
        var payload = JsonSerializer.Serialize(checkpoint, Json);
        if (payload.Length > _policy.MaximumPayloadCharacters)
        {
            _logger.LogDebug("Checkpoint for {Conversation} rejected: {Length} characters exceeds the retention maximum.",
                checkpoint.Identity.ConversationId, payload.Length);
            return false;
        }

        return await WithWriteLockAsync(() =>
        {
            // The file is re-read inside the lock, and this is the generation that is compared. A
            // corrupt file is never overwritten by a save; only DeleteAsync replaces it.
            var current = Read(checkpoint.Identity, out var corrupt);
            if (corrupt)
            {
                return false;
            }
            var currentGeneration = current?.Generation ?? 0;
            if (currentGeneration != expectedGeneration)
            {
                _logger.LogDebug(
                    "Checkpoint for {Conversation} lost the compare-and-swap: expected generation {Expected}, found {Found}.",
                    checkpoint.Identity.ConversationId, expectedGeneration, currentGeneration);
                return false;
            }
            Write(checkpoint.Identity, new Envelope(checkpoint.Generation, payload));
            return true;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A tombstone is written instead of removing the file so the generation keeps rising. For
    /// example, current 5 becomes tombstone 6, so a saver still expecting 5 loses. A missing or
    /// corrupt file gives tombstone 1, and long.MaxValue stays at long.MaxValue.
    /// </summary>
    public Task DeleteAsync(WorkingContextIdentity identity, CancellationToken ct = default) =>
        WithWriteLockAsync(() =>
        {
            var current = Read(identity, out _)?.Generation ?? 0;
            Write(identity, new Envelope(current == long.MaxValue ? long.MaxValue : Math.Max(0, current) + 1, Payload: null));
            return true;
        }, ct);

    // Serializes the compare-and-swap across every writer: in-process threads AND sibling processes.
    private async Task<T> WithWriteLockAsync<T>(Func<T> write, CancellationToken ct)
    {
        // Locks are taken in order: semaphore, file lock, monitor. Loads take only the monitor, so
        // they wait for the write itself and not for lock polling, and only one writer of this
        // instance polls the lock file at a time.
        await _writeGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var fileLock = await AcquireFileLockAsync(ct).ConfigureAwait(false);
            // The write runs synchronously under the monitor. The lock file handle is disposed
            // after the monitor is released, which frees the lock for other processes.
            lock (_gate) return write();
        }
        finally { _writeGate.Release(); }
    }

    // Sibling processes (one per program run) share this directory; an exclusive open lock
    // around the compare-and-swap makes it atomic across them. Stale-lock stealing is out of
    // scope: the lock is held only for one small local file write.
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(10);
    private async Task<FileStream> AcquireFileLockAsync(CancellationToken ct)
    {
        // The deadline uses DateTime.UtcNow, not the injected TimeProvider, so a test clock cannot
        // stretch or skip the ten-second wait.
        var deadline = DateTime.UtcNow + LockTimeout;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // FileShare.None makes this open throw IOException while another handle is open,
                // and that failure is the lock signal. It retries every 25 ms, and cancellation is
                // checked on each pass and during the delay.
                return new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(25, ct).ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                // Once the deadline passes, the filter on the first catch is false and the
                // IOException is wrapped in a TimeoutException.
                throw new TimeoutException(
                    "Another Lanverel Code process is holding the working-context checkpoints. "
                    + "Close it or wait, then retry.", ex);
            }
        }
    }

    /// <summary>
    /// Used on both save and load, so bumping the policy Version invalidates every stored
    /// checkpoint at its next load. The window must also fit Lifetime: with a 24-hour Lifetime, a
    /// checkpoint created at 10:00 and expiring at 11:00 the next day spans 25 hours and is
    /// rejected before it expires.
    /// </summary>
    private bool RetentionValid(WorkingContextCheckpoint checkpoint)
    {
        var now = _time.GetUtcNow();
        return checkpoint.RetentionPolicyVersion == _policy.Version
            && checkpoint.CreatedAtUtc <= now
            && checkpoint.ExpiresAtUtc > now
            && checkpoint.ExpiresAtUtc > checkpoint.CreatedAtUtc
            && checkpoint.ExpiresAtUtc - checkpoint.CreatedAtUtc <= _policy.Lifetime;
    }

    internal string PathFor(WorkingContextIdentity identity)
    {
        // The key joins the conversation id, the profile GUID and either the mission GUID or the
        // literal "chat". Hashing it lets any conversation id become a file name. The name keeps
        // the first 32 hex characters, which is 128 bits of the SHA-256.
        var key = $"{identity.ConversationId}|{identity.ProfileId:N}|{identity.MissionId?.ToString("N") ?? "chat"}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        var safe = Convert.ToHexString(bytes)[..32].ToLowerInvariant();
        return Path.Combine(_directory, safe + ".json");
    }

    /// <summary>
    /// Returns null with corrupt false when no file exists. It returns null with corrupt true when
    /// the JSON fails to parse, yields null, or has a generation below 1. Only JsonException is
    /// caught, so I/O errors propagate.
    /// </summary>
    private Envelope? Read(WorkingContextIdentity identity, out bool corrupt)
    {
        corrupt = false;
        var path = PathFor(identity);
        if (!File.Exists(path)) return null;
        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(File.ReadAllText(path), Json);
            if (envelope is null || envelope.Generation < 1)
            {
                corrupt = true;
                return null;
            }
            return envelope;
        }
        catch (JsonException)
        {
            corrupt = true;
            return null;
        }
    }

    private void Write(WorkingContextIdentity identity, Envelope envelope)
    {
        var path = PathFor(identity);
        // Writing to a temp file and moving it over the target replaces the path in one rename
        // rather than rewriting it in place. The fixed temp name is only touched under the write
        // lock.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(envelope, Json));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Payload is the checkpoint already serialized to a JSON string, stored as a string value
    /// inside the envelope; null marks a tombstone.
    /// </summary>
    private sealed record Envelope(long Generation, string? Payload);

    // Interface-typed GUID sets are written as sorted arrays and read back as hash sets.
    private sealed class GuidSetConverter : JsonConverter<IReadOnlySet<Guid>>
    {
        public override IReadOnlySet<Guid> Read(
            ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            // A JSON null becomes an empty set, and duplicate GUIDs collapse.
            var array = JsonSerializer.Deserialize<Guid[]>(ref reader, options) ?? [];
            return array.ToHashSet();
        }

        public override void Write(
            Utf8JsonWriter writer, IReadOnlySet<Guid> value, JsonSerializerOptions options)
        {
            // Sorting makes equal sets always serialize to identical text.
            JsonSerializer.Serialize(writer, value.Order().ToArray(), options);
        }
    }
}

/// <summary>
/// Re-proves retained coding sources against the project's current derived state. Coding-turn checkpoints
/// composite several scoped packs, so their pack queries are checked independently rather than replayed.
/// </summary>
public sealed class CodingWorkingContextSourceValidator : IWorkingContextSourceValidator
{
    private readonly ILogger _logger;
    private readonly long _maxFileBytes;

    public CodingWorkingContextSourceValidator(
        IOptions<CodingOptions>? codingOptions = null,
        ILogger<CodingWorkingContextSourceValidator>? logger = null)
    {
        _logger = logger ?? NullLogger<CodingWorkingContextSourceValidator>.Instance;
        // Falls back to the default engine options when none are configured; the limit is handed
        // to each revalidation service.
        _maxFileBytes = codingOptions?.Value.ContextEngine.MaxMarkdownFileBytes
            ?? new CodingContextEngineOptions().MaxMarkdownFileBytes;
    }

    /// <summary>
    /// Passes the transcript through unchanged with an empty pack list and always reports the
    /// resume base as usable.
    /// </summary>
    public Task<WorkingContextLegacyResult> RevalidateLegacyAsync(
        WorkingContextIdentity identity,
        WorkingContextAuthority authority,
        IReadOnlyList<ChatMessage> transcript,
        CancellationToken ct = default) =>
        Task.FromResult(new WorkingContextLegacyResult(transcript, Array.Empty<ContextPack>(), ResumeBaseUsable: true, ResumeBaseReason: null));

    /// <summary>
    /// Checks run in a fixed order and the first failure returns. Only source changes allow
    /// turn-only compaction; structural failures reject outright. A checkpoint with no packs and no
    /// observed states is accepted.
    /// </summary>
    public async Task<WorkingContextValidationResult> ValidateAsync(
        WorkingContextCheckpoint checkpoint,
        WorkingContextAuthority currentAuthority,
        CancellationToken ct = default)
    {
        if (!checkpoint.SourceProofComplete) return Reject(checkpoint, "checkpoint-source-proof-incomplete");
        if (checkpoint.Authority.Digest != currentAuthority.Digest
            || checkpoint.Authority.SteeringRevision != currentAuthority.SteeringRevision)
        {
            return Reject(checkpoint, "checkpoint-authority-changed");
        }

        // The coding source validator does not accept observed states at this seam: there is no
        // way to revalidate them here, so the checkpoint is rejected instead of reporting success.
        if (checkpoint.ObservedStates.Count > 0)
            return Reject(checkpoint, "checkpoint-source-revalidation-unavailable");

        if (checkpoint.SourcePacks.Count > 0)
        {
            var revalidator = new CodingContextSourceRevalidationService(_maxFileBytes);
            var hasInvalidatedPack = false;
            var invalidatedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // A non-coding pack or an audit failure returns at once, even after earlier packs were
            // found changed, which discards the tags collected so far.
            foreach (var pack in checkpoint.SourcePacks)
            {
                ct.ThrowIfCancellationRequested();
                if (!IsCodingWorkspacePack(pack))
                    return Reject(checkpoint, "checkpoint-source-revalidation-unavailable");

                // A retained failed audit is terminal, even if the remaining sources would revalidate.
                if (pack.HasBlockingAuditFailure)
                    return Reject(checkpoint, "checkpoint-source-audit-missing");
                var revalidated = await revalidator.RevalidateAsync(pack, ct).ConfigureAwait(false);
                // Ids are matched ordinally here, while collected tags deduplicate
                // case-insensitively.
                var validIds = revalidated.Sources.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
                // A pack passes only if coverage is exactly "validated", the source count is unchanged
                // and every retained source id is still present. Otherwise the loop goes on so every
                // changed pack contributes tags.
                if (!string.Equals(revalidated.Coverage.SourceValidation, "validated", StringComparison.Ordinal)
                    || revalidated.Sources.Count != pack.Sources.Count
                    || pack.Sources.Any(s => !validIds.Contains(s.Id)))
                {
                    // A pack can be invalidated without adding a tag, for example when coverage is
                    // not "validated" but every id survives, so the invalidated list may be empty.
                    hasInvalidatedPack = true;
                    // Reject when coverage downgrades or the revalidator removes OR replaces a retained source
                    // identity. Collect the retained sources that are no longer present in the revalidated pack.
                    foreach (var src in pack.Sources) {
                        if (!validIds.Contains(src.Id)) {
                            // Prefers RecordId, then Title, then Id. For example, a source with an
                            // empty RecordId and the Title "Setup" is tagged "Setup".
                            var tag = !string.IsNullOrWhiteSpace(src.RecordId) ? src.RecordId
                                : !string.IsNullOrWhiteSpace(src.Title) ? src.Title
                                : src.Id;
                            if (!string.IsNullOrWhiteSpace(tag)) {
                                invalidatedSet.Add(tag);
                            }
                        }
                    }
                }
            }

            if (hasInvalidatedPack) {
                // Ordinal sorting gives a stable list whatever order the packs came in.
                var sortedInvalidated = invalidatedSet.OrderBy(s => s, StringComparer.Ordinal).ToArray();
                return Reject(checkpoint, "checkpoint-source-changed-or-unavailable", allowTurnOnlyCompaction: true, invalidatedSources: sortedInvalidated);
            }
        }

        return new WorkingContextValidationResult(true);
    }

    private static bool IsCodingWorkspacePack(ContextPack pack)
    {
        // Purpose matches case-insensitively, but source kinds match case-sensitively. A pack with
        // no sources passes the All check.
        if (!string.Equals(pack.Purpose, "coding-turn", StringComparison.OrdinalIgnoreCase)) return false;
        // Remote/external knowledge has no local file revalidation seam and must not be hidden
        // inside an otherwise valid coding checkpoint.
        return pack.Sources.All(s => s.Kind is "markdown" or "skill" or "chat" or "workspace-file");
    }

    private WorkingContextValidationResult Reject(
        WorkingContextCheckpoint checkpoint, string reason, bool allowTurnOnlyCompaction = false, IReadOnlyList<string>? invalidatedSources = null)
    {
        // Every rejection is logged at debug level. The defaults grant no compaction and no
        // invalidated-source list.
        _logger.LogDebug(
            "Working-context checkpoint for {Conversation} not accepted: {Reason}.",
            checkpoint.Identity.ConversationId, reason);
        return new WorkingContextValidationResult(false, reason, allowTurnOnlyCompaction, invalidatedSources);
    }
}
