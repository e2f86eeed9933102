/*
 * Stores one checkpoint per identity as a JSON envelope file that pairs a generation number with
 * the serialized checkpoint, or with null once deleted. TrySaveAsync validates the checkpoint and
 * serializes it, then, under the instance lock, saves it only if the stored generation equals the
 * caller's expected one. LoadAsync reads under the same lock and turns every failure into a Miss
 * or Corrupt status with a reason string. DeleteAsync writes a null-payload envelope at the next
 * generation, so a later save must expect that generation. Each write goes to a temporary file
 * that is then moved over the target.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using SydeTor.Agent.ToolUseEngine;

namespace MileVan.Hosting;

/// <summary>File-backed working-context checkpoint store. A missing, deleted, corrupt, foreign-identity, or
/// other-version checkpoint is never handed to the assembler as data.</summary>
public sealed class FileWorkingContextCheckpointStore : IWorkingContextCheckpointStore
{
    private readonly string _directory;
    /// <summary>
    /// Serializes read-compare-write across LoadAsync, TrySaveAsync and DeleteAsync within this
    /// instance only.
    /// </summary>
    private readonly object _gate = new();
    private readonly WorkingContextRetentionPolicy _policy;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Converters = { new GuidSetConverter() } };

    public FileWorkingContextCheckpointStore(
        MileVanDataPaths paths,
        WorkingContextRetentionPolicy? policy = null,
        TimeProvider? time = null,
        ILogger<FileWorkingContextCheckpointStore>? logger = null)
    {
        _directory = Path.Combine(paths.SessionsDirectory, "context");
        _policy = policy ?? new WorkingContextRetentionPolicy();
        _time = time ?? TimeProvider.System;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<FileWorkingContextCheckpointStore>.Instance;
        // Created up front so Write can place files without checking for the directory.
        Directory.CreateDirectory(_directory);
    }

    public Task<WorkingContextLoadResult> LoadAsync(WorkingContextIdentity identity, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var current = Read(identity, out var corrupt);
            // A missing file is a plain miss at generation 0; a deleted one is a miss that still
            // reports its generation, so the next save can expect it.
            if (corrupt) { return Task.FromResult(new WorkingContextLoadResult(WorkingContextLoadStatus.Corrupt, null, "checkpoint-envelope-corrupt", 0)); }
            if (current is null) { return Task.FromResult(new WorkingContextLoadResult(WorkingContextLoadStatus.Miss, null, null, 0)); }
            if (current.Payload is null) { return Task.FromResult(new WorkingContextLoadResult(WorkingContextLoadStatus.Miss, null, "checkpoint-deleted", current.Generation)); }
            try
            {
                var checkpoint = JsonSerializer.Deserialize<WorkingContextCheckpoint>(current.Payload, Json);
                // The payload must agree with its envelope: schema 1, the requested identity, and
                // the envelope's generation.
                if (checkpoint is null || checkpoint.SchemaVersion != 1
                    || checkpoint.Identity != identity || checkpoint.Generation != current.Generation)
                {
                    return Task.FromResult(new WorkingContextLoadResult(
                        WorkingContextLoadStatus.Corrupt, null, "checkpoint-identity-or-version-mismatch", current.Generation));
                }
                if (!RetentionValid(checkpoint))
                {
                    return Task.FromResult(new WorkingContextLoadResult(
                        WorkingContextLoadStatus.Corrupt, null, "checkpoint-retention-changed-or-expired", current.Generation));
                }
                return Task.FromResult(new WorkingContextLoadResult(
                    WorkingContextLoadStatus.Loaded, checkpoint, null, current.Generation));
            }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
            {
                _logger.LogWarning(exception, "Working-context checkpoint for {Conversation} is unreadable; it will be rebuilt.",
                    identity.ConversationId);
                return Task.FromResult(new WorkingContextLoadResult(
                    WorkingContextLoadStatus.Corrupt, null, "checkpoint-unreadable", current.Generation));
            }
        }
    }

    public Task<bool> TrySaveAsync(WorkingContextCheckpoint checkpoint, long expectedGeneration, CancellationToken ct = default)
    {
        // Checked before the +1 comparison below, which would wrap to long.MinValue; this returns
        // false instead of throwing.
        if (expectedGeneration == long.MaxValue) { return Task.FromResult(false); }
        // Malformed arguments throw, while retention, size and generation conflicts return false.
        // Example: expected 3 requires a checkpoint with Generation 4.
        if (expectedGeneration < 0 || checkpoint.Generation != expectedGeneration + 1
            || checkpoint.Identity.ProfileId == Guid.Empty
            || string.IsNullOrWhiteSpace(checkpoint.Identity.ConversationId)
            || checkpoint.SchemaVersion != 1)
        {
            throw new ArgumentException("Invalid working-context generation or identity.");
        }
        if (!RetentionValid(checkpoint))
        {
            _logger.LogDebug("Checkpoint for {Conversation} rejected: retention policy or timestamps invalid.",
                checkpoint.Identity.ConversationId);
            return Task.FromResult(false);
        }
        // Size is counted in UTF-16 characters of the serialized checkpoint, before the lock is
        // taken.
        var payload = JsonSerializer.Serialize(checkpoint, Json);
        if (payload.Length > _policy.MaximumPayloadCharacters)
        {
            _logger.LogDebug("Checkpoint for {Conversation} rejected: {Length} characters exceeds the retention maximum.",
                checkpoint.Identity.ConversationId, payload.Length);
            return Task.FromResult(false);
        }
        lock (_gate)
        {
            var current = Read(checkpoint.Identity, out var corrupt);
            if (corrupt) { return Task.FromResult(false); }
            // A missing file counts as generation 0, so the first save passes expected 0 and
            // Generation 1; after a delete that wrote generation 5, the caller must pass 5.
            if ((current?.Generation ?? 0) != expectedGeneration)
            {
                _logger.LogDebug("Checkpoint for {Conversation} lost the compare-and-swap: expected generation {Expected}, found {Found}.",
                    checkpoint.Identity.ConversationId, expectedGeneration, current?.Generation ?? 0);
                return Task.FromResult(false);
            }
            Write(checkpoint.Identity, new Envelope(checkpoint.Generation, payload));
            return Task.FromResult(true);
        }
    }

    public Task DeleteAsync(WorkingContextIdentity identity, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var current = Read(identity, out _);
            // A corrupt or missing file is treated as generation 0, giving a deletion marker at
            // generation 1. The counter stops at long.MaxValue, and TrySaveAsync refuses that
            // expected value.
            var generation = (current?.Generation ?? 0) == long.MaxValue ? long.MaxValue : Math.Max(0, current?.Generation ?? 0) + 1;
            Write(identity, new Envelope(generation, null));
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Used on both save and load, so a stored checkpoint stops loading once it expires or the
    /// policy version changes. Example: with a 7-day Lifetime, a checkpoint created on day 0 that
    /// expires on day 8 fails.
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
        // Missions are keyed by their N-format id and chat by a fixed word; the key is hashed with
        // SHA-256 and cut to 32 lowercase hex characters, so identity text never appears in the
        // file name.
        var key = $"{identity.ConversationId}|{identity.ProfileId:N}|{identity.MissionId?.ToString("N") ?? "chat"}";
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 32).ToLowerInvariant();
        return Path.Combine(_directory, hash + ".json");
    }

    private Envelope? Read(WorkingContextIdentity identity, out bool corrupt)
    {
        corrupt = false;
        var path = PathFor(identity);
        if (!File.Exists(path)) { return null; }
        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(File.ReadAllText(path), Json);
            // Valid envelopes start at generation 1, so 0 or a negative value marks the file
            // corrupt.
            if (envelope is null || envelope.Generation < 1) { corrupt = true; return null; }
            return envelope;
        }
        catch (JsonException) { corrupt = true; return null; }
    }

    private void Write(WorkingContextIdentity identity, Envelope envelope)
    {
        var path = PathFor(identity);
        // The fixed ".tmp" name relies on the lock to keep two writers of one identity apart.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(envelope, Json));
        File.Move(temp, path, overwrite: true);
    }

    private sealed record Envelope(long Generation, string? Payload);

    /// <summary>
    /// Writes the set sorted, so equal sets always serialize to the same text; a JSON null reads
    /// back as an empty set.
    /// </summary>
    private sealed class GuidSetConverter : JsonConverter<IReadOnlySet<Guid>>
    {
        public override IReadOnlySet<Guid> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => (JsonSerializer.Deserialize<Guid[]>(ref reader, options) ?? []).ToHashSet();
        public override void Write(Utf8JsonWriter writer, IReadOnlySet<Guid> value, JsonSerializerOptions options)
            => JsonSerializer.Serialize(writer, value.Order().ToArray(), options);
    }
}
